using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using ZalsaLix.Utilities.Common;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.BLL.Interfaces;
using ZalsaLix.Utilities.Common.Events;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Legacy.BLL.Base;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using Prism.Events;
using System.Linq;

namespace ZalsaLix.Utilities.Legacy.BLL.SharedUtilities
{
    /// <summary>
    /// Utility to merge data in one table with data in another table.
    /// </summary>
    public class MergeTables : LegacyUtilityBase, IMergeTables
    {
        #region Fields

        private readonly IIOExtensionService _ioExtensions;
        private readonly IAdsConnectionWrapper _connection;
        private readonly IDataDictionaryRepository _dataDictionary;
        private readonly ITableInfoService _tableInfo;
        private readonly ITableComparisonService _tableComparison;
        private readonly ITableRepair _tableRepair;
        private string _currentTable;
        private string _mergeTable;

        #endregion

        #region Properties

        /// <summary>
        /// The table to move records into.
        /// </summary>
        public virtual string CurrentTable
        {
            get { return _currentTable; }
            set
            {
                var processed = value;
                try
                {
                    // Validation runs on the raw input before UNC conversion. If it throws, the
                    // unconverted value is what gets stored.
                    _tableInfo.ValidateTableInDatabase(value, false);
                    processed = _ioExtensions.GetUNCPath(value);
                    RemoveErrors(nameof(CurrentTable));
                }
                catch (ValidationException validationException)
                {
                    AddError(validationException.Message, nameof(CurrentTable));
                }

                // The value is stored even when validation failed, so the bound text keeps what
                // was typed while the error is shown. Keys are cleared only when the stored path
                // actually changes, because keys chosen for one table may not exist in another.
                if (SetProperty(ref _currentTable, processed, nameof(CurrentTable)))
                {
                    Keys.Clear();
                }
            }
        }

        /// <summary>
        /// The table with data to merge into the current table.
        /// </summary>
        public virtual string MergeTable
        {
            get { return _mergeTable; }
            set
            {
                var processed = value;
                try
                {
                    _tableInfo.ValidateIsTable(value, false);
                    processed = _ioExtensions.GetUNCPath(value);
                    RemoveErrors(nameof(MergeTable));
                }
                catch (ValidationException validationException)
                {
                    AddError(validationException.Message, nameof(MergeTable));
                }
                // Unlike CurrentTable, a new merge table leaves Keys alone, because keys are
                // checked against both tables in ValidateMergeAndModifiedKey.
                SetProperty(ref _mergeTable, processed, nameof(MergeTable));
            }
        }

        /// <summary>
        /// Indicates whether to merge existing records that have been modified based on the common unique identifier.
        /// </summary>
        public bool MergeModified { get; set; }

        /// <summary>
        /// The field to use to identify modified records. This will be TIME_STAMP or UTCModifiedDate, depending on the age of the data being merged.
        /// </summary>
        public virtual string ModifiedKey { get; private set; }

        /// <summary>
        /// The common unique identifier fields between tables.
        /// </summary>
        public ObservableCollection<string> Keys { get; } = new System.Collections.ObjectModel.ObservableCollection<string>();

        /// <summary>
        /// Determines whether to add fields missing in the current table from the merge table, as empty fields. If no, the merge fails when encountering these fields.
        /// </summary>
        public bool AddMissingFields { get; set; }

        /// <summary>
        /// The number of records inserted or modified as part of the merge. This can be viewed via the status bar within merge, or after the fact via the log.
        /// </summary>
        public int RecordsAffected { get; private set; }

        #endregion

        #region Constructor

        public MergeTables(IEventAggregator events,
            ILoggingService logger,
            IProgressService progress,
            IIOExtensionService ioExtensions,
            ILawInfoService lawInfo,
            IAdsConnectionWrapper connection,
            IDataDictionaryRepository dataDictionary,
            ITableInfoService tableInfo,
            ITableComparisonService tableComparison,
            ITableRepair tableRepair)
            : base(progress, events, logger, lawInfo)
        {
            _ioExtensions = ioExtensions;
            _connection = connection;
            _dataDictionary = dataDictionary;
            _tableInfo = tableInfo;
            _tableComparison = tableComparison;
            _tableRepair = tableRepair;
        }

        #endregion

        #region Methods

        #region Check utility parameters

