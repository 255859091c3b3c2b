using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ZalsaLix.Utilities.Common.BLL.Interfaces;
using ZalsaLix.Utilities.Common.Interfaces;
using Microsoft.Win32;
using Prism.Mvvm;

namespace ZalsaLix.Utilities.Common.BLL.Services
{
    /// <summary>
    /// Provides services for obtaining information and testing information about the installed Microsoft 
    /// Outlook version.
    /// </summary>
    public class OutlookInfoService : BindableBase, IOutlookInfoService
    {
        private readonly ILoggingService _log;
        private readonly IRegistryService _registry;
        private readonly IIOExtensionService _ioExtensions;

        private Version _version;
        private Version _addinVersion;
        private Version _addinDisplayVersion;
        private bool? _addinVersionCurrent;
        private bool? _isAddinDllVersion;
        private readonly ZalsaLix.Utilities.Common.Properties.Settings _settings = ZalsaLix.Utilities.Common.Properties.Settings.Default;
        
        /// <summary>
        /// Gets the path to the Outlook install.
        /// </summary>
        public virtual string Path { get; private set; }

        /// <summary>
        /// Gets the version of Microsoft Outlook.
        /// </summary>
        public virtual Version Version
        {
            get { return _version;}

            private set
            {
                // The setter has a side effect. Unless auto-detection is turned off, every
                // assignment rewrites and saves the persisted Outlook2013OrGreater setting, and
                // this happens even when the value is unchanged.
                if (!_settings.DoNotAutoDetectOutlookVersion)
                {
                    // Automatically change this setting so the correct installer is launched.
                    if (value.Major >= 15)
                    {
                        _settings.Outlook2013OrGreater = true;
                    }
                    else
                    {
                        _settings.Outlook2013OrGreater = false;
                    }

                    // Save the settings.
                    _settings.Save();
                }

                SetProperty(ref _version, value);
            }
        }
        

        /// <summary>
        /// Gets whether the current Outlook version is supported.
        /// </summary>
        public bool? VersionSupported { get; private set; }

        /// <summary>
        /// Gets whether the Microsoft Visual Studio Tools for Office runtime is installed.
        /// </summary>
        public bool? VstoInstalled { get; private set; }

        /// <summary>
        /// Gets the reason why the current Outlook version is unsupported.
        /// </summary>
        public string VersionUnsupportedReason { get; private set;}

        /// <summary>
        /// Gets the path to the Outlook add-ins in the registry.
        /// </summary>
        public string AddinsPathHKLM { get; private set; } = @"SOFTWARE\Microsoft\Office\Outlook\Addins";

        /// <summary>
        /// Gets the path to the Outlook add-ins in HKU.
        /// </summary>
        public string AddinsPathHKU { get; } = @"SOFTWARE\Microsoft\Office\Outlook\Addins";

        /// <summary>
        /// Gets the internal name used in the Outlook registry entries.
        /// </summary>
        public string AddinInternalName { get; private set; } = @"AbacusOLAddin";
        
        /// <summary>
        /// Gets the version of the current Outlook add-in.
        /// </summary>
        public virtual Version AddinVersion
        {
            get { return _addinVersion; }
            private set { SetProperty(ref _addinVersion, value); }
        }

        public virtual Version AddinDisplayVersion
        {
            get
            {
                return _addinDisplayVersion;
            }
            private set
            {
                SetProperty(ref _addinDisplayVersion, value);
            }
        }

        /// <summary>
        /// Gets the version of the Outlook add-in installer.
        /// </summary>
        public virtual Version AddinInstallerVersion { get; private set; }

        /// <summary>
        /// Gets whether the current install of the Outlook add-in is the latest version.
        /// </summary>
        public bool? AddinVersionCurrent
        {
            get { return _addinVersionCurrent; }
            private set { SetProperty(ref _addinVersionCurrent, value); }
        }

        /// <summary>
        /// Gets whether the Outlook add-in is the DLL version or the EXE version.
        /// </summary>
        public bool? IsAddinDllVersion
        {
            get { return _isAddinDllVersion; }
            private set { SetProperty(ref _isAddinDllVersion, value); }
        }

        public bool AddinExists => AddinVersion != null;

