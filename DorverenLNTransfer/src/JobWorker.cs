/*
 * Worker bound to one JobQueue: DoWorkAsync runs queued jobs one at a time until the queue is
 * empty, and Busy tells the queue whether to wake it.
 */
using Dorveren.LN.Transfer.Utils;
using System;
using System.Threading.Tasks;

namespace Dorveren.LN.Transfer
{
    public class JobWorker<T> where T : Job
    {
        private static readonly SecureLogger log = SecureLogManager.GetLogger("Dorveren.LN.Transfer.JobWorker");

        private JobQueue<T> queue;
        private string name;

        private string connection;

        public bool Busy { get; private set; }

        public JobWorker(string conn, JobQueue<T> queue, string name)
        {
            connection = conn;
            this.queue = queue;
            this.name = name;
        }

        public async Task DoWorkAsync()
        {
            Busy = true;
            log.DebugFormat(connection, "Worker '{0}' was activated", name);
            while (!queue.Empty)
            {
                T job = queue.Pop();
                // Another worker may have taken the last job between the Empty check and Pop,
                // leaving null.
                if (job != null)
                {
                    log.Debug(connection, "start-job|worker|" + job.Name + "|" + queue.Postfix);
                    await job.PerformAsync();
                    log.Debug(connection, "finish-job|worker|" + job.Name + "|" + queue.Postfix);
                    if (job.Status == JobStatus.FAILED)
                        log.ErrorFormat(connection, "Job '{0}' error message: '{1}'", job.Name, job.ErrorMessage);
                    // Not awaited, so the next job starts at once; the ID stays registered for the
                    // delay, and the queue rejects the same ID meanwhile.
                    RemoveJobIDAsync(job.ID);
                }
            }
            Busy = false;
            log.DebugFormat(connection, "Worker '{0}' has finished working", name);
            // A job pushed after the loop found the queue empty saw this worker busy and woke no one.
            if (!queue.Empty)
                queue.ActivateWorker();
        }

        private async Task RemoveJobIDAsync(string id)
        {
            // Task.Delay takes milliseconds, so the wait is PollingInterval milliseconds plus one
            // second.
            await Task.Delay(queue.PollingInterval + 1000);
            queue.RemoveJobID(id);
        }
    }
}
