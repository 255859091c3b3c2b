/*
 * Checks table names against the data dictionary, resolves table file paths under the data path,
 * and reads column names, column schema details and record counts through the shared ADS
 * connection wrapper. It also adds columns with ALTER TABLE and runs arbitrary SQL into a
 * DataTable. Each data method calls _connection.Connect before executing, and the first argument
 * chooses free-table mode depending on whether the dictionary knows the table. Most methods wrap
 * AdsException in DataAccessException; GetRecordCount instead logs and rethrows the original.
 * GetTableContents also drives the shared progress service while it runs.
 */
namespace ZalsaLix.Utilities.Legacy.BLL.Services
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using Advantage.Data.Provider;
    using ZalsaLix.Utilities.Common.BLL;
    using ZalsaLix.Utilities.Common.BLL.Interfaces;
    using ZalsaLix.Utilities.Common.Extensions;
    using ZalsaLix.Utilities.Common.Interfaces;
    using ZalsaLix.Utilities.Common.Models;
    using ZalsaLix.Utilities.Common.Base;
    using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
    using ZalsaLix.Utilities.Legacy.Models;

    public class TableInfoService : ValidatableBindableBase, ITableInfoService
    {
        readonly ILoggingService _log;
        readonly IProgressService _progress;
        readonly IIOExtensionService _ioExtensions;
        readonly ILawInfoService _lawInfo;
        readonly IAdsConnectionWrapper _connection;
        readonly IDataDictionaryRepository _dataDictionary;

        public TableInfoService(ILoggingService logger, IProgressService progress, IIOExtensionService ioExtensions,
            ILawInfoService lawInfo, IAdsConnectionWrapper connection, IDataDictionaryRepository dataDictionary)
        {
            _log = logger;
            _progress = progress;
            _ioExtensions = ioExtensions;
            _lawInfo = lawInfo;
            _connection = connection;
            _dataDictionary = dataDictionary;
        }

        /// <summary>
        /// Blank input fails before the dictionary is asked; skipDDCheck is passed straight to
        /// TableInDatabase.
        /// </summary>
        public void ValidateTableInDatabase(string value, bool skipDDCheck = false)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ValidationException("Required");
            }

            if (!_dataDictionary.TableInDatabase(value, skipDDCheck))
            {
                throw new ValidationException("Not found or not in current database");
            }
        }

        /// <summary>
        /// The file name without its extension must match a dictionary table name, ignoring case.
        /// With filePathRequired, the value must also be an existing file ending in ".adt".
        /// </summary>
        public void ValidateIsTable(string value, bool filePathRequired = false)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ValidationException("Required");
            }

            // Only the file name without its extension is compared, so "C:\Data\Matters.adt" and
            // "matters" both match a dictionary table "Matters"; the file and extension checks run
            // only when filePathRequired is true.
            if (!_dataDictionary.Tables.Any(t => string.Equals(t.Name, Path.GetFileNameWithoutExtension(value), StringComparison.OrdinalIgnoreCase)) 
                || (filePathRequired && (!_ioExtensions.FileExists(value) || !value.EndsWith(".adt", StringComparison.OrdinalIgnoreCase))))
            {
                throw new ValidationException("Not found or not a table");
            }
        }

        /// <summary>
        /// An existing file path is returned unchanged; otherwise, with DataPath "D:\Law" and table
        /// "Ledger", "D:\Law\Accounting\Ledger.adt" is used if it exists, else "D:\Law\Ledger.adt"
        /// is returned without checking that it exists.
        /// </summary>
        public string GetTableFullPath(string table)
        {
            _log.WriteMethod();
            if (_ioExtensions.FileExists(table))
            {
                _log.Write("Table is already a file path. No action necessary", LogLevel.Debug);
                return table;
            }

            string fileName = Path.Combine(_lawInfo.DataPath, "Accounting", table + ".adt");
            if (!_ioExtensions.FileExists(fileName))
            {
                fileName = Path.Combine(_lawInfo.DataPath, table + ".adt");
            }

            _log.Write("Path of table: " + fileName, LogLevel.Debug);
            return fileName;
        }

        /// <summary>
        /// Gets the fields in a free or non-free table
        /// </summary>
        /// <param name="table">Accepts the name of a free table or the whole path for a non-free 
        /// table</param>
        public virtual List<string> GetFields(string table)
        {
            _log.WriteMethod();

            var fields = new List<string>();
            string tableName = Path.GetFileNameWithoutExtension(table);
            // The full value, path or bare name, goes into the brackets; tableName is used only in
            // the error message.
            string strSQL = "SELECT * FROM [" + table + "]";

            try
            {
                // Always connects with a false first argument and no path, whatever kind of table
                // is passed.
                _connection.Connect(false, null);
                using (var reader = _connection.ExecuteReader(strSQL))
                {
                    // Only the reader's column metadata is used; no rows are read.
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string columnName = reader.GetName(i);
                        fields.Add(columnName);
                    }
                }

                return fields;
            }
            catch (AdsException ex)
            {
                throw new DataAccessException("An error occurred obtaining the fields list from " + tableName, ex, ex.Number);
            }
        }

        /// <summary>
        /// Gets the fields in a free or non-free table as an "extended" field info
        /// </summary>
        /// <param name="table">Accepts the name of a free table or the whole path for a non-free 
        /// table</param>
        public virtual List<ExtendedFieldInfo> GetExtendedFieldsList(string table)
        {
            _log.WriteMethod();
            var fields = new List<ExtendedFieldInfo>();
            string tableName = Path.GetFileNameWithoutExtension(table);
            // Starts as free and becomes non-free only when TableInDatabase is true and the bare
            // name is also in Tables; for example "C:\Data\Clients.adt" known to the dictionary
            // becomes table "Clients" with isFreeTable false.
            bool isFreeTable = true;
            if (_dataDictionary.TableInDatabase(table))
            {
                table = tableName;

                // This match ignores case, as TableInDatabase does, so a name given in another
                // case is still opened through the dictionary.
                if (_dataDictionary.Tables != null && _dataDictionary.Tables.Any(t => string.Equals(t.Name, tableName, StringComparison.OrdinalIgnoreCase)))
                {
                    isFreeTable = false;
                }
            }

            string strSQL = "SELECT * FROM [" + table + "]";

            try
            {
                _connection.Connect(isFreeTable, null);
                // The schema is copied into a DataTable so the reader can be disposed before the
                // per-column GetFieldDecimals calls reuse the connection.
                DataTable schemaTable;
                using (var reader = _connection.ExecuteReader(strSQL))
                {
                    schemaTable = reader.GetSchemaTable();
                }
                foreach (DataRow row in schemaTable.Rows)
                {
                    string name = (string)row["ColumnName"];
                    string type = (string)row["ProviderTypeName"];
                    // Ordinal and size go through ToString and int.Parse, so any numeric cell type
                    // works; a non-numeric value throws FormatException, which the AdsException
                    // handler does not catch.
                    int ordinal = int.Parse(row["ColumnOrdinal"].ToString());
                    int size = int.Parse(row["ColumnSize"].ToString());
                    // Decimals come from a separate call per column, using the bare name when the
                    // dictionary knows the table and the original value otherwise.
                    int decimals = _connection.GetFieldDecimals(table, name);

                    fields.Add(new ExtendedFieldInfo { Name = name, Type = type, Ordinal = ordinal, Size = size, Decimals = decimals });
                }

                return fields;
            }
            catch (AdsException ex)
            {
                throw new DataAccessException("An error occurred obtaining the fields list from " + tableName, ex, ex.Number);
            }
        }

        /// <summary>
        /// For a free table the connection path is the parent directory of the given path and the
        /// query names only the file, so "E:\Exports\Old.adt" connects to "E:\Exports" and selects
        /// from [Old]; otherwise the data path is used.
        /// </summary>
        public int GetRecordCount(string table, bool isFreeTable = false)
        {
            _log.WriteMethod();
            try
            {
                string dataPath = _lawInfo.DataPath;
                if (isFreeTable)
                {
                    dataPath = Directory.GetParent(table).ToString();
                }

                string tableName = Path.GetFileNameWithoutExtension(table); 
                _connection.Connect(isFreeTable, dataPath);
                int recordCount;
                using (var reader = _connection.ExecuteExtendedReader("SELECT * FROM [" + tableName + "]", false))
                {
                    // RespectFilters makes the count honour any active filters on the reader.
                    recordCount = reader.GetRecordCount(AdsExtendedReader.FilterOption.RespectFilters);
                }
                _log.Write("Record count found from " + tableName + ": " + recordCount);
                return recordCount;
            }
               
            catch (AdsException ex)
            {
                _log.WriteException($"An error occurred obtaining the record count from the table at: {table}", ex, ex.Number);
                // The original AdsException is rethrown unchanged, unlike the other methods, which
                // wrap it.
                throw;
            }
        }

        /// <summary>
        /// Builds one statement with an ADD clause per entry, in the dictionary's enumeration
        /// order; {Note: "char(10)", Flag: "logical"} on "Matters" gives "ALTER TABLE [Matters] ADD
        /// [Note] char(10) ADD [Flag] logical " with a trailing space.
        /// </summary>
        string GetSQLForAddFields(string table, Dictionary<string, string> fields)
        {
            string sql = "ALTER TABLE [" + table + "] ";
            foreach (var field in fields)
            {
                sql = sql + "ADD [" + field.Key + "] " + field.Value + " ";
            }

            return sql;
        }

        /// <summary>
        /// Adds fields to a free or non-free table
        /// </summary>
        /// <param name="table">Accepts the name of a free table or the whole path for a non-free 
        /// table</param>
        /// <param name="fields">Collection of field names and field definition ex. [MyField1 char(1), MyField2 msmemo, MyField3 int]</param>
        public void AddFields(string table, Dictionary<string, string> fields)
        {
            _log.WriteMethod();
            // Null or empty input is rejected before any SQL is built or any connection is
            // touched.
            if (fields == null || fields.Count == 0)
            {
                throw new ArgumentException("Fields list cannot be empty", nameof(fields));
            }

            string sql = GetSQLForAddFields(table, fields);

            bool isFreeTable = false;
            // Here a table counts as free whenever the dictionary lacks it; GetExtendedFieldsList
            // also requires a match in Tables before it treats a table as non-free.
            if (!_dataDictionary.TableInDatabase(table))
            {
                isFreeTable = true;
            }

            try
            {
                _connection.FlushConnections();
                _connection.Connect(isFreeTable, null);
                _connection.ExecuteNonQuery(sql);
                _log.Write("Fields were added in table specified successfully.");
            }
            catch (AdsException ex)
            {
                // This error is wrapped without the ADS error number, unlike GetFields.
                throw new DataAccessException("An error occurred adding fields to " + table, ex);
            }
        }

        public DataTable GetTableContents(string sqlStatement)
        {
            _log.WriteMethod();

            // Progress is indeterminate while the query runs; success appends " completed" to the
            // operation text, while an AdsException only clears the indeterminate flag.
            _progress.Operation = "Reading table contents";
            _progress.IsIndeterminate = true;
            
            _log.Write("SQL for contents to obtain: " + sqlStatement, LogLevel.Debug);   

            try
            {
                _connection.Connect(false, null);
                var table = _connection.GetDataTable(sqlStatement);
                _progress.Operation += " completed";
                _progress.IsIndeterminate = false;
                return table;
            }
            catch (AdsException ex)
            {
                _progress.IsIndeterminate = false;
                throw new DataAccessException("An error occurred obtaining a data table using the provided SQL.", ex);
            }
        }
    }
}