        /// <summary>
        /// Check if at least one unique ID is provided, and if not try and find one automatically in the master table. Check if ModifiedKey is TIME_STAMP or UTCModifiedDate, whichever one is present.
        /// </summary>
        public void ValidateMergeAndModifiedKey()
        {
            _log.WriteMethod();
            var currentFileName = Path.GetFileNameWithoutExtension(CurrentTable);
            var currentFields = _tableInfo.GetFields(currentFileName);
            var customKeySpecified = false;

            // User-chosen keys are checked case-insensitively against the current table. The
            // automatic fallbacks below use the default, case-sensitive Contains.
            if (Keys.Count > 0)
            {
                customKeySpecified = true;
                foreach (var k in Keys)
                {
                    if (!currentFields.Contains(k, StringComparer.OrdinalIgnoreCase))
                    {
                        throw new ValidationException($"One or more of the selected custom fields do not exist in {CurrentTable}");
                    }
                }
            }
            else
            {
                // Order of preference is U_ID, then Unique Identifier, then PK. Only the first one
                // found is added, so an automatic key is always a single field.
                if (currentFields.Contains("U_ID"))
                {
                    // This adds to Keys itself, so the chosen key persists and a later call takes
                    // the custom-key branch.
                    Keys.Add("U_ID");
                }
                else if (currentFields.Contains("Unique Identifier"))
                {
                    Keys.Add("Unique Identifier");
                }
                else if (currentFields.Contains("PK"))
                {
                    Keys.Add("PK");
                }
                else
                {
                    throw new ValidationException("The table specified does not have a U_ID, Unique Identifier, or PK field. You must specify one or more custom unique identifier fields from the table.");
                }
            }

            _log.WriteDebug($"Merge key(s) to be used: {string.Join(", ", Keys)}");

            var mergeFields = _tableInfo.GetFields(MergeTable);

            foreach (var k in Keys)
            {
                if (!mergeFields.Contains(k, StringComparer.OrdinalIgnoreCase))
                {
                    var message = $"{CurrentTable} contains key field: {k}, but merge table {MergeTable} does not.";
                    if (customKeySpecified)
                    {
                        message += " You must select fields that exist in both tables.";
                    }
                    else
                    {
                        message += " You must manually specify uniquely identifying field(s) that exist in both tables.";
                    }

                    throw new ValidationException(message);
                }
            }

            // ModifiedKey is only assigned here. It is cleared first, so with MergeModified false
            // the SQL builders add no modified condition.
            ModifiedKey = null;
            if (MergeModified)
            {
                if (currentFields.Contains("TIME_STAMP"))
                {
                    ModifiedKey = "TIME_STAMP";
                }
                else if (currentFields.Contains("UTCModifiedDate"))
                {
                    ModifiedKey = "UTCModifiedDate";
                }
                else
                {
                    throw new ValidationException($"{CurrentTable} does not have a TIME_STAMP or UTCModifiedDate field. Merging both new and modified records is not supported on this table.");
                }

                // This check is case-sensitive, unlike the key check above. A field that differs
                // only in case therefore counts as missing.
                if (!mergeFields.Contains(ModifiedKey))
                {
                    throw new ValidationException($"{CurrentTable} contains modified key field: {ModifiedKey}, but merge table {MergeTable} does not. Merging both new and modified records is not supported on these tables.");
                }

                _log.WriteDebug($"Key to be used to identify modified records: {ModifiedKey}");
            }
        }

        /// <summary>
        /// Check if fields exists in merge table only. This is not compatible with the AddMissingFields operation, because by definition the table keeps the fields it already has.
        /// </summary>
        public void CheckIfMismatchedFields()
        {
            _tableComparison.CompareStructures(CurrentTable, MergeTable);

            if (_tableComparison.FieldsNotInMaster.Count > 0)
            {
                // With fewer than 10 extra fields they are listed by name. With 10 or more only
                // the count is given, to keep the message short.
                if (_tableComparison.FieldsNotInMaster.Count < 10)
                {
                    throw new ValidationException($"The following fields exist in {MergeTable} that do not exist in {CurrentTable}: {string.Join(", ", _tableComparison.FieldsNotInMaster.Select(f => f.Key))}");
                }
                else
                {
                    throw new ValidationException($"{_tableComparison.FieldsNotInMaster.Count} fields exist in {MergeTable} that do not exist in {CurrentTable}");
                }
            }
        }

