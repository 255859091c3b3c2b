using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Security.Principal;
using ZalsaLix.Utilities.Common.BLL.Interfaces;
using ZalsaLix.Utilities.Common.Interfaces;
using Microsoft.Win32;

namespace ZalsaLix.Utilities.Common.BLL.Services
{
    /// <summary>
    /// Collects machine details on demand and caches each result in a nullable property, where null
    /// means that check has not run yet. Callers that need a value should run its Get or Is method
    /// first, or call FetchAll.
    /// </summary>
    public class SysInfoService : ISysInfoService
    {
        protected readonly ILoggingService _log;
        protected readonly IRegistryService _registry;
        protected readonly IIOExtensionService _ioExtensions;
        /// <summary>
        /// Backing field for IsApc, kept so the setter can also set IsTerminalServer.
        /// </summary>
        private bool? _isApc;

        public bool? RunningAsAdministrator { get; private set; }
        public virtual Version WindowsVersion { get; private set; }
        public virtual string WindowsEdition { get; private set; }
        public bool? WindowsSupported { get; private set; }
        public bool? ShowWindowsEOLWarning { get; private set; }
        public string EnvironmentType { get; private set; }
        public bool? EnvironmentTypeSupported { get; private set; }
        public Version NetFrameworkVersion { get; private set; }
        public bool? NetFrameworkSupported { get; private set; }
        public virtual bool? IsApc
        {
            get => _isApc;
            // An APC environment always counts as a terminal server, so setting true here also
            // sets IsTerminalServer. Setting false or null leaves IsTerminalServer as it was.
            private set
            {
                if (value == true)
                {
                    IsTerminalServer = true;
                }
                _isApc = value;
            }
        }
        public bool? IsTerminalServer { get; private set; }
        public virtual string AbacusServerName { get; private set; }
        public bool? LVDataCenter { get; private set; }
        public bool? IsLocal { get; private set; }
        public List<string> ServerIPAddresses { get; } = new List<string>();

        public SysInfoService(ILoggingService logger, IIOExtensionService ioExtensions, IRegistryService registryService)
        {
            _log = logger;
            _registry = registryService;
            // The registry service is pointed at HKLM here. GetWindowsEdition and
            // GetNetFrameworkVersion set it again before reading, because other users of the same
            // service may change it.
            _registry.BaseKey = Registry.LocalMachine;
            _ioExtensions = ioExtensions;
        }

        private bool CheckIfAPC()
        {
            // Only the presence of the variable counts. An existing variable with an empty value
            // still reports APC.
            return Environment.GetEnvironmentVariable("APCZDrive") != null;
        }

        public virtual bool IsRunningAsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            RunningAsAdministrator = principal.IsInRole(WindowsBuiltInRole.Administrator);
            identity.Dispose();
            _log.WriteInfo("Running as Administrator: " + RunningAsAdministrator);
            return RunningAsAdministrator == true;
        }

        public virtual bool IsTerminalServicesEnabled()
        {
            string mode = null;    // null means nothing was found via WMI
            var scope = new ManagementScope(@"ROOT\CIMV2\TerminalServices");
            var query = new ObjectQuery("SELECT * FROM Win32_TerminalServiceSetting");
            using (var searcher = new ManagementObjectSearcher(scope, query))
            {
                var collection = searcher.Get();
                foreach (ManagementObject item in collection)
                {
                    // If WMI returns more than one setting, the last one wins. Reading a missing
                    // property throws, and GetEnvironment catches that.
                    mode = item["TerminalServerMode"].ToString();
                    item.Dispose();
                }
                collection.Dispose();

                // If the query returns no rows, mode stays null and the method reports true, so
                // "nothing found" is treated as activated.
                if (mode == "0")
                    // Terminal services is not activated.
                    return false;

                // Terminal services is activated. Return true.
                return true;
            }
        }

