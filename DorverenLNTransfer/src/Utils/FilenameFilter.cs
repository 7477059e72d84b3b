using System.Text.RegularExpressions;

namespace Dorveren.LN.Transfer.Utils
{
    /// <summary>
    /// Accepts a file by its name, the part after the last '/' or '\'. A plain expression is a
    /// wildcard pattern ('*' any text, '?' one character) for the whole name; a regular
    /// expression only has to match somewhere in the name.
    /// </summary>
    public class FilenameFilter
    {
        public static readonly FilenameFilter ACCEPT_ALL_FILTER = new FilenameFilter("*", false, false);

        private readonly Regex regex;

        public string Pattern { get; private set; }

        public FilenameFilter(string expression, bool caseSensitive, bool regex)
        {
            Pattern = expression;
            string pattern = regex ? expression : "^" + Regex.Escape(expression).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            this.regex = new Regex(pattern, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        }

        public bool Accept(string path)
        {
            string name = path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            return regex.IsMatch(name);
        }
    }
}