        /// <summary>
        /// Check if fields that exist in both tables have different data types.
        /// </summary>
        public void CheckIfMismatchedFieldTypes()
        {
            _log.WriteMethod();
            // This reuses a comparison already run by CheckIfMismatchedFields for the same tables.
            // It compares again when no master fields are cached or the tables have changed.
            if (_tableComparison.FieldsInMaster == null || _tableComparison.FieldsInMaster.Count == 0
                || !string.Equals(_tableComparison.FirstTableLastTested, CurrentTable, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_tableComparison.SecondTableLastTested, MergeTable, StringComparison.OrdinalIgnoreCase))
            {
                _tableComparison.CompareStructures(CurrentTable, MergeTable);
            }

            if (_tableComparison.FieldsDifferentType.Count > 0)
            {
                throw new ValidationException($"Certain fields exist in both tables, but have different underlying data types. Data in these fields cannot be merged due to this mismatch.\r\n\r\nFields with mismatched types: {string.Join(", ", _tableComparison.FieldsDifferentType.Select(f => f.Item1 + " (Current: " + f.Item2 + ", Merge: " + f.Item3 + ")"))}");
            }
        }

        #endregion

        #region SQL statement generation

        /// <summary>
        /// Builds a segment of a merge statement ON condition based on the unique identifier field(s) specified by the user.
        /// </summary>
        private string BuildOnClause()
        {
            string onClause = null;
            foreach(var k in Keys)
            {
                // The first key has no leading AND. For keys A and B this gives "t1.[A] = t2.[A]
                // AND t1.[B] = t2.[B]".
                if(onClause == null)
                {
                    onClause = $"t1.[{k}] = t2.[{k}] ";
                }
                else
                {
                    onClause += $"AND t1.[{k}] = t2.[{k}] ";
                }
            }

            _log.Write($"Formatted search condition for unique identifier(s): {onClause}", LogLevel.Diagnostics);

            // This assumes Keys is non-empty. With no keys onClause stays null and TrimEnd throws
            // NullReferenceException.
            return onClause.TrimEnd();
        }

        /// <summary>
        /// Builds a SQL statement to perform merge operation. Backup should be performed prior to executing SQL statement returned from this method.
        /// </summary>
        /// <returns>SQL for moving records in MergeTable that do not exist in MasterTable into MasterTable (New records) and replacing records in MasterTable with identical values in U_ID (Modified records).</returns>
        /// <remarks>
        /// For the function of merging new records into a single table, this is a much faster operation than using the OPENJSON/OPENXML/MERGE strategy because the query is executed
        /// entirely within the Advantage engine, and does not move data between client and server.
        /// </remarks>
        private string BuildMergeSQLStatement(List<string> mergeFields)
        {
            var mergeTableName = MergeTable;
            // A table in the data dictionary is referenced by bare name. A free table keeps its
            // full path as the SQL identifier.
            if (_dataDictionary.TableInDatabase(MergeTable))
            {
                mergeTableName = Path.GetFileNameWithoutExtension(MergeTable);
            }

            var insertFields = string.Join(", ", mergeFields.Select(f => $"[{f}]"));
            var insertValues = string.Join(", ", mergeFields.Select(f => $"t2.[{f}]"));
            var updateSetters = string.Join(", ", mergeFields.Select(f => $"t1.[{f}] = t2.[{f}]"));

            // Two MERGE statements run as one batch. The first only inserts unmatched rows. The
            // second only updates matched rows whose merge-table ModifiedKey is newer, so older or
            // equal rows are left untouched.
            var mergeNewSql = $"MERGE [{Path.GetFileNameWithoutExtension(CurrentTable)}] AS t1 USING [{mergeTableName}] AS t2 ON {BuildOnClause()} WHEN NOT MATCHED THEN INSERT ({insertFields}) VALUES ({insertValues}); ";
            var mergeModifiedSql = "";
            if (!string.IsNullOrWhiteSpace(ModifiedKey))
            {
                // The modified-key comparison is part of the ON condition. Rows that match on key
                // but are not newer are therefore seen as unmatched by this statement, and it has
                // no NOT MATCHED action for them.
                mergeModifiedSql = $"MERGE [{Path.GetFileNameWithoutExtension(CurrentTable)}] AS t1 USING [{mergeTableName}] AS t2 ON {BuildOnClause()} AND  t2.[{ModifiedKey}] > t1.[{ModifiedKey}]" +
                                   $" WHEN MATCHED THEN UPDATE SET {updateSetters};";
            }

            return mergeNewSql + mergeModifiedSql;
        }