        /// <summary>
        /// Gets whether the current Outlook install is 64-bit.
        /// </summary>
        public bool? Is64BitOutlook { get; set; }

        /// <summary>
        /// Provides services for obtaining information and testing information about the installed 
        /// Outlook version using a custom logger.
        /// </summary>
        /// <param name="logger">Custom logging provider.</param>
        /// <param name="registryService">Custom registry service provider.</param>
        /// <param name="ioExtensions">Input output extensions service.</param>
        public OutlookInfoService(ILoggingService logger,
            IRegistryService registryService,
            IIOExtensionService ioExtensions)
        {
            this._log = logger;
            this._registry = registryService;
            this._ioExtensions = ioExtensions;
        }
        
        /// <summary>
        /// Gets the path to the Outlook install directory and populates the path in the Path property.
        /// </summary>
        private void GetPath()
        {
            // Default to 64-bit registry redirects, fall back only to 32-bit path if necessary.
            // This is because the registry redirect does not appear to reliably happen on 
            // 64-bit Windows and may not be working entirely as expected.
            string regKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE";

            // BaseKey is shared state on the registry service. Setting it here to HKLM also
            // affects every later read in this class, including the uninstall lookups and the log
            // text built from BaseKey.Name.
            _registry.BaseKey = Registry.LocalMachine;

            try
            {
                // 64-bit OS, 64-bit app path.
                var rawPath = _registry.ReadAsString(regKey, "Path", suppressLogging: true);
                // A null result means the value is absent. Any exception from the registry service
                // is not treated as absent; it goes to the catch and surfaces as
                // ValueNotFoundException.
                if (rawPath == null)
                {
                    // Fall back to 32-bit OS, 32-bit app path.
                    regKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE";
                    rawPath = _registry.ReadAsString(regKey, "Path", suppressLogging: true);
                }

                if (rawPath != null)
                {
                    // Trailing backslashes are removed because callers append "\\OUTLOOK.EXE";
                    // without this the path would contain a double separator.
                    Path = rawPath.TrimEnd(new char[] {'\\'});
                }
                else
                {
                    // A missing path is logged rather than thrown, leaving Path null. FetchAll and
                    // GetVersion check for that null.
                    _log.Write(
                        "Outlook path could not be obtained from the registry. This usually indicates that Outlook is not installed.",
                        LogLevel.Error);
                }
            }
            catch (Exception e)
            {
                throw new ValueNotFoundException("An error occurred reading the Path value from the registry at: " + regKey, e);
            }
        }

        /// <summary>
        /// Tests the bitness of Microsoft Outlook.
        /// </summary>
        private string GetBitness()
        {
            // If the bitness probe throws, the result stays "32-bit", so Is64BitOutlook ends up
            // false rather than unknown.
            string bitness = "32-bit";
            try
            {
                bitness = _ioExtensions.GetBitness(Path + "\\OUTLOOK.EXE");
            }
            catch (Exception e)
            {
                _log.WriteException("An error occurred obtaining the bitness from OUTLOOK.EXE", e);
            }

            // Only the exact string "64-bit" sets the flag. Any other value returned by the IO
            // service is treated as 32-bit.
            if (bitness == "64-bit")
            {
                Is64BitOutlook = true;
            }
            else
            {
                Is64BitOutlook = false;
            }

            return bitness;
        }

        /// <summary>
        /// Gets the file path to the Outlook add-in file.
        /// </summary>
        /// <returns>Full path to the add-in file.</returns>
        private string GetAddinFilePath()
        {
            _log.WriteMethod();
            string exePath = Environment.GetEnvironmentVariable("ProgramData") +
                              @"\Abacus\Abacus Outlook Addin\AbacusMO.exe";

            string dllPath = Environment.GetEnvironmentVariable("ProgramData") +
                               @"\Abacus\Abacus Outlook Addin\AbacusMO.dll";

            string systemDirectoryPath = Environment.SystemDirectory + @"\AbacusMO.dll";

            // Try the DLL version at the same install path.
            if (_ioExtensions.FileExists(dllPath))
            {
                IsAddinDllVersion = true;
                _log.Write("Add-in install appears to be a DLL install. Version tested from: " + dllPath, LogLevel.Debug);
                return dllPath;
            }

            // The installed add-in is the EXE version at the same install path.
            if (_ioExtensions.FileExists(exePath))
            {
                IsAddinDllVersion = false;
                _log.Write("Add-in version tested from: " + exePath, LogLevel.Debug);
                return exePath;
            }

            // Try in the current system directory (the OUTLOOK.EXE would have to have been running).
            if (_ioExtensions.FileExists(systemDirectoryPath))
            {
                // A copy found in the system directory is always treated as the EXE variant, even
                // though the file name ends in .dll.
                IsAddinDllVersion = false;
                _log.Write("Add-in version tested from: " + systemDirectoryPath, LogLevel.Debug);
                return systemDirectoryPath;
            }

            // The file doesn't seem to exist, probably isn't installed or can't be found.
            throw new FileNotFoundException(
                "AbacusMO.exe and AbacusMO.dll not found. Abacus Outlook Add-in does not appear to be installed, or an unsupported version is installed. Paths checked: " + exePath + ", " + dllPath + ", " + systemDirectoryPath);
        }

