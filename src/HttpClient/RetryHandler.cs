namespace Microsoft.Skype.CallingApps.ServiceClients.HttpClient
{
    using System;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Sends a copy of the request up to 1 + RetryCount times, each try bounded by RetryRequestTimeout. A try that times
    /// out, throws HttpRequestException or answers 5xx is tried again at once; the caller's own cancellation is not.
    /// </summary>
    public class RetryHandler : DelegatingHandler
    {
        private readonly RetryHandlerSettings settings;

        public RetryHandler(RetryHandlerSettings settings)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            for (int attempt = 0; ; attempt++)
            {
                bool lastAttempt = attempt >= this.settings.RetryCount;
                HttpRequestMessage attemptRequest = await request.CloneAsync();
                using (var attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    attemptCancellation.CancelAfter(this.settings.RetryRequestTimeout);
                    try
                    {
                        HttpResponseMessage response = await base.SendAsync(attemptRequest, attemptCancellation.Token);
                        // A last 5xx answer is returned as it is.
                        if ((int)response.StatusCode < 500 || lastAttempt)
                        {
                            return response;
                        }

                        response.Dispose();
                    }
                    catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
                    {
                        if (lastAttempt)
                        {
                            throw new HttpTimeoutException($"Request timed out after {attempt + 1} tries: {request.Method} {request.RequestUri}", exception);
                        }
                    }
                    catch (HttpRequestException) when (!lastAttempt)
                    {
                    }
                }
            }
        }
    }
}