        #endregion

        #region Preview methods

        /// <summary>
        /// This lists merge-table rows with no key match in the current table, plus, when
        /// ModifiedKey is set, rows that are newer than their match.
        /// </summary>
        public string BuildViewDifferencesSelectSQL()
        {
            var mergeTableName = MergeTable;
            if (_dataDictionary.TableInDatabase(MergeTable))
            {
                mergeTableName = Path.GetFileNameWithoutExtension(MergeTable);
            }

            string onClause = string.Join(" AND ", Keys.Select(k => $"t1.[{k}] = t2.[{k}]"));

            // Only the first key is tested for NULL to detect a missing join partner. Without a
            // prior ValidateMergeAndModifiedKey, an empty Keys throws here.
            var sql = $"SELECT t1.* FROM [{mergeTableName}] t1 LEFT JOIN [{Path.GetFileNameWithoutExtension(CurrentTable)}] t2 ON {onClause} WHERE t2.[{Keys[0]}] IS NULL";

            if (!string.IsNullOrWhiteSpace(ModifiedKey))
            {
                sql += $" OR t1.[{ModifiedKey}] > t2.[{ModifiedKey}]";
            }

            return sql;
        }

        private string BuildCheckIfUniquelyIdentifiesRecordsSQL(bool checkMergeTable)
        {
            var identifyingFields = string.Join(", ", Keys.Select(k => $"[{k}]"));

            var identifierFieldTable = Path.GetFileNameWithoutExtension(CurrentTable);
            if (checkMergeTable)
            {
                if (_dataDictionary.TableInDatabase(MergeTable))
                {
                    identifierFieldTable = Path.GetFileNameWithoutExtension(MergeTable);
                }
                else
                {
                    identifierFieldTable = MergeTable;
                }
            }

            // This returns one row per key combination that occurs more than once, with its count.
            // An empty result means the keys are unique in that table.
            return $"SELECT { identifyingFields }, COUNT(*) AS [Count] FROM [{identifierFieldTable}] GROUP BY { identifyingFields } HAVING COUNT(*) > 1";
        }

        /// <summary>
        /// Return all differences between the two tables.
        /// </summary>
        public DataTable GetDifferencesTable()
        {
            _log.WriteMethod();
            ValidateMergeAndModifiedKey();

            var sql = BuildViewDifferencesSelectSQL();

            return _tableInfo.GetTableContents(sql);
        }

        /// <summary>
        /// Gets a table of unique identifier values that occur more than once in the current table, or in the merge table if checkMergeTable is set,
        /// along with the number of records sharing each value.
        /// </summary>
        public DataTable GetTableOfUniqueIdentifierValuesThatAreDuplicated(bool checkMergeTable)
        {
            _log.WriteMethod();
            ValidateMergeAndModifiedKey();

            var sql = BuildCheckIfUniquelyIdentifiesRecordsSQL(checkMergeTable);

            return _tableInfo.GetTableContents(sql);
        }

        #endregion

        #region Execution methods

        private void RestoreBackup(string currentTableName)
        {
            _tableRepair.TableToRepair = currentTableName;
            _tableRepair.ReplaceTable = true;
            // The backup is read from the ALROTemp folder under the data path as <table>.adt. This
            // relies on SaveBackup having written it there before the merge.
            _tableRepair.ReplacementTable = _lawInfo.DataPath + "\\ALROTemp\\" + currentTableName + ".adt";
            _tableRepair.Execute();
        }

