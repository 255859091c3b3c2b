/*
 * Writes Outlook add-in settings into the registry hives of the selected Windows users under
 * HKEY_USERS. WriteSettingsAllUsers clears the four result lists and then handles each user in
 * turn: it validates the user ID, loads the hive, skips users whose OutlookOperator value is
 * already set unless overwrite is on, and calls WriteSettings. Progress advances exactly once per
 * user on every path. When the loop ends, any missing, invalid or skipped user raises
 * UserSkippedException; otherwise any write failure raises OperationFailedException. The lists
 * stay filled after the call returns or throws, so callers can read them.
 */
namespace ZalsaLix.Utilities.Legacy.BLL.SharedUtilities
{
    using System.Collections.Generic;
    using Microsoft.Win32;
    using Prism.Events;
    using ZalsaLix.Utilities.Common.BLL;
    using ZalsaLix.Utilities.Common.BLL.Interfaces;
    using ZalsaLix.Utilities.Common.Extensions;
    using ZalsaLix.Utilities.Common.Interfaces;
    using ZalsaLix.Utilities.Legacy.BLL.Base;
    using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
    using ZalsaLix.Utilities.Common.Models;

    public class GenerateAddinSettings : LegacyUtilityBase, IGenerateAddinSettings
    {
        readonly IRegistryService _registry;
        readonly IIniService _ini;
        readonly IWinUserInfoService _winUserInfo;
        readonly ILawUserInfoService _lawUserInfo;
        readonly IUsersRepository _lawUsers;
        public List<string> WriteFailedUsers { get; } = new List<string>();
        public List<string> SkippedUsers { get; } = new List<string>();
        public List<string> UserIDMissingUsers { get; } = new List<string>();
        public List<string> UserIDInvalidUsers { get; } = new List<string>();

        public GenerateAddinSettings(IProgressService progress, IEventAggregator events, ILoggingService logger,
            ILawInfoService lawInfo, IRegistryService registry, IIniService ini,
            IWinUserInfoService winUserInfo, ILawUserInfoService lawUserInfo, IUsersRepository lawUsers)
            : base(progress, events, logger, lawInfo)
        {
            _registry = registry;
            _ini = ini;
            _winUserInfo = winUserInfo;
            _lawUserInfo = lawUserInfo;
            _lawUsers = lawUsers;
            _registry.BaseKey = Registry.Users;
        }

        /// <summary>
        /// The registry stores these flags as the strings ".T." and ".F.".
        /// </summary>
        string ConvertBoolToStringForRegistry(bool value)
        {
            if (value) { return ".T."; } else { return ".F."; }
        }

        /// <summary>
        /// True maps to 1 and false to 2, never 0; the result is written as a DWord.
        /// </summary>
        int ConvertBoolToIntForRegistry(bool value)
        {
            if (value) { return 1; } else { return 2; }
        }

