using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.IO;
using System.IO.Abstractions;
using ZalsaLix.Utilities.Legacy.Models;
using ZalsaLix.Utilities.Common.Extensions;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.BLL.Interfaces;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using Prism.Events;
using Prism.Mvvm;

namespace ZalsaLix.Utilities.Legacy.BLL.Repositories
{
    /// <summary>
    /// This class allows for the manipulation of the tables in the current Data Dictionary.
    /// </summary>
    public class DataDictionaryRepository : BindableBase, IDataDictionaryRepository
    {
        /// <summary>
        /// The file system, for the sake of loose coupling
        /// </summary>
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// The event aggregator, to allow our class to publish events and subscribe to them
        /// </summary>
        private readonly IEventAggregator _events;
        /// <summary>
        /// The logging service, for the sake of loose coupling
        /// </summary>
        private readonly ILoggingService _log;
        /// <summary>
        /// The IO service, for the sake of loose coupling
        /// </summary>
        private readonly IIOExtensionService _ioExtensions;
        /// <summary>
        /// The class that maintains information for the program this one calls
        /// </summary>
        private readonly ILawInfoService _lawInfo;
        /// <summary>
        /// The connection information to the data dictionary, for the sake of loose coupling
        /// </summary>
        private readonly IAdsConnectionWrapper _connection;

        /// <summary>
        /// A backing store for the Tables property.
        /// </summary>
        private ObservableCollection<LegacyTable> _tables;

        /// <summary>
        /// A collection of the tables that exist in the current database
        /// </summary>
        public virtual ObservableCollection<LegacyTable> Tables
        {
            get { return _tables; }
            private set
            {
                if (SetProperty(ref _tables, value))
                {
                    // Clearing to null raises no notification; only a non-null collection that
                    // differs from the current one does.
                    if (value != null) _events.GetEvent<NotifyNewTableCollection>().Publish();
                }
            }
        }

        /// <summary>
        /// An array of the tables considered "free" in the application
        /// </summary>
        public string[] FreeTables { get; private set; } = { "lawsysini.adt", "Msgrecvd.adt" };

        /// <summary>
        /// The standard constructor for this class receives instances of all its needed services
        /// </summary>
        public DataDictionaryRepository(IFileSystem fileSystem, IEventAggregator events, ILoggingService logger, IIOExtensionService ioExtensions, ILawInfoService lawInfo, IAdsConnectionWrapper connection)
        {
            _fileSystem = fileSystem;
            _events = events;
            _log = logger;
            _ioExtensions = ioExtensions;
            _lawInfo = lawInfo;
            _connection = connection;

            _events.GetEvent<NotifyClearCachedData>().Subscribe(OnNotifyClearCachedData);
            // The flush runs on a background thread, so it can overlap with calls made on other
            // threads.
            _events.GetEvent<NotifyDataPathChanged>().Subscribe(_connection.FlushConnections, ThreadOption.BackgroundThread);
        }

        /// <summary>
        /// This method handles the NotifyClearCachedData event by clearing the table list
        /// </summary>
        private void OnNotifyClearCachedData()
        {
            _log.WriteMethod();
            Tables = null;
        }

        /// <summary>
        /// This method gets the names of all existing tables in the current data dictionary
        /// </summary>
        public virtual void GetTableNames()
        {
            _log.WriteMethod();
            List<LegacyTable> tableList = new List<LegacyTable>();
            _connection.Connect();
            string stmt = "SELECT [Name], [Table_Relative_Path] FROM system.tables ORDER BY [Name]";
            using (DbDataReader reader = _connection.ExecuteReader(stmt))
            {
                while (reader.Read())
                {
                    string tableName = reader.GetValue(0).ToString();
                    string path = reader.GetValue(1).ToString();
                    bool isAccounting = false;
                    // Only a relative path starting with ".\accounting" marks an accounting table;
                    // any other location is treated as non-accounting.
                    if (path.StartsWith(".\\accounting", StringComparison.OrdinalIgnoreCase))
                    {
                        isAccounting = true;
                    }
                    // The reader may return a name more than once, so only the first row for each
                    // name (ignoring case) is kept, along with its accounting flag.
                    if (!tableList.Any(t => string.Equals(t.Name, tableName, StringComparison.OrdinalIgnoreCase)))
                    {
                        tableList.Add(new LegacyTable(tableName, isAccounting));
                    }
                }
            }
            // Assigning a new collection raises the new-collection notification through the
            // setter, so listeners rebind to this instance.
            Tables = new ObservableCollection<LegacyTable>(tableList);
        }

