/*
 * Base for multi-step jobs: subclasses implement ExecuteStepAsync, which runs one step and returns
 * the next step number, and PerformAsync loops over the steps while counting errors.
 * PostProcessResult carries a post-processing outcome, and JobTypeAttribute names a job type for
 * queue names.
 */
using Dorveren.LN.Transfer.Utils;
using System;
using System.Threading.Tasks;

namespace Dorveren.LN.Transfer
{
    public class PostProcessResult
    {
        public PostProcessResult()
        {
            Success = true;
        }

        public PostProcessResult(string errorMessage)
        {
            Success = false;
            ErrorMessage = errorMessage;
        }

        public bool Success { get; set; }

        public string ErrorMessage { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class JobTypeAttribute : Attribute
    {
        public string JobType { get; private set; }

        public JobTypeAttribute(string jobType)
        {
            JobType = jobType;
        }
    }

    public abstract class Job
    {
        /// <summary>
        /// The count spans all steps of the job and is never reset, so six failed downloads
        /// followed by seven failed archives also end it.
        /// </summary>
        private const int ERROR_LIMIT = 13; // We retry 12, so let the 13th attempt fail

        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(Job));

        private int errorCount = 0;
        private int nextStep;

        /// <summary>
        /// Step names used in logging; their count is also the step number at which the loop stops.
        /// </summary>
        protected string[] steps = new string[0];

        private string connection;

        public abstract Task<int> ExecuteStepAsync(int stepNumber);

        public string ID { get; protected set; }

        public string Name { get; set; }

        public JobStatus Status { get; set; }

        public string ErrorMessage { get; set; }

        public Job(string conn)
        {
            this.connection = conn;
        }

        public string ConnectionId()
        {
            return connection;
        }

        public async Task PerformAsync()
        {
            Status = JobStatus.BUSY;
            // The loop ends when a step returns a number past the last one or moves Status away
            // from BUSY, as subclasses do on success or on a terminal failure.
            while (nextStep < steps.Length && Status == JobStatus.BUSY)
            {
                try
                {
                    // Remembers the step just run, since nextStep is overwritten with the returned
                    // value before the end log.
                    int next = nextStep;
                    log.Debug(connection, "start|" + steps[nextStep] + "|" + Name);
                    nextStep = await ExecuteStepAsync(nextStep);
                    if (!string.IsNullOrEmpty(ErrorMessage))
                    {
                        log.ErrorFormat(connection, "Execution step of {0} ended with error message: {1}", Name, ErrorMessage);
                        ++errorCount;
                        if (errorCount >= ERROR_LIMIT)
                        {
                            log.ErrorFormat(connection, "Job {0} encountered too many errors and will be aborted", Name);
                            Status = JobStatus.FAILED;
                        }
                    }
                    else
                    {
                        log.Debug(connection, "end|" + steps[next] + "|" + Name);
                    }
                }
                catch (Exception e)
                {
                    // An exception escaping a step fails the job at once, with no retry.
                    Status = JobStatus.FAILED;
                    ErrorMessage = e.Message;
                }
            }

            // Make sure to leave status as FAILED
            if (Status == JobStatus.BUSY)
                Status = JobStatus.SUCCEEDED;
        }
    }
}
