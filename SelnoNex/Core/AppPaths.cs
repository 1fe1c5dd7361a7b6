using System.IO;

namespace SelnoNex.Core
{
    /// <summary>
    /// Where the program keeps its files. Root is set by the app before anything else reads it;
    /// the vault lives in "data" below it and session logs in "logs".
    /// </summary>
    internal static class AppPaths
    {
        public static string Root { get; set; } = AppContext.BaseDirectory;
        public static string DataDirectory { get { return Path.Combine(Root, "data"); } }
        public static string LogsDirectory { get { return Path.Combine(Root, "logs"); } }
    }
}
