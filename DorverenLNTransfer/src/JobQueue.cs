/*
 * Queue of jobs of one type served by a fixed pool of JobWorkers. Push registers the job's ID,
 * enqueues the job and wakes one idle worker. Workers Pop jobs until the queue is empty, and each
 * worker unregisters a job's ID some time after finishing it. StopProcessingAsync refuses new
 * jobs, fails the queued ones and waits for busy workers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Dorveren.LN.Transfer.Utils;

namespace Dorveren.LN.Transfer
{
    public class JobQueue<T> where T : Job
    {
        private static readonly SecureLogger log = SecureLogManager.GetLogger("Dorveren.LN.Transfer.JobQueue");

        private ConcurrentQueue<T> queue;
        private List<JobWorker<T>> workerPool;
        /// <summary>
        /// IDs of queued, running and recently finished jobs; guarded by a lock because HashSet is
        /// not thread-safe and workers remove IDs from delayed continuations.
        /// </summary>
        private HashSet<string> jobIDs;
        private int pollingInterval;
        private string postfix;
        private bool stopProcessing;

        private string connection;

        public string Name { get; private set; }

        public bool Empty { get { return queue.Count == 0; } }

        /// <summary>
        /// True when at least as many jobs wait as there are workers, e.g. 3 queued with 3 workers.
        /// </summary>
        public bool VeryBusy { get { return queue.Count >= workerPool.Count; } }

        public int Count { get { return queue.Count; } }

        public int PollingInterval { get { return pollingInterval; } }

        public string Postfix { get { return postfix; } }

        public JobQueue(string conn, int pollingInterval, int workers, string postfix = "")
        {
            connection = conn;
            this.pollingInterval = pollingInterval;
            queue = new ConcurrentQueue<T>();
            jobIDs = new HashSet<string>();
            workerPool = new List<JobWorker<T>>(workers);
            this.postfix = postfix;
            // Name must be set before the workers are added, because each worker's name is built
            // from it.
            Name = CreateName(postfix);

            for (int i = 1; i <= workers; i++)
            {
                AddWorker(i);
            }
        }

        public bool Push(T job)
        {
            bool success = AddToQueue(job);
            if (success)
                ActivateWorker();
            return success;
        }

        public T Pop()
        {
            T result;
            result = default(T);
            if (queue.TryDequeue(out result))
            {
                return result;
            }
            return default(T);
        }

        public bool RemoveJobID(string id)
        {
            log.DebugFormat(connection, "Job ID '{0}' was unregistered from '{1}'", id, Name);
            bool success;
            lock (jobIDs)
            {
                success = jobIDs.Remove(id);
            }
            return success;
        }

        internal async Task StopProcessingAsync()
        {
            // Set before draining so concurrent Push calls are rejected; drained jobs are marked
            // FAILED and never run.
            stopProcessing = true;
            T job = Pop();
            while (job != null)
            {
                job.Status = JobStatus.FAILED;
                job = Pop();
            }

            foreach (var worker in workerPool)
            {
                // Each busy worker is polled once a second for up to 300 seconds, one worker after
                // another, so the total wait can reach 300 seconds per worker.
                int countdown = 300;

                while (worker.Busy && countdown > 0)
                {
                    await Task.Delay(1000);
                    --countdown;
                }
            }
        }

        internal void ActivateWorker()
        {
            foreach (var worker in workerPool)
            {
                if (!worker.Busy)
                {
                    // Started without awaiting. Only the first idle worker is woken, and a busy
                    // worker picks up further jobs itself because it loops until the queue is
                    // empty.
                    worker.DoWorkAsync();
                    break;
                }
            }
        }

        private bool AddToQueue(T job)
        {
            if (stopProcessing)
            {
                log.WarnFormat(connection, "Job '{0}' was not added to queue '{1}', because the service is stopping", job.ID, Name);
                return false;
            }
            bool success;
            lock (jobIDs)
            {
                // Add returns false for an ID that is still registered, which is how duplicates
                // are rejected.
                success = jobIDs.Add(job.ID);
            }
            if (success)
            {
                log.Debug(connection, "registered|job|" + job.ID + "|" + postfix);
                queue.Enqueue(job);
                return true;
            }
            else
            {
                log.WarnFormat(connection, "Job '{0}' was not added to queue '{1}', because it is already present", job.ID, Name);
                return false;
            }
        }

        private void AddWorker(int number)
        {
            string name = String.Format("{0}-worker-{1}", Name, number);
            workerPool.Add(new JobWorker<T>(connection, this, name));
        }

        private string CreateName(string postfix)
        {
            string jobType = typeof(T).Name;

            // The JobType attribute overrides the class name: PrinterJob with postfix "x" gives
            // "Printer-queue-##x" and workers "Printer-queue-##x-worker-1" onwards.
            foreach (var attribute in Attribute.GetCustomAttributes(typeof(T)))
            {
                if (attribute is JobTypeAttribute)
                    jobType = ((JobTypeAttribute)attribute).JobType;
            }
            string qn = string.Format("{0}-queue", jobType);
            if (!string.IsNullOrEmpty(postfix))
                qn = string.Format("{0}-##{1}", qn, postfix);
            return qn;
        }
    }
}