        /// <summary>
        /// This method returns true if the table specified is already a part of the current data dictionary
        /// </summary>
        /// <param name="table">The table to check for in the current data dictionary</param>
        /// <param name="skipDDCheck">Mainly used when we're removing invalid tables. Checks if the 
        /// parent folder of the table is the current data path, or the Accounting subfolder of the current
        /// data path. If this is true, this method will return true even if the table is not in the data dictionary.</param>
        /// <param name="filePathRequired">Set this to true in order to return true even if the table is not actually in the data
        /// dictionary. This is used when we want to ensure that the file is there, but prevents the "already exists" error from
        /// being thrown.</param>
        /// <returns>Returns true only if the specified table is already a part of the data dictionary. Returns
        /// false otherwise</returns>
        public bool TableInDatabase(string table, bool skipDDCheck = false, bool filePathRequired = false)
        {
            string tableName = Path.GetFileNameWithoutExtension(table);
            // Tables is null after a cache clear and can also be empty, so the list is reloaded
            // from the database before matching; an empty dictionary reloads on every call.
            if (Tables == null || Tables.Count == 0)
            {
                GetTableNames();
            }
            // Exact match on the name as given, or an existing .adt file in the data path or its
            // Accounting subfolder (full paths compared) whose name without extension is a
            // dictionary table, or any such file under skipDDCheck. A same-named copy in another
            // folder is not the dictionary's table.
            if ((Tables.Any(t => string.Equals(t.Name, table, StringComparison.OrdinalIgnoreCase)) && !filePathRequired)
                || (_ioExtensions.FileExists(table) && table.EndsWith(".adt", StringComparison.OrdinalIgnoreCase) 
                && (Tables.Any(t => string.Equals(t.Name, tableName, StringComparison.OrdinalIgnoreCase)) || skipDDCheck)
                && (string.Equals(Path.GetFullPath(Directory.GetParent(table).ToString()), Path.GetFullPath(_lawInfo.DataPath), StringComparison.OrdinalIgnoreCase) 
                || string.Equals(Path.GetFullPath(Directory.GetParent(table).ToString()), Path.GetFullPath(_lawInfo.DataPath + "\\Accounting"), StringComparison.OrdinalIgnoreCase)))) {
                _log.Write(table + " is in the current database.", LogLevel.Normal);
                return true;
            }
            _log.Write(table + " is NOT in the current database.", LogLevel.Normal);
            return false;
        }

        /// <summary>
        /// This method runs the SQL statement sent and removes the table (unless keepTable is true)
        /// </summary>
        /// <param name="tableName">The name of the table to be removed</param>
        /// <param name="sqlStatement">The SQL statement to run. Typically, this is a procedure call,
        /// but any SQL call that removes tables from the data dictionary can be used instead</param>
        /// <param name="keepTable">true if the table should not be removed from the Tables list in this class, false otherwise</param>
        private void RunRemoveTableSQL(string tableName, string sqlStatement, bool keepTable = false)
        {
            _connection.Connect();
            _connection.ExecuteNonQuery(sqlStatement);
            // Removal from the list is skipped when the list is empty or not loaded, which leaves
            // it consistent with a later reload. Matching here ignores case, like the other name
            // comparisons.
            if (!keepTable && Tables != null && Tables.Count > 0)
            {
                Tables.RemoveAll(t => string.Equals(t.Name, tableName, StringComparison.OrdinalIgnoreCase));
                _log.Write(tableName + " has been removed from the tables list.", LogLevel.Normal);
            }
        }