        public void WriteSettings(WindowsUser user)
        {
            _log.WriteMethod();
            ThrowIfCancellationRequested();

            // The path is relative to HKEY_USERS and starts with the user's SID, so the user's
            // hive must be loaded under that SID first.
            string subkey = user.SID + @"\Software\Abacus Data Systems\OutlookAddIn";
            string usersDataPath;

            if (_settings.AddinPerUserPathMatching)
            {
                // Reads the user's virtualized lawwin.ini under their profile path; an empty
                // result falls back to this machine's data path.
                usersDataPath = _ini.Read(user.ImagePath + @"\AppData\Local\VirtualStore\Windows\lawwin.ini", "1", "MRU-Directories");

                if (string.IsNullOrWhiteSpace(usersDataPath))
                {
                    usersDataPath = _lawInfo.DataPath + @"\"; // default to this PCs Law Data Dir
                }
                else
                {
                    // Trailing backslashes are collapsed to one, so "D:\Law\\" and "D:\Law" both
                    // become "D:\Law\".
                    usersDataPath = usersDataPath.TrimEnd('\\') + @"\"; // ensure we have just one trailing \
                }
            }
            else
            {
                usersDataPath = _lawInfo.DataPath + @"\"; // overwrite with this PCs Law Data Dir
            }

            _registry.BaseKey = Registry.Users;
            // AutoClose is off so the subkey stays open across all the writes, then closed once,
            // also when a write throws.
            _registry.AutoClose = false;
            try
            {
                _registry.Write(subkey, "OutlookAbacusPath", _settings.ProgramsPath + @"\lawwin.exe");
                _registry.Write(subkey, "OutlookAutoXRef", ConvertBoolToStringForRegistry(_settings.AddinAutofillLink));
                _registry.Write(subkey, "OutlookBillFromPM", ConvertBoolToStringForRegistry(_settings.AddinBillEmailsFromPM));
                _registry.Write(subkey, "OutlookDataDir", usersDataPath);
                _registry.Write(subkey, "OutlookLinkedDocsUI", ConvertBoolToStringForRegistry(_settings.AddinShowBrowse));
                // A looked-up ID is here too, as GetAbacusUserID stores it on the user.
                _registry.Write(subkey, "OutlookOperator", user.AbacusUserID);
                _registry.Write(subkey, "OutlookPickAttachments", ConvertBoolToStringForRegistry(_settings.AddinSelectAttachments));
                _registry.Write(subkey, "OutlookSaveAttachments", ConvertBoolToStringForRegistry(_settings.AddinSaveAttachments));
                _registry.Write(subkey, "OutlookShiftLink", ConvertBoolToIntForRegistry(_settings.AddinShowLinkAndSend), RegistryValueKind.DWord);
                _registry.Write(subkey, "OutlookFlushTempFiles", ".T.");
                _registry.Write(subkey, "OutlookSpawnAbacus", ".T.");
                _registry.Write(subkey, "OutlookSpellCheckAll", ".F.");
            }
            finally
            {
                _registry.CloseSubKey();
            }
            _registry.AutoClose = true;

            _log.WriteUser("Outlook add-in settings written to registry at: " + subkey, user.DomainAndUser);
        }

        /// <summary>
        /// Returns false and records the user when no ID is given and none can be looked up, or
        /// when a given ID is missing from the database user list. When data access is not
        /// supported, a given ID is accepted unchecked.
        /// </summary>
        bool ValidateUserID(WindowsUser user)
        {
            // Determine the users AbacusUserID. First check if the AbacusUserID was provided. If not for this 
            // user, see if we can look it up. Most of the time this is the only way for 
            // a per user tool to find a user id (e.g. in the UI of the app).

            if (string.IsNullOrWhiteSpace(user.AbacusUserID))
            {
                string userID = _lawUserInfo.GetAbacusUserID(user);
                if (string.IsNullOrWhiteSpace(userID))
                {
                    _log.WriteUser("Settings cannot be written because an ZalsaLix User ID was not provided.", user.DomainAndUser, LogLevel.Warning);
                    UserIDMissingUsers.Add(user.DomainAndUser);
                    return false;
                }
                else
                {
                    _log.WriteUser("ZalsaLix user ID: " + userID, user.DomainAndUser);
                    // Just log it. We can't set the set user ID, since the users property is read-only.
                }                    
            }
            else
            {
                if (_lawInfo.DataAccessSupported)
                {
                    // User IDs are loaded lazily and reused for later users; an empty list
                    // triggers a reload on each check.
                    if (_lawUsers.UserIDs == null || _lawUsers.UserIDs.Count == 0)
                    {
                        _lawUsers.GetUserIDs();
                    }

                    if (!_lawUsers.UserIDs.Contains(user.AbacusUserID))
                    {
                        _log.WriteUser("Settings cannot be written because the ZalsaLix User ID (" +
                            user.AbacusUserID + ") associated does not exist in the database.", user.DomainAndUser, LogLevel.Warning);
                        UserIDInvalidUsers.Add(user.DomainAndUser);
                        return false;
                    }
                }                
            }
            
            return true;
        }

        public void WriteSettingsAllUsers()
        {
            _log.WriteMethod();
            _log.Write("Generate Outlook Add-in Settings", LogLevel.Header);
            SkippedUsers.Clear();
            WriteFailedUsers.Clear();
            UserIDMissingUsers.Clear();
            UserIDInvalidUsers.Clear();

            // The maximum is the number of selected users, and each user adds exactly one step in
            // every branch below, so the bar ends full.
            _progress.Max = _winUserInfo.SelectedUsers.Count;
            _progress.Value = 0;

            foreach (WindowsUser user in _winUserInfo.SelectedUsers)
            {
                _progress.Operation = "Generating Outlook settings for: " + user.DomainAndUser;
                string subkey = user.SID + @"\Software\Abacus Data Systems\OutlookAddIn";

                // Users that fail validation are skipped before their hive is loaded, and progress
                // is advanced for them too.
                if (!ValidateUserID(user))
                {
                    _progress.Value++;
                    continue;
                }

                try
                {
                    // The hive is loaded from the profile path under the SID name that subkey
                    // starts with, before any read or write.
                    _registry.Load(user.ImagePath, user.SID);

                    // A non-blank OutlookOperator marks existing settings; those users are skipped
                    // unless overwriting is enabled.
                    if (!_settings.AddinOverwriteSettings && 
                        !string.IsNullOrWhiteSpace(_registry.ReadAsString(subkey, "OutlookOperator")))
                    {
                        SkippedUsers.Add(user.DomainAndUser);
                        _log.WriteUser("Writing Outlook add-in settings was skipped because this user already has settings.", 
                            user.DomainAndUser, LogLevel.Warning);
                        _progress.Value++;
                        continue;
                    }

                    WriteSettings(user);
                }
                catch (System.Exception ex)
                {
                    // Any exception from loading, reading or writing records the user as failed,
                    // and the loop moves on to the next user.
                    _log.WriteUserException("An error occurred writing Outlook add-in settings to the registry.", user.DomainAndUser, ex);
                    WriteFailedUsers.Add(user.DomainAndUser);
                }

                _progress.Value++;
            }

            if (UserIDMissingUsers.Count > 0 || UserIDInvalidUsers.Count > 0 || SkippedUsers.Count > 0)
            {
                // Starts as null; += on a null string concatenates as if empty, and the parts are
                // appended in the order missing, invalid, skipped.
                string skipMessageDetail = null;

                if (UserIDMissingUsers.Count > 0)
                {
                    skipMessageDetail += "Outlook add-in settings could not be written for the following users, because no " +
                        "ZalsaLix user ID could be detected for them: " + string.Join(", ", UserIDMissingUsers) + ". ";
                }

                if (UserIDInvalidUsers.Count > 0)
                {
                    skipMessageDetail += "Outlook add-in settings could not be written for the following users, because the " +
                        "ZalsaLix user ID provided does not exist in the lawusers table: " + string.Join(", ", UserIDInvalidUsers) + ". ";
                }
                
                if (SkippedUsers.Count > 0)
                {
                    skipMessageDetail += "Writing Outlook add-in settings was skipped for the following users because they " +
                        "already have settings: " + string.Join(", ", SkippedUsers);
                }

                // This takes precedence, so when it is thrown, write failures appear only in the
                // log and in WriteFailedUsers, not in the message.
                throw new UserSkippedException(skipMessageDetail);
            }
            else if (WriteFailedUsers.Count > 0)
            {
                throw new OperationFailedException("Writing Outlook add-in settings failed for the following users: " +
                    string.Join(", ", WriteFailedUsers) + ". View the log for more information.");
            }
        }
    }
}