        /// <summary>
        /// Gets the paths to add-ins currently installed on the machine.
        /// </summary>
        public virtual List<string> GetAddinInstalls()
        {
            _log.WriteMethod();

            // List of add-in display names we'll accept as valid. <- BACKWARDS COMPATIBILITY REQUIREMENT
            var addinDisplayNames = new[]
            {
                "Abacus Outlook Add-in",
                "Abacus Outlook Addin",
                "Abacus Outlook Add-in DLL"
            };
            var uninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // This branches on the operating system's bitness, not on Outlook's. On 64-bit Windows
            // only the Wow6432Node uninstall list is searched.
            if (_ioExtensions.IsWindows64Bit())
            {
                uninstallPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            }
            
            // Get a list of uninstallers. These are in 32-bit redirects on 64-bit systetms.
            var uninstallers = _registry.ReadSubKeyNames(uninstallPath);
            // This returns an empty list when subkeys exist but none match, and null when there
            // are no subkeys at all. Callers have to handle both.
            if (uninstallers != null && uninstallers.Length > 0)
            {
                // Only uninstall subkeys whose DisplayName exactly matches one of the accepted
                // names are kept. The returned entries are full paths relative to the registry
                // service's BaseKey, so they can be passed straight back to ReadAsString.
                return uninstallers.Where(
                            k => addinDisplayNames.Contains(
                                _registry.ReadAsString(uninstallPath + "\\" + k, "DisplayName", suppressLogging: false))
                        ).Select(k =>uninstallPath + "\\" + k)
                        .ToList();
            }

            return null;
        }

        /// <summary>
        /// Gets the exact version of Microsoft Outlook installed.
        /// </summary>
        /// <returns>An instance of the Version class of the Outlook executable.</returns>
        public virtual Version GetVersion()
        {
            _log.WriteMethod();
            _log.Write("Outlook Version Check", LogLevel.All);

            // Check the only required dependency.
            if (string.IsNullOrWhiteSpace(Path))
            {
                GetPath();
                if (string.IsNullOrWhiteSpace(Path))
                {
                    throw new InvalidOperationException("Outlook path must be obtained prior to obtaining the Outlook version.");
                }
            }

            // First, locate the executable for Outlook.
            var exePath = Path + "\\OUTLOOK.EXE";
            
            if (_ioExtensions.FileExists(exePath))
            {
                var productVersion = _ioExtensions.GetProductVersion(exePath);
                // An empty product version leaves Version unchanged, so any earlier value would
                // survive. Only when Version is still null does the check below throw.
                if (!string.IsNullOrWhiteSpace(productVersion))
                {
                    // Assigning through the property here triggers the settings save in the
                    // Version setter.
                    Version = new Version(productVersion);
                }
            }
            else
            {
                throw new FileNotFoundException("Outlook path was found in the registry, but OUTLOOK.EXE does not exist in the specified location. Outlook version cannot be determined.");
            }

            // Do some null checking and throw an exception if necessary.
            if (Version != null)
            {
                _log.Write("Outlook Version: " + Version, LogLevel.Info);
            }
            else
            {
                throw new ValueNotFoundException("Outlook path was found in the registry, but OUTLOOK.EXE does not exist in the specified location. Outlook version cannot be determined.");
            }

            // Return the current value.

            return Version;
        }

