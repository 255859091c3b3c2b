/*
 * Tests LawInfoService and AbacusShortcuts inside a Database temp folder. The UserProfile, AppData
 * and ProgramData variables point at subfolders of it, and a public desktop folder is made under
 * the working directory. The constructor saves the three variables, and Dispose restores them,
 * removes the link and the C: folder tree and disposes the database. xUnit creates a new instance
 * for each test, so every test starts from this setup. The tests find paths from an ini file and
 * from shortcuts, validate version, data and programs paths, and check the doc-service test, the
 * .bak password, temp purging, starting programs and the remapping of shortcuts that reach the
 * share by IP address.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using IWshRuntimeLibrary;
using Xunit;
using ZalsaLix.Utilities.Common;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.BLL.Services;
using ZalsaLix.Utilities.Common.Properties;
using ZalsaLix.Utilities.Legacy.BLL.BusinessObjects;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using File = System.IO.File;

namespace ZalsaLix.Utilities.Tests
{
    public class LawInfoTests : IDisposable
    {
        // Mono takes C:\Users\Public\Desktop as a folder under the working directory: file calls
        // as C:/Users/Public/Desktop, folder listings as one folder named C:\Users\Public\Desktop\,
        // so the second is a link to the first.
        private static readonly string PublicDesktop = Path.Combine(Environment.CurrentDirectory, "C:/Users/Public/Desktop");
        private static readonly string PublicDesktopListed = Path.Combine(Environment.CurrentDirectory, "C:\\Users\\Public\\Desktop\\");
        private readonly string[] _variables = { "UserProfile", "AppData", "ProgramData" };
        private readonly string[] _saved;
        /// <summary>
        /// Built as a field initializer, so the folder exists before the constructor body points
        /// the variables into it.
        /// </summary>
        private readonly Database _db = new Database();

        public LawInfoTests()
        {
            // Values are saved before being replaced. An unset variable is saved as null, and
            // restoring null unsets it again.
            _saved = _variables.Select(Environment.GetEnvironmentVariable).ToArray();
            foreach (var variable in _variables)
            {
                Directory.CreateDirectory(_db.Folder.File(variable));
                // Backslashes are used because the services build Windows-style paths from these
                // variables.
                Environment.SetEnvironmentVariable(variable, _db.Folder.File(variable).Replace('/', '\\'));
            }
            Directory.CreateDirectory(PublicDesktop);
            // The libc link makes the listed name reach the same folder, so shortcuts written to
            // one spelling are found under the other.
            symlink(PublicDesktop, PublicDesktopListed);
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int symlink(string target, string link);

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int unlink(string path);

        public void Dispose()
        {
            for (var i = 0; i < _variables.Length; i++)
            {
                Environment.SetEnvironmentVariable(_variables[i], _saved[i]);
            }
            unlink(PublicDesktopListed);
            // The link is removed first, then deleting the C: folder takes the desktop folder and
            // the rest of its tree.
            Directory.Delete(Path.Combine(Environment.CurrentDirectory, "C:"), true);
            _db.Dispose();
        }

        private static void Shortcut(string path, string target, string workingDirectory)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // CreateShortcut opens or creates the .lnk in memory; nothing reaches disk until Save.
            var shortcut = (IWshShortcut)new WshShell().CreateShortcut(path);
            shortcut.TargetPath = target;
            shortcut.WorkingDirectory = workingDirectory;
            shortcut.Save();
        }

        /// <summary>
        /// A SysInfoService can be passed in so a test can act on the same instance the shortcuts
        /// use, as the IP-address test does.
        /// </summary>
        private AbacusShortcuts NewShortcuts(SysInfoService sysInfo = null) =>
            new AbacusShortcuts(_db.Log, _db.FileSystem, _db.IO, sysInfo ?? new SysInfoService(_db.Log, _db.IO, new RegistryService(_db.Log)), new WshShell());

        [Fact]
        public void Paths_FromLawwinIniThenAppliedAndValidated()
        {
            var programs = _db.InstallPrograms();
            // The settings InstallPrograms stored are cleared so GetPaths must find every path by
            // itself.
            Settings.Default.VersionPath = null;
            Settings.Default.DataFolderName = null;
            Settings.Default.ProgramsPath = null;
            var ini = _db.Folder.File("UserProfile/AppData/Local/VirtualStore/Windows/lawwin.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            // The MRU list names a missing folder first and the real data folder second. The test
            // expects the real one to be chosen and split into version path and data folder name,
            // with the programs path taken from PathToExe's folder.
            File.WriteAllText(ini, $"[MRU-Directories]\r\n1={_db.Folder.Path}\\nowhere\r\n2={_db.DataPath}\r\n[Main]\r\nPathToExe={programs}\\lawwin.exe\r\n");

            _db.LawInfo.GetPaths();
            Assert.Equal("data", _db.LawInfo.LawDataFolderName);
            Assert.Equal(_db.Folder.File("v23"), _db.LawInfo.LawVersionPath.Replace('\\', '/'));
            Assert.Equal(_db.Folder.File("programs"), _db.LawInfo.LawProgramsPath.Replace('\\', '/'));

            // The found paths are copied into Settings, and validation keeps them because they
            // pass.
            _db.LawInfo.ApplyLawWinPathsToSettings();
            _db.LawInfo.ValidateSettingsPaths();
            Assert.Equal(_db.Folder.File("v23"), Settings.Default.VersionPath);
            Assert.Equal("data", Settings.Default.DataFolderName);
            Assert.True(_db.LawInfo.DataAccessSupported);
            _db.LawInfo.GetDataFolders();
            Assert.Equal(new[] { "data" }, _db.LawInfo.DataFolders);

            // A version path that does not exist is cleared to null by ValidateSettingsPaths
            // rather than raising an error.
            Settings.Default.VersionPath = _db.Folder.File("elsewhere");
            _db.LawInfo.ValidateSettingsPaths();
            Assert.Null(Settings.Default.VersionPath);
        }

        [Fact]
        public void Paths_FromShortcutsWhenNoLawwinIni()
        {
            var programs = _db.InstallPrograms();
            Shortcut(PublicDesktop + "/ZalsaLix.lnk", programs + "\\lawwin.exe", _db.DataPath);
            Shortcut(PublicDesktop + "/Other.lnk", "/bin/sh", _db.DataPath);

            // The result matches the lawwin.exe shortcut's target folder and working directory, so
            // the shortcut to /bin/sh does not displace it.
            _db.LawInfo.GetPaths();
            Assert.Equal("data", _db.LawInfo.LawDataFolderName);
            Assert.Equal(programs, _db.LawInfo.LawProgramsPath);
        }

        [Fact]
        public void Validation_OfVersionPathDataFolderAndProgramsPath()
        {
            var info = _db.LawInfo;
            // Each failure has its own message: blank input, a folder that is not found, and an
            // existing folder that does not end with v23.
            Assert.Equal("Version path is required.", Assert.Throws<ValidationException>(() => info.ValidateVersionPath(" ")).Message);
            Assert.Equal("Version path not found.", Assert.Throws<ValidationException>(() => info.ValidateVersionPath(_db.Folder.File("v22"))).Message);
            Assert.Equal("Path must end with v23", Assert.Throws<ValidationException>(() => info.ValidateVersionPath(_db.DataPath)).Message);
            // The trailing backslash is dropped. Validating also sets AbacusRoot and
            // AbacusDocsRoot to the folder above v23.
            Assert.Equal(_db.Folder.File("v23"), info.ValidateVersionPath(_db.VersionPath + "\\"));
            Assert.Equal(_db.Folder.Path, Globals.AbacusRoot);
            Assert.Equal(_db.Folder.Path, info.AbacusDocsRoot);

            // An empty name and "v24", which has no folder under the version path, both fail
            // validation.
            Assert.Throws<ValidationException>(() => info.ValidateDataFolderName(""));
            Assert.Throws<ValidationException>(() => info.ValidateDataFolderName("v24"));
            Directory.CreateDirectory(_db.VersionPath + "\\nodict\\layouts");
            // A folder with layouts but no dictionary is refused as unsupported, and the
            // dictionary path and data access flag are cleared.
            Assert.Throws<DataAccessUnsupportedException>(() => info.ValidateDataFolderName("nodict"));
            Assert.Null(info.DataDictionaryPath);
            Assert.False(info.DataAccessSupported);
            var changes = 0;
            _db.Events.GetEvent<NotifyDataPathChanged>().Subscribe(() => changes++);
            // Validating "data", the folder already configured, raises no NotifyDataPathChanged
            // event.
            info.ValidateDataFolderName("data");
            Assert.Equal(0, changes);
            Assert.EndsWith("abacus.add", info.DataDictionaryPath);

            Assert.Equal("Path does not contain lawwin.exe", Assert.Throws<ValidationException>(() => info.ValidateProgramsPath(_db.Folder.Path)).Message);
            _db.InstallPrograms();
            Assert.True(info.DataAccessSupported);
            // AbacusVersion is the exe's informational version. Installing a 23.3 build throws and
            // turns data access off again.
            Assert.Equal("23.22a", info.AbacusVersion);
            Assert.Throws<DataAccessUnsupportedException>(() => _db.InstallPrograms("23.3"));
            Assert.False(info.DataAccessSupported);
        }

        [Fact]
        public void Installation_DocServiceBakPasswordPurgeAndStartingPrograms()
        {
            var programs = _db.InstallPrograms();
            FakeProgram.Build(_db.Folder.File("programs/AbacusA.exe"), "23.22");
            // Validating the version path sets AbacusRoot, under which the settings folder holding
            // Abacus.ini is made.
            _db.LawInfo.ValidateVersionPath(_db.VersionPath);

            Directory.CreateDirectory(_db.Folder.File("settings"));
            File.WriteAllText(_db.Folder.File("settings/Abacus.ini"), "[DocService]\r\nFolders=\\\\server\\docs\\data\\\r\n");
            // The doc service counts as enabled when a Folders entry ends in the data folder name:
            // ...\data\ matches, ...\other does not.
            Assert.True(_db.LawInfo.IsDocServiceEnabled());
            File.WriteAllText(_db.Folder.File("settings/Abacus.ini"), "[DocService]\r\nFolders=\\\\server\\docs\\other\r\n");
            Assert.False(_db.LawInfo.IsDocServiceEnabled());

            var password = _db.LawInfo.GetBAKPassword();
            var today = DateTime.Today.ToString("yyyyMMdd");
            // Each of today's eight yyyyMMdd digits is shifted by 21 plus its index, so a '2' in
            // first place (code 50) becomes code 71, 'G'.
            Assert.Equal(new string(Enumerable.Range(0, 8).Select(i => (char)(today[i] + 21 + i)).ToArray()), password);

            var temp = _db.DataPath + "\\ALROTemp";
            Directory.CreateDirectory(temp + "\\old");
            Directory.CreateDirectory(temp + "\\new");
            File.WriteAllText(temp + "\\law1.adt", "");
            // The folder is aged 31 days. After the purge only the recent folder remains, so the
            // loose file is removed as well.
            Directory.SetLastWriteTime(temp + "\\old", DateTime.Now.AddDays(-31));
            _db.LawInfo.PurgeOldTempFiles();
            Assert.Equal(new[] { "new" }, Directory.GetFileSystemEntries(temp).Select(Path.GetFileName));

            _db.LawInfo.StartZalsaLix();
            Directory.CreateDirectory(_db.DataPath + "\\Accounting");
            _db.LawInfo.StartAccounting();
            // Each program writes started.txt into its working directory, so the data folder and
            // the Accounting folder prove both starts. The wait allows up to 20 seconds.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(_db.DataPath + "\\started.txt") && File.Exists(_db.DataPath + "\\Accounting\\started.txt"), 20000));

            // Without the settings the paths are built from, the start is refused with its reason.
            Settings.Default.DataFolderName = null;
            // With DataFolderName cleared, the refusal names the Data Path. With ProgramsPath
            // emptied as well, the message names the Programs Path.
            Assert.Contains("Data Path", Assert.Throws<InvalidOperationException>(() => _db.LawInfo.StartZalsaLix()).Message);
            Settings.Default.ProgramsPath = "";
            Assert.Contains("Programs Path", Assert.Throws<InvalidOperationException>(() => _db.LawInfo.StartZalsaLix()).Message);
        }

        [Fact]
        public void Shortcuts_FoundOnDesktopsAndStartMenusWithTheirPaths()
        {
            var programs = _db.InstallPrograms();
            Shortcut(PublicDesktop + "/ZalsaLix.lnk", programs + "\\lawwin.exe", _db.DataPath);
            Shortcut(_db.Folder.File("UserProfile/Desktop/Accounting.lnk"), programs + "\\AbacusA.exe", _db.DataPath + "\\Accounting");
            Shortcut(_db.Folder.File("AppData/Microsoft/Windows/Start Menu/Programs/Abacus/Abacus Law.lnk"), programs + "\\lawwin.exe", _db.Folder.Path);
            Shortcut(_db.Folder.File("ProgramData/Microsoft/Windows/Start Menu/Programs/Abacus/Not Abacus.lnk"), programs + "\\lawwin.exe", _db.DataPath);

            var shortcuts = NewShortcuts();
            // With CheckAccountingShortcuts on, the desktop Accounting shortcut is counted too.
            // The start-menu shortcut named Not Abacus is not, which leaves three.
            shortcuts.CheckAccountingShortcuts = true;
            shortcuts.GetAbacusPaths();
            Assert.Equal(3, shortcuts.Paths.Count);
            Assert.Equal(3, shortcuts.Shortcuts.Count);
            Assert.Equal(programs, shortcuts.ProgramsPath);
            Assert.Equal(_db.DataPath, shortcuts.DataPath);
            // No shortcut uses an IP address, so the check returns null.
            Assert.Null(shortcuts.TestMappedviaIPAddress());

            Directory.Delete(PublicDesktop, true);
            // Without the public desktop folder, GetPaths throws ValueNotFoundException. The
            // folder is recreated afterwards.
            Assert.Throws<ValueNotFoundException>(() => NewShortcuts().GetPaths());
            Directory.CreateDirectory(PublicDesktop);
        }

        [Fact]
        public void Shortcuts_MappedViaIPAddressAreFoundAndRemappedToTheServerName()
        {
            _db.InstallPrograms();
            // \\127.0.0.1\<temp folder>\... names the test's own folder by address; \\tmp\<temp folder>
            // is the same folder by name, as Linux reads a doubled leading slash.
            var share = Path.GetFileName(_db.Folder.Path);
            Directory.CreateDirectory(_db.VersionPath + "\\my data");
            Shortcut(PublicDesktop + "/ZalsaLix.lnk", $@"\\127.0.0.1\{share}\programs\lawwin.exe", $@"\\127.0.0.1\{share}\v23\my data");
            var sysInfo = new SysInfoService(_db.Log, _db.IO, new RegistryService(_db.Log));
            // AbacusRoot is static, so it is restored in finally even when an assertion fails.
            var root = Globals.AbacusRoot;
            try
            {
                // The root is set to the by-name form, which is what the remap puts in place of
                // the loopback address.
                Globals.AbacusRoot = $@"\\tmp\{share}";
                var shortcuts = NewShortcuts(sysInfo);
                Assert.Contains("ZalsaLix.lnk", shortcuts.TestMappedviaIPAddress());

                sysInfo.IsRunningAsAdministrator();
                // The fix runs after the administrator check, on the same SysInfoService instance
                // the shortcuts were built with.
                shortcuts.FixMappedviaIPAddress();

                var fixedShortcut = (IWshShortcut)new WshShell().CreateShortcut(PublicDesktop + "/ZalsaLix.lnk");
                // Only the address prefix is replaced, in both the target and the working
                // directory. The rest, including the space in "my data", is kept.
                Assert.Equal($@"\\tmp\{share}\programs\lawwin.exe", fixedShortcut.TargetPath);
                Assert.Equal($@"\\tmp\{share}\v23\my data", fixedShortcut.WorkingDirectory);
                Assert.Null(NewShortcuts(sysInfo).TestMappedviaIPAddress());
            }
            finally
            {
                Globals.AbacusRoot = root;
            }
        }
    }
}
