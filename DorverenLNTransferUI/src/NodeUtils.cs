/*
 * Builds a node caption by appending a localized enabled or disabled suffix to a name, and strips
 * that suffix off again to recover the name.
 */
using Dorveren.LN.Transfer.UI.Properties;

namespace Dorveren.LN.Transfer.UI
{
    internal class NodeUtils
    {
        public static string GetDisplayName(string name, bool isEnabled)
        {
            if (isEnabled)
            {
                return name + " " + Resources.Node_Enabled;
            }
            else
            {
                return name + " " + Resources.Node_Disabled;
            } 
        }

        /// <summary>
        /// A name that ends in neither suffix comes back unchanged; TrimEnd removes the space that
        /// GetDisplayName put before the suffix.
        /// </summary>
        public static string GetBareName(string displayName)
        {
            var bareName = displayName;
            if (displayName.EndsWith(Resources.Node_Disabled))
            {
                var length = Resources.Node_Disabled.Length;
                bareName = displayName.Substring(0, displayName.Length - length).TrimEnd();
            }
            if (displayName.EndsWith(Resources.Node_Enabled))
            {
                var length = Resources.Node_Enabled.Length;
                bareName = displayName.Substring(0, displayName.Length - length).TrimEnd();
            }
            return bareName;
        }
    }
}