        public string GetEnvironment()
        {
            _log.WriteMethod();
            _log.Write("Environment Type Check", LogLevel.Trace);
            // The APC check runs before the WMI query, so APC machines never reach the terminal
            // services lookup and are reported as supported.
            IsApc = CheckIfAPC();

            if (IsApc == true)
            {
                EnvironmentType = "APC";
                EnvironmentTypeSupported = true;
                _log.Write("Environment Type: " + EnvironmentType, LogLevel.Debug);
                return EnvironmentType;
            }

            try
            {
                IsTerminalServer = IsTerminalServicesEnabled();
                if (IsTerminalServer == true)
                {
                    EnvironmentType = "Terminal Server";
                    EnvironmentTypeSupported = false;
                }
                else
                {
                    EnvironmentType = "Workstation";
                    EnvironmentTypeSupported = true;
                }
            }
            catch (Exception e)
            {
                const string logMessage = "Could not determine the environment type. Please check if the machine is a terminal server manually.";
                _log.WriteException(logMessage, e);
                // EnvironmentTypeSupported is left unchanged here, so it stays null when detection
                // fails on the first run.
                EnvironmentType = "Not found";
            }
            _log.Write("Environment Type: " + EnvironmentType, LogLevel.Debug);
            return EnvironmentType;
        }

        public virtual Version GetWindowsVersion()
        {
            _log.WriteMethod();
            // The product version of kernel32.dll is used as the Windows version. For example,
            // "6.1.7601" means Windows 7 SP1 or Server 2008 R2.
            var windowsKernelPath = System.Environment.SystemDirectory + "\\kernel32.dll";
            if (_ioExtensions.FileExists(windowsKernelPath))
            {
                var productVersion = _ioExtensions.GetProductVersion(windowsKernelPath);
                if (!String.IsNullOrWhiteSpace(productVersion))
                {
                    // new Version throws if the product version string is not in a dotted numeric
                    // form.
                    WindowsVersion = new Version(productVersion);
                    _log.WriteInfo("Windows Version: " + WindowsVersion);
                    return WindowsVersion;
                }
                else
                    throw new ValueNotFoundException("Windows version could not be obtained from kernel32.dll at: " + windowsKernelPath);
            }
            else
                throw new FileNotFoundException("Kernel32.dll not found at: " + windowsKernelPath + "! Windows version could not be determined.");
        }

