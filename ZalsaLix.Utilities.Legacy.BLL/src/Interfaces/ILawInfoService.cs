using System.Collections.Generic;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    /// <summary>
    /// Locates the program's install, data and version folders and reports which versions are
    /// supported.
    /// </summary>
    public interface ILawInfoService
    {
        string LawWinPath { get; }
        string AbacusDocsRoot { get; }
        string DataDictionaryPath { get; }
        string DataPath { get; }
        string LawVersionPath { get; }
        string LawDataFolderName { get; }
        string LawProgramsPath { get; }
        string DataPathUNC { get; }
        List<string> DataFolders { get; }
        string TempFilesPath { get; }
        bool AccountingExists { get; }
        bool DataAccessSupported { get; }
        string AbacusVersion { get; }
        /// <summary>
        /// Null until CheckAbacusVersionSupported has run.
        /// </summary>
        bool? AbacusVersionSupported { get; }
        string AccountingVersion { get; }
        string MessageSlipsVersion { get; }

        /// <summary>
        /// Given an ZalsaLix version number, this method returns whether or not it is supported by the utility. The utility is best suited for recent
        /// ZalsaLix versions, and doesn't support versions that are too old. The property AbacusVersionSupported is set based on the results.
        /// </summary>
        /// <param name="pathValue">The full path of the ZalsaLix version to check.</param>
        void CheckAbacusVersionSupported(string pathValue);

        /// <summary>
        /// The Validate methods check user-entered paths before they are applied to settings.
        /// </summary>
        string ValidateVersionPath(string value);

        void ResetData();

        void ValidateDataFolderName(string value);

        string ValidateProgramsPath(string value);

        /// <summary>
        /// Gets the data path folder names as strings and fills the DataFolders collection used for binding to the UI.
        /// </summary>
        void GetDataFolders();

        /// <summary>
        /// Gets the full paths to ZalsaLix (including path where AAW.EXE resides), Programs, Data, Data Dictionary, 
        /// and Legacy Version
        /// </summary>
        void GetPaths();

        void ApplyLawWinPathsToSettings();

        void ValidateSettingsPaths();

        bool IsDocServiceEnabled();

        /// <summary>
        /// Returns the password used for BAK files.
        /// </summary>
        string GetBAKPassword();

        void StartZalsaLix(string workingDirectory = null);

        void StartAccounting(string workingDirectory = null);

        /// <summary>
        /// Removes temporary files in the TEMPFILES folder (only BAK and VBZ files) older than 3 months.
        /// </summary>
        void PurgeOldTempFiles();
    }
}
