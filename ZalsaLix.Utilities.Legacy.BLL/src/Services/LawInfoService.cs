using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using ZalsaLix.Utilities.Common;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.BLL.Interfaces;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Common.Properties;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using Prism.Events;
using Prism.Mvvm;

namespace ZalsaLix.Utilities.Legacy.BLL.Services
{
    /// <summary>
    /// Handles all operations related to the ZalsaLix installation dependent on input from the end user, such as defining the
    /// path to the app and data folders. Abacus info either from LawWin.ini or auto-detection is used by default but the end
    /// user may override these values as needed.
    /// </summary>
    public class LawInfoService : BindableBase, ILawInfoService
    {
        private readonly IFileSystem _fileSystem;
        private readonly IEventAggregator _events;
        private readonly ILoggingService _log;
        private readonly IIOExtensionService _ioExtensions;
        private readonly ISysInfoService _sysInfo;
        private readonly IIniService _ini;
        private readonly IAbacusShortcuts _abacusShortcuts;
        private readonly IProcessExtensionService _processExtensions;
        private string _dataDictionaryPath;
        private List<string> _dataFolders;
        private bool _dataAccessSupported;
        private string _abacusVersion;
        private bool? _abacusVersionSupported;
        private string _accountingVersion;
        private string _messageSlipsVersion;


        /// <summary>
        /// Contains ZalsaLix app and data settings.
        /// </summary>
        private readonly Settings _settings = Settings.Default;

        /// <summary>
        /// Returns the full path to lawwin.exe.
        /// </summary>
        public string LawWinPath => $"{_settings.ProgramsPath}\\{Globals.MainAbacusExeName}";


        /// <summary>
        /// Returns the full path to the root Abacus directory (Accounting, Bills, and Emails folders).
        /// </summary>
        public string AbacusDocsRoot { get; private set; }


        /// <summary>
        /// Returns the path to abacus.add. If abacus.add is not found, this returns Null or whitespace.
        /// </summary>
        public virtual string DataDictionaryPath
        {
            get => _dataDictionaryPath;
            private set
            {

                //there is no data dictionary, so set DataAccessSupported to False - it will remain false until this
                //property is not null again
                if (string.IsNullOrWhiteSpace(value))
                {
                    // A blank path always disables data access. A non-blank path enables it only
                    // when the version is already known to be supported, and never turns it off
                    // here.
                    DataAccessSupported = false;
                }
                //if there is a data dictionary, set to true only when the version is supported
                else if (AbacusVersionSupported == true)
                {
                    DataAccessSupported = true;
                }

                // The field is assigned after DataAccessSupported is updated. Change handlers
                // fired by that update will still see the previous dictionary path.
                _dataDictionaryPath = value;
            }
        }


        /// <summary>
        /// Gets the Path to the Data Folder
        /// </summary>
        public string DataPath => $"{_settings.VersionPath}\\{_settings.DataFolderName}";


        /// <summary>
        /// Gets the version path as defined in lawwin.ini.
        /// </summary>
        public virtual string LawVersionPath { get; private set; } // version path from LawWin.ini


        /// <summary>
        /// Gets the data folder name as defined in lawwin.ini.
        /// </summary>
        public virtual string LawDataFolderName { get; private set; } // data folder name from LawWin.ini


        /// <summary>
        /// Gets the list of possible LawWin.ini paths.
        /// </summary>
        public virtual List<string> LawWinIniPaths { get; } = new List<string>();


        /// <summary>
        /// Gets the program path as defined in lawwin.ini.
        /// </summary>
        public virtual string LawProgramsPath { get; private set; } // program path from LawWin.ini


        /// <summary>
        /// Gets the data path in the form \\SERVERNAME\Share\foldername - relevant to roaming network installs.
        /// </summary>
        public virtual string DataPathUNC { get; private set; }


        /// <summary>
        /// Holds the data folders that exist in the version path as a collection of folder names.
        /// </summary>
        public List<string> DataFolders
        {
            get => _dataFolders;
            private set => SetProperty(ref _dataFolders, value);
        }


        /// <summary>
        /// Gets the path to temporary files created by app processes.
        /// </summary>
        public virtual string TempFilesPath => DataPath + "\\ALROTemp";