        /// <summary>
        /// This method removes a table from the current data dictionary based on 
        /// the table name (without extension) given
        /// </summary>
        /// <param name="tableName">Name (without extension) of the table to remove from the data dictionary.</param>
        /// <param name="keepTable">true if the table should not be removed from the Tables list in this class, false otherwise</param>
        /// <seealso cref="Tables"/>
        public void RemoveTable(string tableName, bool keepTable = false)
        {
            if (string.IsNullOrWhiteSpace(tableName))
            {
                throw new ArgumentException("tableName cannot be null or empty");
            }
            /* This ensures table name has no extension*/
            tableName = Path.GetFileNameWithoutExtension(tableName);
            /* The free table option is very important here! See note in DictionaryUtility.ReintegrateTable*/
            string stmt = "DROP TABLE [" + tableName.Replace("]", "]]") + "] FROM DATABASE NO_DELETE"; 
            try
            {
                // An open connection is closed first, so the drop runs on a newly opened
                // connection.
                if (_connection.IsConnected) _connection.Disconnect();
                RunRemoveTableSQL(tableName, stmt, keepTable);
            }
            catch (DataAccessException e)
            {
                if (_connection.IsTableNotInDataDictionary(e.Number))
                {
                    /* If the table isn't in the data dictionary, that's fine - the next step is to add it,
                    no action is necessary here
                    */
                    _log.Write(tableName + " could not be removed from the data dictionary because it does not exist (ADS Error 5132). Attempting to free table to ensure that it can be added.", LogLevel.Warning);
                    // The path is always built under the data path root, so a table kept in the
                    // Accounting subfolder is not the one freed here.
                    string path = _lawInfo.DataPath + "\\" + tableName + ".adt";
                    try
                    {
                        _connection.FreeTable(path);
                    }
                    catch
                    {
                        // A failure to free is only logged, and the log entry reports the original
                        // error, not the freeing error. The method then returns normally, which
                        // lets the following add go ahead.
                        _log.WriteException(e.Message, e.InnerException, e.Number);
                    }
                }
                else if (_connection.CouldTableNotBeOpened(e.Number)) /* If ADS was holding the table open, re-attempt after flushing the pool*/
                {
                    _log.Write("A 7008 error was returned by ADS. Re-attempting after flushing the connection pool, to ensure this application does not have the table open.", LogLevel.Normal);
                    _connection.FlushConnections();
                    // This is the only retry; a second failure propagates to the caller.
                    RunRemoveTableSQL(tableName, stmt, keepTable);
                }
                else throw; /* Don't know how to handle this or didn't expect this - throw it */
            }
        }

        /// <summary>
        /// This method runs the SQL sent and adds the table that was received (implicit by the path), if the SQL call
        /// did not throw an exception
        /// </summary>
        /// <param name="sqlStatement">The literal SQL statement sent</param>
        /// <param name="tableName">The name of the table added, to be used in the Tables list</param>
        /// <param name="isAccountingTable">true if the table added is a child of the Accounting folder, false otherwise.
        /// This is also used in the Tables list</param>
        private void ExecuteSQLAndAddTable(string sqlStatement, string tableName, bool isAccountingTable)
        {
            _connection.Connect();
            _connection.ExecuteNonQuery(sqlStatement);
            // An empty or unloaded list is left unchanged, so the table appears after the next
            // load instead of being added to a partial list.
            if (Tables != null && Tables.Count > 0)
            {
                Tables.Add(new LegacyTable(tableName, isAccountingTable));
                _log.Write(tableName + " has been added to the tables list.", LogLevel.Normal);
            }
        }

