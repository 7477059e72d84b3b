using System;
using System.Text.RegularExpressions;

namespace Dorveren.LN.Transfer
{
    /// <summary>
    /// Splits a command line into the executable and the rest. A quoted executable may contain
    /// spaces; if nothing matches, both parts stay empty.
    /// </summary>
    public class CommandLine
    {
        private string command;
        private string arguments;

        public string Command { get { return command; } }
        public string Arguments { get { return arguments; } }

        public CommandLine(string commandLine)
        {
            ParseCommandLine(commandLine);
        }
        
        public CommandLine(string command, string arguments)
        {
            // Null values are stored as empty strings, so Command and Arguments are never null.
            this.command = command != null ? command : String.Empty;
            this.arguments = arguments != null ? arguments : String.Empty;
        }

        private void ParseCommandLine(string commandLine)
        {
            command = String.Empty;
            arguments = String.Empty;

            // Initialise regex objects. Regex.Match will return result if there is any match of the regex pattern against the string.

            // quotedCmdNoArgs
            // > check whether value starts and ends with '"'.
            Match match = quotedCmdNoArgs.Match(commandLine);
            // The patterns are tried in order: first the forms with no arguments, then the forms
            // with arguments, so a single token is never split.
            if (match.Success)
            {
                command = match.Groups[1].Value; // within a match, Groups[0] is the complete string (same as Value) and Groups[1] is 1st group, i.e. contents within '"'s.
                return;
            }

            // normalCmdNoArgs
            // > check whether value consists of nonspaces only, i.e. '\S+'.
            match = normalCmdNoArgs.Match(commandLine);
            if (match.Success)
            {
                command = match.Groups[1].Value; // within a match, Groups[0] is the complete string (same as Value) and Groups[1] is 1st group, i.e. nonspaces.
                return;
            }

            // quotedCmdWithArgs
            // check whether value has format '(^\"[^\"]+\")[\s]+(.*)'
            match = quotedCmdWithArgs.Match(commandLine);
            if (match.Success)
            {
                // The quotes are removed here; ToString adds them back when the command contains a
                // space.
                command = match.Groups[1].Value; // within a match, Groups[1] is 1st group, i.e. contents within '"'s.
                arguments = match.Groups[2].Value; // within a match, Groups[2] is 2nd group, i.e. everything after '"'s and space.
                return;
            }

            // normalCmdWithArgs
            // check whether value has format '(^[\S]+)[\s]+(.*)'
            match = normalCmdWithArgs.Match(commandLine);
            if (match.Success)
            {
                command = match.Groups[1].Value; // within a match, Groups[1] is 1st group, i.e. nonspaces.
                arguments = match.Groups[2].Value; // within a match, Groups[2] is 2nd group, i.e. everything after space.
                return;
            }
        }

        #region regex matching

        // [] encloses a list of characters, i.e [^"] matches any character except '"'.    
        // + means 'one or more of the previous item', i.e. [^"]+ matches a sequence of characters without '"'s.
        // \s is a special character that means any white space character, i.e. [\s]+ matches any sequence of white space characters, such as spaces or tabs.
        private static Regex quotedCmdNoArgs = new Regex("^\"([^\"]+)\"$", RegexOptions.None);
        private static Regex quotedCmdWithArgs = new Regex("^\"([^\"]+)\"[\\s]+(.*)$", RegexOptions.None);
        private static Regex normalCmdNoArgs = new Regex(@"^(\S+)$", RegexOptions.None);
        private static Regex normalCmdWithArgs = new Regex(@"^([\S]+)[\s]+(.*)$", RegexOptions.None);
        #endregion

        public override string ToString()
        {
            // A command containing spaces is surrounded by quotes.
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            // The command is wrapped in quotes only when it contains a space, so parsing the
            // result gives back the same Command and Arguments.
            bool hasSpaces = command.Contains(" ");
            if (hasSpaces)
            {
                result.Append('\"');
            }
            result.Append(command);
            if (hasSpaces)
            {
                result.Append('\"');
            }
            if (!String.IsNullOrEmpty(arguments))
            {
                result.Append(' ').Append(arguments);
            }
            return result.ToString();
        }
    }
}