        /// <summary>
        /// Returns whether an Accounting database exists.
        /// </summary>
        public bool AccountingExists { get; private set; }


        /// <summary>
        /// Gets or sets whether ZalsaLix functions may be performed.
        /// </summary>
        public bool DataAccessSupported
        {
            get => _dataAccessSupported;
            private set => SetProperty(ref _dataAccessSupported, value);
        }


        /// <summary>
        /// Gets the current Abacus version
        /// </summary>
        public virtual string AbacusVersion
        {
            get => _abacusVersion;
            private set => SetProperty(ref _abacusVersion, value);
        }


        /// <summary>
        /// Gets whether the ZalsaLix version is supported (i.e. the data dictionary is in a format that can be read).
        /// Unsupported versions will be incompatible with Database class and its descendants. Versions &lt; 23.21 are not supported.
        /// </summary>
        public virtual bool? AbacusVersionSupported
        {
            get => _abacusVersionSupported;
            private set
            {
                // DataAccessSupported is recomputed only when the flag actually changes. Setting
                // the same value twice leaves data access as it was.
                if (SetProperty(ref _abacusVersionSupported, value))
                {
                    if (value == true && !string.IsNullOrWhiteSpace(DataDictionaryPath))
                        DataAccessSupported = true;
                    else
                        DataAccessSupported = false;
                }
            }
        }


        /// <summary>
        /// Gets the current Accounting version.
        /// </summary>
        public virtual string AccountingVersion
        {
            get => _accountingVersion;
            private set => SetProperty(ref _accountingVersion, value);
        }


        /// <summary>
        /// Gets the current MessageSlips version.
        /// </summary>
        public virtual string MessageSlipsVersion
        {
            get => _messageSlipsVersion;
            private set => SetProperty(ref _messageSlipsVersion, value);
        }


        /// <summary>
        /// Instantiates a new instance of the <seealso cref="LawInfoService"/> class.
        /// </summary>
        public LawInfoService(IFileSystem fileSystem, IEventAggregator events, ILoggingService logger,
            IIOExtensionService ioExtensions, ISysInfoService sysInfo, IIniService iniService, IAbacusShortcuts abacusShortcuts,
            IProcessExtensionService processExtensions)
        {
            _fileSystem = fileSystem;
            _events = events;
            _log = logger;
            _ioExtensions = ioExtensions;
            _sysInfo = sysInfo;
            _ini = iniService;
            _abacusShortcuts = abacusShortcuts;
            _processExtensions = processExtensions;
        }


