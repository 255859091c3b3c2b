/*
 * Declares a settings write for all users, with lists exposed afterwards that group users by the
 * outcome recorded for each.
 */
using System.Collections.Generic;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    public interface IGenerateAddinSettings
    {
        List<string> WriteFailedUsers { get; }
        List<string> SkippedUsers { get; }
        List<string> UserIDMissingUsers { get; }
        List<string> UserIDInvalidUsers { get; }

        void WriteSettingsAllUsers();
    }
}