        /// <summary>
        /// Performs an insert/update operation on all records based on the specified unique identifier field(s), by executing MERGE SQL within the database engine.
        /// </summary>
        private void PerformMergeSQL()
        {
            _log.WriteMethod();
            _log.Write("Perform Merge", LogLevel.Operation);

            var currentFileName = Path.GetFileNameWithoutExtension(CurrentTable);
            // Only fields present in both tables are written. Fields whose types differ are also
            // excluded, so the SQL never assigns across mismatched types.
            var mergeFields = _tableComparison.FieldsInMaster.Except(_tableComparison.FieldsNotInSecondary).ToList();
            if (_tableComparison.FieldsDifferentType?.Count > 0)
            {
                mergeFields = mergeFields.Except(_tableComparison.FieldsDifferentType.Select(f => f.Item1)).ToList();
            }

            var mergeSql = BuildMergeSQLStatement(mergeFields);

            ThrowIfCancellationRequested();

            try
            {
                try
                {
                    _connection.Connect();
                    // Autoinc enforcement and triggers are turned off so autoinc values such as PK
                    // are copied as they are from the merge table.
                    _connection.DisableAutoIncEnforcement();
                    _connection.DisableTriggers();

                    RecordsAffected = _connection.ExecuteNonQuery(mergeSql);
                    _log.Write($"Records affected by merge: {RecordsAffected}",LogLevel.Status);
                }
                catch (DataAccessException dataException)
                {
                    // there was an error encountered while trying to replace records, at least part due to this error
                    if (_connection.WasRecordNotUnique(dataException.Number))
                    {
                        var showMsgBoxEvent = new ShowMsgBoxEventArgs("Records cannot be merged because this would result in unique indexes including non-unique values (ADS error 7057).\r\n\r\nThe merge can be re-attempted with values in autoinc columns (e.g. PK) being reassigned, but this means they will not match their values in the table they are coming from.\r\n\r\nWould you like to proceed while reassigning autoinc column values?", "Reassign Autoinc Columns?", MessageIcon.Warning, MessageButtons.YesNo);
                        _events.GetEvent<ShowMsgBox>().Publish(showMsgBoxEvent);
                        
                        // Only Yes goes on to retry with autoinc values reassigned. No, or a
                        // dismissed dialog, restores the backup and cancels.
                        if (showMsgBoxEvent.Answer != true)
                        {
                            _log.Write("Merge was cancelled by the user.", LogLevel.Backup);
                            RestoreBackup(currentFileName);
                            throw new OperationCanceledException();
                        }

                        _connection.Connect();
                        // Reconnecting and re-enabling enforcement makes the engine assign new
                        // autoinc values, so the retried rows no longer carry their source autoinc
                        // values.
                        _connection.EnableAutoIncEnforcement();

                        RecordsAffected = _connection.ExecuteNonQuery(mergeSql, false);
                        _log.Write($"Records affected by merge: {RecordsAffected.ToString()}", LogLevel.Status);
                    }
                    else if (_connection.WasSQLCancelled(dataException.Number))
                    {
                        throw new OperationCanceledException();
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            catch (DataAccessException dataException)
            {
                // This wraps errors from both the first attempt and the retry. RecordsAffected in
                // the message reflects the last completed execution and may be 0.
                throw new DataAccessException($"An error occurred executing SQL to merge {currentFileName} with {MergeTable}. {RecordsAffected} records were inserted or modified.", dataException.InnerException, dataException.Number);
            }
        }

        public void Execute()
        {
            _log.WriteMethod();
            _log.Write("Merge Tables", LogLevel.Overview);

            _progress.Operation = "Performing merge initial validation";
            ValidateMergeAndModifiedKey();

            ThrowIfCancellationRequested();
            // The backup is taken before any schema change or data write, so cancellation or a
            // 7057 can be rolled back through RestoreBackup. It replaces an earlier merge's backup.
            _connection.SaveBackup(CurrentTable, true, true);
            ThrowIfCancellationRequested();

            try
            {
                if (AddMissingFields)
                {
                    _progress.Operation = "Adding missing fields";
                    _tableComparison.AddMissingFields(CurrentTable, MergeTable);
                    // This disconnects after the schema change, before the merge opens its own
                    // connection.
                    _connection.Disconnect();
                }

                ThrowIfCancellationRequested();

                _progress.Operation = "Performing merge";
                PerformMergeSQL();
            }
            catch (OperationCanceledException) when (_progress.CancellationSource?.IsCancellationRequested == true)
            {
                // A cancel after the backup restores it, undoing added fields and merged records.
                _log.Write("Merge was cancelled by the user.", LogLevel.Backup);
                RestoreBackup(Path.GetFileNameWithoutExtension(CurrentTable));
                throw;
            }
            finally
            {
                // The merge's connection, with triggers and autoinc enforcement off, is closed
                // whether the merge succeeded or not.
                _connection.Disconnect(true);
            }
        }

        #endregion

        #endregion
    }
}
