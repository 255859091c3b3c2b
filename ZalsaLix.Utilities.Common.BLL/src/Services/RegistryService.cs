using ZalsaLix.Utilities.Common.BLL.Interfaces;
using ZalsaLix.Utilities.Common.Interfaces;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalsaLix.Utilities.Common.BLL.Services
{
    /// <summary>
    /// Provides methods for accessing the registry.
    /// </summary>
    /// <seealso cref="ZalsaLix.Utilities.Common.BLL.Interfaces.IRegistryService" />
    public class RegistryService : IRegistryService
    {
        private readonly ILoggingService _log;

        /// <summary>
        /// Initializes a new instance of the <see cref="RegistryService"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public RegistryService(ILoggingService logger)
        {
            _log = logger;
        }

        #region Properties

        /// <summary>
        /// The subkey which has been opened
        /// </summary>
        public string SubkeyPath { get; private set; }

        /// <summary>
        /// Gets the subkey which is currently open (as <see cref="RegistryKey">RegistryKey</see>)
        /// </summary>
        public RegistryKey Subkey { get; private set; }

        /// <summary>
        /// Is the subkey open for write access?
        /// </summary>
        public bool Writable { get; private set; }

        /// <summary>
        /// Gets or sets a value to indicate if methods in this class, after opening a subkey to perform an operation, 
        /// shouuld automatically close the subkey before returning.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the specified subkey should be closed automatically; otherwise, <c>false</c>.
        /// </value>
        public bool AutoClose { get; set; } = true;

        /// <summary>
        /// Gets or sets the base registry key (such as <see cref="Registry.CurrentUser">Registry.CurrentUser</see>)
        /// </summary>
        /// <value>
        /// The base key.
        /// </value>
        public RegistryKey BaseKey { get; set; } = Registry.CurrentUser;

        #endregion

        #region Pinvoke Signatures

        [DllImport("advapi32.dll")]
        private static extern int RegQueryInfoKey(SafeRegistryHandle handle,
                                                    out StringBuilder lpClass, ref uint lpcbClass,
                                                    IntPtr lpReserved,
                                                    out uint lpcSubKeys, out uint lpcbMaxSubKeyLen,
                                                    out uint lpcbMaxClassLen, out uint lpcValues,
                                                    out uint lpcbMaxValueNameLen, out uint lpcbMaxValueLen,
                                                    out uint lpcbSecurityDescriptor, out long lpftLastWriteTime);

        /// <summary>
        /// Structure used with LookupPrivilige P/Invoke
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct LUID
        {
            public int LowPart;
            public int HighPart;
        }

        /// <summary>
        /// Structure used with AdjustTokenPrivilege P/Invoke
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public LUID Luid;
            public int Attributes;
        }

        /// <summary>
        /// Permission required to adjust token privileges
        /// </summary>
        private const int TOKEN_ADJUST_PRIVILEGES = 32;
        /// <summary>
        /// Permission requred to query tokens
        /// </summary>
        private const int TOKEN_QUERY = 8;
        /// <summary>
        /// Specifies that a AdjustTokenPrivs should set to be Enabled
        /// </summary>
        private const int SE_PRIVILEGE_ENABLED = 2;

        private const String SE_RESTORE_NAME = "SeRestorePrivilege";
        private const String SE_BACKUP_NAME = "SeBackupPrivilege";
        /// <summary>
        /// Predefined HKEY_USERS handle value, passed as the parent of loaded hives.
        /// </summary>
        private const uint HKEY_USERS = 0x80000003;

        /// <summary>
        /// Opens a process token with the given rights
        /// </summary>
        /// <param name="ProcessHandle"></param>
        /// <param name="DesiredAccess"></param>
        /// <param name="tokenhandle"></param>
        /// <returns></returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, ref IntPtr tokenhandle);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Looks up privilige value
        /// </summary>
        /// <param name="lpsystemname">name of the lp system</param>
        /// <param name="lpname">name of the lp</param>
        /// <param name="lpLuid"></param>
        /// <returns></returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int LookupPrivilegeValue(string lpsystemname, string lpname,
                                                       [MarshalAs(UnmanagedType.Struct)] ref LUID lpLuid);

        /// <summary>
        /// Adjusts the token privileges.
        /// </summary>
        /// <param name="tokenhandle">The tokenhandle.</param>
        /// <param name="disableprivs">The disableprivs.</param>
        /// <param name="Newstate">The newstate.</param>
        /// <param name="bufferlength">The bufferlength.</param>
        /// <param name="PreviousState">State of the previous.</param>
        /// <param name="Returnlength">The returnlength.</param>
        /// <returns></returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int AdjustTokenPrivileges(IntPtr tokenhandle, int disableprivs,
                    [MarshalAs(UnmanagedType.Struct)] ref TOKEN_PRIVILEGES Newstate,
                                                        int bufferlength, int PreviousState, int Returnlength);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegLoadKey(uint hKey, string lpSubKey, string lpFile);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegUnLoadKey(uint hKey, string lpSubKey);

        /// <summary>
        /// Call GetPrivileges to get the needed permission
        /// </summary>
        private static bool hasPrivileges = false;

        #endregion

        #region Private Methods

        /// <summary>
        /// Determines if subkey is closed
        /// </summary>
        /// <returns>true if closed</returns>
        private bool IsSubkeyClosed()
        {
            //need to check if the subkey is null or if it has been disposed of by the framework...
            if (Subkey == null)
            {
                return true;
            }
            // Some methods close Subkey without setting it to null, so a closed key can still be
            // referenced here. Reading it detects that state: a closed key throws
            // ObjectDisposedException (Mono still answers Name, but not SubKeyCount).
            try
            {
                //...as if it the subkey is null, then the subkey has been disposed by the framework.
                return Subkey.Name == null || Subkey.SubKeyCount < 0;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
        }

        /// <summary>
        /// Simple wrapper to handle all of the open cases
        /// </summary>
        /// <param name="path">path to open</param>
        /// <param name="openAsWritable">true to open the key as writable</param>
        /// <returns>true on success</returns>
        private bool OpenSubKey(string path, bool openAsWritable = false)
        {
            // The key is reopened only when nothing usable is open, the path differs (compared
            // without regard to case), or write access is needed but the open handle is read-only.
            // A writable handle is reused for later reads.
            if (IsSubkeyClosed() ||
                !String.Equals(SubkeyPath, path, StringComparison.OrdinalIgnoreCase) ||
                (!Writable && openAsWritable))
            {
                SubkeyPath = path;
                Writable = openAsWritable;

                // The old handle is released before the new one replaces it. SubkeyPath and
                // Writable are already set above, so a failed open leaves them describing a key
                // that is not open.
                if (Subkey != null)
                {
                    Subkey.Close();
                }

                if (openAsWritable)
                {
                    // Writable access goes through CreateSubKey, so any write or delete here
                    // creates the key path if it is missing rather than failing.
                    Subkey = BaseKey.CreateSubKey(path);
                }
                else
                {
                    // OpenSubKey returns null when the key does not exist. The check below turns
                    // that null into a false result and an error log entry.
                    Subkey = BaseKey.OpenSubKey(path);
                }
            }

            // This runs even when the cached key was reused, so callers always get false and a log
            // entry when no key is held.
            if (Subkey == null)
            {
                _log.Write("Registry key was not found at: " + BaseKey?.ToString() + "\\" + path, LogLevel.Error);
            }

            return Subkey != null;
        }

        #endregion

        /// <summary>
        /// Close the subkey
        /// </summary>
        /// <remarks>
        /// Call this method when AutoClose is set to false, when done with multiple reads and writes to the registry
        /// </remarks>
        public void CloseSubKey()
        {
            if (Subkey != null)
            {
                Subkey.Close();
                Subkey = null;
                SubkeyPath = null;
            }

            // Closing always turns AutoClose back on, so a caller who batches several operations
            // must set it to false again before the next batch.
            AutoClose = true;
        }

        #region IRegistryService implementation

        /// <summary>
        /// Does a key exist?
        /// </summary>
        /// <param name="path">subkey to check</param>
        /// <returns>true if it exists</returns>
        public bool KeyExists(string path)
        {
            _log.Write("Registry KeyExists: " + BaseKey.Name + "\\" + path, LogLevel.Trace);

            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Path cannot be null or empty", nameof(path));
            }

            // When AutoClose is false the key stays open and cached, so later calls on the same
            // path reuse it.
            var keyExists = OpenSubKey(path);
            if (keyExists && AutoClose)
            {
                // Close is used here instead of CloseSubKey, so Subkey and SubkeyPath stay set.
                // This leaves AutoClose unchanged, unlike the other read methods. IsSubkeyClosed
                // detects the disposed key on the next open.
                Subkey.Close();
            }

            return keyExists;
        }

        /// <summary>
        /// Get the last write time
        /// </summary>
        /// <param name="path">registry path to check</param>
        /// <returns>last write time in UTC, or <see cref="DateTime.MinValue" /> on error</returns>
        public DateTime GetLastModified(string path)
        {
            _log.Write("Registry GetLastModified: " + BaseKey.Name + "\\" + path, LogLevel.Trace);

            // A class-name buffer size of zero asks the API for no class string. Only the last
            // write time is used from this call.
            var defaultClassSize = 0U;

            if (!OpenSubKey(path))
            {
                return DateTime.MinValue;
            }

            long lastWriteTime;
            StringBuilder className;
            uint subkeyCount, valueNameSize, valueSize, maxClassLen, maxSubkeyLen, securityDescriptor;
            DateTime ret;
            // The API returns zero on success and a Win32 error code otherwise. The timestamp is a
            // FILETIME: 100-nanosecond ticks since 1601-01-01 UTC.
            var res = RegQueryInfoKey(Subkey.Handle,
                                        out className, ref defaultClassSize,
                                        IntPtr.Zero,
                                        out subkeyCount, out maxSubkeyLen, out maxClassLen,
                                        out var valueCount, out valueNameSize, out valueSize, out securityDescriptor,
                                        out lastWriteTime);

            // For example, a FILETIME of 116444736000000000 converts to 1970-01-01 00:00:00 UTC. A
            // nonzero result maps to DateTime.MinValue, as the summary says.
            ret = res == 0 ? DateTime.FromFileTimeUtc(lastWriteTime) : DateTime.MinValue;

            if (AutoClose)
            {
                Subkey.Close();
            }

            return ret;
        }

        /// <summary>
        /// List subkey names
        /// </summary>
        /// <param name="path">key path</param>
        /// <returns>null on failure</returns>
        public string[] ReadSubKeyNames(string path)
        {
            _log.Write("Registry ReadSubKeyNames: " + BaseKey.Name + "\\" + path, LogLevel.Trace);

            if (!OpenSubKey(path))
            {
                return null;
            }

            var names = Subkey.GetSubKeyNames();

            if (AutoClose)
            {
                CloseSubKey();
            }

            return names;
        }

        /// <summary>
        /// Read a value as a string
        /// </summary>
        /// <param name="path">registry key path</param>
        /// <param name="valueName">name of the value entry</param>
        /// <param name="suppressLogging">if true, suppress all logging</param>
        /// <returns>null on failure, else the value as a string</returns>
        public string ReadAsString(string path, string valueName, bool suppressLogging = false)
        {
            if (!suppressLogging)
            {
                _log.Write("Registry Read: " + BaseKey.Name + "\\" + path + "->" + valueName, LogLevel.Trace);
            }

            if (!OpenSubKey(path))
            {
                return null;
            }

            // GetValue returns null when the value name is absent. A null value name reads the
            // key's default value.
            var ret = Subkey.GetValue(valueName);

            if (AutoClose)
            {
                CloseSubKey();
            }

            // Non-string kinds are turned into text with ToString. For example, a DWORD of 5
            // becomes "5", and multi-string or binary data become their type names.
            return ret?.ToString();
        }

        /// <summary>
        /// Read a value as an integer
        /// </summary>
        /// <param name="path">registry key path</param>
        /// <param name="valueName">name of the value entry</param>
        /// <param name="defaultValue">value to return if registry value doesn't exist or doesn't contain an integer</param>
        /// <returns>value from registry, as an integer, or the default value</returns>
        public int ReadAsInt(string path, string valueName, int defaultValue = 0)
        {
            var result = ReadAsString(path, valueName);

            // An absent value and an empty or whitespace string both fall back to the default, and
            // are logged at trace level only.
            if (string.IsNullOrWhiteSpace(result))
            {
                _log.Write($"No value was found in registry at: {path}\\{valueName}. Default value used instead: {defaultValue.ToString()}", LogLevel.Trace);
                return defaultValue;
            }

            // Parsing uses the current culture and accepts only values that fit in Int32. Text
            // such as "0x10" or "5000000000" falls through to the default with an error log entry.
            if (int.TryParse(result, out var intResult))
            {
                return intResult;
            }

            _log.Write($"Value from registry at: {path}\\{valueName} could not be converted to integer. Registry value: {result}. Default value will be used instead: {defaultValue.ToString()}", LogLevel.Error);

            return defaultValue;
        }

        /// <summary>
        /// Write a value
        /// </summary>
        /// <param name="path">registry key path</param>
        /// <param name="valueName">name of the value entry</param>
        /// <param name="newValue">the new value (converted using ToString())</param>
        /// <param name="regType">registry type to write</param>
        public void Write(string path, string valueName, object newValue, RegistryValueKind regType = RegistryValueKind.String)
        {
            // The new value is logged in plain text at trace level.
            _log.Write("Registry Write: " + BaseKey.Name + "\\" + path + "->" + valueName + ": " + newValue?.ToString(), LogLevel.Trace);

            if (!OpenSubKey(path, true))
            {
                return;
            }

            // SetValue throws if newValue cannot be stored as regType, and that exception reaches
            // the caller.
            Subkey.SetValue(valueName, newValue, regType);

            if (AutoClose)
            {
                CloseSubKey();
            }
        }

        /// <summary>
        /// Delete a registry entry
        /// </summary>
        /// <param name="path">path to the key</param>
        /// <param name="valueName">name of the value to delete</param>
        /// <returns>true on success</returns>
        public bool DeleteValue(string path, string valueName)
        {
            _log.Write("Registry Delete Value: " + BaseKey.Name + "\\" + path + "->" + valueName, LogLevel.Trace);

            var ret = true;

            if (!OpenSubKey(path, true))
            {
                return false;
            }

            try
            {
                // A missing value name raises ArgumentException, which is reported as false
                // instead of being thrown.
                Subkey.DeleteValue(valueName);
            }
            catch (ArgumentException)
            {
                ret = false;
            }

            if (AutoClose)
            {
                CloseSubKey();
            }

            return ret;
        }

        /// <summary>
        /// Delete a subkey
        /// </summary>
        /// <param name="path">new subkey path</param>
        /// <param name="recursive">delete recursively</param>
        /// <returns>true on success</returns>
        public bool DeleteSubkey(string path, bool recursive = false)
        {
            _log.Write("Registry Delete Subkey: " + BaseKey.Name + "\\" + path, LogLevel.Trace);

            try
            {
                if (recursive)
                {
                    // Deletion works on BaseKey directly and does not touch the cached Subkey,
                    // which may still refer to the deleted key.
                    BaseKey.DeleteSubKeyTree(path);
                }
                else
                {
                    // The non-recursive call throws InvalidOperationException when the key has
                    // child keys. Only ArgumentException is turned into false.
                    BaseKey.DeleteSubKey(path);
                }
            }
            catch (ArgumentException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Whether a hive is loaded under HKEY_USERS as the subkey, whatever BaseKey is
        /// </summary>
        private static bool IsLoaded(string subkey)
        {
            using (var hive = Registry.Users.OpenSubKey(subkey))
            {
                return hive != null;
            }
        }

        /// <summary>
        /// Gain privilege required to restore a key to the registry
        /// </summary>
        private void GetPrivileges()
        {
            _log.WriteMethod();
            var tokenhandle = IntPtr.Zero;

            var restorePrivileges = default(TOKEN_PRIVILEGES);

            var backupPrivileges = default(TOKEN_PRIVILEGES);
            var restoreLuid = default(LUID);
            var backupLuid = default(LUID);

            // Each TOKEN_PRIVILEGES structure carries exactly one privilege, so restore and backup
            // are enabled by two separate calls.
            const int SpLen = 1;

            var ret = LookupPrivilegeValue(null, SE_RESTORE_NAME, ref restoreLuid);
            if (ret == 0)
            {
                throw new System.ComponentModel.Win32Exception("Error occurred running LookupPrivilegeValue for SE_RESTORE_NAME.");
            }

            restorePrivileges.PrivilegeCount = SpLen;
            restorePrivileges.Attributes = SE_PRIVILEGE_ENABLED;
            restorePrivileges.Luid = restoreLuid;

            ret = LookupPrivilegeValue(null, SE_BACKUP_NAME, ref backupLuid);
            if (ret == 0)
            {
                throw new System.ComponentModel.Win32Exception("Error occurred running LookupPrivilegeValue for SE_BACKUP_NAME.");
            }

            backupPrivileges.PrivilegeCount = SpLen;
            backupPrivileges.Attributes = SE_PRIVILEGE_ENABLED;
            backupPrivileges.Luid = backupLuid;

            ret = OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref tokenhandle);

            if (ret == 0)
            {
                throw new System.ComponentModel.Win32Exception("Error occurred running OpenProcessToken on the current process.");
            }

            try
            {
                // AdjustTokenPrivileges can return nonzero even when it did not assign every
                // privilege, so a zero result is the only failure caught here.
                ret = AdjustTokenPrivileges(tokenhandle, 0, ref restorePrivileges, 1024, 0, 0);
                if (ret == 0)
                {
                    throw new System.ComponentModel.Win32Exception("Error occurred running AdjustTokenPrivileges for registry restore.");
                }

                ret = AdjustTokenPrivileges(tokenhandle, 0, ref backupPrivileges, 1024, 0, 0);
                if (ret == 0)
                {
                    throw new System.ComponentModel.Win32Exception("Error occurred running AdjustTokenPrivileges for registry backup.");
                }
            }
            finally
            {
                CloseHandle(tokenhandle);
            }

            // The flag is static and shared by every instance. It is set only after both
            // privileges were adjusted without error, so a failed attempt is retried on the next
            // Load or Unload.
            hasPrivileges = true;
        }

        /// <summary>
        /// Load a registry subkey from a file
        /// </summary>
        /// <param name="imagePath">path to the user folder</param>
        /// <param name="subkey">new subkey to create, like "HKEY_USERS\SYNC1</param>
        /// <returns>false if the key was already loaded, true on successful load</returns>
        public bool Load(string imagePath, string subkey)
        {
            _log.Write("Registry Load: " + imagePath + "->" + subkey, LogLevel.Trace);

            if (string.IsNullOrWhiteSpace(subkey))
            {
                throw new ArgumentException("Parameter cannot be null or empty", nameof(subkey));
            }

            if (string.IsNullOrWhiteSpace(imagePath))
            {
                throw new ArgumentException("Parameter cannot be null or empty", nameof(imagePath));
            }

            // A hive already loaded under that name in HKEY_USERS is reported as false, and the hive
            // file is not loaded again.
            if (IsLoaded(subkey))
            {
                _log.Write("User at: " + imagePath + " is already loaded into the registry. No action necessary.", LogLevel.Trace);
                return false;
            }

            // RegLoadKey and RegUnLoadKey require the restore and backup privileges to be enabled
            // on the process token.
            if (!hasPrivileges)
            {
                GetPrivileges();
            }

            // The hive file is expected at NTUser.dat directly inside the given profile folder.
            var ntuserDat = Path.Combine(imagePath, "NTUser.dat");

            // The subkey is created directly under HKEY_USERS. RegLoadKey returns its error code
            // instead of setting the last error, so that code is passed to Win32Exception.
            var result = RegLoadKey(HKEY_USERS, subkey, ntuserDat);

            if (result != 0)
            {
                _log.Write("Error returned by RegLoadKey: " + result.ToString(), LogLevel.Error);
                throw new System.ComponentModel.Win32Exception(result);
            }

            _log.Write("User at: " + imagePath + " was loaded into the registry successfully.", LogLevel.Debug);

            return true;
        }

        /// <summary>
        /// Unload a subkey
        /// </summary>
        /// <remarks>
        /// If the subkey excepts, it is most likely because another process or service has the subkey open.
        /// </remarks>
        /// <param name="subkey">subkey path</param>
        /// <returns>true on success</returns>
        public bool Unload(string subkey)
        {
            _log.Write("Registry Unload: " + subkey, LogLevel.Trace);

            if (string.IsNullOrWhiteSpace(subkey))
            {
                throw new ArgumentException("Parameter cannot be null or empty", nameof(subkey));
            }

            // A hive that is not loaded under HKEY_USERS returns false without calling the API,
            // mirroring the Load check.
            if (!IsLoaded(subkey))
            {
                _log.Write("Registry key is already unloaded at: " + subkey + ". No action necessary.", LogLevel.Trace);
                return false;
            }

            if (!hasPrivileges)
            {
                GetPrivileges();
            }

            // Unloading fails while any handle into the hive is open. This includes a Subkey kept
            // open here when AutoClose is false.
            var result = RegUnLoadKey(HKEY_USERS, subkey);

            if (result != 0)
            {
                _log.Write("Error returned by RegUnLoadKey for subkey: " + result.ToString(), LogLevel.Error);
                throw new System.ComponentModel.Win32Exception(result);
            }

            _log.Write("Registry key at: " + subkey + " was unloaded from the registry successfully.", LogLevel.Trace);

            return true;
        }

        #endregion
    }
}
