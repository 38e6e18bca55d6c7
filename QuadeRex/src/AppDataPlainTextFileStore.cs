using System.IO;
using System.Linq;

namespace QuadeRex
{
    /// <summary>
    /// Keeps small text values (one line each) in files of the user's data folder (<see cref="MvEnvironment.UserDataFolder"/>).
    /// </summary>
    public static class AppDataPlainTextFileStore
    {
        public static string GetAppDataFilePath(string fileName)
        {
            return MvEnvironment.GetUserFilePath(fileName, false);
        }

        /// <summary>The file's first line, or null when the file does not exist.</summary>
        public static string LoadSingleLine(string fileName)
        {
            var path = GetAppDataFilePath(fileName);
            return File.Exists(path) ? File.ReadLines(path).FirstOrDefault() : null;
        }

        public static void Write(string fileName, string text)
        {
            File.WriteAllText(MvEnvironment.GetUserFilePath(fileName), text);
        }
    }
}
