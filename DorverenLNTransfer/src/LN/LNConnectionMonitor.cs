using Dorveren.LN.Transfer.Utils;
using Dorveren.LN.WebClient;
using System;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;

namespace Dorveren.LN.Transfer.LN
{
    /// <summary>
    /// This class analyzes successes, exceptions and timings with respect to (A) Web Services and (B) Baan Servers.
    /// A "call" is a specific web service call, being (1) "Connect", (2) "Execute" or (3) "Disconnect".
    /// The same actions are executed towards a Baan Server ("connected to the bshell") but without a "call".
    /// </summary>
    public class LNConnectionMonitor
    {
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(LNConnectionMonitor));
        /// <summary>
        /// All cool-down values are in seconds.
        /// </summary>
        private const int MAX_COOLDOWN = 10 * 60;     // Max cool-down is 10 minutes
        /// <summary>
        /// This field is not const because the constructor raises it from the polling interval.
        /// </summary>
        private int COOLDOWN_START_NORMAL = 5;  // Minimal cool-down is 5 seconds
        private const int COOLDOWN_START_SERIOUS = 3 * 60;  // Moderate cool-down is 3 minutes
        private const int COOLDOWN_FACTOR = 2;  // Cool-down is doubled on each increment

        private LNConnection connection;

        private DateTime startFailure;
        private DateTime startSuccess;
        private long successCount;
        private long failureCount;
        private ConnectionStatus status;
        private FailureType failureType;
        private FailureType previousFailureType;
        private int cooldownPeriod;
        private DateTime cooldownEnd;
        private bool webServiceReached;
        private object cooldownLock = new object();
        private string exceptionMessage = String.Empty;
        private string previousMessage = String.Empty;
        private DateTime tokenObtainedTime = DateTime.Now;
        private int repeatedMessageCount;
        private SuggestedAction suggestedAction;

