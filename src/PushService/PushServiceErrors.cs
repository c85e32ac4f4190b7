    namespace Microsoft.Skype.CallingApps.ServiceClients.PushService
    {
        using System;

        /// <summary>
        /// Known error codes to be returned to the caller. These are the errors for which caller may take some action.
        /// </summary>
        public static class PushServiceErrors
        {
            /// <summary>
            /// Returned when the notification payload is too large.
            /// </summary>
            public static readonly Tuple<PushServiceErrorCode, string> PayloadTooLarge = new Tuple<PushServiceErrorCode, string>(PushServiceErrorCode.PayloadTooLarge, "Payload too large");
        }
    }
