/*
 * Tests the service classes over ini files, the registry, the file system and system information,
 * each built on a TempFolder's log. IniService and RegistryService are driven directly against a
 * written ini file and per-run registry keys. IOExtensionService is checked with built
 * executables, a Z: mapping written by MapDriveZ, and shell scripts placed first on PATH.
 * SysInfoService runs through SysInfoAt, which fixes the clock and the terminal-services answer
 * and uses WindowsFiles to report a chosen kernel32.dll version. Changes to registry keys,
 * environment variables and Globals.AbacusRoot are undone in finally blocks or through Cleanup.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using ZalsaLix.Utilities.Common;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.BLL.Services;
using ZalsaLix.Utilities.Common.Properties;

namespace ZalsaLix.Utilities.Tests
{
    public class WindowsServiceTests
    {
        [Fact]
        public void Ini_TypedReadsFallBackAndWritesAndDeletes()
        {
            using (var folder = new TempFolder())
            {
                var path = folder.Path.Replace('/', '\\') + "\\lawwin.ini";
                // Section and key names are in mixed case, DataPath's value has surrounding
                // spaces, and Bad holds a value that is neither bool nor int.
                File.WriteAllText(path, "[Main]\r\nDataPath = \\\\server\\data \r\nFlag=TRUE\r\nCount=12\r\nBad=yes\r\n\r\n[Msgs]\r\nLastUser=AB\r\n");
                var ini = new IniService(folder.Log);

                // Lookup ignores the case of both key and section, and the spaces around the value
                // are trimmed.
                Assert.Equal("\\\\server\\data", ini.Read(path, "datapath", "main"));
                Assert.Equal("fallback", ini.Read(path, "Missing", "Main", "fallback"));
                Assert.True(ini.ReadAsBool(path, "Flag", "Main"));
                // "yes" is not read as a bool, so the given default true comes back; the int read
                // of Bad likewise returns its default 7.
                Assert.True(ini.ReadAsBool(path, "Bad", "Main", true));
                Assert.Equal(12, ini.ReadAsInt(path, "Count", "Main"));
                Assert.Equal(7, ini.ReadAsInt(path, "Bad", "Main", 7));
                Assert.Equal(new DateTime(2020, 1, 2), ini.ReadAsDateTime(path, "Missing", new DateTime(2020, 1, 2), "Main"));

                // Writing to section New creates it, and the stored text is read back as a date by
                // ReadAsDateTime.
                ini.Write(path, "Stamp", "2021-03-04", "Main");
                ini.Write(path, "AutoLogOn", "CD", "New");
                Assert.Equal(new DateTime(2021, 3, 4), ini.ReadAsDateTime(path, "Stamp", DateTime.MinValue, "Main"));
                Assert.True(ini.KeyExists(path, "AutoLogOn", "New"));

                // DeleteKey removes only Count, leaving Flag; DeleteSection then removes Msgs
                // while New keeps its key.
                ini.DeleteKey(path, "Count", "Main");
                Assert.False(ini.KeyExists(path, "Count", "Main"));
                Assert.True(ini.KeyExists(path, "Flag", "Main"));

                ini.DeleteSection(path, "Msgs");
                Assert.False(ini.KeyExists(path, "LastUser", "Msgs"));
                Assert.Equal("CD", ini.Read(path, "AutoLogOn", "New"));
            }
        }
            [Fact]
        public void Registry_ReadsWritesListsAndDeletes()
        {
            using (var folder = new TempFolder())
            {
                var registry = new RegistryService(folder.Log) { BaseKey = Registry.CurrentUser };
                // The Guid suffix gives each run its own key under HKEY_CURRENT_USER.
                var path = @"Software\ZalsaLixTests\" + Guid.NewGuid().ToString("N");

                registry.Write(path, "Name", "value");
                // Writing below a missing Child key creates it, and the value is stored as a
                // DWORD.
                registry.Write(path + @"\Child", "Count", 5, RegistryValueKind.DWord);
                Assert.Equal("value", registry.ReadAsString(path, "Name"));
                Assert.Equal(5, registry.ReadAsInt(path + @"\Child", "Count"));
                // Name holds a string, so the int read falls back to 7 just as a missing value
                // does.
                Assert.Equal(7, registry.ReadAsInt(path, "Name", 7));
                Assert.Equal(7, registry.ReadAsInt(path, "Missing", 7));
                // Lowercased before comparing so the assertion does not depend on the casing the
                // registry returns.
                Assert.Equal("child", registry.ReadSubKeyNames(path).Single().ToLowerInvariant());
                // A missing key yields null rather than an exception, while a whitespace-only path
                // is rejected with ArgumentException.
                Assert.Null(registry.ReadAsString(path + @"\Missing", "Name"));
                Assert.Throws<ArgumentException>(() => registry.KeyExists(" "));

                // With AutoClose off, the subkey opened by a read stays in Subkey. CloseSubKey
                // closes it, clears Subkey and switches AutoClose back on.
                registry.AutoClose = false;
                registry.ReadAsString(path, "Name");
                Assert.NotNull(registry.Subkey);
                registry.CloseSubKey();
                Assert.Null(registry.Subkey);
                Assert.True(registry.AutoClose);

                // Deletes report whether something was removed, so a second delete of the same
                // value or key returns false; DeleteSubkey with true also removes Child.
                Assert.True(registry.DeleteValue(path, "Name"));
                Assert.False(registry.DeleteValue(path, "Name"));
                Assert.True(registry.DeleteSubkey(path, true));
                Assert.False(registry.KeyExists(path));
                Assert.False(registry.DeleteSubkey(path));
            }
        }

        [Fact]
        public void Registry_LoadsAProfileHiveSoItsSettingsLandInTheProfile()
        {
            using (var folder = new TempFolder())
            {
                var registry = new RegistryService(folder.Log) { BaseKey = Registry.Users };
                // A random suffix keeps the SID from matching a hive already loaded by another
                // run.
                var sid = "S-1-5-21-1-2-3-" + new Random().Next(10000, 99999);
                var profile = folder.File("jdoe");
                Directory.CreateDirectory(profile);
                File.WriteAllText(profile + "/NTUser.dat", "");

                // A folder without NTUser.dat fails with Win32Exception. Loading an already loaded
                // SID returns false, and so does unloading one that is not loaded.
                Assert.Throws<Win32Exception>(() => registry.Load(folder.File("nobody"), sid));
                Assert.True(registry.Load(profile, sid));
                Assert.False(registry.Load(profile, sid));
                registry.Write(sid + @"\Software\Test", "Setting", "on");
                Assert.True(registry.Unload(sid));
                Assert.False(registry.KeyExists(sid));
                Assert.False(registry.Unload(sid));

                // The test expects unloading to persist the written key as a values.xml file under
                // an NTUser.dat.hive folder beside the profile file, so reloading reads the
                // setting back.
                Assert.True(File.Exists(profile + "/NTUser.dat.hive/software/test/values.xml"));
                registry.Load(profile, sid);
                Assert.Equal("on", registry.ReadAsString(sid + @"\Software\Test", "Setting"));
                // The hive is found under HKEY_USERS whatever the service's BaseKey.
                var currentUser = new RegistryService(folder.Log);
                Assert.False(currentUser.Load(profile, sid));
                Assert.True(currentUser.Unload(sid));
                Assert.False(registry.KeyExists(sid));
            }
        }

        /// <summary>
        /// Maps drive Z: to the share for the test, in the user's network drive mappings.
        /// </summary>
        private static IDisposable MapDriveZ(string share)
        {
            // GetUNCPath and the server-name test are expected to resolve drive Z: through this
            // RemotePath value in the current user's Network key.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Network\Z"))
            {
                key.SetValue("RemotePath", share);
            }
            return new Cleanup(() => Registry.CurrentUser.DeleteSubKeyTree(@"Network\Z"));
        }

        /// <summary>
        /// Runs the given action on each Dispose call, here deleting the Z mapping at the end of a
        /// using block.
        /// </summary>
        private class Cleanup : IDisposable
        {
            private readonly Action _action;
            public Cleanup(Action action) { _action = action; }
            public void Dispose() => _action();
        }

        [Fact]
        public void IOExtension_FilesVersionsBitnessAndMappedDrives()
        {
            using (var folder = new TempFolder())
            using (MapDriveZ(@"\\127.0.0.1\share"))
            {
                var io = new IOExtensionService(folder.Log, new FileSystem());
                // One executable is built with a product version and default bitness, the other as
                // x64.
                FakeProgram.Build(folder.File("x86/app.exe"), "23.22.1.0");
                FakeProgram.Build(folder.File("x64/app.exe"), "1.0", "x64");

                Assert.Equal("32-bit", io.GetBitness(folder.File("x86/app.exe")));
                Assert.Equal("64-bit", io.GetBitness(folder.File("x64/app.exe")));
                File.WriteAllText(folder.File("text.exe"), new string('x', 100));
                // A text file named .exe is not an executable image, so the bitness check throws
                // BadImageFormatException.
                Assert.Throws<BadImageFormatException>(() => io.GetBitness(folder.File("text.exe")));
                Assert.Equal("23.22.1.0", io.GetProductVersion(folder.File("x86/app.exe")));
                // Only a product version was given, so the file version reads as all zeros.
                Assert.Equal("0.0.0.0", io.GetFileVersion(folder.File("x86/app.exe")));
                Assert.True(io.GetLastWriteTime(folder.File("x86/app.exe")) > DateTime.Now.AddMinutes(-5));

                // Z: is replaced by its mapped share, while a path without a drive letter comes
                // back unchanged.
                Assert.Equal(@"\\127.0.0.1\share\v23\data", io.GetUNCPath(@"Z:\v23\data"));
                Assert.Equal(@"\tmp\data", io.GetUNCPath(@"\tmp\data"));
                // A mapped drive and a UNC path count as non-local, and a plain rooted path as
                // local. The Z: mapping counts as mapped by IP address because its share host is
                // the loopback address.
                Assert.False(io.IsLocalDrive(@"Z:\v23"));
                Assert.False(io.IsLocalDrive(@"\\server\share"));
                Assert.True(io.IsLocalDrive(@"\tmp\data"));
                Assert.True(io.IsPathMappedViaIPAddress(@"Z:\v23"));
                Assert.False(io.IsPathMappedViaIPAddress(@"\\server\share"));
                // With its flag set, GetUNCPathLocal throws DirectoryNotFoundException for a
                // directory that does not exist.
                Assert.Throws<DirectoryNotFoundException>(() => io.GetUNCPathLocal(@"\tmp\nowhere\at\all", true));
                Assert.Contains(io.GetDnsHostAddresses("localhost"), a => a.ToString() == "127.0.0.1");

                Directory.CreateDirectory(folder.File("src/sub"));
                File.WriteAllText(folder.File("src/a.txt"), "a");
                File.WriteAllText(folder.File("src/sub/b.txt"), "b");
                // The search recurses, so both a.txt and sub/b.txt count.
                Assert.Equal(2, io.GetFilesParallel(folder.File("src"), "*.txt").Count);
                // With the last argument true the files are moved: dest/sub/b.txt appears and the
                // source copy is gone.
                Assert.True(io.CopyAll(folder.File("src"), folder.File("dest"), "*.txt", true));
                Assert.True(File.Exists(folder.File("dest/sub/b.txt")));
                Assert.False(File.Exists(folder.File("src/sub/b.txt")));
                io.DeleteFile(folder.File("dest/a.txt"));
                Assert.False(io.FileExists(folder.File("dest/a.txt")));
                Assert.True(io.GetDriveFreeSpace(folder.Path) > 0);
            }
        }

        [Fact]
        public void IOExtension_RunsTheInstallerAndWaitsForProcesses()
        {
            using (var folder = new TempFolder())
            {
                // Stand-ins for the Windows programs, first on the PATH.
                File.WriteAllText(folder.File("msiexec"), "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/msiexec.args\"\ncase \"$2\" in *slow*) sleep 30;; *bad*) exit 1603;; esac\n");
                File.WriteAllText(folder.File("regsvr32"), "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/regsvr32.args\"\n");
                Process.Start("chmod", "+x " + folder.File("msiexec") + " " + folder.File("regsvr32")).WaitForExit();
                var path = Environment.GetEnvironmentVariable("PATH");
                // The temp folder goes first on PATH so these scripts are found before any other
                // program of the same name.
                Environment.SetEnvironmentVariable("PATH", folder.Path + ":" + path);
                try
                {
                    var io = new IOExtensionService(folder.Log, new FileSystem());
                    io.RunInstaller("addin.msi", "ALLUSERS=1", 10000);
                    Assert.Equal("/i addin.msi ALLUSERS=1 /qn", File.ReadAllText(folder.File("msiexec.args")).Trim());
                    // A non-zero exit code and a timeout shorter than the script's sleep both end
                    // in OperationFailedException.
                    Assert.Throws<OperationFailedException>(() => io.RunInstaller("bad.msi", "", 10000));
                    Assert.Throws<OperationFailedException>(() => io.RunInstaller("slow.msi", "", 500));

                    io.UnregisterDLL("addin.dll");
                    Assert.Equal("/u /s addin.dll", File.ReadAllText(folder.File("regsvr32.args")).Trim());

                    // A random name makes WaitForNamedProcess match only this copy of sleep.
                    var name = "zlx" + Guid.NewGuid().ToString("N").Substring(0, 10);
                    File.Copy("/bin/sleep", folder.File(name));
                    Process.Start("chmod", "+x " + folder.File(name)).WaitForExit();
                    using (var sleeper = Process.Start(folder.File(name), "1"))
                    {
                        // The copy sleeps one second: it is still running after 200 ms, so false,
                        // and has ended within 5000 ms, so true.
                        Assert.False(io.WaitForNamedProcess(name, 200));
                        Assert.True(io.WaitForNamedProcess(name, 5000));
                    }
                }
                finally
                {
                    // Restored in finally so a failed assertion does not leave the scripts on PATH
                    // for later tests.
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
        }

        /// <summary>
        /// Windows' own kernel32.dll is not on Linux: the test gives its version.
        /// </summary>
        private class WindowsFiles : IOExtensionService
        {
            /// <summary>
            /// Any path ending in kernel32.dll exists and reports KernelVersion as its product
            /// version; other paths go to the base service.
            /// </summary>
            public WindowsFiles(TempFolder folder, string kernelVersion) : base(folder.Log, new FileSystem()) { KernelVersion = kernelVersion; }
            public string KernelVersion { get; set; }
            public override bool FileExists(string path) => path.EndsWith("kernel32.dll") || base.FileExists(path);
            public override string GetProductVersion(string filePath) => filePath.EndsWith("kernel32.dll") ? KernelVersion : base.GetProductVersion(filePath);
        }

        private class SysInfoAt : SysInfoService
        {
            /// <summary>
            /// Passes a WindowsFiles built with the given kernel version to the base service, so
            /// the version checks read that value.
            /// </summary>
            public SysInfoAt(TempFolder folder, string kernelVersion, DateTime now, bool? terminalServer = null)
                : base(folder.Log, new WindowsFiles(folder, kernelVersion), new RegistryService(folder.Log))
            {
                Now = now;
                TerminalServer = terminalServer;
            }
            public DateTime Now { get; }
            public bool? TerminalServer { get; }
            /// <summary>
            /// Fixing the current time lets the same kernel version be tested on both sides of the
            /// support cutoff.
            /// </summary>
            public override DateTime GetCurrentTime() => Now;
            // WMI is Windows-only: the test says whether terminal services are on.
            public override bool IsTerminalServicesEnabled() => TerminalServer ?? base.IsTerminalServicesEnabled();
        }

        [Fact]
        public void SysInfo_WindowsSupportDependsOnVersionAndDate()
        {
            using (var folder = new TempFolder())
            {
                var before = new DateTime(2019, 6, 1);
                var after = new DateTime(2021, 6, 1);

                // Per these assertions, the first version is supported at the earlier time, with
                // the end-of-life warning raised, and not at the later time. The second is refused
                // even at the earlier time, the third is supported at the later time, and
                // GetWindowsVersion parses the product version into a Version.
                var win7 = new SysInfoAt(folder, "6.1.7601", before);
                Assert.True(win7.IsWindowsSupported());
                Assert.True(win7.ShowWindowsEOLWarning);
                Assert.False(new SysInfoAt(folder, "6.1.7601", after).IsWindowsSupported());
                Assert.False(new SysInfoAt(folder, "6.2.9200", before).IsWindowsSupported());
                Assert.True(new SysInfoAt(folder, "10.0.17763", after).IsWindowsSupported());
                Assert.Equal(new Version(10, 0, 17763), new SysInfoAt(folder, "10.0.17763", after).GetWindowsVersion());
            }
        }

        [Fact]
        public void SysInfo_EnvironmentEditionFrameworkAndAdministrator()
        {
            using (var folder = new TempFolder())
            {
                // These keys are written under HKEY_LOCAL_MACHINE for the test and deleted as
                // whole trees in finally.
                const string windowsNT = @"Software\Microsoft\Windows NT\CurrentVersion";
                const string framework = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
                try
                {
                    using (var key = Registry.LocalMachine.CreateSubKey(windowsNT))
                    {
                        key.SetValue("ProductName", "Windows 10 Pro");
                        key.SetValue("ReleaseId", "1809");
                    }
                    using (var key = Registry.LocalMachine.CreateSubKey(framework))
                    {
                        key.SetValue("Version", "4.5.1");
                    }

                    var sysInfo = new SysInfoAt(folder, "10.0", DateTime.Now, terminalServer: false);
                    // The test expects to run as administrator, which writing under
                    // HKEY_LOCAL_MACHINE also requires.
                    Assert.True(sysInfo.IsRunningAsAdministrator());
                    // With terminal services reported off the environment is Workstation, and with
                    // them on it is Terminal Server. The plain SysInfoService, without the
                    // override, reports Not found.
                    Assert.Equal("Workstation", sysInfo.GetEnvironment());
                    Assert.True(sysInfo.EnvironmentTypeSupported);
                    Assert.Equal("Terminal Server", new SysInfoAt(folder, "10.0", DateTime.Now, terminalServer: true).GetEnvironment());
                    Assert.Equal("Not found", new SysInfoService(folder.Log, new IOExtensionService(folder.Log, new FileSystem()), new RegistryService(folder.Log)).GetEnvironment());

                    // Setting APCZDrive takes precedence over the workstation answer and makes
                    // TestIfLVDataCenter set LVDataCenter; the variable is cleared straight after.
                    Environment.SetEnvironmentVariable("APCZDrive", @"\\apc-lv-01\clients");
                    Assert.Equal("APC", sysInfo.GetEnvironment());
                    sysInfo.TestIfLVDataCenter();
                    Assert.True(sysInfo.LVDataCenter);
                    Environment.SetEnvironmentVariable("APCZDrive", null);

                    // The edition combines ProductName, the operating system's bitness and
                    // ReleaseId from the keys written above.
                    Assert.Equal("Windows 10 Pro " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + ", Version 1809", sysInfo.GetWindowsEdition());
                    // 4.5.1 is read from the Full key's Version value and counted as unsupported.
                    Assert.Equal(new Version(4, 5, 1), sysInfo.GetNetFrameworkVersion());
                    Assert.False(sysInfo.NetFrameworkSupported);
                    // FetchAll fills the stored flags, so WindowsSupported reflects the kernel
                    // version set for this instance.
                    sysInfo.FetchAll();
                    Assert.True(sysInfo.WindowsSupported);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("APCZDrive", null);
                    Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows NT");
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\NET Framework Setup");
                }
            }
        }

        [Fact]
        public void SysInfo_ServerNameFromLocalUncIpAndMappedRoots()
        {
            using (var folder = new TempFolder())
            using (MapDriveZ(@"\\fileserver\share"))
            {
                var io = new IOExtensionService(folder.Log, new FileSystem());
                SysInfoService NewSysInfo() => new SysInfoService(folder.Log, io, new RegistryService(folder.Log));
                // AbacusRoot is global, so it is saved here and put back in finally for other
                // tests.
                var root = Globals.AbacusRoot;
                try
                {
                    // A local rooted path yields this machine's name and marks the server local.
                    Globals.AbacusRoot = @"\tmp\abacus";
                    var local = NewSysInfo();
                    Assert.Equal(Environment.MachineName, local.GetServerName());
                    Assert.True(local.IsLocal);

                    Globals.AbacusRoot = @"\\fileserver.example.com\abacus";
                    // For a UNC root the host name is returned as written.
                    Assert.Equal("fileserver.example.com", NewSysInfo().GetServerName());

                    Globals.AbacusRoot = @"\\127.0.0.1\abacus";
                    var byAddress = NewSysInfo();
                    // A root whose host is the loopback address resolves to the name localhost,
                    // and GetServerIPAddresses returns that one address.
                    Assert.Equal("localhost", byAddress.GetServerName());
                    Assert.Equal(new[] { "127.0.0.1" }, byAddress.GetServerIPAddresses());

                    Globals.AbacusRoot = @"Z:\abacus";
                    var mapped = NewSysInfo();
                    // A root on Z: takes the host of the mapped share and is not local.
                    Assert.Equal("fileserver", mapped.GetServerName());
                    Assert.False(mapped.IsLocal);
                    // ConvertPathToServerNameUNC swaps Z: for the share path and keeps the rest,
                    // spaces included.
                    Assert.Equal(@"\\fileserver\share\abacus\v23", mapped.ConvertPathToServerNameUNC(@"Z:\abacus\v23"));
                    Assert.Equal(@"\\fileserver\share\abacus\v23 data", mapped.ConvertPathToServerNameUNC(@"Z:\abacus\v23 data"));
                }
                finally
                {
                    Globals.AbacusRoot = root;
                }
            }
        }
    }
}