        /// <summary>
        /// This method adds a table to the data dictionary at the path specified
        /// </summary>
        /// <param name="tablePath">UNC path to the table to add (with file extension)</param>
        public void AddTable(string tablePath)
        {
            if (string.IsNullOrWhiteSpace(tablePath))
            {
                throw new ArgumentException("tablePath cannot be null or empty");
            }
            _log.Write("Path of table to be added: " + tablePath, LogLevel.Normal);
            string tableName = Path.GetFileNameWithoutExtension(tablePath);

            // The name is taken from the path before conversion, and the SQL gets the UNC form,
            // which is also what the accounting check below examines.
            tablePath = _ioExtensions.GetUNCPath(tablePath);

            /* We need this to be aware of the current table's hierarchy */
            bool isAccountingTable = false;
            // Any "\accounting" segment, ignoring case, sets the flag. This is looser than the
            // prefix test used when loading names.
            if (tablePath.ToLower().Contains("\\accounting")) isAccountingTable = true;

            /* SQL Statement to add Table to database - Passing constants may look strange,
            however, these are mostly to remain consistent with the main application's own methods */
            string stmt = "EXECUTE PROCEDURE sp_AddTabletoDatabase ('{0}', '{1}', 3, 1, NULL, NULL)";
            // Single quotes are doubled so that names and paths containing an apostrophe remain
            // valid string literals.
            stmt = string.Format(stmt, tableName.Replace("'", "''"), tablePath.Replace("'", "''"));

            try
            {
                try
                {
                    ExecuteSQLAndAddTable(stmt, tableName, isAccountingTable);
                }
                catch (DataAccessException e)
                {
                    if (_connection.IsTableDataDictionaryBound(e.Number))
                    {
                        _log.Write(tableName + " could not be added from the data dictionary because it is still a database " +
                            "table (ADS Error 5130). Freeing table, then trying again.", LogLevel.Warning);
                        _connection.FreeTable(tablePath);
                        // A failure in any of these retries escapes the inner catch and is handled
                        // by the outer catch below.
                        ExecuteSQLAndAddTable(stmt, tableName, isAccountingTable);
                    }
                    else if (_connection.WasErrorInIndex(e.Number))
                    {
                        // The last three characters are swapped for "adi", so this assumes the
                        // path ends in a three-letter extension such as ".adt". Deleting the index
                        // file lets the add go ahead without the failed index.
                        _fileSystem.File.Delete(tablePath.Substring(0, tablePath.Length - 3) + "adi");
                        ExecuteSQLAndAddTable(stmt, tableName, isAccountingTable);
                    }
                    else
                    {
                        throw; /* Nothing left that we know how to fix, or didn't expect this.*/
                    }
                }
                _log.Write("The following table was added to the data dictionary successfully: " + tableName, LogLevel.Debug);
            }
            catch (DataAccessException ex)
            {
                string message = "An error occurred adding the following table: " + tablePath;
                // The match is on the provider's message text, not an error number, so it relies
                // on that English wording.
                if (ex.InnerException != null && ex.InnerException.Message.Contains("An object with the same name already exists"))
                {
                    _log.WriteException(message, ex, ex.Number);
                    _log.Write("Since the table already exists in the data dictionary, no action is necessary. Table will be reintegrated, to avoid an ACE bug that causes a 7074 after attempting to add a table that already exists.", LogLevel.Debug);
                    // Removing and then adding again is tried once; a further error goes straight
                    // to the caller.
                    RemoveTable(tableName, false);
                    ExecuteSQLAndAddTable(stmt, tableName, isAccountingTable);
                }
                else if (_connection.CouldTableNotBeOpened(ex.Number))
                {
                    _log.Write("A 7008 error was returned by ADS. Re-attempting after flushing the connection pool, to ensure this application does not have the table open.", LogLevel.Normal);
                    _connection.FlushConnections();
                    // This retry sits outside any catch, so a further error goes straight to the
                    // caller. It also skips the success log written above.
                    ExecuteSQLAndAddTable(stmt, tableName, isAccountingTable);
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
