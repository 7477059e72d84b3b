using System.IO;

namespace Dorveren.LN.Transfer.Utils
{
    public static class FileHelper
    {
        /// <summary>
        /// Creates a new empty file for path and returns its path. When path is taken, the name
        /// gets a number: "a.txt" becomes "a(1).txt", then "a(2).txt", so an existing file is
        /// never touched.
        /// </summary>
        public static string CreateUniqueEmptyFile(string path)
        {
            string extension = Path.GetExtension(path);
            string candidate = path;
            for (int i = 1; ; i++)
            {
                try
                {
                    // CreateNew fails when the file exists, so two writers never get the same name.
                    using (new FileStream(candidate, FileMode.CreateNew, FileAccess.Write))
                    {
                        return candidate;
                    }
                }
                catch (IOException) when (File.Exists(candidate))
                {
                    candidate = string.Format("{0}({1}){2}", path.Substring(0, path.Length - extension.Length), i, extension);
                }
            }
        }
    }
}
