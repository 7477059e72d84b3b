/*
 * Converts log levels in both directions between the numbers 0 to 5 and the names OFF, FATAL,
 * ERROR, WARN, INFO and DEBUG, using two dictionaries that the constructor fills together. Unknown
 * inputs fall back to 0 or "OFF".
 */
using System.Collections.Generic;
namespace Dorveren.LN.Transfer.UI
{
    class LogLevelMap
    {
        private Dictionary<int, string> levelStringByInt = new Dictionary<int, string>();
        private Dictionary<string, int> levelIntbyString = new Dictionary<string, int>();
        internal LogLevelMap()
        {
            AddMapping(0, "OFF");
            AddMapping(1, "FATAL");
            AddMapping(2, "ERROR");
            AddMapping(3, "WARN");
            AddMapping(4, "INFO");
            AddMapping(5, "DEBUG");
        }

        void AddMapping(int levelNumber, string levelName)
        {
            levelStringByInt.Add(levelNumber, levelName);
            levelIntbyString.Add(levelName, levelNumber);
        }

        internal int LevelNumber(string levelName)
        {
            try {
                // The lookup is case-sensitive, so "warn" is not found and returns 0. A null name
                // throws, is caught, and also returns 0.
                return levelIntbyString[levelName];
            } catch {
                return 0;
            }
        }

        internal string LevelName(int levelNumber)
        {
            try {
                // A number outside 0 to 5, such as 7 or -1, is not found and returns "OFF".
                return levelStringByInt[levelNumber];
            } catch {
                return "OFF";
            }
        }
    }
}
