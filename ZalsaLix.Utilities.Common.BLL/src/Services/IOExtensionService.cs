/*
 * Wraps file, folder, drive, registry, DNS and process operations behind IIOExtensionService.
 * Existence checks, timestamps, listings, copies, deletes and the PE header read go through the
 * injected IFileSystem. Version reads, free space, mapped-drive lookups and process runs use the
 * machine directly. GetMappedShare feeds GetUNCPath, IsLocalDrive and IsPathMappedViaIPAddress.
 * RunAndWait backs UnregisterDLL and RunInstaller, and turns a timeout or a non-zero exit code
 * into OperationFailedException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using ZalsaLix.Utilities.Common.BLL.Interfaces;
using ZalsaLix.Utilities.Common.Interfaces;

namespace ZalsaLix.Utilities.Common.BLL.Services
{
    /// <summary>
    /// File, drive, network and process helpers.
    /// </summary>
    public class IOExtensionService : IIOExtensionService
    {
        private readonly ILoggingService _log;
        private readonly IFileSystem _fileSystem;

        public IOExtensionService(ILoggingService logger, IFileSystem fileSystem)
        {
            _log = logger;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Reads the machine type from the file's PE header: "64-bit", "32-bit" or "Unknown".
        /// </summary>
        public virtual string GetBitness(string path)
        {
            using (var reader = new BinaryReader(_fileSystem.File.OpenRead(path)))
            {
                // "MZ", then at 0x3C the offset of the "PE\0\0" header, which the machine type follows.
                var notExecutable = new BadImageFormatException("Not a PE file: " + path);
                // The 0x40-byte minimum guarantees that the four-byte offset read at 0x3C lies
                // inside the file.
                if (reader.BaseStream.Length < 0x40 || reader.ReadUInt16() != 0x5A4D)
                {
                    throw notExecutable;
                }
                reader.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                var header = reader.ReadInt32();
                // The bound leaves room for the four signature bytes and the two machine bytes
                // after the offset: in a 1000-byte file an offset of 994 passes and 995 is
                // rejected, as is any negative offset.
                if (header < 0 || header > reader.BaseStream.Length - 6)
                {
                    throw notExecutable;
                }
                reader.BaseStream.Seek(header, SeekOrigin.Begin);
                if (reader.ReadUInt32() != 0x00004550)
                {
                    throw notExecutable;
                }

                // The machine field follows the signature directly; both values listed first map
                // to "64-bit" and 0x014C to "32-bit", and any other machine type gives "Unknown"
                // rather than an exception.
                switch (reader.ReadUInt16())
                {
                    case 0x8664:
                    case 0xAA64:
                        return "64-bit";
                    case 0x014C:
                        return "32-bit";
                    default:
                        return "Unknown";
                }
            }
        }

        /// <summary>
        /// Reads ProductVersion from the package's Property table through the Windows Installer.
        /// </summary>
        public virtual string GetMsiVersion(string path)
        {
            // Resolves the Windows Installer COM object by ProgID at run time, so this fails on a
            // machine where that ProgID is not registered.
            var installer = (WindowsInstaller.Installer)Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer"));
            var view = installer.OpenDatabase(path, 0).OpenView("SELECT `Value` FROM `Property` WHERE `Property` = 'ProductVersion'");
            view.Execute();
            var record = view.Fetch();
            view.Close();
            // Fetch gives no record when the package has no ProductVersion row, and null is then
            // returned; Windows Installer record fields are numbered from 1, so index 1 is the
            // selected Value column.
            return record?[1];
        }

        public virtual string GetProductVersion(string filePath)
        {
            return FileVersionInfo.GetVersionInfo(filePath).ProductVersion;
        }

        public virtual string GetFileVersion(string filePath)
        {
            var info = FileVersionInfo.GetVersionInfo(filePath);
            return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}";
        }

        public DateTime GetLastWriteTime(string filePath)
        {
            return _fileSystem.File.GetLastWriteTime(filePath);
        }

        public DateTime GetDirectoryLastWriteTime(string folderPath)
        {
            return _fileSystem.Directory.GetLastWriteTime(folderPath);
        }

        public bool IsWindows64Bit()
        {
            return Environment.Is64BitOperatingSystem;
        }

        public string GetMachineName()
        {
            return Environment.MachineName;
        }

        public bool DirectoryExists(string directory)
        {
            return _fileSystem.Directory.Exists(directory);
        }

        public virtual bool FileExists(string path)
        {
            return _fileSystem.File.Exists(path);
        }

        /// <summary>
        /// The share a drive letter is mapped to, from the user's network drive mappings, or null.
        /// </summary>
        private static string GetMappedShare(string path)
        {
            // A null path is matched as empty and yields null, as do UNC paths and paths without a
            // leading drive letter.
            var match = Regex.Match(path ?? "", @"^([A-Za-z]):");
            if (!match.Success)
            {
                return null;
            }

            // Looks for a subkey named after the upper-cased letter under the current user's
            // Network key, so only mappings recorded there for this user are found; a missing
            // subkey or a RemotePath that is not a string gives null.
            using (var key = Registry.CurrentUser.OpenSubKey("Network\\" + match.Groups[1].Value.ToUpperInvariant()))
            {
                return key?.GetValue("RemotePath") as string;
            }
        }

        public string GetUNCPath(string originalPath)
        {
            var share = GetMappedShare(originalPath);
            if (share == null)
            {
                return originalPath;
            }

            // Replaces the drive prefix with the share, trimming backslashes so exactly one joins
            // them: share \\srv\data\ and path M:\Law\x.adt give \\srv\data\Law\x.adt.
            var uncPath = share.TrimEnd('\\') + "\\" + originalPath.Substring(2).TrimStart('\\');
            _log.Write("Mapped path " + originalPath + " converted to: " + uncPath, LogLevel.Trace);
            return uncPath;
        }

        public bool IsLocalDrive(string path)
        {
            // Anything that is neither a UNC path nor on a letter mapped for this user counts as
            // local, a relative path included.
            return !path.StartsWith(@"\\") && GetMappedShare(path) == null;
        }

        public string GetUNCPathLocal(string originalPath, bool pathMustExist = false)
        {
            // Only with pathMustExist does a missing path throw, and the exception is
            // DirectoryNotFoundException even when the path named a file.
            if (pathMustExist && !FileExists(originalPath) && !DirectoryExists(originalPath))
            {
                throw new DirectoryNotFoundException("Path not found: " + originalPath);
            }

            return GetUNCPath(originalPath);
        }

        public bool IsPathMappedViaIPAddress(string path)
        {
            path = GetUNCPath(path);
            var host = path.StartsWith(@"\\") ? path.Substring(2).Split('\\')[0] : path;
            return IPAddress.TryParse(host, out _);
        }

        public string GetHostNameFromIP(string ipAddress)
        {
            return Dns.GetHostEntry(ipAddress).HostName;
        }

        public IPAddress[] GetDnsHostAddresses(string hostName)
        {
            return Dns.GetHostAddresses(hostName);
        }

        /// <summary>
        /// Files matching the pattern in the folder and all below it, each folder read in parallel.
        /// </summary>
        public List<string> GetFilesParallel(string path, string searchPattern)
        {
            var files = new ConcurrentBag<string>();
            var folders = new List<string> { path };
            // The whole folder tree is listed before any file search; the root is added by hand
            // because GetDirectories returns only the folders below it.
            folders.AddRange(_fileSystem.Directory.GetDirectories(path, "*", SearchOption.AllDirectories));
            // Each folder's own files are searched on a pool thread, and a failure in any folder
            // surfaces as an AggregateException. ConcurrentBag keeps no order, so the returned
            // order varies between runs.
            Parallel.ForEach(folders, folder =>
            {
                foreach (var file in _fileSystem.Directory.GetFiles(folder, searchPattern))
                {
                    files.Add(file);
                }
            });
            return files.ToList();
        }

        public bool CopyAll(string sourcePath, string destinationPath, string searchPattern = "*.*", bool delete = false)
        {
            try
            {
                foreach (var file in _fileSystem.Directory.GetFiles(sourcePath, searchPattern, SearchOption.AllDirectories))
                {
                    // The part of each path after sourcePath is kept below destinationPath: source
                    // C:\a and file C:\a\b\c.txt give destinationPath\b\c.txt. Existing targets
                    // are overwritten.
                    var target = Path.Combine(destinationPath, file.Substring(sourcePath.Length).TrimStart('\\', '/'));
                    _fileSystem.Directory.CreateDirectory(Path.GetDirectoryName(target));
                    _fileSystem.File.Copy(file, target, true);
                    // With delete set, each source file is removed right after its own copy, which
                    // makes the call a move; source folders are left in place.
                    if (delete)
                    {
                        _fileSystem.File.Delete(file);
                    }
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Files handled before the failure stay copied, and stay deleted when delete is
                // set; exceptions other than IO and access errors reach the caller instead of
                // giving false.
                _log.WriteException("An error occurred copying " + sourcePath + " to " + destinationPath, e);
                return false;
            }
        }

        public ulong GetDriveFreeSpace(string path)
        {
            // Free space available to the current user on the volume holding the path, taken from
            // the root of its full path, e.g. C:\ for C:\Data\x.
            return (ulong)new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
        }

        public void DeleteFile(string path)
        {
            _fileSystem.File.Delete(path);
        }

        private static void RunAndWait(string fileName, string arguments, int timeout)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
            {
                // On timeout the process is killed before the exception is thrown.
                if (!process.WaitForExit(timeout))
                {
                    process.Kill();
                    throw new OperationFailedException($"{fileName} {arguments} did not finish within {timeout} ms and was ended.");
                }

                if (process.ExitCode != 0)
                {
                    throw new OperationFailedException($"{fileName} {arguments} failed with exit code {process.ExitCode}.");
                }
            }
        }

        public void UnregisterDLL(string dllPath)
        {
            _log.Write("Unregistering: " + dllPath);
            // /u unregisters and /s suppresses dialogs; int.MaxValue milliseconds is about 24.8
            // days, so the wait has practically no limit.
            RunAndWait("regsvr32", "/u /s \"" + dllPath + "\"", int.MaxValue);
        }

        public void RunInstaller(string filePath, string args, int timeout)
        {
            _log.Write("Running installer: " + filePath + " " + args);
            // The quoted path comes first, then the caller's args, then /qn, which runs the
            // install with no user interface.
            RunAndWait("msiexec", "/i \"" + filePath + "\" " + args + " /qn", timeout);
        }

        public bool WaitForNamedProcess(string processName, int timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (Process.GetProcessesByName(processName).Length > 0)
            {
                // Returns false once more than timeout milliseconds have passed with a matching
                // process still running; the check comes before each 100 ms sleep, so the wait can
                // overshoot by up to about 100 ms.
                if (stopwatch.ElapsedMilliseconds > timeout)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(100);
            }
            return true;
        }
    }
}