        /// <summary>
        /// Tests to see whether the Outlook version is supported. The VersionSupported property
        /// will indicate the support level, while the VersionUnsupportedReason property will
        /// contain information about various levels of non-support.
        /// </summary>
        /// <returns>True if supported, false if not supported.</returns>
        public bool TestVersion()
        {
            _log.WriteMethod();

            // Check the only required dependency.
            if (Version == null)
            {
                GetVersion();
                if (Version == null)
                {
                    throw new InvalidOperationException("Outlook version must be otained prior to testing its compatibility with ZalsaLix.");
                }
            }

            // Set up supported versions.
            var supportedMinVersion = new Version("14.0.0");

            // Outlook 2010 SP2 or greater
            var supportedVersion2010 = new Version("14.0.7012");

            // Outlook 2013 SP1 or greater
            var supportedVersion2013 = new Version("15.0.4569");

            // Test to see whether we have an unsupported major version.
            if (Version.CompareTo(supportedMinVersion) < 0)
            {
                VersionSupported = false;
                VersionUnsupportedReason = "Outlook 2010 or newer is required for Outlook integration with ZalsaLix.";
            }

            // Now if we don't have a 2003 or 2007, test for acceptable minor versions.
            else if (Version.CompareTo(supportedVersion2010) < 0)
            {
                VersionSupported = false;
                VersionUnsupportedReason = "Outlook 2010 Service Pack 2 is required for Outlook integration with ZalsaLix.";
            }

            // Second, we test whether the version is 15, in which case it is Outlook 2013
            else if ((Version.Major == 15) && Version.CompareTo(supportedVersion2013) < 0)
            {
                VersionSupported = false;
                VersionUnsupportedReason = "Outlook 2013 Service Pack 1 is required for Outlook integration with ZalsaLix.";
            }
            else
            {
                // At this point, we're pretty sure we have a supported version installed, in terms of the version number.
                VersionSupported = true;
                VersionUnsupportedReason = null;
            }

            // Now test whether the Outlook bitness is supported.
            var outlookBitness = GetBitness();

            // Bitness overrides the version result. A 64-bit Outlook is unsupported even when its
            // version number passes.
            if (outlookBitness == "64-bit")
            {
                VersionSupported = false;
                VersionUnsupportedReason =
                    "The Abacus Outlook Add-in is not supported for usage with 64-bit editions of Outlook.";
            }
            else
            {
                // The add-ins path is switched to the Wow6432Node key only for 32-bit Outlook on
                // 64-bit Windows. This call does not reset it otherwise.
                if (Environment.Is64BitOperatingSystem)
                {
                    // If OS is 64-bit, then WOW64 redirect applies, so change the AddinsPath to match.
                    AddinsPathHKLM = @"SOFTWARE\WOW6432Node\Microsoft\Office\Outlook\Addins";
                    _log.Write("32-bit Outlook on a 64-bit operating system detected. The Wow6432Node redirect path will be used for the Outlook add-ins list: " + AddinsPathHKLM);
                }
            }
            
            // A supported version number clears the reason of an earlier failing call.
            if (VersionUnsupportedReason != null)
            {
                _log.Write(VersionUnsupportedReason, LogLevel.Warning);
            }

            // A false result is returned for any unsupported case. VersionSupported itself is
            // always set by this point.
            return VersionSupported.GetValueOrDefault();
        }

        /// <summary>
        /// Test whether the Office Tools / VS 2010 Tools for Office / VSTO runtime is installed.
        /// </summary>
        public virtual bool IsVisualStudioToolsInstalled()
        {
            _log.WriteMethod();

            // Check the registry for the VSTO flag in the Wow6432Node key.
            var vstoPath = @"SOFTWARE\WOW6432Node\Microsoft\VSTO Runtime Setup";
            // ReadAsInt is expected to give 0 when the value is missing, so a zero from either key
            // is treated as not installed. The v4R key is checked first, and v4M is consulted only
            // when v4R is zero.
            var vstoRuntimeFeature = _registry.ReadAsInt(vstoPath + @"\v4R", "VSTORFeature_CLR40");
            
            // See whether Office installed it.
            if (vstoRuntimeFeature == 0)
            {
                var vstoOfficeFeature = _registry.ReadAsInt(vstoPath + @"\v4M", "VSTOMFeature_CLR40");
                if (vstoOfficeFeature == 0)
                {
                    _log.Write(
                        "Visual Studio 2010 Tools for Office is either not installed, or the .NET 4.5 extensions are not installed.",
                        LogLevel.Warning);
                    VstoInstalled = false;
                }
                else
                {
                    _log.Write(
                        "Visual Studio Tools for Office .NET 4.5 extensions appear to have been installed by Office.");
                    VstoInstalled = true;
                }
            }
            else
            {
                _log.Write(
                    "Visual Studio Tools for Office .NET 4.5 extensions appear to have been installed by the runtime installer.");
                VstoInstalled = true;
            }
            
            // Return whether installed.
            return VstoInstalled.GetValueOrDefault();
        }

