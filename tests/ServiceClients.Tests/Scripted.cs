/*
 * Test doubles for the service clients. ScriptedHandler stands in for the network: it answers each
 * request with the next queued step and records a SentRequest copy of it. TestClock,
 * FixedTokenManager and RecordingLogger replace time, tokens and logging. A test queues its steps
 * with Then before calling the client, then checks Sent in the order the requests went out. The
 * handler is its own factory, so every HttpClient a test builds through Factory shares one script
 * and one log, and Stand holds the logger and measurer passed to every client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.Logging;
using Microsoft.Skype.CallingApps.Logging.Obfuscation;
using Microsoft.Skype.CallingApps.ServiceClients;
using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
using Microsoft.Skype.CallingApps.ServiceClients.TokenAuth;

namespace ServiceClients.Tests
{
    /// <summary>
    /// A request as it reached the wire: method, address, headers and body text.
    /// </summary>
    public class SentRequest
    {
        public HttpMethod Method;
        public Uri Uri;
        /// <summary>
        /// Keys compare case-insensitively, so Header("content-type") finds a header recorded as
        /// Content-Type.
        /// </summary>
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body;

        /// <summary>
        /// Returns null rather than throwing when the header was never sent, so checks on absent
        /// headers compare against null.
        /// </summary>
        public string Header(string name) => this.Headers.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// Answers each request with the next step of a script and records what was sent.
    /// </summary>
    public class ScriptedHandler : HttpMessageHandler, IHttpMessageHandlerFactory
    {
        /// <summary>
        /// Steps run first-in first-out, one per request, and each step may read the request it
        /// answers.
        /// </summary>
        private readonly Queue<Func<HttpRequestMessage, HttpResponseMessage>> script = new Queue<Func<HttpRequestMessage, HttpResponseMessage>>();

        public List<SentRequest> Sent { get; } = new List<SentRequest>();

        /// <summary>
        /// Returns the handler so steps can be chained in the order the requests are expected.
        /// </summary>
        public ScriptedHandler Then(Func<HttpRequestMessage, HttpResponseMessage> step)
        {
            this.script.Enqueue(step);
            return this;
        }

        public ScriptedHandler Then(HttpStatusCode status, string body = null, string mediaType = "application/json", params (string name, string value)[] headers)
        {
            // The response is built inside the step, so each request gets its own new message. A
            // null body leaves Content unset, and headers skip validation so a test can send any
            // value.
            return this.Then(_ =>
            {
                var response = new HttpResponseMessage(status);
                if (body != null)
                {
                    response.Content = new StringContent(body, Encoding.UTF8, mediaType);
                }

                foreach (var (name, value) in headers)
                {
                    response.Headers.TryAddWithoutValidation(name, value);
                }

                return response;
            });
        }

        /// <summary>
        /// Hands out this instance itself, so the script and Sent are shared by every client
        /// created from it.
        /// </summary>
        public HttpMessageHandler GetMessageHandler() => this;

        public HttpClientFactory<T> Factory<T>() => new HttpClientFactory<T>(this);

        /// <summary>
        /// Records the request before consulting the script, so even an unexpected request shows up
        /// in Sent. Multiple header values are joined with commas. Content headers come after
        /// request headers, so a content header with the same name overwrites. The body is read as
        /// text before the step runs.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var sent = new SentRequest { Method = request.Method, Uri = request.RequestUri };
            foreach (var header in request.Headers.Concat(request.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
            {
                sent.Headers[header.Key] = string.Join(",", header.Value);
            }

            sent.Body = request.Content == null ? null : await request.Content.ReadAsStringAsync();
            this.Sent.Add(sent);
            if (this.script.Count == 0)
            {
                throw new InvalidOperationException("Unexpected request: " + request.Method + " " + request.RequestUri);
            }

            var response = this.script.Dequeue()(request);
            if (response == null)
            {
                // A step that gives no answer hangs until the request is cancelled.
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }

            // Links the answer to the request it answers, so code reading response.RequestMessage
            // sees what was sent.
            response.RequestMessage = request;
            return response;
        }
    }

    public class TestClock : IClock
    {
        /// <summary>
        /// Starts at a fixed instant. Tests move time forward by adding to this property instead of
        /// waiting.
        /// </summary>
        public DateTime CurrentUtcTime { get; set; } = new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);
    }

    public class FixedTokenManager : ITokenManager
    {
        private readonly string accessToken;

        public FixedTokenManager(string accessToken)
        {
            this.accessToken = accessToken;
        }

        /// <summary>
        /// Every call returns a new Token carrying only the given access token; nothing else on it
        /// is set here.
        /// </summary>
        public Task<Token> Get(CancellationToken cancellationToken = default) => Task.FromResult(new Token { AccessToken = this.accessToken });
    }

    /// <summary>
    /// Keeps what was logged, for tests that check a log line.
    /// </summary>
    public class RecordingLogger : ILogger
    {
        public List<(string level, string message, Exception exception)> Lines { get; } = new List<(string, string, Exception)>();

        public void Verbose(string message) => this.Add("Verbose", message, null);

        public void Info(string message) => this.Add("Info", message, null);

        public void Warning(string message) => this.Add("Warning", message, null);

        public void Warning(Exception exception, string message) => this.Add("Warning", message, exception);

        public void Error(string message) => this.Add("Error", message, null);

        public void Error(Exception exception, string message) => this.Add("Error", message, exception);

        private void Add(string level, string message, Exception exception)
        {
            // Adds are serialized so log calls from concurrent tasks do not corrupt the list.
            lock (this.Lines)
            {
                this.Lines.Add((level, message, exception));
            }
        }
    }

    public static class Stand
    {
        public static readonly ILogger Logger = new StandardErrorLogger();

        public static readonly IObfuscator Obfuscator = new HashObfuscator();

        /// <summary>
        /// Built over the shared Logger, so measured operations report through the same logger.
        /// </summary>
        public static readonly IOutgoingHttpOperationMeasurer Measurer = new LoggingHttpOperationMeasurer(Logger);
    }
}
