/*
 * Repairs or replaces one table. ParseTableEntry turns TableToRepair, given either as a file path
 * or as a bare dictionary name, into TableName, TableFullPath and memo paths, and throws before
 * anything changes. Execute then, when a replacement is set, backs up the table and copies the
 * replacement's files over it. Either way it removes the table from the data dictionary and adds
 * it back. The setters record validation errors instead of throwing. RestoreBackup in MergeTables
 * drives this class by setting TableToRepair, ReplaceTable and ReplacementTable in that order and
 * then calling Execute.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using ZalsaLix.Utilities.Common;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Legacy.BLL.Base;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using ZalsaLix.Utilities.Legacy.Models;
using Prism.Events;

namespace ZalsaLix.Utilities.Legacy.BLL.SharedUtilities
{
    /// <summary>
    /// Repair only re-registers the table in the data dictionary. Replace also copies the
    /// replacement table and memo over the existing files first.
    /// </summary>
    public class TableRepair : LegacyUtilityBase, ITableRepair
    {
        #region Fields

        private readonly IFileSystem _fileSystem;
        private readonly IAdsConnectionWrapper _connection;
        private readonly IDataDictionaryRepository _dataDictionary;
        private readonly ITableInfoService _tableInfo;
        private readonly ITableComparisonService _tableComparison;

        /// <summary>
        /// Backing fields for the validating setters. The resolved paths are held in the read-only
        /// properties below, which ParseTableEntry fills.
        /// </summary>
        private string _tableToRepair;
        private bool _replaceTable;
        private string _replacementTable;

        #endregion

        #region Properties

        /// <summary>
        /// Warn only once if user attempts to repair/replace a table, that the ALRO directory should be removed first.
        /// </summary>
        public static bool ALROBackupWarned { get; set; }

        /// <summary>
        /// Backing field must be set to value.
        /// </summary>
        public virtual string TableToRepair
        {
            get { return _tableToRepair; }
            set
            {
                // The value is stored before validation, so an invalid entry is still kept. The
                // ValidationException becomes an error on the property and is not rethrown. Unlike
                // MergeTables.CurrentTable, no UNC conversion is applied.
                SetProperty(ref _tableToRepair, value, nameof(TableToRepair));

                try
                {
                    _tableInfo.ValidateTableInDatabase(value, true);
                    RemoveErrors(nameof(TableToRepair));
                }
                catch (ValidationException validationException)
                {
                    AddError(validationException.Message, nameof(TableToRepair));
                }
            }
        }

        /// <summary>
        /// Whether a replacement for the table already exists, or should repair be attempted on this one only.
        /// </summary>
        public bool ReplaceTable
        {
            get { return _replaceTable; }
            set
            {
                // Turning ReplaceTable off clears any ReplacementTable error, since the
                // replacement is then ignored. Turning it on does not revalidate a
                // ReplacementTable that is already set.
                if (SetProperty(ref _replaceTable, value, nameof(ReplaceTable)) && !value)
                {
                    RemoveErrors(nameof(ReplacementTable));
                }
            }
        }

        /// <summary>
        /// Backing field must be set to value.
        /// </summary>
        public virtual string ReplacementTable
        {
            get { return _replacementTable; }
            set
            {
                SetProperty(ref _replacementTable, value, nameof(ReplacementTable));
                // Validation runs only if ReplaceTable is already true, so ReplaceTable must be
                // set before ReplacementTable for its errors to be recorded.
                if (ReplaceTable)
                {
                    try
                    {
                        _tableInfo.ValidateIsTable(value, true);
                        RemoveErrors(nameof(ReplacementTable));
                    }
                    catch (ValidationException validationException)
                    {
                        AddError(validationException.Message, nameof(ReplacementTable));
                    }
                }
            }
        }

        /// <summary>
        /// The name of the table to be repaired or replaced.
        /// </summary>
        public string TableName { get; private set; }

        /// <summary>
        /// The full UNC path to the table to be repaired or replaced.
        /// </summary>
        public string TableFullPath { get; private set; }

        /// <summary>
        /// The full UNC path of the memo for the table to be repaired or replaced.
        /// </summary>
        public string TableMemoPath { get; private set; }

        /// <summary>
        /// The full UNC path of the memo for the replacement table.
        /// </summary>
        public string ReplacementMemoPath { get; private set; }

        /// <summary>
        /// Starts true. ParseTableEntry sets it false only when TableToRepair is an existing file
        /// whose name has no matching entry in the dictionary's Tables.
        /// </summary>
        public bool TableInDataDictionary { get; private set; } = true;

        #endregion

        #region Constructor

        public TableRepair(IFileSystem fileSystem,
                            IEventAggregator events,
                            ILoggingService logger,
                            IProgressService progress,
                            ILawInfoService lawInfo,
                            IAdsConnectionWrapper connection,
                            IDataDictionaryRepository dataDictionary,
                            ITableInfoService tableInfo,
                            ITableComparisonService tableComparison)
            : base(progress, events, logger, lawInfo)
        {
            _fileSystem = fileSystem;
            _connection = connection;
            _dataDictionary = dataDictionary;
            _tableInfo = tableInfo;
            _tableComparison = tableComparison;
        }

        #endregion

        #region Methods

        #region Validation

        private void ParseTableEntry()
        {
            _log.WriteMethod();
            if (string.IsNullOrWhiteSpace(TableToRepair))
            {
                throw new InvalidOperationException("TableToRepair must be provided prior to executing Table Repair/Replace.");
            }

            // Reset on each parse, so a false left by an earlier table does not carry over to this
            // one.
            TableInDataDictionary = true;

            // Table names are loaded only if the list is empty. The name lookups below depend on
            // it.
            if (_dataDictionary.Tables == null || _dataDictionary.Tables.Count == 0)
            {
                _dataDictionary.GetTableNames();
            }

            string memoPath;
            // Path branch: TableToRepair resolves to a table file. The next branch handles a bare
            // dictionary name such as the one RestoreBackup passes, and gets the full path from
            // the table info service.
            if(_dataDictionary.TableInDatabase(TableToRepair, true, true))
            {
                TableName = Path.GetFileNameWithoutExtension(TableToRepair);
                TableFullPath = TableToRepair;
                // The memo path swaps the last character of the extension for 'm'. For example,
                // C:\Data\Foo.adt becomes C:\Data\Foo.adm. The memo is only used if that file
                // exists.
                memoPath = TableToRepair.Substring(0, TableToRepair.Length - 1) + "m";

                if (!_dataDictionary.Tables.Any(t => string.Equals(t.Name, TableName, StringComparison.OrdinalIgnoreCase)))
                {
                    // A file outside the dictionary can still be repaired, which adds it to the
                    // dictionary in Execute. Replacing it is refused below.
                    TableInDataDictionary = false;

                    if (ReplaceTable && !string.IsNullOrWhiteSpace(ReplacementTable))
                    {
                        throw new InvalidOperationException("The table specified cannot be replaced because it NOT in the data dictionary. If you want to integrate the replacement table into the data dictionary, copy it into the data directory, then specify that table for a standard Table Repair (no replacement) on it.");
                    }
                }
            }
            else if (_dataDictionary.Tables.Any(t => string.Equals(t.Name, TableToRepair, StringComparison.OrdinalIgnoreCase)))
            {
                TableName = TableToRepair;
                TableFullPath = _tableInfo.GetTableFullPath(TableToRepair);
                memoPath = TableFullPath.Substring(0, TableFullPath.Length - 1) + "m";
            }
            else
            {
                throw new FileNotFoundException("Table specified does not exist in the data dictionary, and is not a valid file path. Table Repair/Replace cannot proceed.");
            }

            // Free tables are matched by file name with its extension, for example Foo.adt.
            if (_dataDictionary.FreeTables.Contains(Path.GetFileName(TableFullPath)))
            {
                throw new InvalidOperationException($"Table Repair/Replace cannot be performed on {TableName} because it is a free table by design.");
            }

            // Memo paths are set only when the table being repaired has a memo file.
            if (_fileSystem.File.Exists(memoPath))
            {
                TableMemoPath = memoPath;

                if (ReplaceTable && !string.IsNullOrWhiteSpace(ReplacementTable))
                {
                    // When the table has a memo and a replacement is given, the replacement must
                    // have its memo beside it. It is derived by the same last-character swap, for
                    // example R.adt becomes R.adm.
                    ReplacementMemoPath = ReplacementTable.Substring(0, ReplacementTable.Length - 1) + "m";
                    if (!string.IsNullOrWhiteSpace(TableMemoPath) && !_fileSystem.File.Exists(ReplacementMemoPath))
                    {
                        throw new FileNotFoundException($"The table being replaced has a memo (.adm) file, but no memo file exists for the replacement table in the same directory. Expected path: {ReplacementMemoPath}. This file is required for the replacement table to be used.");
                    }
                }
                else
                {
                    // No replacement is in use, so any replacement memo path left from an earlier
                    // run is cleared.
                    ReplacementMemoPath = null;
                }
            }
            else
            {
                // A null TableMemoPath tells CopyReplacementTable to derive a destination if the
                // replacement turns out to have a memo.
                TableMemoPath = null;
            }
        }

        /// <summary>
        /// This method should only be called if a replacement table was specified for the table to repair.
        /// </summary>
        public void CheckIfTablesMismatched()
        {
            _log.WriteMethod();
            if (string.IsNullOrWhiteSpace(ReplacementTable))
            {
                throw new InvalidOperationException("A replacement table must be specified prior to checking for mismatches with the table to repair.");
            }

            // CompareStructures returns whether the field lists match. The connection is closed
            // before acting on the result, so it is released even when this method throws.
            var match = _tableComparison.CompareStructures(TableToRepair, ReplacementTable);
            _connection.Disconnect();
            if (!match)
            {
                throw new ValidationException("The fields do not match between the two tables. This may occur because the wrong table was selected, one of the tables has had custom fields added, or one is from an earlier version of ZalsaLix. View the log for a list of fields.");
            }
        }

        #endregion

        #region Execution methods

        /// <summary>
        /// If a replacement table was specified, this method copies the table file, and memo file if it exists, over the table being replaced in the data directory.
        /// </summary>
        private void CopyReplacementTable()
        {
            _log.WriteMethod();
            // This is derived again rather than read from ReplacementMemoPath. ParseTableEntry
            // sets that property only when the original table has a memo.
            var replacementMemoPath = ReplacementTable.Substring(0, ReplacementTable.Length - 1) + "m";

            // Overwrites the table file in place. TableFullPath came from ParseTableEntry, so
            // Execute must have parsed first.
            _fileSystem.File.Copy(ReplacementTable, TableFullPath, true);
            // Deletes the table's index file, named by swapping the last extension character for
            // 'i' (Foo.adt becomes Foo.adi), so the old table's index is not left beside the
            // copied data.
            _fileSystem.File.Delete(TableFullPath.Substring(0, TableFullPath.Length - 1) + "i");
            _log.Write($"Replacement table copied to data directory at: {TableFullPath}", LogLevel.Status);

            if (_fileSystem.File.Exists(replacementMemoPath))
            {
                // The memo is copied only if the replacement has one. When the original table had
                // no memo, it goes beside the table under the table's name.
                TableMemoPath = TableMemoPath ?? TableFullPath.Substring(0, TableFullPath.Length - 1) + "m";
                _fileSystem.File.Copy(replacementMemoPath, TableMemoPath, true);
                _log.Write($"Replacement memo copied to data directory at: {TableMemoPath}", LogLevel.Diagnostics);
            }
        }

        public void Execute()
        {
            _log.WriteMethod();
            _log.Write("Table Repair/Replace", LogLevel.Overview);

            // Runs first, so every check that can throw happens before the backup, the dictionary
            // removal or any file copy.
            ParseTableEntry();

            if (ReplaceTable && !string.IsNullOrWhiteSpace(ReplacementTable))
            {
                _log.Write($"Replacement table was specified: {ReplacementTable}", LogLevel.Status);
                // The connection is opened and the backup taken only when replacing. A plain
                // repair writes no backup.
                _connection.Connect();

                _connection.SaveBackup(TableToRepair, true);
            }

            if (TableInDataDictionary)
            {
                // Removed from the dictionary before the files change and added back at the end. A
                // table that was not in the dictionary is only added.
                _dataDictionary.RemoveTable(TableFullPath, true);
            }

            if (ReplaceTable && !string.IsNullOrWhiteSpace(ReplacementTable))
            {
                try
                {
                    CopyReplacementTable();
                }
                catch (Exception ex)
                {
                    var exceptionMessage = $"Could not copy replacement table to the data directory at: {TableFullPath}. Replacement cannot proceed.";
                    // Any copy failure is wrapped. The table, already out of the dictionary, is
                    // added back as it is on disk.
                    _dataDictionary.AddTable(TableFullPath);
                    // A copy failure of any kind is rethrown wrapped. The backup saved above stays
                    // in place.
                    throw new OperationFailedException(exceptionMessage, ex);
                }
            }

            // Reached only after a successful copy, or when there was no replacement, so the table
            // is added back exactly once.
            _dataDictionary.AddTable(TableFullPath);
        }

        /// <summary>
        /// Execute may open a connection when replacing and never closes it. This wrapper always
        /// disconnects, even on failure. MergeTables.RestoreBackup calls Execute directly and
        /// relies on its own finally block to disconnect.
        /// </summary>
        public void ExecuteAndDisconnect()
        {
            try
            {
                Execute();
            }
            finally
            {
                _connection.Disconnect(true);
            }
        }

        #endregion

        #endregion
    }
}