        /// <summary>
        /// Gets the Outlook add-in version.
        /// </summary>
        public virtual Version GetAddinVersion()
        {
            _log.WriteMethod();
            _log.Write("Addin Version Check", LogLevel.All);

            var addinPath = GetAddinFilePath();
            
            // GetAddinFilePath either returns a non-empty path or throws, so the skip branch is
            // not reached from the paths shown.
            if (!string.IsNullOrWhiteSpace(addinPath))
            {
                try
                {
                    var productVersion = _ioExtensions.GetProductVersion(addinPath);
                    if (!string.IsNullOrWhiteSpace(productVersion))
                    {
                        AddinVersion = new Version(productVersion);
                    }
                    if (AddinVersion != null)
                    {
                        _log.Write("Outlook Add-in Version: " + AddinVersion, LogLevel.Info);

                        // The EXE version of the add-in newer than 23.26 uses its own internal name.
                        if ((AddinVersion.CompareTo(new Version(23, 26)) > 0) && (IsAddinDllVersion == false))
                        {
                            AddinInternalName = @"AbacusOLAddinEXE";
                            _log.Write("Add-in version is executable and is 23.26 or greater. Internal name used will be AbacusOLAddinEXE.");
                        }
                        else if (IsAddinDllVersion == true)
                        {
                            AddinInternalName = @"AbacusOLAddinDLL";
                        }
                        else
                        {
                            AddinInternalName = @"AbacusOLAddin";
                        }
                    }
                    else
                    {
                        throw new ValueNotFoundException("No Abacus Outlook Add-in version was able to be found at: " +
                                                         addinPath);
                    }
                }
                catch (Exception e)
                {
                    throw new ValueNotFoundException("An error occurred obtaining the version for the Abacus Outlook Add-in.", e);
                }
            }

            return AddinVersion;
        }

        /// <summary>
        /// Gets the Outlook add-in installer version from the MSI.
        /// </summary>
        /// <returns>An instance of the Version class.</returns>
        public virtual Version GetAddinInstallerVersion()
        {
            _log.WriteMethod();

            // Check the necessary dependency.
            if (string.IsNullOrWhiteSpace(_settings.ProgramsPath))
            {
                throw new InvalidOperationException("Programs path must be obtained prior to testing the Outlook add-in installer version.");
            }
            
            // Get the path to the MSI.
            var msiPath = _settings.ProgramsPath + @"\AbacusOutlookAddin.msi";

            if (_ioExtensions.FileExists(msiPath))
            {
                var valueError = "Add-in installer version could not be obtained from the MSI at: " + msiPath;
                // Get the version from the file.
                string msiVersion;
                try
                {
                    msiVersion = _ioExtensions.GetMsiVersion(msiPath);
                }
                catch (Exception e)
                {
                    throw new ValueNotFoundException(valueError, e);
                }

                if (!string.IsNullOrWhiteSpace(msiVersion))
                {
                    // new Version throws FormatException on a string it cannot parse, and that
                    // exception is not caught here.
                    AddinInstallerVersion = new Version(msiVersion);
                }
                else
                {
                    throw new ValueNotFoundException(valueError);
                }
            }
            else
            {
                throw new FileNotFoundException("Add-in installer does not exist at: " + msiPath + ". Add-in version cannot be tested against the installer.");
            }

            _log.Write("Outlook Add-in Installer Version: " + AddinInstallerVersion, LogLevel.Info);

            // Return the found version.
            return AddinInstallerVersion;
        }