        /// <summary>
        /// Checks the Abacus version and compares the current major / minor version with the minimum supported major / minor version. It also
        /// obtains the versions of the MessageSlips and Accounting programs.
        /// </summary>
        /// <param name="pathValue">The version path being checked.</param>
        public virtual void CheckAbacusVersionSupported(string pathValue)
        {

            _log.WriteMethod();

            string lawWinPath;
            string messageSlipsPath;
            string accountingPath;
            string major;


            lawWinPath = $"{pathValue}\\lawwin.exe";

            messageSlipsPath = $"{pathValue}\\Msgs.exe";

            accountingPath = $"{pathValue}\\AbacusA.exe";


            //get Abacus version and write to log
            AbacusVersion = _ioExtensions.GetProductVersion(lawWinPath);
            _log.Write($"ZalsaLix Version: {AbacusVersion}");

            //get MessageSlips version
            if (_ioExtensions.FileExists(messageSlipsPath))
            {
                MessageSlipsVersion = _ioExtensions.GetProductVersion(messageSlipsPath);
                _log.Write($"Abacus MessageSlips Version: {MessageSlipsVersion}");
            }

            //get Accounting version
            if (_ioExtensions.FileExists(accountingPath))
            {
                AccountingVersion = _ioExtensions.GetProductVersion(accountingPath);
                _log.Write($"Abacus Accounting Version: {AccountingVersion}");
            }


            //drop the trailing letter of a 6 character version (e.g., from 23.22a to 23.22)
            if (AbacusVersion?.Length == 6)
                major = AbacusVersion.Substring(0, AbacusVersion.Length - 1);
            else
                major = AbacusVersion;


            // Version compares the parts numerically. This means 23.3 counts as lower than 23.21,
            // because 3 is less than 21.
            var abacusVersion = new Version(major);
            var supportedVersion = new Version("23.21");

            int versionResult = abacusVersion.CompareTo(supportedVersion);

            if (versionResult < 0)
            {
                // The flag is set to false before the throw, so DataAccessSupported is already
                // false when callers catch the exception.
                AbacusVersionSupported = false;
                throw new DataAccessUnsupportedException($"Database acces is unsupported on the version of ZalsaLix installed. " +
                    $"Zalsalix v23.21 or greater must be installed. All utilities that require data acess will be " +
                    $"unavailable.\r\n\r\nCurrent ZalsaLix Version: {AbacusVersion}\r\nPath to lawwin.exe checked: {pathValue}\\lawwin.exe");
            }

            // The flag is reached only when the version is at least 23.21. Its setter enables data
            // access only if a data dictionary path is also set.
            AbacusVersionSupported = true;

        }

        
        /// <summary>
        /// Validates the Version Path. It is called prior to saving settings.
        /// This method also determines the root folder for storing Abacus docs, bills, and emails.
        /// </summary>
        /// <param name="value">The version path being validated.</param>
        public string ValidateVersionPath(string value)
        {

            _log.WriteMethod();

            if (string.IsNullOrWhiteSpace(value))
                throw new ValidationException("Version path is required.");


            if (!_ioExtensions.DirectoryExists(value))
                throw new ValidationException("Version path not found.");


            // The comparison ignores trailing backslashes and case, so "V23\" is accepted. Any
            // other folder name is rejected before the root is derived.
            if (!value.TrimEnd('\\').EndsWith("v23", StringComparison.OrdinalIgnoreCase))
                throw new ValidationException("Path must end with v23");


            try
            {

                _log.Write("Version Path Change", LogLevel.Debug);

                // Trailing backslashes are trimmed before GetFullPath and GetParent. Otherwise the
                // parent of "...\v23\" would resolve to v23 itself.
                value = Path.GetFullPath(value.TrimEnd('\\'));

                // AbacusRoot is the parent of the v23 folder. It is global state, and
                // IsDocServiceEnabled and other callers read their settings from it.
                Globals.AbacusRoot = Directory.GetParent(value).ToString();

                if (_sysInfo.IsApc == true)
                {
                    string drivePath = null;

                    // This strips the drive letter and colon, or the leading double backslash of a
                    // UNC path, keeping everything from the first separator onward.
                    if ((Globals.AbacusRoot.IndexOf(":") == 1) || (Globals.AbacusRoot.IndexOf(@"\\") == 0))
                    {
                        drivePath = Globals.AbacusRoot.Substring(2);
                    }

                    // For a UNC path, the server name remains after the strip. Cutting at the next
                    // backslash keeps only the share and the folder below it.
                    if ((drivePath.IndexOf(@"\") > 0))
                    {
                        drivePath = drivePath.Substring(drivePath.IndexOf(@"\"));
                    }

                    // An administrative share such as C$ leaves its share name in front of the
                    // '$'. Everything up to and including the '$' is dropped so that only the
                    // folder path is re-rooted on X:.
                    if (drivePath.Contains("$"))
                        drivePath = drivePath.Substring(drivePath.IndexOf("$") + 1);

                    // On an APC machine the docs root is always mapped to the X: drive, whatever
                    // drive or server the version path was on.
                    AbacusDocsRoot = "X:" + drivePath;

                }
                else
                {
                    AbacusDocsRoot = Globals.AbacusRoot;
                }

                _log.Write($"Root folder for storing Abacus docs, bills, and emails found: {AbacusDocsRoot}");
            }
            catch (Exception ex)
            {
                _log.WriteException("An error occurred conversion the version path to a full path or obtaining the root Abacus folder.", ex);
                throw new ValidationException("Version path could not be converted.");
            }


            _log.Write($"Version path validated: {value}");
            return value;
            
        }



        public void ResetData()
        {
            _events.GetEvent<NotifyClearCachedData>().Publish();
        }


        /// <summary>
        /// Validates the data folder. It is called prior to saving settings.
        /// </summary>
        /// <param name="value">The directory name from the version path to validate.</param>
        public void ValidateDataFolderName(string value)
        {

            _log.WriteMethod();

            if (string.IsNullOrWhiteSpace(value))
                throw new ValidationException("Data folder is required.");

            if (string.IsNullOrWhiteSpace(_settings.VersionPath))
                throw new ValidationException("Version path is required first.");

            string dataPath = $"{_settings.VersionPath}\\{value}";

            if (!_ioExtensions.DirectoryExists($"{dataPath}\\layouts"))
                throw new ValidationException("Path is not an ZalsaLix data directory");


            _log.Write("Data Path Change", LogLevel.Debug);
            _log.Write($"Data path validated: {dataPath}");

            DataPathUNC = _ioExtensions.GetUNCPath(dataPath);


            if (_ioExtensions.FileExists($"{dataPath}\\Accounting\\System Setup.adt"))
            {
                AccountingExists = true;
                _log.Write("Accounting database was found. Functions will be executed on the Accounting database as needed.");
            }
            else
            {
                AccountingExists = false;
                _log.Write("Accounting database was not found.");
            }


            // The Accounting check runs before the dictionary check. AccountingExists and
            // DataPathUNC are therefore updated even when this method then throws.
            if (!_ioExtensions.FileExists($"{dataPath}\\abacus.add"))
            {
                // Clearing the dictionary path also forces DataAccessSupported to false before the
                // exception leaves the method.
                DataDictionaryPath = null;
                throw new DataAccessUnsupportedException($"Database at {dataPath} does not have a data dictionary. Database functions cannot be performed.");
            }


            DataDictionaryPath = $"{dataPath}\\abacus.add";

            _log.Write($"Data dictionary path detected: {DataDictionaryPath}");

            // DataPath is built from the saved settings. A difference means the folder being
            // validated is not the one currently saved, so cached data is cleared and listeners
            // are told that the data path changed.
            if(!string.Equals(DataPath, dataPath))
            {
                ResetData();

                _events.GetEvent<NotifyDataPathChanged>().Publish();
            }


        }


        /// <summary>
        /// Validates the programs path.
        /// This also confirms the ZalsaLix version by calling CheckAbacusVersionSupported.
        /// </summary>
        /// <param name="value">The programs path to validate.</param>
        public string ValidateProgramsPath(string value)
        {

            _log.WriteMethod();

            if (string.IsNullOrWhiteSpace(value))
                throw new ValidationException("Programs path is required");

            _log.Write("Programs Path Change", LogLevel.Debug);

            string path = value.TrimEnd('\\');

            try
            {
                path = Path.GetFullPath(path);
            }
            catch (Exception ex)
            {
                _log.WriteException("An error occurred converting the Programs Path provided to a full path.", ex);
                throw new ValidationException("Could not convert path");
            }


            if (_ioExtensions.FileExists(value + "\\lawwin.exe"))
            {
                try
                {
                    // The normalised path is checked, not the raw input. A
                    // DataAccessUnsupportedException passes straight through, while any other
                    // failure is only logged and then caught by the version check below.
                    CheckAbacusVersionSupported(path);
                }
                catch (DataAccessUnsupportedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _log.WriteException("An error occurred obtaining the version from lawwin.exe.", ex);
                    // The version is unverified, so an earlier call's version and support flag
                    // are cleared.
                    AbacusVersion = null;
                    AbacusVersionSupported = null;
                }


                if (string.IsNullOrWhiteSpace(AbacusVersion))
                    throw new ValidationException("Abacus Version not found. Programs path invalid.");

                return path;

            }


            throw new ValidationException("Path does not contain lawwin.exe");
        }


        /// <summary>
        /// Retrieves only directory names from the version path that have an abacus.add file, which should allow filtering out folders that are
        /// not data folders. These are added to the DataFolders property.
        /// </summary>
        public void GetDataFolders()
        {

            _log.WriteMethod();


            if (string.IsNullOrWhiteSpace(_settings.VersionPath))
                throw new InvalidOperationException("Version path must be provided prior to obtaining the list of data folders.");


            string[] directories = _fileSystem.Directory.GetDirectories(_settings.VersionPath);

            var folders = new List<string>();

            foreach (string path in directories)
            {
                if (_fileSystem.File.Exists(path + "\\abacus.add"))
                {
                    folders.Add(Path.GetFileName(path.TrimEnd('\\')));

                    _log.Write($"Data folder discovered: {path}", LogLevel.Trace);
                }
                else if (!DataAccessSupported && _fileSystem.Directory.Exists(path + "\\layouts"))
                {
                    folders.Add(Path.GetFileName(path.TrimEnd('\\')));

                    _log.Write($"Data folder discovered: {path}", LogLevel.Trace);
                }
            }

            // A new list is assigned rather than editing the old one, so SetProperty raises a
            // change notification whenever the contents are rebuilt.
            DataFolders = folders;

        }

        #region Initialization

        /// <summary>
        /// Builds a list of valid locations at which the LawWin.ini file may be found (for later evaluation). This applies only on the main
        /// Windows OS drive and doesn't include the average portable location.
        /// </summary>
        private List<string> GetLawWinInis()
        {

            _log.WriteMethod();


            // Only these two fixed locations are considered. The per-user VirtualStore copy comes
            // first, so it takes priority over the Windows folder copy.
            var locations = new List<string>() {

                Environment.GetEnvironmentVariable("UserProfile") + "\\AppData\\Local\\VirtualStore\\Windows\\lawwin.ini",
                @"C:\Windows\lawwin.ini"

            };


            for(int i = 0; i < locations.Count; i++)
            {
                if(!_ioExtensions.FileExists(locations[i]))
                {
                    _log.Write("Lawwin.ini was not found at: " + locations[i], LogLevel.Verbose);

                    // Removing an entry while indexing forward shifts the next entry into slot i.
                    // Decrementing i makes the loop re-check that slot instead of skipping it.
                    locations.RemoveAt(i);
                    i -= 1;
                }
            }


            return locations;
 
        }


        /// <summary>
        /// Retrieves data path from lawwin.ini.
        /// </summary>
        /// <param name="lawWinPath">The lawwin.ini path to evaluate.</param>
        /// <returns>Returns a string containing the MRU-Directory path in lawwin.ini (which is the data path).
        /// Returns Null if nothing was found (MRU-Directory was undefined).</returns>
        private string GetDataPath(string lawWinPath)
        {

            _log.WriteMethod();

            // Up to four MRU entries, keyed 1 to 4, are tried in order. The first one whose
            // layouts subfolder exists wins.
            for (int i = 1; i <= 4; i++)
            {
                string dir = _ini.Read(lawWinPath, i.ToString(), "MRU-Directories", "") + "\\layouts";

                if (!string.IsNullOrWhiteSpace(dir))
                {
                    if (_ioExtensions.DirectoryExists(dir))
                    {
                        // The entry is read again here without the layouts suffix, so the returned
                        // path is the data folder itself.
                        return Path.GetFullPath(_ini.Read(lawWinPath, i.ToString(), "MRU-Directories", "")).TrimEnd('\\');
                    }
                    else
                    {
                        _log.Write("Data path #" + i.ToString() + " found in lawwin.ini is invalid! Path: " + dir, LogLevel.Verbose);
                    }
                }

            }

            return null;
            
        }


        /// <summary>
        /// Retrives programs path from the lawwin.ini file.
        /// </summary>
        /// <param name="lawWinPath">The lawwin.ini path to check.</param>
        /// <returns>Returns a string containing the directory path in lawwin.ini (which is the programs path).
        /// Returns Null if nothing was found. </returns>
        private string GetProgramsPath(string lawWinPath)
        {

            _log.WriteMethod();

            string path = null;

            var lawwin = _ini.Read(lawWinPath, "PathToExe", "Main", "");

            if (!string.IsNullOrWhiteSpace(lawwin))           //Check LawWin.ini
            {
                if (_ioExtensions.FileExists(lawwin))
                {
                    // The programs path is the folder that contains the executable named in
                    // PathToExe. The ini key must therefore point at a file, not a folder.
                    path = Directory.GetParent(lawwin).ToString();

                    _log.Write("Programs path found from lawwin.ini at: " + lawWinPath + ". Path: " + path);
                }
                else
                {
                    _log.Write("Path to lawwin.exe found from lawin.ini at: " + lawWinPath + " is invalid! Path: " + lawwin, LogLevel.Verbose);
                }
            }

            return path;
            
        }


        /// <summary>
        /// Sets the values of LawVersionPath and LawDataFolderName from the full data path. This method is used in more than one location,
        /// so it's refactored here.
        /// </summary>
        /// <param name="dataPath">The full path to the AbacusData directory.</param>
        private void SetVersionPathAndDataFolderFromFullDataPath(string dataPath)
        {

            dataPath = dataPath.TrimEnd('\\');

            // A path like "C:\x\v23\Data\" gives the version path "C:\x\v23" and the folder name
            // "Data". Trimming first stops GetParent from returning the data folder itself.
            LawVersionPath = Directory.GetParent(dataPath).ToString();
            LawDataFolderName = new DirectoryInfo(dataPath).Name;

        }


        /// <summary>
        /// Gets the Abacus programs path and data path from shortcut files in the Startup folders.
        /// </summary>
        private void GetPathsFromShortcuts()
        {

            _log.WriteMethod();

            _abacusShortcuts.GetAbacusPaths();


            // Shortcut values only fill gaps. Anything already found from lawwin.ini is never
            // overwritten.
            if (string.IsNullOrWhiteSpace(LawDataFolderName) && !string.IsNullOrWhiteSpace(_abacusShortcuts.DataPath))
            {
                SetVersionPathAndDataFolderFromFullDataPath(_abacusShortcuts.DataPath);
            }

            if (string.IsNullOrWhiteSpace(LawProgramsPath) && !string.IsNullOrWhiteSpace(_abacusShortcuts.ProgramsPath))
            {
                LawProgramsPath = _abacusShortcuts.ProgramsPath;
            }

        }


        /// <summary>
        /// Allows retrieval of ZalsaLix paths from several possible locations: lawwin.ini files first, then shortcut files.
        /// </summary>
        public void GetPaths()
        {

            _log.WriteMethod();
            _log.Write("ZalsaLix Paths Check", LogLevel.Debug);


            // The ini list is built only once per instance. Later calls reuse the cached locations
            // even if files have since appeared or been removed.
            if (LawWinIniPaths.Count == 0)
            {
                LawWinIniPaths.AddRange(GetLawWinInis());

                if (LawWinIniPaths.Count == 0)
                {

                    _log.WriteError("No lawwin.inis were found to check for path values.");

                }
            }


            foreach (var path in LawWinIniPaths)
            {

                // Once a data path has been found, later ini files are not consulted for it. The
                // first ini file with a valid entry wins.
                if (string.IsNullOrWhiteSpace(LawDataFolderName) || string.IsNullOrWhiteSpace(LawVersionPath))
                {
                    var dataPath = GetDataPath(path);

                    if (!string.IsNullOrWhiteSpace(dataPath))
                    {
                        SetVersionPathAndDataFolderFromFullDataPath(dataPath);

                        _log.Write($"Data path was assigned from lawwin.ini: {dataPath}");
                    }
                }

                if (string.IsNullOrWhiteSpace(LawProgramsPath))
                {
                    LawProgramsPath = GetProgramsPath(path);
                }

                // The search stops as soon as both a programs path and a data folder are known.
                // The remaining ini files are not read.
                if(!string.IsNullOrWhiteSpace(LawProgramsPath) && !string.IsNullOrWhiteSpace(LawDataFolderName))
                {
                    break;
                }
            }

            
            // Shortcuts are used as the fallback source whenever any of the three values is still
            // blank after all ini files have been checked.
            if(string.IsNullOrWhiteSpace(LawProgramsPath) || string.IsNullOrWhiteSpace(LawVersionPath) || string.IsNullOrWhiteSpace(LawDataFolderName))
            {
                GetPathsFromShortcuts();
            }

        }


        /// <summary>
        /// Assigns the discovered LawWin.ini paths to the settings.
        /// </summary>
        public void ApplyLawWinPathsToSettings()
        {

            _settings.ProgramsPath = LawProgramsPath;
            _settings.VersionPath = LawVersionPath;
            _settings.DataFolderName = LawDataFolderName;

        }


        /// <summary>
        /// Validates the Settings paths, clearing any path that fails validation. A DataAccessUnsupportedException raised while
        /// validating the data folder or programs path is rethrown after all paths have been checked.
        /// </summary>
        public void ValidateSettingsPaths()
        {
            // Only the last data-access exception is kept. The validation of every path still runs
            // before it is rethrown.
            DataAccessUnsupportedException dae = null;

            if (!string.IsNullOrWhiteSpace(_settings.VersionPath))
            {
                try
                {
                    _settings.VersionPath = ValidateVersionPath(_settings.VersionPath);
                }
                catch (ValidationException ex)
                {
                    _log.WriteWarning("Version path from settings is invalid and will NOT be used. Value: " + _settings.VersionPath
                        + ". Error: " + ex.Message);
                    // An invalid version path is cleared, and this also causes data folder
                    // validation to be skipped.
                    _settings.VersionPath = null;
                }
            }
            else
            {
                _log.WriteWarning("No version path was found in Settings.");
            }

            //validate the data folder
            if (!string.IsNullOrWhiteSpace(_settings.VersionPath) && !string.IsNullOrWhiteSpace(_settings.DataFolderName))
            {
                try
                {
                    ValidateDataFolderName(_settings.DataFolderName);
                }
                catch (ValidationException ex)
                {
                    _log.WriteWarning("Data folder name from settings is invalid and will NOT be used. Value: " + _settings.DataFolderName
                        + ". Error: " + ex.Message);
                    _settings.DataFolderName = null;
                }
                catch (DataAccessUnsupportedException e)
                {
                    // An unsupported data folder keeps its setting value. Only the exception is
                    // remembered.
                    dae = e;
                }
            }
            else
            {
                _log.WriteWarning("No data folder name was found in Settings, or could not be verified because the version path was not found.");
            }

            if (!string.IsNullOrWhiteSpace(_settings.ProgramsPath))
            {
                try
                {
                    // Programs path validation sets AbacusVersionSupported. The data folder was
                    // validated first, so DataAccessSupported is settled by whichever of the two
                    // calls finishes last.
                    _settings.ProgramsPath = ValidateProgramsPath(_settings.ProgramsPath);
                }
                catch (ValidationException ex)
                {
                    _log.WriteWarning("Programs path from setting is invalid and will NOT be used. Value: " + _settings.ProgramsPath +
                        ". Error: " + ex.Message);
                    _settings.ProgramsPath = null;
                }
                catch (DataAccessUnsupportedException e)
                {
                    dae = e;
                }
            }
            else
            {
                _log.WriteWarning("No programs path was found in Settings.");
            }

            if (dae != null)
                throw dae;
        }

        #endregion


        public bool IsDocServiceEnabled()
        {
            _log.WriteMethod();

            // Only the last folder name of each path is compared, without regard to case. The same
            // folder name on a different drive or server still counts as a match.
            var docServicePath = _ini.Read(Globals.AbacusRoot + @"\settings\Abacus.ini", "Folders", "DocService", "").TrimEnd('\\');

            if (!string.IsNullOrWhiteSpace(docServicePath))
            {
                var docServiceFolder = Path.GetFileName(docServicePath);
                var dataFolder = Path.GetFileName(DataPath.TrimEnd('\\'));
                
                if(string.Equals(docServiceFolder, dataFolder, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Gets a SQL password as defined in Abacus utilities
        /// </summary>
        public string GetBAKPassword()
        {
            _log.WriteMethod();

            // The source is always exactly eight digits, so the password is always eight
            // characters long.
            var sbPwd = DateTime.Today.ToString("yyyyMMdd");
            var inc = 1;
            string pwd = null;

            // The pwd string starts as null, and the first += treats it as empty. That gives a
            // result with no leading text.
            foreach (char c in sbPwd)
            {
                // Each digit's char code is shifted by 20 plus its 1-based position, so the shift
                // grows from 21 to 28 across the eight digits. For example, a leading '2' (code
                // 50) becomes code 71 ('G'). The result therefore changes every day and depends on
                // the local date.
                pwd += Convert.ToChar(c + 20 + inc);
                inc += 1;
            }

            return pwd;
        }



        /// <summary>
        /// Launches Abacus or Accounting.
        /// </summary>
        /// <param name="accounting">Set to True for Abacus Accounting.</param>
        /// <param name="workingDirectory">Optional property defining the working directory for the Abacus executable. If not set, the current DataPath working directory is used.</param>
        private void LaunchAbacus(bool accounting = false, string workingDirectory = null)
        {

            // LawWinPath and DataPath always hold a backslash, so the settings they are built from
            // are checked.
            if(workingDirectory == null && !string.IsNullOrWhiteSpace(_settings.VersionPath) && !string.IsNullOrWhiteSpace(_settings.DataFolderName))
                workingDirectory = DataPath;

            if(string.IsNullOrWhiteSpace(_settings.ProgramsPath))
                throw new InvalidOperationException($"ZalsaLix could not be launched, as no valid Programs Path has been specified in Settings.");

            if(string.IsNullOrWhiteSpace(workingDirectory))
                throw new InvalidOperationException($"ZalsaLix could not be launched, as no valid Data Path has been specified in Settings.");
            
            // Disposing the Process only releases the handle. The started program keeps running.
            using(Process process = new Process())
            {
                if(accounting == true)
                {
                    // The Accounting executable path is derived by a case-sensitive name
                    // substitution on the lawwin path. It relies on the executable name being in
                    // lower case.
                    process.StartInfo.FileName = LawWinPath.Replace("lawwin", "AbacusA");
                }
                else
                {
                    process.StartInfo.FileName = LawWinPath;
                }


                // Accounting runs from the Accounting subfolder of the data path, unless the
                // caller already passed that folder.
                if(accounting == true && !workingDirectory.TrimEnd('\\').EndsWith("accounting", StringComparison.OrdinalIgnoreCase))
                {
                    workingDirectory = workingDirectory.TrimEnd('\\') + "\\Accounting";
                }

                process.StartInfo.WorkingDirectory = workingDirectory;
                process.Start();

            }

        }
        


        /// <summary>
        /// Starts ZalsaLix.
        /// </summary>
        /// <param name="workingDirectory">Optional property defining the working directory for the Abacus executable. If not set, the current DataPath working directory is used.</param>
        public void StartZalsaLix(string workingDirectory = null)
        {

            _log.WriteMethod();

            LaunchAbacus(false, workingDirectory);
         
        }

        
        /// <summary>
        /// Starts Abacus Accounting.
        /// </summary>
        /// <param name="workingDirectory">Optional property defining the working directory for the Abacus executable. If not set, the current DataPath working directory is used.</param>
        public void StartAccounting(string workingDirectory = null)
        {
            _log.WriteMethod();

            // Only one Accounting instance is allowed. A second launch is refused before any
            // process is started.
            if (_processExtensions.Exists("AbacusA"))
                throw new InvalidOperationException("Abacus Accounting is already running.");


            LaunchAbacus(true, workingDirectory);

        }
        



        /// <summary>
        /// Deletes temp directories in AbacusData/ALROTemp that are older than the number of days defined by PurgeTempIfOlderThan,
        /// as well as all loose temp files in that folder.
        /// </summary>
        public void PurgeOldTempFiles()
        {
            _log.WriteMethod();

            if(_fileSystem.Directory.Exists(TempFilesPath))
            {
                string[] directories = _fileSystem.Directory.GetDirectories(TempFilesPath);
                // The cutoff is the current time minus the configured number of days. For example,
                // 7 days means directories last written more than a week ago are removed.
                DateTime oldestDate = DateTime.Now.AddDays(-_settings.PurgeTempIfOlderThan);

                foreach(string path in directories)
                {
                    // Each directory is handled in its own try block, so one locked directory does
                    // not stop the rest from being purged.
                    try
                    {
                        DateTime lastWrite = _ioExtensions.GetDirectoryLastWriteTime(path);

                        if(lastWrite < oldestDate)
                        {
                            _fileSystem.Directory.Delete(path, true);
                            _log.Write($"Deleted old temp directory at: {path} (created at: {lastWrite})");
                        }

                    }
                    catch (Exception ex)
                    {
                        _log.WriteException($"An error occurred deleting temporary directory: {path}", ex);
                    }
                }

                // Loose files are deleted regardless of their age.
                string[] files = _fileSystem.Directory.GetFiles(TempFilesPath);

                foreach (string file in files)
                {
                    try
                    {
                        _fileSystem.File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        _log.WriteException($"An error occurred deleting temporary file: {file}", ex);
                    }
                }

            }
            else
            {
                _log.Write($"No temp files directory found at: {TempFilesPath}. No files to clean up.", LogLevel.Trace);
            }

        }


    }
}
