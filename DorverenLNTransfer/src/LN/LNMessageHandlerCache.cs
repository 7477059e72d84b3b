/*
 * Keeps one LNMessageHandler per connection name for the whole process, building it from the
 * connection's XML config on first request and returning the same instance afterwards. Clear
 * starts closing every cached handler and empties the cache.
 */
using Dorveren.LN.Transfer.Utils;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Dorveren.LN.Transfer.LN
{
    public class LNMessageHandlerCache
    {
        static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(LNMessageHandlerCache));

        private static Dictionary<string, LNMessageHandler> handlers = new Dictionary<string, LNMessageHandler>();

        public static LNMessageHandler Get(XmlNode connectionConfig)
        {
            string name = "";
            // A config node without a name attribute makes the lookup throw; the empty catch
            // leaves the name empty, so all unnamed connections share one handler.
            try
            {
                name = connectionConfig.Attributes["name"].Value;
            }
            catch { }

            if (!handlers.ContainsKey(name))
            {
                log.DebugFormat(name, "Adding new message handler for connection '{0}'", name);
                handlers[name] = new LNMessageHandler(connectionConfig);
            }

            log.DebugFormat(name, "Retrieved message handler for connection '{0}'", name);
            return handlers[name];
        }

        public static void Clear()
        {
            log.Debug(null, "Removing all message handlers from cache");
            foreach (var handler in handlers.Values)
            {
                // The close task is discarded, so Clear returns before the connections have
                // finished closing.
                _ = handler.CloseConnectionAsync();
            }
            handlers.Clear();
        }
    }
}
