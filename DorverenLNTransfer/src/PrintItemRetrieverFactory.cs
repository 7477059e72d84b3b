/*
 * Builds the print item retriever for one connection. The retriever type can be named in the type
 * attribute of an itemRetriever element in the connection's XML config. The named type is loaded
 * by reflection and constructed with the connection name, and any failure falls back to
 * LNPrintItemRetriever. Whichever retriever results receives the same config node, so callers
 * always get a configured instance.
 */
using System;
namespace Dorveren.LN.Transfer
{
    public class PrintItemRetrieverFactory
    {
        /// <summary>
        /// Single shared instance, created once by the static initializer of the factory field.
        /// </summary>
        public static PrintItemRetrieverFactory Instance => factory; 
 
        public IPrintItemRetriever CreateItemRetriever(string connection, System.Xml.XmlNode connectionConfig) 
        { 
            IPrintItemRetriever retriever = null; 
            string retrieverTypeName = DEFAULT_RETRIEVER_TYPE; 
            // The XPath matches only an itemRetriever child that has a type attribute, so an
            // element without one leaves the default type in place.
            System.Xml.XmlNode retrieverType = connectionConfig.SelectSingleNode(XPATH_RETRIEVER_TYPE); 
            if (retrieverType != null) 
            { 
                retrieverTypeName = ((System.Xml.XmlElement)retrieverType).GetAttribute("type"); 
            } 
 
            try 
            { 
                // Type.GetType returns null for a name it can't resolve, so CreateInstance then
                // throws and the catch supplies the fallback. A type without a single-string
                // constructor, or one that isn't an IPrintItemRetriever, falls back the same way.
                Type type = Type.GetType(retrieverTypeName); 
                retriever = (IPrintItemRetriever)Activator.CreateInstance(type, connection); 
 
                log.DebugFormat(connection, "Created a PrintItemRetriever of type {0}", type.Name); 
            } 
            catch (Exception ex) 
            { 
                log.Error(connection, "Creation of custom PrintItemRetriever failed. Using standard LNPrintItemRetriever instead.", ex); 
                retriever = new Dorveren.LN.Transfer.LN.LNPrintItemRetriever(connection); 
            } 
 
            // Assigned after the try/catch so the created retriever and the fallback both get the
            // config.
            retriever.Configuration = connectionConfig; 
            return retriever; 
        }

        private const string DEFAULT_RETRIEVER_TYPE = "Dorveren.LN.Transfer.LN.LNPrintItemRetriever"; 
        private const string XPATH_RETRIEVER_TYPE = "./itemRetriever[@type]"; 
        private static PrintItemRetrieverFactory factory = new PrintItemRetrieverFactory(); 
        private static readonly Utils.SecureLogger log = Utils.SecureLogManager.GetLogger(typeof(PrintItemRetrieverFactory));
    }
}