        /// <summary>
        /// Gets whether the Outlook add-in version matches the installer version.
        /// </summary>
        public bool DoesAddinVersionMatchInstaller()
        {
            _log.WriteMethod();

            // Check the necessary dependency.
            if (AddinVersion == null)
            {
                GetAddinVersion();
                if (AddinVersion == null)
                {
                    throw new InvalidOperationException("AddinVersion must be obtained prior to comparing to AddinInstallerVersion.");
                }
            }

            if (AddinInstallerVersion == null)
            {
                GetAddinInstallerVersion();
                if (AddinInstallerVersion == null)
                {
                    throw new InvalidOperationException("AddinInstallerVersion must be obtained prior to comparing to AddinVersion.");
                }
            }

            try
            {
                // Get a list of add-in installations on the machine.
                var addinInstalls = GetAddinInstalls();
                // GetAddinInstalls returns null when the uninstall key has no subkeys; iterating
                // it then throws, and the catch below rewraps that as a ValueNotFoundException.
                foreach (var install in addinInstalls)
                {
                    var version = _registry.ReadAsString(install, "DisplayVersion", suppressLogging: true);
                    if (!string.IsNullOrWhiteSpace(version))
                    {
                        // The ".WS" suffix is stripped so the rest can parse; for example,
                        // "23.27.4.WS" becomes "23.27.4".
                        version = version.Replace(".WS", "");
                        if (Version.TryParse(version, out var testVersion))
                        {
                            // AddinDisplayVersion starts null, and Version.CompareTo(null) returns
                            // a positive value, so the first parsable DisplayVersion always wins;
                            // after that only a strictly higher one replaces it.
                            if (testVersion.CompareTo(AddinDisplayVersion) > 0)
                            {
                                AddinDisplayVersion = new Version(testVersion.Major, testVersion.Minor, Math.Max(testVersion.Build, 0));
                            }
                        }
                        else
                        {
                            _log.Write("Parsing DisplayVersion in Outlook add-in registry key at: " +
                                       _registry.BaseKey.Name + "\\" + install +
                                       " failed. Raw value: " + version, LogLevel.Error);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                throw new ValueNotFoundException("An error occurred obtaining the Outlook add-in installer version and comparing it to the current installed version.", e);
            }
            
            
            // Compare Outlook add-in versions.
            if (AddinDisplayVersion != null)
            {
                // Only an older display version marks the add-in as not current. A display version
                // equal to or newer than the MSI counts as current.
                if (AddinDisplayVersion.CompareTo(AddinInstallerVersion) < 0)
                {
                    _log.Write("The Outlook add-in version installed is older than the installer version. Add-in display version: " + AddinDisplayVersion + " (AbacusMO version: " + AddinVersion + "), installer version: " + AddinInstallerVersion, LogLevel.Warning);
                    AddinVersionCurrent = false;
                }
                else
                {
                    _log.Write("The current Outlook add-in version matches or exceeds the Outlook add-in installer version");
                    AddinVersionCurrent = true;
                }
            }
            else
            {
                throw new ValueNotFoundException("Outlook add-in display version could not be located in the registry.");
            }

            // Return the test result.
            return AddinVersionCurrent.GetValueOrDefault();
        }

        /// <summary>
        /// Fetches the current Outlook path, version, and VSTO status from the local machine using
        /// registry and file queries.
        /// </summary>
        public void FetchAll()
        {
            // GetPath runs unconditionally, and its catch turns registry errors into an exception
            // that stops FetchAll.
            GetPath();

            // The version property uses the path.
            if (Path == null)
            {
                return;
            }

            // The order matters. TestVersion sets AddinsPathHKLM and Is64BitOutlook, and
            // GetAddinVersion sets IsAddinDllVersion and AddinInternalName before the installer
            // comparison runs. A thrown exception at any step stops the remaining ones.
            GetVersion();
            TestVersion();
            IsVisualStudioToolsInstalled();
            GetAddinVersion();

            // The installer comparison is skipped, not failed, when no programs path is
            // configured, so AddinVersionCurrent stays null in that case.
            if (!string.IsNullOrWhiteSpace(_settings.ProgramsPath))
            {
                GetAddinInstallerVersion();
                DoesAddinVersionMatchInstaller();
            }
        }
    }
}
