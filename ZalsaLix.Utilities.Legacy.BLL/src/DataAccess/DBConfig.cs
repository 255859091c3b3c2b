/*
 * Process-wide static settings for database access: credentials, an encryption flag, the last data
 * path, and backup-warning and multithreading flags, visible to all code.
 */
namespace ZalsaLix.Utilities.Legacy.BLL.DataAccess
{
    public static class DBConfig
    {
        public static string Username { get; set; } = "<db-username>";


        public static string Password { get; set; } = "<db-password>";


        public static bool IsDatabaseEncrypted { get; set; }


        public static string LastDataPath { get; set; }


        public static bool BackupWarned { get; set; }


        public static bool MultiThread  { get; set; }
    }
}