        /// <summary>
        /// A new client is needed before first use and after any failure whose suggested action is
        /// RESTART_CLIENT.
        /// </summary>
        public bool NeedsInitialization
        {
            get { return status == ConnectionStatus.INITIAL || suggestedAction == SuggestedAction.RESTART_CLIENT; }
        }
        public bool NeedsClose
        {
            get { return suggestedAction == SuggestedAction.RESTART_BSHELL; }
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connection">The LNConnection that is monitored</param>
        public LNConnectionMonitor (LNConnection connection)
        {
            this.connection = connection;
            // Take over the setting from ConnectionParameters
            COOLDOWN_START_NORMAL = Math.Max(COOLDOWN_START_NORMAL, connection.ConnectionParameters.PollingInterval - 5);
        }

        public void RegisterSuccess ()
        {
            // Timing and the count restart only on a switch to GOOD, so successCount counts the
            // current good run.
            if (status != ConnectionStatus.GOOD)
            {
                // The status changes, so register time of success 
                startSuccess = DateTime.Now;
                successCount = 0;
                if (log.IsDebugEnabled && status == ConnectionStatus.BAD)
                {
                    // From BAD to GOOD
                    TimeSpan difference = startSuccess - startFailure;
                    log.Debug(connection.ConnectionParameters.ConnectionName, String.Format("Connection restored after {0:c} ({1} failed calls)", difference, failureCount));
                }
            }
            successCount++;
            // When the count reaches Int64.MaxValue it wraps back to 1, so it never overflows.
            if (successCount == Int64.MaxValue)
            {
                log.DebugFormat(connection.ConnectionParameters.ConnectionName, "Resetting success count to 1 after {0} successful calls", Int64.MaxValue);
                successCount = 1;
            }
            status = ConnectionStatus.GOOD;
            failureType = FailureType.NO_FAILURE;
            exceptionMessage = String.Empty;
            // A success ends any running cool-down, so later calls are not delayed.
            ResetCooldown();
            suggestedAction = SuggestedAction.NONE;
        }

        /// <summary>
        /// Counters are updated and status is set to BAD before the analysis, so that
        /// EvaluateErrorState sees the new state.
        /// </summary>
        public void RegisterException (Exception ex, CallType callType)
        {
            // failureCount counts only the current bad run.
            if (status != ConnectionStatus.BAD)
            {
                // The status changes, so register time of failure
                startFailure = DateTime.Now;
                failureCount = 0;
                if (log.IsDebugEnabled && status == ConnectionStatus.GOOD)
                {
                    // From GOOD to BAD
                    TimeSpan difference = startFailure - startSuccess;
                    log.Debug(connection.ConnectionParameters.ConnectionName, String.Format("Connection failed after {0:c} ({1} successful calls)", difference, successCount));
                }
            }
            failureCount++;
            if (failureCount == Int64.MaxValue)
            {
                log.DebugFormat(connection.ConnectionParameters.ConnectionName, "Resetting failure count to 1 after {0} failed calls", Int64.MaxValue);
                failureCount = 1;
            }
            status = ConnectionStatus.BAD;
            AnalyzeException(ex, callType);
        }

        public void RegisterTokenObtained()
        {
            tokenObtainedTime = DateTime.Now;
        }

        // The method is called immediate before every web call.
        // If the required cool-down is not reached, sleep till it is reached.
        // This stage is asynchronous, other threads (Task) can do their work or the have to wait too.
        public async Task CheckCooldown()
        {
            // Determine the duration of potential required cool-down
            int cooldownDuration = -1;

            // Synchronize threads.
            lock (cooldownLock)
            {
                // since is the time left until cooldownEnd, and it is negative once that time has
                // passed.
                TimeSpan since = cooldownEnd - DateTime.Now;
                if (cooldownPeriod > 0 && since.TotalMilliseconds > 0)
                {
                    // Cool-down period is still activated.
                    cooldownDuration = (int) since.TotalMilliseconds;
                    // One extra second is added, so the wait ends after cooldownEnd rather than
                    // exactly on it.
                    cooldownDuration += 1000;
                    log.DebugFormat(connection.ConnectionParameters.ConnectionName, "Still in the cooldown of {0} seconds", cooldownPeriod);
                    log.DebugFormat(connection.ConnectionParameters.ConnectionName, "Lets wait for {0} ms", cooldownDuration);
                }
            }

            if (cooldownDuration > 0)
            {
                // The required cool-down is not reached yet. Lets pause the tread.
                await Task.Delay(cooldownDuration);
            }
        }

        // The method tells whether a cool-down is currently active.
        public bool InCooldown()
        {
            // Call to check the cool down
            bool inCooldown = false;
            // Synchronize threads
            lock (cooldownLock)
            {
                inCooldown = cooldownPeriod > 0 && DateTime.Now < cooldownEnd;
            }
            return inCooldown;
        }

        // 1. If a cooldown is still active, that one continues.
        // 2. Else the cooldown is increased (doubled, at least the given seconds, at most the maximum) and activated.
        private void Cooldown(int seconds)
        {
            lock (cooldownLock)
            {
                // An active cool-down is neither extended nor shortened by failures that happen
                // during it.
                if (cooldownPeriod > 0 && DateTime.Now < cooldownEnd)
                {
                    // Cool-down is not expired
                    log.DebugFormat(connection.ConnectionParameters.ConnectionName, "Cooldown of {0} is active", cooldownPeriod);
                    return;
                }
                // 5 seconds start cool off. The duration is doubled after subsequent calls.
                cooldownPeriod = Math.Max(seconds, cooldownPeriod * COOLDOWN_FACTOR);
                if (cooldownPeriod > MAX_COOLDOWN)
                {
                    cooldownPeriod = MAX_COOLDOWN;
                }
                cooldownEnd = DateTime.Now.AddSeconds(cooldownPeriod);
                log.DebugFormat(connection.ConnectionParameters.ConnectionName, "Cooldown is incremented to {0} seconds", cooldownPeriod);
            }
        }

        private void ResetCooldown()
        {
            lock (cooldownLock)
            {
                if (cooldownPeriod > 0)
                {
                    log.DebugFormat(connection.ConnectionParameters.ConnectionName, "Cooldown is ended");
                }
                cooldownPeriod = 0;
                // Because cooldownPeriod is 0, both checks treat the cool-down as inactive.
                cooldownEnd = DateTime.Now;
            }
        }

        /// <summary>
        /// Determine the kind of error and what it means. 
        /// Create a "suggested action" with the purpose to get back on track again
        /// </summary>
        /// <param name="ex">the exception</param>
        /// <param name="callType">Authenticate, Connect, Execute, Disconnect</param>
        private void AnalyzeException(Exception ex, CallType callType)
        {
            // The previous message is saved before the new one is read, so repeatedMessageCount
            // counts identical messages in a row, across all call types.
            previousFailureType = failureType;
            previousMessage = exceptionMessage;
            exceptionMessage = ex.Message == null ? String.Empty : ex.Message;
            // Determine how many time the message repeats itself
            if (exceptionMessage.Equals(previousMessage))
            {
                repeatedMessageCount++;
            }
            else
            {
                repeatedMessageCount = 1;
            }

            // Gateway errors are checked first, so they take priority over the per-call analysis
            // for any call type. This check uses ex.Message directly and does not use the
            // null-guarded copy.
            if (ex.Message.Contains(" 502 ") || ex.Message.Contains(" 504 "))
            {
                // 502 Bad Gateway and 504 Gateway Timeout are common occurrences in some environments
                failureType = FailureType.GATEWAY_PROBLEM;
            }
            else if (callType == CallType.AUTHENTICATE)
            {
                AnalyzeExceptionDuringAuthenticate(ex);
            }
            else if (callType == CallType.CONNECT)
            {
                AnalyzeExceptionDuringConnect(ex);
            }
            else if (callType == CallType.DISCONNECT)
            {
                AnalyzeExceptionDuringDisconnect(ex);
            }
            else if (callType == CallType.EXECUTE)
            {
                AnalyzeExceptionDuringExecute(ex);
            }

            // EvaluateErrorState reads suggestedAction from the previous failure before it is
            // overwritten here.
            suggestedAction = EvaluateErrorState();
        }

        /// <summary>
        /// Analyze an exception that happens during Authentication
        /// </summary>
        /// <param name="ex">the exception</param>
        private void AnalyzeExceptionDuringAuthenticate(Exception ex)
        {
            failureType = FailureType.OAUTH2_FAILED;
            // log in can fail for many reasons. It should not be a common cause.
            webServiceReached = false;

            if (ex is System.InvalidOperationException)
            {
                // The ION API file seems to be incomplete.
                log.Error(connection.ConnectionParameters.ConnectionName, "Check .ionapi settings. Some properties may be missing.");
            }
            else if (ex is SecurityException)
            {
                // A token cannot be obtained or something was rejected by the webservice
                log.Error(connection.ConnectionParameters.ConnectionName, "OAuth2 Bearer token could not be obtained. Check .ionapi settings");
            }
        }

        /// <summary>
        /// Analyze an exception that happens during Connect
        /// </summary>
        /// <param name="ex">the exception</param>
        private void AnalyzeExceptionDuringConnect(Exception ex)
        {
            failureType = FailureType.CONNECT_FAILED;
            webServiceReached = true;

            if (ex is ServerException)
            {
                // The server has sent an error during connect (deligentsvc is not started in LNUI ?)
                log.Error(connection.ConnectionParameters.ConnectionName, "Web Service refused the 'connect' request. (Is 'LN Client Service' active in LNUI?)");
            }
            else if (ex is HttpRequestException)
            {
                // Only a 400 or 401 status counts as having reached the service; any other HTTP
                // error counts as unreached.
                webServiceReached = ex.Message.Contains(" 400 ") || ex.Message.Contains(" 401 ");
                if (webServiceReached)
                {
                    log.Error(connection.ConnectionParameters.ConnectionName, "Possible misconfiguration of OAuth1 settings in IONAPI");
                }
            }
            else if (ex is System.InvalidOperationException)
            {
                if (ex.Message.Contains("BearerToken"))
                {
                    failureType = FailureType.TOKEN_MISSING;
                    // A valid token is required
                }
                else
                {
                    // The connection object is not created correctly.
                    log.Error(connection.ConnectionParameters.ConnectionName, "Check your connection configuration. Some properties may be missing.");
                }
            }
            else if (ex is SecurityException)
            {
                // Web services says 'Unauthorized'
                log.Error(connection.ConnectionParameters.ConnectionName, "Login failed. Check your connection configuration");
                failureType = FailureType.UNAUTHORIZED;
            }
        }

        /// <summary>
        /// Analyze an exception that happens during Execute
        /// </summary>
        /// <param name="ex">the exception</param>
        private void AnalyzeExceptionDuringExecute(Exception ex)
        {
            failureType = FailureType.EXECUTE_FAILED; 
            webServiceReached = true;
            // The message text is checked before the exception type, so "already closed" wins
            // whatever the exception's class.
            if (ex.Message.Contains("already closed"))
            {
                failureType = FailureType.ALREADY_CLOSED;
                log.Debug(connection.ConnectionParameters.ConnectionName, "The bshell has crashed, bshell will be restarted");
            }
            else if (ex is ServerException)
            {
                ServerError serverError = ((ServerException)ex).ServerError;
            }
            else if (ex is HttpRequestException)
            {
                if (ex.Message.Contains(" 503 ")) // Service Unavailable
                {
                    webServiceReached = false;
                    log.Error(connection.ConnectionParameters.ConnectionName, "Service is not available. Either the server is down for maintenance, or the allowed rate of API calls has been exceeded.");
                }
                else
                {
                    // A low-level error in the communication pipeline
                    webServiceReached = false;
                }
            }
            else if (ex is System.InvalidOperationException)
            {
                // An InvalidOperationException without this text stays EXECUTE_FAILED.
                if (ex.Message.Contains("Not connected"))
                {
                    failureType = FailureType.NOT_CONNECTED;
                }
            }
        }

        /// <summary>
        /// Analyze an exception that happens during Disconnect
        /// </summary>
        /// <param name="ex">the exception</param>
        private void AnalyzeExceptionDuringDisconnect(Exception ex)
        {
            // We were not able to call the Disconnect method on the web service.
            failureType = FailureType.DISCONNECT_FAILED;
            webServiceReached = false;
        }


        /// <summary>
        /// Activate a cool-down for the failure and determine the suggested action
        /// </summary>
        private SuggestedAction EvaluateErrorState()
        {
            // Every branch except ALREADY_CLOSED starts or continues a cool-down.
            switch (failureType)
            {
                case FailureType.GATEWAY_PROBLEM:
                    Cooldown(COOLDOWN_START_NORMAL);
                    return SuggestedAction.NONE;
                case FailureType.CONNECT_FAILED:
                case FailureType.UNAUTHORIZED:
                case FailureType.TOKEN_MISSING:
                case FailureType.NOT_CONNECTED:
                case FailureType.DISCONNECT_FAILED:
                    Cooldown(COOLDOWN_START_SERIOUS);
                    return SuggestedAction.RESTART_CLIENT;
                case FailureType.OAUTH2_FAILED:
                    Cooldown(COOLDOWN_START_SERIOUS);
                    return SuggestedAction.RESTART_CLIENT;
                case FailureType.ALREADY_CLOSED:
                    // Because bshell-is-closed clean-up is used later in the communication process, no need for cool-down
                    return SuggestedAction.RESTART_BSHELL;
                case FailureType.EXECUTE_FAILED:
                    // A bshell restart is suggested only when the message repeats for exactly the
                    // third time. The fourth and later repeats fall through to the later branches.
                    if (repeatedMessageCount == 3 && webServiceReached)
                    {
                        Cooldown(COOLDOWN_START_NORMAL);
                        // The same problem occurs 3 times in serie. Hopefully a restart of the BSHELL helps
                        return SuggestedAction.RESTART_BSHELL;
                    }
                    else if (!webServiceReached)
                    {
                        Cooldown(COOLDOWN_START_SERIOUS);
                        return SuggestedAction.RESTART_CLIENT;
                    }
                    else if (suggestedAction != SuggestedAction.NONE)
                    {
                        // Action recommanded already
                        Cooldown(COOLDOWN_START_NORMAL);
                        return suggestedAction;
                    }
                    Cooldown(COOLDOWN_START_NORMAL);
                    return SuggestedAction.NONE;
                default:
                    // Oops. Something has happened that we did not prepare for
                    Cooldown(COOLDOWN_START_NORMAL);
                    return SuggestedAction.NONE;
            }
        }
    }
}
