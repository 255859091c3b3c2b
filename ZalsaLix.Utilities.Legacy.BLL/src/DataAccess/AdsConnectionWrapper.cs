/*
 * Holds one AdsConnectionHandler and routes every statement through it. Connect builds a
 * connection string from DBConfig's shared credentials, or as a free-table connection. It keeps an
 * open connection whose settings match, and retries once after publishing AskForCredentials. Once
 * connected it records DBConfig.LastDataPath, and for dictionary connections it disconnects again
 * while other programs are on the data dictionary. Statement members log the SQL unless hidden,
 * and they leave connecting to the caller.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Abstractions;
using Advantage.Data.Provider;
using Prism.Events;
using ZalsaLix.Utilities.Common;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.Events;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.DataAccess;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;

namespace ZalsaLix.Utilities.Legacy.BLL.DataAccess
{
    /// <summary>
    /// The connection to the ADS database that the repositories and services share, built on
    /// AdsConnectionHandler. The reads (GetDataTable, GetDataSet, ExecuteReader,
    /// ExecuteExtendedReader, ExecuteScalar) let the provider's AdsException through to the callers'
    /// catches; the other members' errors reach callers as DataAccessException, with the ADS error
    /// number.
    /// </summary>
    public class AdsConnectionWrapper : IAdsConnectionWrapper
    {
        private readonly ILoggingService _log;
        private readonly IFileSystem _fileSystem;
        private readonly IEventAggregator _events;
        private readonly ILawInfoService _lawInfo;
        /// <summary>
        /// CreateCommand sets the handler's current Command, which the following execute call runs,
        /// so one command is prepared and run at a time.
        /// </summary>
        private readonly AdsConnectionHandler _handler;

        public AdsConnectionWrapper(ILoggingService logger, IFileSystem fileSystem, IEventAggregator events, ILawInfoService lawInfo)
        {
            _log = logger;
            _fileSystem = fileSystem;
            _events = events;
            _lawInfo = lawInfo;
            _handler = new AdsConnectionHandler(logger, fileSystem);
        }

        public bool AutoTransaction { get; set; }

        public bool SkipAutoBackup { get; set; }

        public bool SkipUsersCheck { get; set; }

        public bool FlushOnDisconnect { get; set; }

        /// <summary>
        /// These four record the settings of the last Connect and are compared to decide whether
        /// the open connection is kept.
        /// </summary>
        public bool ForceRemoteServer { get; private set; }

        public bool UseTcp { get; private set; }

        public bool MakeFreeConnection { get; private set; }

        public string DataPath { get; private set; }

        public bool IsConnected => _handler.IsConnected;

        public IntPtr GetConnectionHandle()
        {
            // IntPtr.Zero when the handler has no connection object.
            return _handler.Connection?.ConnectionHandle ?? IntPtr.Zero;
        }

        /// <summary>
        /// Writes the static DBConfig, so every wrapper sees the new credentials; nothing
        /// reconnects until the next Connect builds a fresh connection string.
        /// </summary>
        public void SetCredentials(string username, string password)
        {
            DBConfig.Username = username;
            DBConfig.Password = password;
        }

        /// <summary>
        /// Connects to the data dictionary in dataPath (the current data path by default), or to its
        /// free tables. An open connection with the same settings is kept.
        /// </summary>
        public void Connect(bool isFreeConnection = false, string dataPath = null, bool forceRemoteServer = false, bool useTcp = false)
        {
            dataPath = dataPath ?? _lawInfo.DataPath;

            // All four settings must match: after Connect(), a call to Connect(true) closes and
            // reopens as a free connection.
            if (IsConnected && MakeFreeConnection == isFreeConnection && DataPath == dataPath &&
                ForceRemoteServer == forceRemoteServer && UseTcp == useTcp)
            {
                return;
            }

            if (IsConnected)
            {
                Disconnect();
            }

            // Set before the attempt, so after a failure they hold the requested values while
            // IsConnected is false, and the next Connect tries again.
            MakeFreeConnection = isFreeConnection;
            DataPath = dataPath;
            ForceRemoteServer = forceRemoteServer;
            UseTcp = useTcp;

            var askedForCredentials = false;
            // Runs at most twice; the string is rebuilt on each pass so credentials changed by an
            // AskForCredentials subscriber are used.
            while (true)
            {
                // A free connection carries no credentials; a dictionary connection takes user
                // name, password and encryption flag from DBConfig.
                var generator = isFreeConnection
                    ? new AdsConnectionStringGenerator(dataPath, true, forceRemoteServer, useTcp)
                    : new AdsConnectionStringGenerator(dataPath, DBConfig.Username, DBConfig.Password, DBConfig.IsDatabaseEncrypted, forceRemoteServer, useTcp);
                _handler.ConnectionString = generator.Build();

                try
                {
                    _handler.Connect();
                    break;
                }
                catch (AdsException e) when (IsLoginRefused(e.Number) && !askedForCredentials)
                {
                    // A subscriber may ask the user and call SetCredentials; the connection is
                    // then tried once more with what it set.
                    askedForCredentials = true;
                    // If DBConfig still equals this snapshot after publishing, no subscriber
                    // supplied new credentials, and the refusal is thrown instead of retrying with
                    // the same values.
                    var username = DBConfig.Username;
                    var password = DBConfig.Password;
                    _events.GetEvent<AskForCredentials>().Publish(this);
                    if (username == DBConfig.Username && password == DBConfig.Password)
                    {
                        throw new DataAccessException("The database refused the user name or password.", e, e.Number);
                    }
                }
                catch (AdsException e)
                {
                    // Every other AdsException lands here, a second login refusal included, since
                    // the filter above admits only the first.
                    throw new DataAccessException("Could not connect to the database at: " + dataPath, e, e.Number);
                }
            }

            // Recorded only after a successful connect.
            DBConfig.LastDataPath = dataPath;

            if (!isFreeConnection && !SkipUsersCheck)
            {
                CheckNoOtherUsers();
            }
        }

        /// <summary>
        /// Refuses the connection while other programs are connected to the data dictionary.
        /// </summary>
        private void CheckNoOtherUsers()
        {
            // With hideQuery true the statement is neither logged nor quoted in an error, and a
            // failure arrives as DataAccessException.
            var users = Run("sp_mgGetTableUsers", true, () =>
            {
                // Counts connections to the dictionary whose application is not this program,
                // matched as Globals.AppShortName plus ".exe".
                _handler.CreateCommand("SELECT COUNT(*) FROM (EXECUTE PROCEDURE sp_mgGetTableUsers(:dictionary)) tu WHERE [ApplicationID] <> :application");
                _handler.Command.Parameters.Add(new AdsParameter("dictionary", DataPath + "\\abacus.add"));
                _handler.Command.Parameters.Add(new AdsParameter("application", Globals.AppShortName + ".exe"));
                return _handler.ExecuteScalar();
            });

            // A count of 2 throws "2 other connections..."; disconnecting first leaves nothing
            // open after the refusal.
            if (Convert.ToInt32(users) > 0)
            {
                Disconnect();
                throw new DatabaseLockedException(users + " other connections to the database were found. Exclusive use of the database is required.");
            }
        }

        public void Disconnect()
        {
            _handler.Disconnect(FlushOnDisconnect ? DisconnectType.Flush : DisconnectType.Current);
        }

        public void Disconnect(bool disconnectAll)
        {
            // Flush still wins: with FlushOnDisconnect false, disconnectAll true gives All and
            // false gives Current.
            _handler.Disconnect(FlushOnDisconnect ? DisconnectType.Flush : disconnectAll ? DisconnectType.All : DisconnectType.Current);
        }

        public void FlushConnections()
        {
            _handler.Disconnect(DisconnectType.Flush);
        }

        /// <summary>
        /// Logs the statement and runs it; the provider's AdsException reaches the caller.
        /// </summary>
        private T Read<T>(string sqlStatement, bool hideQuery, Func<T> action)
        {
            // The statement is logged at Debug before it runs, so a failing one is already in the
            // log; neither Read nor Run calls Connect.
            if (!hideQuery)
            {
                _log.Write("SQL: " + sqlStatement, LogLevel.Debug);
            }

            return action();
        }

        private T Run<T>(string sqlStatement, bool hideQuery, Func<T> action)
        {
            try
            {
                // Only AdsException is wrapped, keeping its number; other exceptions pass through
                // unchanged.
                return Read(sqlStatement, hideQuery, action);
            }
            catch (AdsException e)
            {
                throw new DataAccessException("An error occurred executing SQL" + (hideQuery ? "." : ": " + sqlStatement), e, e.Number);
            }
        }

        public DataTable GetDataTable(string sqlStatement)
        {
            return Read(sqlStatement, false, () => _handler.GetDataTable(sqlStatement));
        }

        public DataSet GetDataSet(string sqlStatement)
        {
            return Read(sqlStatement, false, () => _handler.GetDataSet(sqlStatement));
        }

        public void DisableTriggers()
        {
            // The string is used only for messages, which hideQuery keeps it out of; the lambda
            // returns 0 to fit Run's generic result.
            Run("EXECUTE PROCEDURE sp_DisableTriggers", true, () => { _handler.DisableTriggers(); return 0; });
        }

        public void EnableTriggers()
        {
            Run("EXECUTE PROCEDURE sp_EnableTriggers", true, () => { _handler.EnableTriggers(); return 0; });
        }

        public void DisableAutoIncEnforcement()
        {
            Run("DisableAutoIncEnforcement", true, () => { _handler.DisableAutoIncEnforcement(); return 0; });
        }

        public void EnableAutoIncEnforcement()
        {
            Run("EnableAutoIncEnforcement", true, () => { _handler.EnableAutoIncEnforcement(); return 0; });
        }

        public DbDataReader ExecuteReader(string sqlStatement, bool hideQuery = false, bool schemaOnly = false)
        {
            return Read(sqlStatement, hideQuery, () =>
            {
                _handler.CreateCommand(sqlStatement);
                // schemaOnly is passed on to the handler, and the open reader is returned to the
                // caller.
                return _handler.ExecuteReader(schemaOnly);
            });
        }

        public AdsExtendedReader ExecuteExtendedReader(string sqlStatement, bool hideQuery = false, bool schemaOnly = false)
        {
            return Read(sqlStatement, hideQuery, () =>
            {
                _handler.CreateCommand(sqlStatement);
                return _handler.ExecuteAdsExtendedReader(schemaOnly);
            });
        }

        public object ExecuteScalar(string sqlStatement, bool hideQuery = false)
        {
            return Read(sqlStatement, hideQuery, () =>
            {
                _handler.CreateCommand(sqlStatement);
                return _handler.ExecuteScalar();
            });
        }

        public int ExecuteNonQuery(string sqlStatement)
        {
            return ExecuteNonQuery(sqlStatement, false);
        }

        public int ExecuteNonQuery(string sqlStatement, bool hideQuery)
        {
            return ExecuteNonQuery(sqlStatement, hideQuery, false);
        }

        public int ExecuteNonQuery(string sqlStatement, bool hideQuery, bool autoCorrectError)
        {
            // Errors come back as DataAccessException carrying the ADS number.
            return Run(sqlStatement, hideQuery, () =>
            {
                _handler.CreateCommand(sqlStatement);
                return _handler.ExecuteNonQuery();
            });
        }

        public void VerifySQL(string sqlStatement, bool hideQuery = false)
        {
            Run(sqlStatement, hideQuery, () => { _handler.VerifySQL(sqlStatement); return 0; });
        }

        /// <summary>
        /// Copies the table, with its memo, into the data path's ALROTemp folder, where a restore
        /// reads it back. A backup already there is kept unless alwaysOverwrite is set.
        /// </summary>
        public void SaveBackup(string tablePath, bool promptFailure = true, bool alwaysOverwrite = false)
        {
            // Folder and extension are dropped: C:\Data\Matter.adt gives Matter, looked for as
            // ALROTemp\Matter.adt.
            var tableName = Path.GetFileNameWithoutExtension(tablePath);
            // Under the current data path from _lawInfo, not under DataPath of the open
            // connection.
            var backupFolder = _lawInfo.DataPath + "\\ALROTemp";

            if (!alwaysOverwrite && _fileSystem.File.Exists(backupFolder + "\\" + tableName + ".adt"))
            {
                _log.Write("A backup of " + tableName + " already exists in " + backupFolder + " and is kept.", LogLevel.Backup);
                return;
            }

            try
            {
                // Connect with defaults replaces an open free connection, or one to another path,
                // with a dictionary connection to the current data path, and runs the other-users
                // check unless SkipUsersCheck is set.
                Connect();
                _fileSystem.Directory.CreateDirectory(backupFolder);
                _handler.CopyTable(tableName, backupFolder);
                _log.Write("Backup of " + tableName + " saved to: " + backupFolder, LogLevel.Backup);
            }
            catch (Exception e) when (e is AdsException || e is DataAccessException || e is IOException || e is UnauthorizedAccessException)
            {
                // DBConfig.BackupWarned is set before the message is published, so later failures
                // throw without showing it; the exception is thrown either way.
                if (promptFailure && !DBConfig.BackupWarned)
                {
                    DBConfig.BackupWarned = true;
                    _events.GetEvent<ShowMsgBox>().Publish(new ShowMsgBoxEventArgs("A backup of " + tableName + " could not be saved to " + backupFolder +
                        ". The operation will not go ahead without one.", "Backup Failed", MessageIcon.Warning));
                }
                // The number comes from the AdsException or DataAccessException, and is 0 for IO
                // and access errors.
                throw new DataAccessException("An error occurred saving a backup of " + tableName + " to " + backupFolder, e, (e as AdsException)?.Number ?? (e as DataAccessException)?.Number ?? 0);
            }
        }

        public int GetFieldDecimals(string table, string fieldName)
        {
            return Run(table, true, () => _handler.ACEGetDecimals(table, fieldName));
        }

        public void FreeTable(string tablePath)
        {
            Run(tablePath, true, () => { _handler.ACEFreeTable(tablePath); return 0; });
        }

        // ADS error numbers.
        private const int LoginRefused = 7078;

        /// <summary>
        /// Only this number triggers the credentials retry in Connect.
        /// </summary>
        private static bool IsLoginRefused(int number) => number == LoginRefused;

        /// <summary>
        /// Communication errors (6000 to 6999): the server could not be reached or the connection
        /// was lost.
        /// </summary>
        public bool AdsConnectionErrorOccurred(int number) => number >= 6000 && number < 7000;

        public bool IsTableNotInDataDictionary(int number) => number == 5132;

        public bool IsTableDataDictionaryBound(int number) => number == 5130;

        public bool CouldTableNotBeOpened(int number) => number == 7008;

        public bool WasRecordNotUnique(int number) => number == 7057;

        public bool WasSQLCancelled(int number) => number == 7209;

        /// <summary>
        /// Accepts 5163 as well as the 5132 that IsTableNotInDataDictionary tests.
        /// </summary>
        public bool IsTableNotInDictionaryOrNotEncrypted(int number) => number == 5132 || number == 5163;

        public bool WasErrorInIndex(int number) => number == 7022;

        public void Dispose()
        {
            // Dispose only disconnects, using the FlushOnDisconnect choice.
            Disconnect();
        }
    }
}
