/*
 * Runs every registered check concurrently, retrying each one up to a configured count, and caches
 * the combined pass or fail outcome with the time it was recorded. EnsureHealthy reruns the checks
 * only once the cached state has expired. It uses an async lock and a second expiry test so that
 * concurrent callers start only one run, then throws HealthCheckException if the cached state
 * failed. MarkSuccessful records a passing state without running any check. Failures are
 * summarised as a JSON string naming each failed check's type, attempt count and exception.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.Healthcheck
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Nito.AsyncEx;

    /// <summary>
    /// This is a Health Check manager which calls individual health checkables to validate
    /// if this service is healthy. It actually serves a role of a helper for health checking,
    /// it is not currently implementing IHealthCheckable (which would turn it into a weird
    /// kind of de-facto web role for itself).
    /// It caches Health Check result and controls lifetime of the cache based on whether
    /// health check result succeeds or not. The lifetime of the cache is configurable.
    /// </summary>
    public class HealthCheckManager : IHealthCheckManager
    {
        private readonly IEnumerable<IHealthCheckable> healthCheckables;
        private readonly IHealthCheckManagerConfiguration configuration;
        private readonly IClock clock;
        private readonly AsyncLock healthcheckLock = new AsyncLock();
        /// <summary>
        /// Always replaced with a new immutable object, never changed in place. It is null until
        /// the first run or MarkSuccessful.
        /// </summary>
        private HealthState lastHealthState;

        public HealthCheckManager(IEnumerable<IHealthCheckable> healthCheckables, IHealthCheckManagerConfiguration configuration, IClock clock)
        {
            if (healthCheckables is null)
            {
                throw new ArgumentNullException(nameof(healthCheckables));
            }

            if (configuration is null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (clock is null)
            {
                throw new ArgumentNullException(nameof(clock));
            }

            this.healthCheckables = healthCheckables;
            this.configuration = configuration;
            this.clock = clock;
        }

        public bool IsExpired
        {
            get
            {
                DateTime now = this.clock.CurrentUtcTime;
                HealthState current = this.lastHealthState;
                // Expiry depends on the outcome. With TimeoutOnHealthy at 5 minutes and
                // TimeoutOnUnhealthy at 30 seconds, a pass recorded at T stays fresh until just
                // after T+5m, but a failure only until just after T+30s. The comparison is strict,
                // so a state exactly at the boundary still counts as fresh.
                return current is null
                    || (current.Passed && now > current.Time + this.configuration.TimeoutOnHealthy)
                    || (! current.Passed && now > current.Time + this.configuration.TimeoutOnUnhealthy);
            }
        }

        public async Task EnsureHealthy(CancellationToken cancellationToken = default)
        {
            // This unlocked test lets callers skip the lock entirely while the cache is fresh.
            if (this.IsExpired)
            {
                using (await this.healthcheckLock.LockAsync())
                {
                    if (this.IsExpired)
                    {
                        // if state is still expired after locking thread then we do health check
                        CheckResult[] results = await Task.WhenAll(this.healthCheckables.Select(x => this.EnsureWithRetries(x, cancellationToken)));
                        // The state passes only if every check passed. With no registered checks,
                        // All returns true, so an empty list counts as healthy.
                        this.lastHealthState = new HealthState(
                            this.clock.CurrentUtcTime,
                            results.All(r => r.Passed),
                            GetErrorMessageFromResults(results));
                     }
                }
            }

            // Read into a local once, so the pass test and the message come from the same state
            // even if another caller replaces it. Here the state is never null, because either it
            // was fresh or it was just set.
            HealthState state = this.lastHealthState;
            if (! state.Passed)
            {
                throw new HealthCheckException(state.ErrorMessage);
            }
        }

        public async Task MarkSuccessful()
        {
            using (await this.healthcheckLock.LockAsync())
            {
                // Waits for any running check to finish, then overwrites its result. This restarts
                // the healthy timeout, so the next real check happens only after TimeoutOnHealthy.
                this.lastHealthState = new HealthState(this.clock.CurrentUtcTime, true, GetErrorMessageFromResults(Array.Empty<CheckResult>()));
            }
        }

        /// <summary>
        /// Returns an empty string when nothing failed. Otherwise it returns JSON shaped like
        /// {"failed":[{"name":...,"attempts":3,"exception":...}]}, where WriteErrorMessages chooses
        /// the full exception text, stack trace included, over just its type name.
        /// </summary>
        private string GetErrorMessageFromResults(CheckResult[] results)
        {
            CheckResult[] failed = results.Where(r => ! r.Passed).ToArray();
            if (failed.Any())
            {
                Dictionary<string, object>[] failedDescriptions = failed.Select(failedCheckable =>
                    new Dictionary<string, object>
                    {
                        { "name", failedCheckable.Checkable.GetType().Name },
                        { "attempts", failedCheckable.Attempts },
                        { "exception", this.configuration.WriteErrorMessages ? failedCheckable.Exception.ToString() : failedCheckable.Exception.GetType().Name }
                    }).ToArray();

                return JsonConvert.SerializeObject(new Dictionary<string, object> {{ "failed", failedDescriptions }});
            }

            return "";
        }

        /// <summary>
        /// Tries the check up to MaxAttempts times, with no delay between tries, and stops at the
        /// first success. On success, Attempts is the zero-based index of the passing try, so a
        /// first-try pass reports 0. On failure it reports MaxAttempts and keeps only the last
        /// exception.
        /// </summary>
        private async Task<CheckResult> EnsureWithRetries(IHealthCheckable checkable, CancellationToken cancellationToken)
        {
            Exception error = null;
            for (int attempts = 0; attempts < this.configuration.MaxAttempts; attempts++)
            {
                try
                {
                    await checkable.EnsureHealthy(cancellationToken);
                    return new CheckResult(checkable, passed: true, attempts: attempts, exception: null);
                }
                catch (Exception e) when (! (e is OperationCanceledException && cancellationToken.IsCancellationRequested))
                {
                    // The filter lets an OperationCanceledException escape only when this token
                    // was cancelled, so caller cancellation aborts the whole run. Any other
                    // exception, including a cancellation from another source, is kept and the
                    // check is retried.
                    error = e;
                }
            }

            return new CheckResult(checkable, passed: false, attempts: this.configuration.MaxAttempts, exception: error);
        }

        /// <summary>
        /// Snapshot of one overall outcome and its timestamp. ErrorMessage is the JSON summary, or
        /// empty when passed.
        /// </summary>
        private class HealthState
        {
            public HealthState(DateTime time, bool passed, string errorMessage = null)
            {
                this.Time = time;
                this.Passed = passed;
                this.ErrorMessage = errorMessage;
            }

            public DateTime Time { get; }

            public bool Passed { get; }

            public string ErrorMessage { get; }
        }

        /// <summary>
        /// Outcome of one checkable after its retries, used both for the overall verdict and for
        /// the error summary.
        /// </summary>
        private class CheckResult
        {
            public CheckResult(IHealthCheckable checkable, bool passed, int attempts, Exception exception)
            {
                this.Checkable = checkable;
                this.Passed = passed;
                this.Attempts = attempts;
                this.Exception = exception;
            }

            public IHealthCheckable Checkable { get; }

            public bool Passed { get; }

            public int Attempts { get; }

            public Exception Exception { get; }
        }
    }
}
