/*
 * Tests OutlookInfoService with the program, add-in and registry entries it reads set up in a
 * TempFolder and in the local-machine registry. InstallOutlook compiles an OUTLOOK.EXE of a given
 * version and platform, registers its folder under App Paths and returns a new service each time.
 * InstallerFiles takes an .msi's version from the file's text. ProgramData points at the temp
 * folder. Dispose restores it, resets the settings it touched and deletes the four registry trees
 * the tests may write, so each test starts without them.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using Microsoft.Win32;
using Xunit;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.BLL.Services;
using ZalsaLix.Utilities.Common.Properties;

namespace ZalsaLix.Utilities.Tests
{
    public class OutlookTests : IDisposable
    {
        private const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE";
        private readonly TempFolder _folder = new TempFolder();
        /// <summary>
        /// Read while the instance is built, before the constructor replaces it.
        /// </summary>
        private readonly string _programData = Environment.GetEnvironmentVariable("ProgramData");

        public OutlookTests()
        {
            Environment.SetEnvironmentVariable("ProgramData", _folder.File("ProgramData"));
            // Detection stays off except where a test turns it on to check that GetVersion sets
            // Outlook2013OrGreater.
            Settings.Default.DoNotAutoDetectOutlookVersion = true;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ProgramData", _programData);
            Settings.Default.DoNotAutoDetectOutlookVersion = false;
            Settings.Default.ProgramsPath = null;
            foreach (var key in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths", @"SOFTWARE\WOW6432Node\Microsoft\VSTO Runtime Setup",
                                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                // Passing false makes a tree that was never created no error.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            _folder.Dispose();
        }

        /// <summary>
        /// The Windows Installer is not on Linux: the test gives the package's version.
        /// </summary>
        private class InstallerFiles : IOExtensionService
        {
            public InstallerFiles(TempFolder folder) : base(folder.Log, new FileSystem()) { }
            /// <summary>
            /// The version comes from the file's text, so writing "23.28.0" into the .msi sets the
            /// installer version.
            /// </summary>
            public override string GetMsiVersion(string path) => File.ReadAllText(path);
        }

        private OutlookInfoService InstallOutlook(string version, string platform = "anycpu")
        {
            FakeProgram.Build(_folder.File("Office/OUTLOOK.EXE"), version, platform);
            using (var key = Registry.LocalMachine.CreateSubKey(AppPaths))
            {
                // The stored folder ends with a backslash, while Path is reported without it.
                key.SetValue("Path", _folder.File("Office") + "\\");
            }
            return new OutlookInfoService(_folder.Log, new RegistryService(_folder.Log), new InstallerFiles(_folder));
        }

        [Fact]
        public void Outlook_PathVersionAndSupportRules()
        {
            var outlook = InstallOutlook("14.0.6000.1000");
            Assert.Equal(new Version(14, 0, 6000, 1000), outlook.GetVersion());
            Assert.Equal(_folder.File("Office"), outlook.Path);
            // 14.0.6000 is refused with a reason naming Service Pack 2. Below, 15.0.4500 and 13.0
            // are refused and 16.0.4266 is accepted.
            Assert.False(outlook.TestVersion());
            Assert.Contains("Service Pack 2", outlook.VersionUnsupportedReason);
            Assert.False(outlook.Is64BitOutlook);

            Assert.False(InstallOutlook("15.0.4500.1000").TestVersion());
            Assert.True(InstallOutlook("16.0.4266.1001").TestVersion());
            Assert.False(InstallOutlook("13.0.1.1").TestVersion());

            var x64 = InstallOutlook("16.0.4266.1001", "x64");
            // A 64-bit build of a supported version is still refused, and the reason names 64-bit.
            Assert.False(x64.TestVersion());
            Assert.True(x64.Is64BitOutlook);
            Assert.Contains("64-bit", x64.VersionUnsupportedReason);

            // With detection on, GetVersion sets Outlook2013OrGreater: false after a 14.0 build,
            // true after a 16.0 build.
            Settings.Default.DoNotAutoDetectOutlookVersion = false;
            InstallOutlook("14.0.7015.1000").GetVersion();
            Assert.False(Settings.Default.Outlook2013OrGreater);
            InstallOutlook("16.0.4266.1001").GetVersion();
            Assert.True(Settings.Default.Outlook2013OrGreater);
        }

        [Fact]
        public void Outlook_NotInstalledLeavesFetchAllEmpty()
        {
            var outlook = new OutlookInfoService(_folder.Log, new RegistryService(_folder.Log), new InstallerFiles(_folder));
            outlook.FetchAll();
            Assert.Null(outlook.Path);
            // With nothing registered, Path stays null and GetVersion throws.
            Assert.Throws<InvalidOperationException>(() => outlook.GetVersion());
        }

        [Fact]
        public void Outlook_VstoAddinVersionsAndInstallerComparison()
        {
            var outlook = InstallOutlook("16.0.4266.1001");
            outlook.GetVersion();
            Assert.False(outlook.IsVisualStudioToolsInstalled());
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Microsoft\VSTO Runtime Setup\v4M"))
            {
                // This DWORD set to 1 under the WOW6432Node runtime setup key is what makes
                // IsVisualStudioToolsInstalled true.
                key.SetValue("VSTOMFeature_CLR40", 1, RegistryValueKind.DWord);
            }
            Assert.True(outlook.IsVisualStudioToolsInstalled());

            // No add-in file exists yet under ProgramData, so reading its version throws.
            Assert.Throws<FileNotFoundException>(() => outlook.GetAddinVersion());
            FakeProgram.Build(_folder.File("ProgramData/Abacus/Abacus Outlook Addin/AbacusMO.exe"), "23.27.0.0");
            Assert.Equal(new Version(23, 27, 0, 0), outlook.GetAddinVersion());
            Assert.Equal("AbacusOLAddinEXE", outlook.AddinInternalName);
            Assert.False(outlook.IsAddinDllVersion);

            Settings.Default.ProgramsPath = _folder.File("Programs");
            Directory.CreateDirectory(Settings.Default.ProgramsPath);
            File.WriteAllText(Settings.Default.ProgramsPath + "/AbacusOutlookAddin.msi", "23.28.0");
            // On a 64-bit system the Uninstall entry is written under Wow6432Node.
            var uninstall = (Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node" : @"SOFTWARE") + @"\Microsoft\Windows\CurrentVersion\Uninstall\{ADDIN}";
            using (var key = Registry.LocalMachine.CreateSubKey(uninstall))
            {
                key.SetValue("DisplayName", "Abacus Outlook Add-in");
                key.SetValue("DisplayVersion", "23.27.1.WS");
            }

            Assert.Single(outlook.GetAddinInstalls());
            Assert.False(outlook.DoesAddinVersionMatchInstaller());
            // DisplayVersion "23.27.1.WS" is read as 23.27.1. The installer's 23.28.0 differs from
            // it, so the versions do not match.
            Assert.Equal(new Version(23, 27, 1), outlook.AddinDisplayVersion);
            Assert.Equal(new Version(23, 28, 0), outlook.AddinInstallerVersion);

            File.WriteAllText(Settings.Default.ProgramsPath + "/AbacusOutlookAddin.msi", "23.27.1");
            // With the installer text changed to 23.27.1, FetchAll finds the add-in current and
            // the runtime installed.
            outlook.FetchAll();
            Assert.True(outlook.AddinVersionCurrent);
            Assert.True(outlook.VstoInstalled);

            FakeProgram.Build(_folder.File("ProgramData/Abacus/Abacus Outlook Addin/AbacusMO.dll"), "23.20.0.0");
            outlook.GetAddinVersion();
            // Once a .dll is present beside the .exe, the add-in is reported under its DLL
            // internal name.
            Assert.Equal("AbacusOLAddinDLL", outlook.AddinInternalName);
        }
    }
}
