/*
 * Tests the Windows user services against profiles written into the registry's ProfileList and
 * into folders under the Database test folder. SID lookup and the terminal-server check are
 * replaced by the nested Profiles and Machine classes. CreateProfiles builds four usable profiles
 * plus entries that must be left out, then lists the users and finds the current one. The tests
 * cover user listing and default selection, loading and unloading hives, finding a user's data
 * path and user ID, and writing add-in settings. Registry keys and Settings outlive a test, so
 * every test that touches them calls Cleanup in finally.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.BLL.Services;
using ZalsaLix.Utilities.Common.Models;
using ZalsaLix.Utilities.Common.Properties;
using ZalsaLix.Utilities.Legacy.BLL.Repositories;
using ZalsaLix.Utilities.Legacy.BLL.Services;
using ZalsaLix.Utilities.Legacy.BLL.SharedUtilities;

namespace ZalsaLix.Utilities.Tests
{
    public class UserTests
    {
        private const string ProfileList = @"Software\Microsoft\Windows NT\CurrentVersion\ProfileList";
        /// <summary>
        /// Each profile's SID is this prefix followed by a relative number, for example Domain +
        /// 1001.
        /// </summary>
        private const string Domain = "S-1-5-21-111111111-2222222222-333333333-";

        /// <summary>
        /// SID lookup is Windows-only: the test gives each SID's account.
        /// </summary>
        private class Profiles : WinUserInfoService
        {
            public Dictionary<string, string> Accounts { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public Profiles(Database db, SysInfoService sysInfo) : base(db.Log, db.IO, new RegistryService(db.Log), sysInfo) { }

            public override string[] GetUsername(string sid) => Accounts[sid].Split('\\');
        }

        /// <summary>
        /// WMI is Windows-only: the test says whether this is a terminal server.
        /// </summary>
        private class Machine : SysInfoService
        {
            private readonly bool _terminalServer;
            public Machine(Database db, bool terminalServer) : base(db.Log, db.IO, new RegistryService(db.Log)) { _terminalServer = terminalServer; }
            public override bool IsTerminalServicesEnabled() => _terminalServer;
        }

        /// <summary>
        /// Builds one profile: a folder with an empty NTUser.dat, an optional lawwin.ini under
        /// VirtualStore whose write time is moved back iniAgeDays days, a ProfileImagePath in the
        /// registry with backslashes, and the SID's account. Returns the SID.
        /// </summary>
        private static string AddProfile(Database db, Profiles profiles, int rid, string user, string lawwinIni = null, int iniAgeDays = 0)
        {
            var sid = Domain + rid;
            var image = db.Folder.File("Users/" + user);
            Directory.CreateDirectory(image + "/AppData/Local/VirtualStore/Windows");
            File.WriteAllText(image + "/NTUser.dat", "");
            if (lawwinIni != null)
            {
                var ini = image + "/AppData/Local/VirtualStore/Windows/lawwin.ini";
                File.WriteAllText(ini, lawwinIni);
                File.SetLastWriteTime(ini, DateTime.Now.AddDays(-iniAgeDays));
            }
            using (var key = Registry.LocalMachine.CreateSubKey(ProfileList + "\\" + sid))
            {
                key.SetValue("ProfileImagePath", image.Replace('/', '\\'));
            }
            profiles.Accounts[sid] = Environment.UserDomainName + "\\" + user;
            return sid;
        }

        private static Profiles CreateProfiles(Database db, bool terminalServer = false)
        {
            var sysInfo = new Machine(db, terminalServer);
            // GetEnvironment runs on the SysInfoService before Profiles is built with it.
            sysInfo.GetEnvironment();
            var profiles = new Profiles(db, sysInfo);
            // Only the current user's ini sets AutoLogOn; ann's ini leaves it blank, gives
            // LastUser AN and lists this database's data path.
            AddProfile(db, profiles, 1001, Environment.UserName, "[Main]\r\nAutoLogOn=RT\r\n");
            AddProfile(db, profiles, 1002, "ann", $"[Main]\r\nAutoLogOn=\r\n[Msgs]\r\nLastUser=AN\r\n[MRU-Directories]\r\n1={db.DataPath}\r\n");
            // bob's ini is 60 days old and cy has none. Neither is expected among the active
            // users.
            AddProfile(db, profiles, 1006, "bob", "[Main]\r\n", iniAgeDays: 60);
            AddProfile(db, profiles, 1007, "cy");
            // No ProfileImagePath, an image named powershell, an account missing from Accounts,
            // and a SID outside the domain prefix. As checked later, none of these appear in
            // Users.
            using (var key = Registry.LocalMachine.CreateSubKey(ProfileList + "\\" + Domain + "1003")) key.SetValue("Other", "no image path");
            using (var key = Registry.LocalMachine.CreateSubKey(ProfileList + "\\" + Domain + "1004")) key.SetValue("ProfileImagePath", @"C:\Users\powershell");
            using (var key = Registry.LocalMachine.CreateSubKey(ProfileList + "\\" + Domain + "1005")) key.SetValue("ProfileImagePath", @"C:\Users\unknown");
            using (var key = Registry.LocalMachine.CreateSubKey(ProfileList + "\\S-1-5-18")) key.SetValue("ProfileImagePath", @"C:\Windows\system32");
            profiles.GetWindowsUsers();
            profiles.CheckCurrentUser();
            return profiles;
        }

        private static void Cleanup()
        {
            // Removes the whole Windows NT key tree, without throwing if it is missing, and clears
            // the saved selection so the next test starts empty.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows NT", false);
            Settings.Default.SelectedUsers = null;
        }

        [Fact]
        public void WinUsers_ProfilesCurrentUserAndDefaultSelection()
        {
            using (var db = new Database())
            {
                try
                {
                    var profiles = CreateProfiles(db);
                    Assert.Equal(new[] { "ann", "bob", "cy", Environment.UserName }, profiles.Users.Select(u => u.Username));
                    // Only ann and the current user count as active.
                    Assert.Equal(new[] { "ann", Environment.UserName }, profiles.GetActiveUsers().Select(u => u.Username));
                    Assert.Equal(Environment.UserName, profiles.CurrentUser.Username);

                    profiles.SelectDefaultUsers();
                    // On a machine that is not a terminal server, the default selection is just
                    // the current user.
                    Assert.Equal(new[] { profiles.CurrentUser }, profiles.SelectedUsers);
                    Assert.Equal(1, profiles.SelectedUsersCount);

                    var terminal = CreateProfiles(db, terminalServer: true);
                    terminal.SelectDefaultUsers();
                    // On a terminal server, the default is the active users, joined with a comma
                    // and a space.
                    Assert.Equal("ann, " + Environment.UserName, terminal.SelectedUsersString);

                    Settings.Default.SelectedUsers = new StringCollection { Environment.UserDomainName + "\\bob" };
                    terminal.SelectDefaultUsers();
                    Assert.Equal("bob", terminal.SelectedUsers.Single().Username);
                    // bob is expected to be outside the ApcUtil domain as IsUserInApcUtilDomain
                    // judges it.
                    Assert.False(terminal.IsUserInApcUtilDomain(terminal.SelectedUsers.Single()));
                }
                finally
                {
                    Cleanup();
                }
            }
        }

        [Fact]
        public void WinUsers_LoadAndUnloadAllReportTheUsersThatFailed()
        {
            using (var db = new Database())
            {
                try
                {
                    var profiles = CreateProfiles(db, terminalServer: true);
                    profiles.SelectDefaultUsers();
                    // Loading and unloading the two selected users are each expected to return
                    // their names.
                    Assert.Equal(new[] { "ann", Environment.UserName }, profiles.LoadAllUsers());
                    Assert.Equal(new[] { "ann", Environment.UserName }, profiles.UnloadAllUsers());

                    File.Delete(db.Folder.File("Users/ann/NTUser.dat"));
                    var loadFailed = Assert.Throws<OperationFailedException>(() => profiles.LoadAllUsers());
                    // Without ann's NTUser.dat the load fails, and the message ends with her name.
                    Assert.EndsWith(": ann", loadFailed.Message);

                    // A key of the registry itself, not a loaded hive, cannot be unloaded.
                    Registry.Users.CreateSubKey(Domain + "1002").Close();
                    var unloadFailed = Assert.Throws<OperationFailedException>(() => profiles.UnloadAllUsers());
                    Assert.Contains("ann", unloadFailed.Message);
                    Registry.Users.DeleteSubKeyTree(Domain + "1002");
                }
                finally
                {
                    Cleanup();
                }
            }
        }

        [Fact]
        public void LawUsers_DataPathAndUserIDFromLawwinIniThenLawusers()
        {
            using (var db = new Database())
            {
                db.InstallPrograms();
                // After InstallPrograms, data access is expected to be supported.
                Assert.True(db.LawInfo.DataAccessSupported);
                db.Create("lawusers", "[OPERATOR] char(5), [FIRSTNAME] char(20), [LASTNAME] char(20), [EMAILADDR] char(50), [ADSID] char(60)",
                    $"'SD', 'Sid', 'User', 'sid@x', '{Domain}1'", "'EM', 'Em', 'Ail', 'em@x', ''", "'NM', 'Na', 'Me', '', ''");
                // No WinUserInfoService is passed; the lookups in this test are expected to work
                // without one.
                var lawUsers = new LawUserInfoService(db.Log, db.IO, new IniService(db.Log), null, db.LawInfo, new UsersRepository(db.Log, db.Connection, db.Tables));
                var image = db.Folder.File("Users/ann");
                Directory.CreateDirectory(image + "/AppData/Local/VirtualStore/Windows");
                var ini = image + "/AppData/Local/VirtualStore/Windows/lawwin.ini";

                // With no lawwin.ini there is no data path.
                Assert.Null(lawUsers.GetUserDataPath(image));
                File.WriteAllText(ini, $"[MRU-Directories]\r\n1={db.DataPath}\r\n[Main]\r\nAutoLogOn=AU\r\n[Msgs]\r\nLastUser=LU\r\n");
                Assert.Equal(db.DataPath, lawUsers.GetUserDataPath(image));
                // AutoLogOn AU takes precedence over LastUser LU.
                Assert.Equal("AU", lawUsers.GetAbacusUserID(new WindowsUser("D", "ann", Domain + "9", image)));
                File.WriteAllText(ini, "[Msgs]\r\nLastUser=LU\r\n");
                // With no [Main] section, LastUser is used.
                Assert.Equal("LU", lawUsers.GetAbacusUserID(new WindowsUser("D", "ann", Domain + "9", image)));

                var nowhere = db.Folder.File("Users/none");
                // Without an ini, lawusers is searched. SID Domain+1 matches SD's ADSID.
                Assert.Equal("SD", lawUsers.GetAbacusUserID(new WindowsUser("D", "u", Domain + "1", nowhere)));
                // An e-mail match on em@x gives EM.
                Assert.Equal("EM", lawUsers.GetAbacusUserID(new WindowsUser("D", "u", Domain + "2", nowhere) { EmailAddress = "em@x" }));
                // With no e-mail match, first and last names are matched regardless of case: na
                // and ME match NM's Na Me.
                Assert.Equal("NM", lawUsers.GetAbacusUserID(new WindowsUser("D", "u", Domain + "3", nowhere) { EmailAddress = "no@x", FirstName = "na", LastName = "ME" }));
                // No SID, e-mail or name matches, so the result is null.
                Assert.Null(lawUsers.GetAbacusUserID(new WindowsUser("D", "u", Domain + "4", nowhere) { EmailAddress = "no@x" }));
            }
        }

        [Fact]
        public void AddinSettings_WrittenIntoLoadedUsersOrReportedAsSkippedMissingOrInvalid()
        {
            using (var db = new Database())
            {
                try
                {
                    db.InstallPrograms();
                    db.Create("lawusers", "[OPERATOR] char(5), [FIRSTNAME] char(20), [LASTNAME] char(20), [EMAILADDR] char(50), [ADSID] char(60)",
                        "'AN', 'Ann', 'A', 'ann@x', ''", "'RT', 'Root', 'R', 'root@x', ''");
                    var profiles = CreateProfiles(db, terminalServer: true);
                    // On a terminal server, ann and the current user are selected; their user IDs,
                    // AN and RT, both exist in lawusers.
                    profiles.SelectDefaultUsers();
                    var registry = new RegistryService(db.Log);
                    var ini = new IniService(db.Log);
                    var users = new UsersRepository(db.Log, db.Connection, db.Tables);
                    var lawUsers = new LawUserInfoService(db.Log, db.IO, ini, profiles, db.LawInfo, users);
                    var addin = new GenerateAddinSettings(db.Progress, db.Events, db.Log, db.LawInfo, registry, ini, profiles, lawUsers, users);
                    Settings.Default.AddinShowLinkAndSend = true;

                    addin.WriteSettingsAllUsers();
                    // The hives are unloaded before the written file is read from ann's hive
                    // folder.
                    profiles.UnloadAllUsers();

                    var values = File.ReadAllText(db.Folder.File("Users/ann/NTUser.dat.hive/software/abacus data systems/outlookaddin/values.xml"));
                    Assert.Contains(">AN<", values);
                    // The data path is written with a trailing backslash.
                    Assert.Contains(db.DataPath + "\\", values);
                    // Progress counts one step per selected user, so 2.
                    Assert.Equal(2, db.Progress.Value);

                    var skipped = Assert.Throws<UserSkippedException>(() => addin.WriteSettingsAllUsers());
                    // With AddinOverwriteSettings still off, the second run skips both users.
                    Assert.Equal(2, addin.SkippedUsers.Count);
                    profiles.UnloadAllUsers();

                    Settings.Default.AddinOverwriteSettings = true;
                    profiles.SelectedUsers.Clear();
                    // Active Directory is not here: cy's e-mail is known, so no directory lookup is made.
                    profiles.Users.Single(u => u.Username == "cy").EmailAddress = "cy@x";
                    profiles.SelectedUsers.Add(profiles.Users.Single(u => u.Username == "cy"));
                    profiles.SelectedUsers.Add(profiles.Users.Single(u => u.Username == "bob"));
                    profiles.Users.Single(u => u.Username == "bob").AbacusUserID = "ZZ";
                    var refused = Assert.Throws<UserSkippedException>(() => addin.WriteSettingsAllUsers());
                    // cy has no ini and no lawusers row with cy@x, so cy is reported as having no
                    // user ID.
                    Assert.Contains("cy", string.Join(",", addin.UserIDMissingUsers));
                    // bob's forced ID ZZ is not in lawusers, so bob is reported as invalid.
                    Assert.Contains("bob", string.Join(",", addin.UserIDInvalidUsers));
                }
                finally
                {
                    // These settings outlive the test, so they are reset here whatever the
                    // outcome.
                    Settings.Default.AddinShowLinkAndSend = false;
                    Settings.Default.AddinOverwriteSettings = false;
                    Cleanup();
                }
            }
        }
    }
}
