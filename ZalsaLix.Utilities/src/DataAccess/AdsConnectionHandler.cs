using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using ACE_Table = AdvantageClientEngine;
using Advantage.Data.Provider;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Common.Properties;

namespace ZalsaLix.Utilities.DataAccess
{
    /// <summary>
    ///     Implementation of IAdsConnectionHandler interface. Serves as base for all ADS related Connection
    ///     Handlers.
    /// </summary>
    public class AdsConnectionHandler : IAdsConnectionHandler
    {
        /// <summary>
        /// One lock object shared by every handler instance, so connection numbering and command
        /// registration are serialized across threads.
        /// </summary>
        private static readonly object _connectLock = new object();

        /// <summary>
        /// Static, so every handler in the process shares these maps; an entry is keyed by the
        /// handler's ConnectionNum and stays until some handler removes it.
        /// </summary>
        private static Dictionary<int, AdsConnection> _connections = new Dictionary<int, AdsConnection>();
        private static Dictionary<int, AdsCommand> _commands = new Dictionary<int, AdsCommand>();

        private readonly ILoggingService _log;
        private readonly IFileSystem _fileSystem;

        private IDbTransaction transaction;

        private string lastAceTableOpened;
        private IntPtr lastAceTableHandle;

        /// <summary>
        ///     Gets an instance of the current state of the Ads Connection object.
        /// </summary>
        public virtual bool Failed { get; private set; }

        /// <summary>
        ///     Gets or sets the ADS connection string for the database to operate against.
        /// </summary>
        public string ConnectionString { private get; set; }

