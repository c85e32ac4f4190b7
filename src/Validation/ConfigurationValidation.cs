using System;

namespace Microsoft.Skype.CallingApps.ServiceClients.Validation
{
    public static class ConfigurationValidation
    {
        /// <summary>
        /// Throws ArgumentNullException, naming the parameter and the configuration type that lacks
        /// it.
        /// </summary>
        public static void ThrowOnNull<TConfiguration>(object value, string parameterName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName, $"{parameterName} must be configured for configuration type: {typeof(TConfiguration).FullName}");
            }
        }

        /// <summary>
        /// Whitespace-only values are also rejected, not just null or empty ones.
        /// </summary>
        public static void ThrowOnNullOrEmpty<TConfiguration>(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException($"{parameterName} must be configured for configuration type: {typeof(TConfiguration).FullName}", parameterName);
            }
        }

        /// <summary>
        /// Validates condition
        /// </summary>
        /// <param name="condition">
        /// If this condition evaluates to true - an ArgumentException is thrown
        /// </param>
        /// <param name="errorMsg">
        /// Exception message of the thrown ArgumentException.
        /// </param>
        /// <exception cref="System.ArgumentException"></exception>
        public static void Validate(bool condition, string errorMsg)
        {
            // The check is inverted: true means invalid.
            if (condition)
            {
                throw new ArgumentException(errorMsg);
            }
        }
    }
}
