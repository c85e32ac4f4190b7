// Stand-in for the logging assembly's IOutgoingHttpOperationMeasurer (no registry serves that assembly).
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Skype.CallingApps.Logging
{
    public interface IOutgoingHttpOperationMeasurer
    {
        Task<HttpResponseMessage> MeasureAsync(Func<Task<HttpResponseMessage>> operation, string operationName);
    }

    /// <summary>
    /// Awaits the operation and logs its name, status code and elapsed time; failures are logged and rethrown.
    /// </summary>
    public class LoggingHttpOperationMeasurer : IOutgoingHttpOperationMeasurer
    {
        private readonly ILogger logger;

        public LoggingHttpOperationMeasurer(ILogger logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<HttpResponseMessage> MeasureAsync(Func<Task<HttpResponseMessage>> operation, string operationName)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var response = await operation();
                this.logger.Info($"{operationName}: {(int)response.StatusCode} in {stopwatch.ElapsedMilliseconds} ms");
                return response;
            }
            catch (Exception exception)
            {
                this.logger.Warning(exception, $"{operationName}: failed after {stopwatch.ElapsedMilliseconds} ms");
                throw;
            }
        }
    }
}