        /// <summary>
        ///     Gets an instance of the Ads Connection object in use.
        /// </summary>
        public AdsConnection Connection
        {
            get
            {
                // Returns null when this handler's number has no open entry, either because
                // Connect never succeeded or because another handler cleared the shared map.
                if (Connections.ContainsKey(ConnectionNum))
                {
                    return Connections[ConnectionNum];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        ///     Gets or sets the Ads Connection object index.
        /// </summary>
        public int ConnectionNum { get; set; }

        /// <summary>
        ///     Static dictionary of AdsConnection objects. Necessary for multi-threaded applications.
        /// </summary>
        public static Dictionary<int, AdsConnection> Connections
        {
            get
            {
                return _connections;
            }
        }

        /// <summary>
        ///     Static dictionary of AdsCommand objects. Necessary for multi-threaded applications.
        /// </summary>
        public static Dictionary<int, AdsCommand> Commands
        {
            get
            {
                return _commands;
            }
        }

        /// <summary>
        ///     Gets the state of the active Ads Connection object.
        /// </summary>
        public virtual bool IsConnected
        {
            get
            {
                if (Connection != null && Connection.State == System.Data.ConnectionState.Open)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        ///     Gets an instance of the current Ads Command object in use.
        /// </summary>
        public AdsCommand Command
        {
            get
            {
                // A handler with no registered command gets a fresh, unconnected AdsCommand on
                // every read, so settings made on it are lost; call CreateCommand first.
                if (Commands.ContainsKey(ConnectionNum))
                {
                    return Commands[ConnectionNum];
                }
                else
                {
                    return new AdsCommand();
                }
            }
        }

        /// <summary>
        ///     Gets the last error # to occur on the previous connection attempt.
        /// </summary>
        public int LastErrorNumber { get; private set; }

        public AdsConnectionHandler(ILoggingService logger, IFileSystem fileSystem)
        {
            _log = logger;
            _fileSystem = fileSystem;
        }

        #region Private Methods
        /// <summary>
        ///     Writes a default ads.ini to the application used when attempting a connection.
        /// </summary>
        private void WriteAdsIni()
        {
            _log.WriteMethod("WriteAdsIni");
            // Writes only after a failed attempt and never overwrites an existing ads.ini, so a
            // user-edited file is kept.
            if (Failed && !_fileSystem.File.Exists("ads.ini"))
            {
                string adsIni = "[SETTINGS]\r\nRETRY_ADS_CONNECTS=1\r\nMTIER_LOCAL_CONNECTIONS=1";

                try
                {
                    // The path is relative, so the file lands in the process working directory; a
                    // write failure is logged and does not hide the original connection error.
                    _fileSystem.File.WriteAllText("ads.ini", adsIni);
                }
                catch (Exception e)
                {
                    _log.WriteException("An error occurred writing an ads.ini to the application directory.", e);
                }
            }
        }

        /// <summary>
        ///     Opens a new Ads Connection object
        /// </summary>
        private void OpenConnection()
        {
            lock (_connectLock)
            {
                // The new number is one past the largest key in use. Enumeration order is no guide,
                // as a removed entry's slot is reused by the next one added.
                if (Connections.Count > 0)
                {
                    bool numberAssigned = false;

                    while (!numberAssigned)
                    {
                        try
                        {
                            // Retries until the read succeeds, with a 100 ms pause between tries;
                            // the loop has no upper limit.
                            ConnectionNum = Connections.Keys.Max() + 1;
                            numberAssigned = true;
                        }
                        catch (Exception e)
                        {
                            _log.WriteException("Error occurred assigning the connection number. Retrying.", e);
                            Thread.Sleep(100);
                        }
                    }

                }
                else
                {
                    // An empty map always restarts numbering at 0, so numbers are reused after a
                    // full disconnect.
                    ConnectionNum = 0;
                }

                AdsConnection adsConnection = new AdsConnection(ConnectionString);
                // Open runs before Add, so a failed open leaves no entry in the map, but
                // ConnectionNum has already been changed.
                adsConnection.Open();

                Connections.Add(ConnectionNum, adsConnection);
            }
        }
        #endregion

        /// <summary>
        ///     Gets the type of connection we are working with (dictionary or free).
        /// </summary>
        /// <returns>string representing either a Data Dictionary Connection or a Free Connection to ADS.</returns>
        public string GetConnectionTypeString()
        {
            // Throws NullReferenceException when there is no connection, unlike GetServerType,
            // which returns null.
            if (Connection.IsDictionaryConn)
            {
                return "Data dictionary";
            }
            else
            {
                return "Free";
            }
        }

        /// <summary>
        ///     Gets the type of server we are connected to (Local ADS or Remote ADS).
        /// </summary>
        /// <returns>Server type of the active connection or null if there is no connection.</returns>
        public string GetServerType()
        {
            if (Connection != null)
                return Connection.ServerType;

            return null;
        }

        /// <summary>
        ///     Gets the current data path of the file we are connected to.
        /// </summary>
        /// <returns>Current data path or null if there is no connection.</returns>
        public string GetCurrentDataPath()
        {
            if (IsConnected)
                return Connection.Database.Replace("\\abacus.add", "");

            return null;
        }

        /// <summary>
        ///     Removes the UID and PWD from the ADS connection string, and replaces it with "***"
        /// </summary>
        /// <returns>The Connection String with username and password replaced with ***</returns>
        public string GetConnectionString()
        {
            // Ordinal search is case-sensitive, so it only matches the exact "User ID=" and
            // "Password=" spelling that Build emits.
            int uidIndex = ConnectionString.IndexOf("User ID=");
            int pwdIndex = ConnectionString.IndexOf("Password=");

            if (uidIndex != -1 && pwdIndex != -1)
            {
                // Moves past the key text: "User ID=" is 8 characters and "Password=" is 9.
                uidIndex = uidIndex + 8;
                pwdIndex = pwdIndex + 9;

                // The length is the distance to the next ';'. Build always ends these values with
                // ';', but without one this is -1 and Substring throws.
                int uidLen = ConnectionString.Substring(uidIndex).IndexOf(";");
                int pwdLen = ConnectionString.Substring(pwdIndex).IndexOf(";");

                string uid = ConnectionString.Substring(uidIndex, uidLen);
                string pwd = ConnectionString.Substring(pwdIndex, pwdLen);

                string maskedConnectionString = ConnectionString;
                // Replace masks every occurrence, so a value such as "a" also masks matching text
                // elsewhere, for example in the data path.
                if (uid.Length > 0)
                    maskedConnectionString = maskedConnectionString.Replace(uid, "***");
                if (pwd.Length > 0)
                    maskedConnectionString = maskedConnectionString.Replace(pwd, "***");

                // Masks the dictionary password placeholder that Build appends for encrypted
                // databases.
                return maskedConnectionString.Replace("<DD_PASSWORD>", "***");
            }
            else
            {
                return ConnectionString;
            }
        }

        /// <summary>
        ///     Opens a connection to the specified Ads Connection.
        /// </summary>
        public void Connect()
        {
            try
            {
                OpenConnection();
                _log.Write("Connection successful. Path: " + Connection.Database +
                    ", Connection Type: " + GetConnectionTypeString() +
                    ", Server Type: " + GetServerType() +
                    ", Index: " + ConnectionNum);
            }
            catch (AdsException ex)
            {
                // The logged string has its credentials masked.
                string error = "Connection failed using the following connection string: " + GetConnectionString();

                WriteAdsIni();

                _log.WriteException(error, ex);
                // Failed must be set after WriteAdsIni runs, so the first failure writes no ini
                // file; only a later failure on the same handler writes it.
                Failed = true;
                LastErrorNumber = ex.Number;
                throw;
            }
        }

        /// <summary>
        ///     Disconnects the current connection from the database.
        /// </summary>
        public void Disconnect()
        {
            Disconnect(DisconnectType.Current);
        }

        /// <summary>
        ///     Disconnects from the current connection, all connections, or all connections and flushes ADS.
        /// </summary>
        /// <param name="disconnectType">Whether to dispose of the current connection, all, or all and flush ADS connection pools.</param>
        public void Disconnect(DisconnectType disconnectType)
        {
            // Only an open connection is removed; a closed but still registered one keeps its map
            // entry unless All or Flush is used.
            if (IsConnected)
            {
                Connection.CloseCachedTables();
                Connection.Close();

                lock (_connectLock)
                {
                    Connections.Remove(ConnectionNum);
                    Commands.Remove(ConnectionNum);
                }

                _log.Write("Database connection closed at index: " + ConnectionNum + " successfully");
            }

            if (disconnectType == DisconnectType.All || disconnectType == DisconnectType.Flush)
            {
                lock (_connectLock)
                {
                    _log.Write(Connections.Count + " additional connections will be closed.");
                    // ElementAt inside the loop walks the dictionary each time, so the cost is
                    // quadratic; the entries are cleared only after every one has been closed.
                    for (int i = 0; i < Connections.Count; i++)
                    {
                        AdsConnection cur = Connections.ElementAt(i).Value;

                        if (cur != null)
                        {
                            cur.CloseCachedTables();
                            cur.Close();
                        }
                    }
                    Connections.Clear();
                    Commands.Clear();
                }
            }

            if (disconnectType == DisconnectType.Flush)
            {
                AdsConnection.FlushConnectionPool();
                _log.Write("Flushed ADS connection pool successfully.");

                // Waits 500 ms after the flush before returning.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        ///     Fills a data table with the return result of the SQL statement.
        /// </summary>
        /// <param name="sqlStatement">SQL statement representing a read operation.</param>
        /// <returns>Data Table filled with the result of the provided SQL statement.</returns>
        public DataTable GetDataTable(string sqlStatement)
        {
            DataTable returnValue = new DataTable();

            // Uses this handler's connection; when Connection is null the adapter has no
            // connection and Fill fails.
            using (AdsDataAdapter adapter = new AdsDataAdapter(sqlStatement, Connection))
            {
                adapter.Fill(returnValue);
            }

            return returnValue;
        }

        /// <summary>
        /// Returns a DataSet containing the results of the provided SQL statement.
        /// </summary>
        /// <param name="sqlStatement">The SQL statement that returns with results.</param>
        public DataSet GetDataSet(string sqlStatement)
        {
            DataSet returnValue = new DataSet();

            using (AdsDataAdapter adapter = new AdsDataAdapter(sqlStatement, Connection))
            {
                adapter.Fill(returnValue);
            }

            return returnValue;
        }

        /// <summary>
        ///     Creates an internal Ads Command object based on the provided SQL statement.
        /// </summary>
        /// <param name="sqlStatement">The SQL statement to use when setting up the command object.</param>
        public void CreateCommand(string sqlStatement)
        {
            bool commandCreated = false;

            // Holds the shared lock while the shared command map changes, so it cannot run at the
            // same time as OpenConnection.
            lock (_connectLock)
            {
                while (!commandCreated)
                {
                    try
                    {
                        if (!Commands.ContainsKey(ConnectionNum))
                        {
                            Commands.Add(ConnectionNum, new AdsCommand(sqlStatement, Connection));
                        }
                        else
                        {
                            Commands[ConnectionNum] = new AdsCommand(sqlStatement, Connection);
                        }

                        commandCreated = true;
                    }
                    catch (Exception e)
                    {
                        _log.WriteException("Error occurred creating the command object. Retrying.", e);
                        Thread.Sleep(100);
                    }
                }
            }

            // A timeout of 0 lets the command run with no time limit.
            Command.CommandTimeout = 0;
        }

        /// <summary>
        ///     Tells the database to start recording changes as a transaction
        /// </summary>
        public void BeginTransaction()
        {
            // Only the most recent transaction is held; calling this twice overwrites the earlier
            // reference without ending it.
            transaction = Connection.BeginTransaction();
        }

        /// <summary>
        ///     Tells the database to commit changes made since the transaction was begun
        /// </summary>
        public void CommitTransaction()
        {
            // Commit and rollback do nothing when no transaction was begun, and the reference is
            // kept after either call.
            if (transaction != null)
            {
                transaction.Commit();
            }
        }

        /// <summary>
        ///     Rolls back changes made since the last transaction
        /// </summary>
        public void RollbackTransaction()
        {
            if (transaction != null)
            {
                transaction.Rollback();
            }
        }

        /// <summary>
        ///     Executes an SQL statement that performs no specific operation and returns no value.
        /// </summary>
        /// <returns>Number of Rows affected by the operation.</returns>
        public virtual int ExecuteNonQuery()
        {
            return Command.ExecuteNonQuery();
        }

        /// <summary>
        ///     Returns the first column of the first row in a result set.
        /// </summary>
        /// <returns>Value of the first column of the first row.</returns>
        public virtual object ExecuteScalar()
        {
            return Command.ExecuteScalar();
        }

        /// <summary>
        ///     Gets the next available row as a DataReader.
        /// </summary>
        /// <param name="schemaOnly">Whether to return the data or make fields available for viewing.</param>
        /// <returns>DataReader containing the next available row.</returns>
        public virtual DbDataReader ExecuteReader(bool schemaOnly = false)
        {
            DbDataReader returnValue;

            // SchemaOnly returns column metadata without rows.
            if (schemaOnly)
            {
                returnValue = Command.ExecuteReader(System.Data.CommandBehavior.SchemaOnly);
            }
            else
            {
                returnValue = Command.ExecuteReader();
            }

            return returnValue;
        }

        /// <summary>
        ///     Gets the result of the command as an extended reader data table.
        /// </summary>
        /// <param name="schemaOnly">Whether to return the data or make fields available for viewing.</param>
        /// <returns>DataReader containing the next available row.</returns>
        public virtual AdsExtendedReader ExecuteAdsExtendedReader(bool schemaOnly = false)
        {
            AdsExtendedReader returnValue;

            if (schemaOnly)
            {
                returnValue = Command.ExecuteExtendedReader(System.Data.CommandBehavior.SchemaOnly);
            }
            else
            {
                returnValue = Command.ExecuteExtendedReader();
            }

            return returnValue;
        }

        /// <summary>
        ///     Verifies the provided SQL statement against the active connection.
        /// </summary>
        public virtual void VerifySQL(string sqlStatement)
        {
            if (string.IsNullOrWhiteSpace(sqlStatement))
            {
                throw new ArgumentException("sqlStatement cannot be null or empty.");
            }

            using (AdsCommand cmd = new AdsCommand(sqlStatement, Connection))
            {
                // Verification has no time limit.
                cmd.CommandTimeout = 0;
                cmd.VerifySQL(sqlStatement);
            }
            _log.Write("SQL verified successfully.");
        }

        /// <summary>
        ///     Disables triggers prior to an execution.
        ///     Provides increased performance during large execution statements.
        /// </summary>
        public virtual void DisableTriggers()
        {
            // Trigger procedures exist only on dictionary connections; on free connections these
            // calls do nothing.
            if (Connection.IsDictionaryConn)
            {
                _log.Write("Disabling triggers prior to SQL execution.");

                using (AdsCommand cmd = new AdsCommand("EXECUTE PROCEDURE sp_DisableTriggers(NULL, NULL, FALSE, 0)", Connection))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        ///     Re-enables triggers after an execution completes.
        /// </summary>
        public virtual void EnableTriggers()
        {
            if (Connection.IsDictionaryConn)
            {
                _log.Write("Re-enabling triggers now that SQL execution is finished.");

                using (AdsCommand cmd = new AdsCommand("EXECUTE PROCEDURE sp_EnableTriggers(NULL, NULL, FALSE, 0)", Connection))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        ///     Copies a table to a new location.
        /// </summary>
        /// <param name="tableName">Name of the table to copy.</param>
        /// <param name="destinationPath">Where the table should be copied to.</param>
        public void CopyTable(string tableName, string destinationPath)
        {
            // The name is wrapped in brackets so names with spaces or reserved words can be used;
            // a ']' inside the name is not escaped.
            CreateCommand(string.Concat("SELECT * FROM [", tableName, "]"));

            // Opens a schema-only reader; CopyTable on the reader then copies the table, honoring
            // any active filters.
            using (AdsExtendedReader rdr = ExecuteAdsExtendedReader(true))
            {
                // The destination file takes the source table's name inside destinationPath.
                rdr.CopyTable(AdsExtendedReader.FilterOption.RespectFilters, destinationPath + "\\" + tableName);
            }
        }

        /// <summary>
        ///     Disables auto increment from performing any action during table alteration.
        /// </summary>
        public void DisableAutoIncEnforcement()
        {
            _log.WriteMethod("DisableAutoIncEnforcement");

            // A non-success code throws a bare AdsException that carries no ACE error number.
            uint returnValue = ACE_Table.ACE.AdsDisableAutoIncEnforcement(Connection.ConnectionHandle);

            if (returnValue != ACE_Table.ACE.AE_SUCCESS)
            {
                throw new AdsException();
            }
        }

        /// <summary>
        ///     Turns auto increment back on.
        /// </summary>
        public void EnableAutoIncEnforcement()
        {
            _log.WriteMethod("EnableAutoIncEnforcement");

            uint returnValue = ACE_Table.ACE.AdsEnableAutoIncEnforcement(Connection.ConnectionHandle);

            if (returnValue != ACE_Table.ACE.AE_SUCCESS)
            {
                throw new AdsException();
            }
        }

        /// <summary>
        ///     Opens the given table through the client engine, reusing the last opened handle.
        /// </summary>
        /// <param name="table">Table to open.</param>
        private void ACEOpenTable(string table)
        {
            // Reuses the cached handle only when the name is the same string; a different table
            // closes the old handle and opens a new one.
            if ((lastAceTableHandle != IntPtr.Zero) && (lastAceTableOpened == table))
            {
                return;
            }

            if (lastAceTableHandle != IntPtr.Zero)
            {
                ACE_Table.ACE.AdsCloseTable(lastAceTableHandle);
                lastAceTableHandle = IntPtr.Zero;
            }

            IntPtr hConnection;
            ushort enTableType;

            if (Connection.IsDictionaryConn)
            {
                hConnection = Connection.ConnectionHandle;
                enTableType = ACE_Table.ACE.ADS_DEFAULT;
            }
            else
            {
                // A free table is opened without a connection handle and as an ADT table;
                // dictionary tables take the default type from the dictionary.
                hConnection = IntPtr.Zero;
                enTableType = ACE_Table.ACE.ADS_ADT;
            }

            uint returnValue = ACE_Table.ACE.AdsOpenTable(hConnection,
                table,
                null,
                enTableType,
                ACE_Table.ACE.ADS_ANSI,
                ACE_Table.ACE.ADS_COMPATIBLE_LOCKING,
                ACE_Table.ACE.ADS_IGNORERIGHTS,
                ACE_Table.ACE.ADS_DEFAULT,
                out lastAceTableHandle);

            if (returnValue != ACE_Table.ACE.AE_SUCCESS)
            {
                throw new AdsException();
            }

            // The name is recorded only after a successful open.
            lastAceTableOpened = table;
        }

        /// <summary>
        ///     Frees the given table from its data dictionary.
        /// </summary>
        /// <param name="tablePath">Path of the table to free.</param>
        public void ACEFreeTable(string tablePath)
        {
            // Passes the placeholder that Build puts in encrypted connection strings.
            uint returnValue = ACE_Table.ACE.AdsDDFreeTable(tablePath, "<DD_PASSWORD>");

            if (returnValue != ACE_Table.ACE.AE_SUCCESS)
            {
                throw new AdsException();
            }
        }

        /// <summary>
        ///     Gets the number of decimal places on a given field.
        /// </summary>
        /// <param name="table">Table name</param>
        /// <param name="fieldName">Field name</param>
        /// <returns>Number of decimal places on the provided field.</returns>
        public int ACEGetDecimals(string table, string fieldName)
        {
            // The handle is cached, so repeated calls on the same table reuse it.
            ACEOpenTable(table);

            uint returnValue;
            ushort decimals;

            returnValue = ACE_Table.ACE.AdsGetFieldDecimals(lastAceTableHandle, fieldName, out decimals);

            if (returnValue != ACE_Table.ACE.AE_SUCCESS)
            {
                throw new AdsException();
            }

            return decimals;
        }
    }
}
