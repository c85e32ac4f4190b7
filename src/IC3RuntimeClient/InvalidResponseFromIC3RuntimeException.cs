namespace Microsoft.Skype.CallingApps.ServiceClients.IC3RuntimeClient
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Exception representing the case when IC3 runtime responded with invalid response.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class InvalidResponseFromIC3RuntimeException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidResponseFromIC3RuntimeException"/> class.
        /// </summary>
        public InvalidResponseFromIC3RuntimeException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidResponseFromIC3RuntimeException"/> class.
        /// </summary>
        /// <param name="message">The message used to create the exception.</param>
        public InvalidResponseFromIC3RuntimeException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidResponseFromIC3RuntimeException"/> class.
        /// </summary>
        /// <param name="message">The message used to create the exception.</param>
        /// <param name="innerException">The inner exception that caused this one.</param>
        public InvalidResponseFromIC3RuntimeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
