using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ZalsaLix.Utilities.Common
{
    /// <summary>
    /// Process-wide values shared by every library of the utility.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// The running program's file name without its extension; the database lists this
        /// program's connections under it, with ".exe".
        /// </summary>
        public static string AppShortName { get; } = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule.FileName);

        public static string AppTitle { get; } = "ZalsaLix Utilities";

        /// <summary>
        /// File name of the main program, found in the programs path.
        /// </summary>
        public static string MainAbacusExeName { get; } = "lawwin.exe";

        /// <summary>
        /// Root folder of the installation; LawInfoService sets it from the version path.
        /// </summary>
        public static string AbacusRoot { get; set; }

        /// <summary>
        /// True when no user is there to answer a message box.
        /// </summary>
        public static bool Silent { get; set; }

        /// <summary>
        /// The answer given to every message box in a silent run.
        /// </summary>
        public static bool? DefaultResult { get; set; }

        /// <summary>
        /// Set only by WinUserInfoService.CheckCurrentUser.
        /// </summary>
        public static bool Authorized { get; internal set; }

        /// <summary>
        /// Whether other users' database connections may be ended.
        /// </summary>
        public static bool AllowEndingConnections { get; set; }
    }
}
