// Stand-in for the logging assembly's ILogger (no registry serves that assembly).
using System;

namespace Microsoft.Skype.CallingApps.Logging
{
    public interface ILogger
    {
        void Verbose(string message);

        void Info(string message);

        void Warning(string message);

        void Warning(Exception exception, string message);

        void Error(string message);

        void Error(Exception exception, string message);
    }

    /// <summary>
    /// Writes level, message and exception to standard error.
    /// </summary>
    public class StandardErrorLogger : ILogger
    {
        public void Verbose(string message) => Write("VERBOSE", message, null);

        public void Info(string message) => Write("INFO", message, null);

        public void Warning(string message) => Write("WARNING", message, null);

        public void Warning(Exception exception, string message) => Write("WARNING", message, exception);

        public void Error(string message) => Write("ERROR", message, null);

        public void Error(Exception exception, string message) => Write("ERROR", message, exception);

        private static void Write(string level, string message, Exception exception)
        {
            Console.Error.WriteLine(exception == null ? $"[{level}] {message}" : $"[{level}] {message}: {exception}");
        }
    }
}
