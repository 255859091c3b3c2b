/*
 * Static flags and a documents path that any code can set and read to select which operations a
 * run performs.
 */
namespace ZalsaLix.Utilities.Legacy.BLL.Statics
{
    public static class CommandLineParams
    {
        public static bool RunScanSystem { get; set; }
        public static string NewDocsPath { get; set; }
        public static bool RunDoNotDisable { get; set; }

        public static bool RunCleanInstall { get; set; }

        public static bool RunUndoForceEnable { get; set; }
        
        public static bool RunGenerateSettings { get; set; }
        
        public static bool RunBackup { get; set; }
    }
}