        public virtual string GetWindowsEdition()
        {
            _log.WriteMethod();
            // AutoClose is turned off so the subkey stays open for the second read of ReleaseId.
            // It is closed explicitly afterwards.
            _registry.AutoClose = false;
            _registry.BaseKey = Registry.LocalMachine;
            const string windowsNTPath = @"Software\Microsoft\Windows NT\CurrentVersion";
            WindowsEdition = _registry.ReadAsString(windowsNTPath, "ProductName");

            if (!String.IsNullOrWhiteSpace(WindowsEdition))
            {
                WindowsEdition += _ioExtensions.IsWindows64Bit() ? " 64-bit" : " 32-bit";

                const string windowsNtVersionKey = "ReleaseId";
                var windowsNtVersionValue = _registry.ReadAsString(windowsNTPath, windowsNtVersionKey);
                _registry.CloseSubKey();
                if (!String.IsNullOrWhiteSpace(windowsNtVersionValue))
                    WindowsEdition += ", Version " + windowsNtVersionValue;

                _log.Write("Windows Edition: " + WindowsEdition, LogLevel.Debug);
            }
            else
            {
                // The subkey is closed before the throw too.
                _registry.CloseSubKey();
                throw new ValueNotFoundException("Windows product name could not be found in the registry at " + _registry.BaseKey.Name + @"\" + windowsNTPath);
            }

            return WindowsEdition;
        }

        /// <summary>
        /// Kept virtual so the date cutoff in IsWindowsSupported can be tested with a fixed time.
        /// </summary>
        public virtual DateTime GetCurrentTime()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Checks if the version of Windows installed on the current machine is supported in
        /// the new Abacus environment.
        /// </summary>
        /// <returns>True if the Windows version is supported, false if not.  If end of life
        /// criteria is met, this will also go back to ShowWindowsEOLWarning, which can be referenced
        /// when returning from the function to see if the warning should be shown with this
        /// case.</returns>
        public bool IsWindowsSupported()
        {
            _log.WriteMethod();
            _log.Write("Windows Version Check", LogLevel.Trace);

            //Ensure windows version exists for checking / it's populated with a Version variable
            if (WindowsVersion == null)
            {
                GetWindowsVersion();
                if (WindowsVersion == null)
                    throw new InvalidOperationException(
                        "Windows version must be obtained prior to testing if it is a supported version.");
            }

            //Marker for EOL of Window 2008 and Windows 7
            var within90DaysOfSupportLossDay = new Version("6.0.6002");
            // Version comparison puts a missing part first, so "6.2" is less than "6.2.9200".
            // Because of this, Windows 8 builds compare greater than winEight.
            var sp1 = new Version("6.1.7601");
            var winEight = new Version("6.2");
            var winEightPointOne = new Version("6.3");
            var extendedCutoffFor2008 = new DateTime(2020, 1, 14);
            var errLogPrefix = "Windows version detected is unsupported because: ";

            // Before the cutoff date, 6.0.6002 (Server 2008 SP2) through anything below 6.2 is
            // allowed, with an end-of-life warning. From the cutoff on, anything below 6.3 (8.1)
            // is rejected.
            if (GetCurrentTime() <= extendedCutoffFor2008)
            {
                //viable ok OS windows 7 SP1, Server 2008 SP2, or Server 2008 R2
                if ((WindowsVersion.CompareTo(sp1) < 0 && (WindowsVersion.CompareTo(within90DaysOfSupportLossDay) < 0 ||
                                                           !WindowsEdition.Contains("Server 2008"))))
                {
                    _log.Write(errLogPrefix + "Windows version is earlier than Windows 7 Service Pack 1 or Windows Server 2008", LogLevel.Warn);
                    WindowsSupported = false;
                }
                else if (WindowsVersion.CompareTo(within90DaysOfSupportLossDay) >= 0 &&
                         WindowsVersion.CompareTo(winEight) < 0)
                {
                    _log.Write("This version of Windows will no longer be supported by Microsoft or LorraTia as of January 14, 2020.", LogLevel.Warn);
                    ShowWindowsEOLWarning = true;
                    WindowsSupported = true;
                }
                else if (WindowsVersion.CompareTo(winEight) > 0 && WindowsVersion.CompareTo(winEightPointOne) < 0)
                {
                    _log.Write(errLogPrefix + "Windows version is Windows 8. Windows must be upgraded to Windows 8.1 to be supported.", LogLevel.Warn);
                    WindowsSupported = false;
                }
                else
                {
                    // Reached by 6.3 and later, and by a bare "6.2" with no build number.
                    WindowsSupported = true;
                }
            }
            else
            {
                if (WindowsVersion.CompareTo(winEightPointOne) < 0)
                {
                    _log.Write(errLogPrefix + "Windows version is earlier than Windows 8.1.", LogLevel.Warn);
                    WindowsSupported = false;
                }
                else
                {
                    WindowsSupported = true;
                }
            }

            // ShowWindowsEOLWarning is only ever set to true, never reset. A later call after the
            // cutoff keeps an earlier warning.
            return WindowsSupported == true;
        }

        /// <summary>
        /// Pull the version of .NET Framework installed on this machine
        /// </summary>
        /// <returns>Version</returns>
        public Version GetNetFrameworkVersion()
        {
            _log.WriteMethod();
            _registry.BaseKey = Registry.LocalMachine;
            var registryFrameworkKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
            // This value exists only for .NET Framework 4.5 and later. On a machine with only
            // older versions the read is empty and the method throws.
            var windowsFrameworkVersion = _registry.ReadAsString(registryFrameworkKey, "Version");

            if (!String.IsNullOrWhiteSpace(windowsFrameworkVersion))
            {
                // Versions are compared by component. For example, "4.6.01590" is supported and
                // "4.5.51209" is not.
                var minSupportedVersion = new Version(4, 6);
                NetFrameworkVersion = new Version(windowsFrameworkVersion);
                _log.WriteInfo(".NET Framework Version: " + NetFrameworkVersion);
                if (NetFrameworkVersion.CompareTo(minSupportedVersion) < 0)
                {
                    NetFrameworkSupported = false;
                    _log.WriteWarning("The installed .NET Framework version is not supported by the ZalsaLix Remote API.");

                }
                else
                {
                    NetFrameworkSupported = true;
                }
            }
            else
                throw new ValueNotFoundException(".NET Framework Version could not be found in the registry at " + _registry.BaseKey.Name + @"\" + registryFrameworkKey);

            return NetFrameworkVersion;
        }

        /// <summary>
        /// Pull all relevant system information from the workstation where the app is running.
        /// This is meant as a helper method to be called after DirectoryExists() so that certain tests are skipped in the child methods
        /// if it's determined that we do not have access to the directory in question.  This is done because the alternative
        /// is getting an exception from not being able to access files or registry folders due to permissions, which can cause strange logging.
        /// </summary>
        public void FetchAll()
        {
            // GetWindowsEdition must run before IsWindowsSupported, because the support check
            // reads WindowsEdition. Any step that throws stops the remaining steps.
            IsRunningAsAdministrator();
            GetEnvironment();
            GetWindowsVersion();
            GetWindowsEdition();
            IsWindowsSupported();
            GetNetFrameworkVersion();
        }


        /// <summary>
        /// Get the server name using the root Z drive in an APC environment.
        /// This is also used anywhere that Z drive would be needed in an APC environment, such as shared directories.
        /// </summary>
        /// <returns></returns>
        private string GetActualZDriveServer()
        {
            _log.WriteMethod();
            if (!_ioExtensions.DirectoryExists("Z:\\"))
            {
                throw new InvalidOperationException("Z drive could not be found. This typically indicates that the drive mapping is missing.");
            }

            string cleanZDriveServer;
            var uncPath = _ioExtensions.GetUNCPath("Z:\\");
            _log.Write("Full UNC path from Z drive: " + uncPath, LogLevel.Info);

            //Split on \\, where
            //Index 0 is empty
            //Index 1 is empty
            //Index 2 is the server name
            //Index n+ are local directories
            var pathArray = uncPath.Split('\\');
            // This needs a UNC result of the form \\server\share. A shorter string throws
            // IndexOutOfRangeException. For example, "\\srv01.example.com\data" gives "srv01".
            cleanZDriveServer = pathArray[2].Trim();
            // Only names containing ".com" are shortened to their first label. Other fully
            // qualified names are kept whole.
            if (cleanZDriveServer.Contains(".com"))
            {
                _log.Write("Z drive path (" + cleanZDriveServer + ") appears to be a fully-qualified domain name. Only the server name will be used.", LogLevel.Debug);
                pathArray = cleanZDriveServer.Split('.');
                cleanZDriveServer = pathArray[0];
            }

            _log.Write("Server name found from Z drive: " + cleanZDriveServer, LogLevel.Debug);
            return cleanZDriveServer;
        }

        /// <summary>
        /// Get the server name from an On-Premise (Non-APC) environment.
        /// This is typically used when on a workstation.
        /// </summary>
        /// <returns></returns>
        private string GetServerNameOnPrem()
        {
            _log.WriteMethod();
            string uncPath;
            if (Globals.AbacusRoot.StartsWith(@"\\"))
            {
                uncPath = Globals.AbacusRoot;
                // A path already in UNC form is treated as remote without checking the drive.
                IsLocal = false;
            }
            else
            {
                if (_ioExtensions.IsLocalDrive(Globals.AbacusRoot))
                {
                    _log.Write("Directory appears to be located on a local drive. Path: " + Globals.AbacusRoot, LogLevel.Debug);
                    // For a local root, the server is this machine and no UNC parsing is done.
                    AbacusServerName = Environment.MachineName;
                    IsLocal = true;
                    _log.Write("Name of machine: " + AbacusServerName, LogLevel.Debug);
                    return AbacusServerName;
                }

                uncPath = _ioExtensions.GetUNCPath(Globals.AbacusRoot);
                IsLocal = false;
                _log.Write("Full UNC path from root Abacus directory: " + uncPath, LogLevel.Info);
            }

            //Split on \\, where
            //Index 0 is empty
            //Index 1 is empty
            //Index 2 is the server name
            //Index n+ are local directories
            var uncPathPieces = uncPath.Split('\\');
            string serverName;
            // A path with fewer than three pieces, such as "C:\Abacus", has no server segment and
            // throws below.
            if (uncPathPieces != null && uncPathPieces.Length > 2)
            {
                serverName = uncPathPieces[2].Trim();

                //If the server name is an IP string, attempt to get the machine name via an IP lookup call
                if (_ioExtensions.IsPathMappedViaIPAddress(serverName))
                {
                    _log.Write("Server's UNC path appears to be mapped via IP address. Obtaining host name from IP address.", LogLevel.Info);
                    serverName = _ioExtensions.GetHostNameFromIP(serverName);
                }
                AbacusServerName = serverName;
                _log.Write("Server name from directory provided: " + serverName, LogLevel.Debug);
            }
            else
                throw new ValueNotFoundException("Server name could not be determined from the Abacus path. Path provided for parsing: " + uncPath);

            return serverName;
        }

        /// <summary>
        /// Get the server name that Abacus makes use of in our environment.
        /// </summary>
        /// <returns></returns>
        public string GetServerName()
        {
            // IsApc is filled here if GetEnvironment has not run yet, so this method works on its
            // own.
            if (IsApc == null)
                IsApc = CheckIfAPC();

            if (IsApc == true)
                AbacusServerName = GetActualZDriveServer();
            else
                AbacusServerName = GetServerNameOnPrem();

            return AbacusServerName;
        }

        /// <summary>
        /// Return all IPv4 addresses associated with the Abacus server.
        /// </summary>
        /// <returns></returns>
        public List<string> GetServerIPAddresses()
        {
            // The server name is resolved on demand. An existing name is reused even if the
            // environment has changed since.
            if (String.IsNullOrWhiteSpace(AbacusServerName))
            {
                GetServerName();
            }

            var ipHostAddress = _ioExtensions.GetDnsHostAddresses(AbacusServerName);
            // The list is cleared and refilled in place, so callers holding the same list instance
            // see the new contents. Only IPv4 (InterNetwork) addresses are kept.
            ServerIPAddresses.Clear();
            foreach (var ip in ipHostAddress.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork))
            {
                ServerIPAddresses.Add(ip.ToString());
                _log.Write("IP address found for ZalsaLix server " + AbacusServerName + ": " + ip, LogLevel.Debug);
            }

            return ServerIPAddresses;
        }

        public void TestIfLVDataCenter()
        {
            // This assumes an APC machine. Without the APCZDrive variable, Contains is called on
            // null and throws.
            if (Environment.GetEnvironmentVariable("APCZDrive").Contains("-lv-"))
            {
                LVDataCenter = true;
            }
            else
            {
                // Datacenter is not in LV:
                LVDataCenter = false;
            }
        }

        /// <summary>
        /// Convert an ABS (absolute) path in any environment to an actual valid UNC path.
        /// This handles APC environments properly.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public string ConvertPathToServerNameUNC(string path)
        {
            var curUNCPath = _ioExtensions.GetUNCPathLocal(path);
            _log.Write("Current path (UNC): " + curUNCPath, LogLevel.Info);
            // The local UNC path must be absolute for Uri. Its server part is dropped, and only
            // the path is kept under AbacusServerName.
            var currentUriUNC = new Uri(curUNCPath);
            // AbacusServerName is not resolved here, so GetServerName should run first.
            // Uri.AbsolutePath keeps escapes (a space as "%20"), so they are turned back into the
            // real characters.
            return @"\\" + AbacusServerName + Uri.UnescapeDataString(currentUriUNC.AbsolutePath).Replace('/', '\\');
        }
    }
}
