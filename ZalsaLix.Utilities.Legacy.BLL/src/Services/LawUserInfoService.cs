/*
 * Finds two values for a Windows user in the legacy app's lawwin.ini, which sits in the
 * VirtualStore folder under the user's profile path. GetUserDataPath reads the first MRU directory
 * and accepts it only if that directory has a layouts subfolder. GetAbacusUserID tries the INI
 * keys first. If no ID is found and data access is supported, it falls back to the users
 * repository and matches by SID, then by email, then by first and last name. It writes each result
 * onto the passed WindowsUser as it goes. The class keeps no state apart from its injected
 * services.
 */
using ZalsaLix.Utilities.Common.BLL.Interfaces;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Common.Models;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using ZalsaLix.Utilities.Legacy.Models;
using System;
using System.Linq;
using System.Security.Principal;

namespace ZalsaLix.Utilities.Legacy.BLL.Services
{
    public class LawUserInfoService : ILawUserInfoService
    {
        private readonly ILoggingService _log;
        private readonly IIOExtensionService _ioExtensions;
        private readonly IIniService _ini;
        private readonly IWinUserInfoService _winUserInfo;
        private readonly ILawInfoService _lawInfo;
        private readonly IUsersRepository _lawUsers;

        public LawUserInfoService(ILoggingService logger,
                                  IIOExtensionService ioExtensions,
                                  IIniService iniService,
                                  IWinUserInfoService winUserInfo,
                                  ILawInfoService lawInfo,
                                  IUsersRepository lawUsers)
        {
            _log = logger;
            _ioExtensions = ioExtensions;
            _ini = iniService;
            _lawInfo = lawInfo;
            _lawUsers = lawUsers;
            _winUserInfo = winUserInfo;
        }

        /// <summary>
        /// Obtains the path as recorded in the Window INI file from the passed ImagePath string.
        /// </summary>
        /// <param name="imagePath"></param>
        public string GetUserDataPath(string imagePath)
        {
            _log.WriteMethod();
            // The INI path is built from imagePath by plain concatenation; for example,
            // C:\Users\someone becomes
            // C:\Users\someone\AppData\Local\VirtualStore\Windows\lawwin.ini.
            string iniPath = $@"{imagePath}\AppData\Local\VirtualStore\Windows\lawwin.ini";

            if (_ioExtensions.FileExists(iniPath))
            {
                string iniPathName = _ini.Read(iniPath, key: "1", section: "MRU-Directories");

                if (!string.IsNullOrWhiteSpace(iniPathName))
                {
                    // A non-empty value is accepted only when it has a layouts subfolder;
                    // otherwise a warning is logged and control falls through to the null return.
                    if (_ioExtensions.DirectoryExists($@"{iniPathName}\layouts"))
                    {
                        _log.Write($"Data path found from MRU-Directories->1 in lawwin.ini (at {iniPath}): {iniPathName}", LogLevel.Info);
                        return iniPathName;
                    }
                    else
                    {
                        _log.Write($"Data path from lawwin.ini at: {iniPath} does not exist or is not an ZalsaLix data path. Path: {iniPathName}", LogLevel.Warning);
                    }
                }
                else
                {
                    _log.Write($"Data path was not found at MRU-Directories->1 in lawwin.ini at: {iniPath}", LogLevel.Warning);
                }
            }
            else
            {
                _log.Write($"lawwin.ini was not found at: {iniPath}", LogLevel.Warning);
            }

            // Every failure path ends here: a missing file, a blank MRU entry, or a path without
            // layouts. Callers must therefore handle null.
            return null;
        }
        
