/*
 * Keeps one process-wide agent that reads the configuration and creates a ConnectionAgent for each
 * named connection element, starting the enabled ones and keeping them by name. Stop halts and
 * releases every stored agent, empties the map and clears the LN message handler cache. Reload is
 * Stop followed by Start, so the configuration is read again and all connections are rebuilt. The
 * singleton's mutex is exposed statically through CommandMutex and is released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Dorveren.LN.Transfer.Utils;
using System.Threading;

namespace Dorveren.LN.Transfer
{
    public class LNTransferAgent: IDisposable
    {
        /// <summary>
        /// Keys are the connection name attributes; Start fills this map and Stop empties it.
        /// </summary>
        Dictionary<string, ConnectionAgent> connectionAgentsByID = new Dictionary<string, ConnectionAgent>();

        public static LNTransferAgent Instance()
        {
            return singleton;
        }
        /// <summary>
        /// Created during class initialization, so Instance always returns this same object.
        /// </summary>
        private static LNTransferAgent singleton = new LNTransferAgent();

        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(LNTransferAgent));

        /// <summary>
        /// Log message texts by id.
        /// </summary>
        public static readonly MessageResources RESOURCES = new MessageResources();

        Mutex mutex = new Mutex();
        /// <summary>
        /// Static access to the singleton's mutex, which is released once the singleton is
        /// disposed.
        /// </summary>
        public static Mutex CommandMutex { get { return singleton.mutex; } }


		public void Stop()
        {
            log.Debug(null, "Stopping LNTransferAgent");

            // Each agent is stopped before DisposeWhenFinished is called on it.
            foreach (ConnectionAgent agent in connectionAgentsByID.Values)
            {
                agent.Stop();
                agent.DisposeWhenFinished();
            }
            // Cleared only after the loop, since changing a Dictionary while enumerating its
            // values throws.
            connectionAgentsByID.Clear();

            LN.LNMessageHandlerCache.Clear();

            log.Debug(null, "Stopping LNTransferAgent completed");
        }

        public void Start()
		{
			log.Debug(null, "Starting LNTransferAgent");
            // Load runs before the connection names are read, so a Start called from Reload sees
            // the current settings.
            var configuration = Configuration.Instance;
            configuration.Load();
            configuration.ClearRestart();
            
            List<string> connectionIDs = GetConfiguredConnectionIDs(configuration);
            foreach (string connectionID in connectionIDs)
            {
                ConnectionAgent agent = CreateConnectionAgent(connectionID, configuration);
                // A second enabled connection with the same name is not started: it would get the
                // first one's element anyway.
                if (agent.Enabled && !connectionAgentsByID.ContainsKey(connectionID))
                {
                    connectionAgentsByID.Add(connectionID, agent);
                    agent.Start();
                }
                else
                {
                    // Disabled and duplicate agents are never stored, so Stop only reaches running
                    // ones.
                    agent.Dispose();
                }
            }

            log.Debug(null, "Starting LNTransferAgent completed");
        }

        public void Reload()
        {
            log.Debug(null, "Reloading LNTransferAgent");

			Stop();
			Start();

            log.Debug(null, "Reloading LNTransferAgent completed");
        }

        /// <summary>
        /// Returns name attribute values in document order, duplicates included; the XPath
        /// predicate skips connection elements that have no name attribute.
        /// </summary>
        List<string> GetConfiguredConnectionIDs(Configuration configuration)
		{
            List<string> result = new List<string>();

			var connectionNodes = configuration.GetXmlNodes("./connection[@name]");
			foreach (XmlNode connectionNode in connectionNodes)
			{
				result.Add(((XmlElement)connectionNode).GetAttribute("name"));
			}

            return result;
		}

        ConnectionAgent CreateConnectionAgent(string connectionID, Configuration config)
        {
            // GetXmlNode is given an XPath that selects the connection element by its name
            // attribute.
            string xpath = string.Format("./connection[@name='{0}']", connectionID);
            XmlNode connectionNode = config.GetXmlNode(xpath);
            return new ConnectionAgent(connectionID, connectionNode);
        }

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call returns early, and the mutex is released only on the explicit Dispose path
        /// where disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                mutex.Dispose();
            }

            disposed = true;
        }
    }
}
