using System.Globalization;
using System.Resources;

namespace Dorveren.LN.Transfer.Utils
{
    /// <summary>
    /// Log message texts by id, from the Messages resource file.
    /// </summary>
    public class MessageResources
    {
        private readonly ResourceManager resources = new ResourceManager("Dorveren.LN.Transfer.Utils.Messages", typeof(MessageResources).Assembly);

        public string getFormattedString(string id, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, resources.GetString(id, CultureInfo.InvariantCulture), args);
        }
    }
}
