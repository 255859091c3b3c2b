/*
 * Finds Windows shortcut (.lnk) files that launch the Abacus programs and derives the programs and
 * data folders from them. It also detects shortcuts whose paths use an IP address instead of a
 * server name, and rewrites them. Loading is chained: GetAbacusPaths fills Shortcuts via
 * GetShortcuts when empty, and that fills Paths via GetPaths when empty; nothing in this class
 * clears these lists. TestMappedviaIPAddress fills ShortcutsBadMapping, the only list
 * FixMappedviaIPAddress works on, so the test must run before the fix. Shortcut files are read and
 * saved through the injected WshShell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.BLL.Interfaces;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using ZalsaLix.Utilities.Common.Interfaces;
using IWshRuntimeLibrary;
using File = IWshRuntimeLibrary.File;

namespace ZalsaLix.Utilities.Legacy.BLL.BusinessObjects
{

    public class AbacusShortcuts : IAbacusShortcuts
    {
        private readonly ILoggingService _log;
        private readonly IFileSystem _fileSystem;
        private readonly IIOExtensionService _ioExtensions;
        private readonly ISysInfoService _sysInfo;
        private readonly WshShell _shell;


        /// <summary>
        /// When true, GetShortcuts also keeps shortcuts whose target is the accounting executable,
        /// not just lawwin.exe.
        /// </summary>
        public bool CheckAccountingShortcuts { get; set; }


        /// <summary>
        /// Full paths of candidate .lnk files; each GetPaths call appends to this list.
        /// </summary>
        public List<string> Paths { get; } = new List<string>();


        /// <summary>
        /// Shortcuts whose target names an Abacus executable, filled by GetShortcuts.
        /// </summary>
        public virtual List<IWshShortcut> Shortcuts { get; } = new List<IWshShortcut>();


        /// <summary>
        /// Shortcuts that CheckShortcutMapping found using an IP address; this is the input list
        /// for FixMappedviaIPAddress.
        /// </summary>
        public virtual List<IWshShortcut> ShortcutsBadMapping { get; } = new List<IWshShortcut>();


        /// <summary>
        /// Folder holding the executable, set by SetProgramsPath; it stays null until
        /// GetAbacusPaths meets a shortcut whose target file exists.
        /// </summary>
        public string ProgramsPath { get; private set; }


        /// <summary>
        /// Working directory of the first shortcut whose executable exists and which contains a
        /// layouts folder; it stays null if no shortcut qualifies.
        /// </summary>
        public string DataPath { get; private set; }


        public AbacusShortcuts(ILoggingService logger,
            IFileSystem fileSystem,
            IIOExtensionService ioExtensions,
            ISysInfoService sysInfo,
            WshShell shell)
        {
            _log = logger;
            _fileSystem = fileSystem;
            _ioExtensions = ioExtensions;
            _sysInfo = sysInfo;
            _shell = shell;
        }


        /// <summary>
        /// Every .lnk on the public and current-user desktops is collected. From the per-user and
        /// all-users Start Menu, "Abacus*.lnk" files are collected recursively under each subfolder
        /// of Programs. Files sitting directly in a Programs folder are not searched, only those in
        /// its subfolders.
        /// </summary>
        public void GetPaths()
        {
            _log.WriteMethod();

            try
            {
                // Shortcuts on the public desktop and on the current user's desktop.
                var allUsersDesktopPath = "C:\\Users\\Public\\Desktop\\";
                // The public desktop is read without an existence check. A missing or unreadable
                // folder therefore throws here, and the outer catch turns that into
                // ValueNotFoundException, ending the whole search.
                Paths.AddRange(_fileSystem.Directory.GetFiles(allUsersDesktopPath, "*.lnk"));

                var userDesktopPath = Environment.GetEnvironmentVariable("UserProfile") + "\\Desktop\\";
                if (_ioExtensions.DirectoryExists(userDesktopPath))
                {
                    Paths.AddRange(_fileSystem.Directory.GetFiles(userDesktopPath, "*.lnk"));
                }

                // Start menu shortcuts of the current user (AppData)
                var startProgramsPath = Environment.GetEnvironmentVariable("AppData") + "\\Microsoft\\Windows\\Start Menu\\Programs\\";
                if (_ioExtensions.DirectoryExists(startProgramsPath))
                {
                    var subFolders = _fileSystem.Directory.GetDirectories(startProgramsPath);
                    foreach (var folder in subFolders)
                    {
                        // A failure is confined to its own subfolder, so the rest are still
                        // searched. A folder that vanishes between listing and reading is ignored
                        // without logging; other errors are logged.
                        try
                        {
                            Paths.AddRange(_fileSystem.Directory.GetFiles(folder, "Abacus*.lnk", SearchOption.AllDirectories));
                        }
                        catch (DirectoryNotFoundException)
                        {
                            // swallow
                        }
                        catch (Exception e)
                        {
                            _log.WriteException("Unable to read directory at: " + folder + " for Abacus shortcuts.", e);
                        }
                    }
                }

                // Start menu shortcuts of all users (ProgramData)
                var allUsersProgramsPath = Environment.GetEnvironmentVariable("ProgramData") + "\\Microsoft\\Windows\\Start Menu\\Programs\\";
                if (_ioExtensions.DirectoryExists(allUsersProgramsPath))
                {
                    var subFolders = _fileSystem.Directory.GetDirectories(allUsersProgramsPath);
                    foreach (var folder in subFolders)
                    {
                        try
                        {
                            Paths.AddRange(_fileSystem.Directory.GetFiles(folder, "Abacus*.lnk", SearchOption.AllDirectories));
                        }
                        catch (DirectoryNotFoundException)
                        {
                            // swallow
                        }
                        catch (Exception e)
                        {
                            _log.WriteException("Unable to read directory at: " + folder + " for Abacus shortcuts.", e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Anything that escapes the inner handlers, including errors listing the Start
                // Menu folders themselves, is wrapped with the original as the inner exception.
                throw new ValueNotFoundException("An error occurred obtaining Abacus shortcuts. This is usually due to lack of permissions.", e);
            }
        }


        /// <summary>
        /// Opens each collected path as a shortcut and keeps it when the lower-cased target
        /// contains lawwin.exe, or abacusa.exe when CheckAccountingShortcuts is set. Shortcuts with
        /// no target are skipped.
        /// </summary>
        public void GetShortcuts()
        {
            _log.WriteMethod();

            if (Paths.Count == 0) { GetPaths(); }

            foreach (var path in Paths)
            {
                var shortcut = (IWshShortcut)_shell.CreateShortcut(path);

                if (shortcut.TargetPath == null) continue;

                // Lower-casing makes the substring test case-insensitive, so
                // "C:\Abacus\LAWWIN.EXE" matches.
                var targetPath = shortcut.TargetPath.ToLower();

                if (targetPath.Contains("lawwin.exe"))
                {
                    Shortcuts.Add(shortcut);

                    _log.Write("ZalsaLix shortcut found at: " + path);
                }

                if (CheckAccountingShortcuts && targetPath.Contains("abacusa.exe"))
                {
                    Shortcuts.Add(shortcut);

                    _log.Write("Abacus Accounting shortcut found at: " + path);
                }
            }
        }


        private void SetProgramsPath(IWshShortcut shortcut)
        {
            var targetPath = shortcut.TargetPath;
            // Cuts the file name off the target path at its last backslash, so any casing and
            // either program matches. For example, "C:\Abacus\LawWin.exe" gives "C:\Abacus".
            ProgramsPath = targetPath.Substring(0, targetPath.LastIndexOf('\\'));

            _log.Write("Path to lawwin.exe (from shortcut: " + shortcut.FullName  + "): " + targetPath);
        }


        /// <summary>
        /// Walks Shortcuts in order and stops at the first one whose target file exists and whose
        /// working directory has a layouts subfolder. DataPath and ProgramsPath are both taken from
        /// that shortcut.
        /// </summary>
        public void GetAbacusPaths()
        {
            _log.WriteMethod();
            
            if (Shortcuts.Count == 0) { GetShortcuts(); }

            foreach (var shortcut in Shortcuts)
            {
                // besides the executable path, check that the layouts folder exists in the start in (data) path
                // (shortcuts where the exe is pointed to one drive, but the start in is pointed to another)
                if (_ioExtensions.FileExists(shortcut.TargetPath))
                {
                    var layoutsPath = shortcut.WorkingDirectory + "\\layouts";
                    if (_ioExtensions.DirectoryExists(layoutsPath))
                    {
                        DataPath = shortcut.WorkingDirectory;

                        _log.Write("ZalsaLix data directory (from shortcut: " + shortcut.FullName + "): " + DataPath, LogLevel.Low);

                        SetProgramsPath(shortcut);

                        break;
                    }

                    // A shortcut with an existing executable but no layouts folder still sets
                    // ProgramsPath and leaves DataPath untouched; the loop goes on. If no shortcut
                    // qualifies, ProgramsPath ends up from the last shortcut whose target exists.
                    _log.Write("Path to ZalsaLix data directory in shortcut " + shortcut.FullName + " is invalid!");
                    SetProgramsPath(shortcut);
                }
                else
                {
                    _log.Write("Path to lawwin.exe in shortcut at " + shortcut.FullName + " is invalid!");
                }
            }
        }


        /// <summary>
        /// Tests the target path first, then the working directory. A local-drive path ends the
        /// loop with no flag, so a local target means the working directory is never tested. The
        /// first IP-mapped path adds the shortcut to ShortcutsBadMapping and returns, so each call
        /// flags a shortcut at most once.
        /// </summary>
        private void CheckShortcutMapping(IWshShortcut shortcut)
        {
            var paths = new List<string> { shortcut.TargetPath, shortcut.WorkingDirectory };

            foreach (string path in paths)
            {
                _log.Write("Shortcut tested: " + shortcut.FullName);

                if (_ioExtensions.IsLocalDrive(path))
                {
                    _log.Write("Abacus directory tested from shortcut appears to be a local drive path. Path: " + path);
                    break;
                }

                if (_ioExtensions.IsPathMappedViaIPAddress(path))
                {
                    _log.Write("Directory appears to be mapped via IP address. Path tested: " + path, LogLevel.High);
                    ShortcutsBadMapping.Add(shortcut);

                    return;
                }
                
                _log.Write("Directory does not appear to be mapped via IP address. Path tested: " + path);
            }
        }


        /// <summary>
        /// Returns the full paths of any shortcuts found to be mapped via IP address, rather than computer name
        /// </summary>
        public string TestMappedviaIPAddress()
        {
            _log.WriteMethod();

            // Shortcuts is loaded only when empty, so GetAbacusPaths need not run first.
            if ((Shortcuts == null) || (Shortcuts.Count == 0)) { GetShortcuts(); }

            foreach (var shortcut in Shortcuts) { CheckShortcutMapping(shortcut); }

            // Returns null, not an empty string, when nothing was flagged. Two flagged shortcuts
            // give the message followed by both full paths, separated by a comma and a space.
            return (ShortcutsBadMapping.Count > 0) ? "The following Abacus shortcuts are mapped via IP address rather than computer name: " + string.Join(", ", ShortcutsBadMapping.Select(s => s.FullName)) : null;
        }


        /// <summary>
        /// Writes the shortcut file to disk; being virtual, a subclass can replace the write.
        /// </summary>
        protected virtual void SaveShortcut(IWshShortcut shortcut)
        {
            shortcut.Save();
        }


        /// <summary>
        /// Rebuilds the target and the working directory as UNC paths on the Abacus server name. It
        /// saves only when the new executable file and the new directory both exist.
        /// </summary>
        private void RemapShortcut(IWshShortcut shortcut)
        {
            _log.Write("Shortcut to be modified: " + shortcut.FullName);

            // Declared outside the try so the catch message can show whichever paths were built;
            // they stay null if the failure came earlier.
            string newTargetPath = null;
            string newStartInPath = null;

            try
            {
                // Uri parsing below needs absolute paths. Only each Uri's AbsolutePath is kept, so
                // the original host is dropped.
                var currentTargetPath = _ioExtensions.GetUNCPath(shortcut.TargetPath);
                var currentStartInPath = _ioExtensions.GetUNCPath(shortcut.WorkingDirectory);

                _log.Write("Current target path (UNC): " + currentTargetPath);
                _log.Write("Current working directory (UNC): " + currentStartInPath);

                //Generate the new paths for the shortcut
                Uri targetUri = new Uri(currentTargetPath);
                Uri startInUri = new Uri(currentStartInPath);

                // Swaps the host for the server name, turns escapes such as "%20" back into their
                // characters and the slashes back. For example, "/share/LawWin.exe" becomes
                // \\SERVER\share\LawWin.exe.
                newTargetPath = @"\\" + _sysInfo.AbacusServerName + Uri.UnescapeDataString(targetUri.AbsolutePath).Replace('/', '\\');
                newStartInPath = @"\\" + _sysInfo.AbacusServerName + Uri.UnescapeDataString(startInUri.AbsolutePath).Replace('/', '\\');

                _log.Write("New Target Path: " + newTargetPath);
                _log.Write("New Working Directory: " + newStartInPath);

                if (_ioExtensions.FileExists(newTargetPath) && _ioExtensions.DirectoryExists(newStartInPath))
                {
                    shortcut.TargetPath = newTargetPath;
                    shortcut.WorkingDirectory = newStartInPath;

                    SaveShortcut(shortcut);
                }
                else
                {
                    string exceptionMessage = "An error occurred building new shortcut paths. New shortcut paths are invalid, and cannot be used. View the log for more information." +  
                                              Environment.NewLine + "New Target Path: " + newTargetPath +
                                              Environment.NewLine + "New Start In Path: " + newStartInPath;

                    // This is thrown inside the try, so it reaches the caller wrapped in
                    // OperationFailedException like any other failure here.
                    throw new FileNotFoundException(exceptionMessage);
                }


            }
            catch (Exception e)
            {
                string exceptionMessage = "An error occurred updating the Abacus shortcut located at: "  + 
                                         shortcut.FullName + " with the paths below." + Environment.NewLine +
                                         "NewTarget Path: " + newTargetPath + Environment.NewLine +
                                         "New Start In Path: " + newStartInPath;

                throw new OperationFailedException(exceptionMessage, e);
            }
        }


        /// <summary>
        /// Requires administrator rights and an Abacus server name, which it fetches when blank.
        /// Each flagged shortcut is remapped on its own: failures are logged and collected, and one
        /// OperationFailedException naming them all is thrown after every shortcut has been tried.
        /// </summary>
        public void FixMappedviaIPAddress()
        {
            _log.WriteMethod();

            _log.Write("Mapped via IP Address Fix", LogLevel.Critical);

            if (_sysInfo.RunningAsAdministrator == false)
            {
                throw new InvalidOperationException("This application must be running as administrator to fix shortcut mappings.");
            }

            if (string.IsNullOrWhiteSpace(_sysInfo.AbacusServerName))
            {
                try
                {
                    // Only InvalidOperationException from the lookup is converted; any other
                    // exception propagates unchanged.
                    _sysInfo.GetServerName();
                }
                catch (InvalidOperationException e)
                {
                    throw new ValueNotFoundException("An error occurred obtaining the server name for fixing shortcut paths mapped via IP address", e);
                }
            }

            List<string> failedList = new List<string>();

            foreach (var s in ShortcutsBadMapping)
            {
                try
                {
                    RemapShortcut(s);
                }
                catch (Exception e)
                {
                    failedList.Add(s.FullName);

                    _log.WriteException("An error occurred fixing the shortcut at: " + s.FullName, e);
                }
            }

            if (failedList.Count > 0)
            {
                throw new OperationFailedException("Remapping failed for the following shortcuts: " + string.Join(", ", failedList));
            }
        }
    }    
}