        /// <summary>
        /// Load and set the ZalsaLix user ID to the UserInfo's ID property, provided a ImagePath exists in the WindowsUser object. Populates the WindowsUser
        /// </summary>
        /// <param name="user"></param>
        /// <returns>Abacus ID drawn from the legacy app's INI file - or string.Empty if the file or the value was not found</returns>
        public string GetAbacusUserID(WindowsUser user)
        {
            _log.WriteMethod();
            // This uses the same VirtualStore path scheme as GetUserDataPath, taken from
            // user.ImagePath.
            string iniPath = $@"{user.ImagePath}\AppData\Local\VirtualStore\Windows\lawwin.ini";

            if (_ioExtensions.FileExists(iniPath))
            {
                // AutoLogOn overwrites any ID already on the user, and LastUser is read only when
                // AutoLogOn is blank. If the file is missing, the user's existing AbacusUserID is
                // kept as is.
                user.AbacusUserID = _ini.Read(iniPath, key: "AutoLogOn", section: "Main");

                if (string.IsNullOrWhiteSpace(user.AbacusUserID))
                {
                    user.AbacusUserID = _ini.Read(iniPath, key: "LastUser", section: "Msgs");
                }
                else
                {
                    _log.WriteUser("ZalsaLix user ID obtained from Main->AutoLogOn in lawwin.ini: " + user.AbacusUserID, user.DomainAndUser);
                }
            }
            // The repository is consulted only when no ID is set yet and data access is supported.
            // Otherwise the else branch below runs, and that branch also covers an ID taken from
            // AutoLogOn or one that was already on the user.
            if (string.IsNullOrWhiteSpace(user.AbacusUserID) && _lawInfo.DataAccessSupported)
            {
                // The user list is loaded once and reused for the SID, email and name lookups that
                // follow.
                var lawUsers = _lawUsers.GetUsers();
                LawUser lawUser = lawUsers.Where(u => u.SID == user.SID).FirstOrDefault();

                if (lawUser != null)
                {
                    user.AbacusUserID = lawUser.ID;
                }
                if (string.IsNullOrWhiteSpace(user.AbacusUserID))
                {
                    if (string.IsNullOrWhiteSpace(user.EmailAddress))
                    {
                        // EmailAddress is checked again after this call, so any value the call
                        // sets on the user is used for the email lookup.
                        _winUserInfo.GetUserPrincipalInfo(user);
                    }
                    if (!string.IsNullOrWhiteSpace(user.EmailAddress))
                    {
                        // String == is an ordinal, case-sensitive comparison, so the email must
                        // match exactly; the first match wins.
                        lawUser = lawUsers.Where(u => u.Email == user.EmailAddress).FirstOrDefault();

                        if (lawUser != null)
                        {
                            user.AbacusUserID = lawUser.ID;

                            _log.WriteUser("ZalsaLix user ID obtained from EMAILADDR in lawusers: " + user.AbacusUserID, user.DomainAndUser);
                        }
                    }
                    // The name match runs only when LastName is non-blank. Both names are compared
                    // ignoring case, so "doe"/"JANE" matches "Doe"/"Jane", and the first such user
                    // wins.
                    if (string.IsNullOrWhiteSpace(user.AbacusUserID) && !string.IsNullOrWhiteSpace(user.LastName))
                    {
                        lawUser = lawUsers.Where(u => string.Equals(u.LastName, user.LastName, StringComparison.OrdinalIgnoreCase) && string.Equals(u.FirstName, user.FirstName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                        if (lawUser != null)
                        {
                            user.AbacusUserID = lawUser.ID;

                            _log.WriteUser("ZalsaLix user ID obtained from LASTNAME & FIRSTNAME in lawusers: " + user.AbacusUserID, user.DomainAndUser);
                        }
                    }
                }
                else
                {
                    _log.WriteUser("ZalsaLix user ID obtained from ADSID in lawusers: " + user.AbacusUserID, user.DomainAndUser);
                }
            }
            else
            {
                _log.WriteUser("ZalsaLix user ID obtained from Msgs->LastUser in lawwin.ini: " + user.AbacusUserID, user.DomainAndUser);
            }

            if (string.IsNullOrWhiteSpace(user.AbacusUserID))
            {
                _log.WriteUser("ZalsaLix user ID could not be found, and will need to be specified manually.", user.DomainAndUser, LogLevel.Warning);
            }

            // The returned value is the same one now stored on the user, and it may be null or
            // empty after the warning above.
            return user.AbacusUserID;
        }
    }
}
