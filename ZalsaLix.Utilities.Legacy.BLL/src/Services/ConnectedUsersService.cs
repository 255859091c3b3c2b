/*
 * Finds out which users are connected to the database. It uses one of two methods: it queries the
 * Advantage management procedures over the injected ADS connection, or, on Local Server or when
 * there is no data dictionary, it opens each .adt table file in turn so that a held table raises
 * an IOException. IsDBLocked picks the method and turns any connected users or locks into a
 * DatabaseLockedException. The query method stores its result in Users and NumUsers for a
 * whole-database check, or in TableUsers for a single table. CheckTablesOpen then fills TablesOpen
 * for each entry of Users, so it relies on an earlier whole-database check. KillUserConnection
 * ends the connection of one listed user.
 */
using Advantage.Data.Provider;
using System;
using System.Collections.Generic;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using ZalsaLix.Utilities.Common.Interfaces;
using System.Linq;
using System.IO;
using System.IO.Abstractions;
using Prism.Mvvm;
using ZalsaLix.Utilities.Common;
using ZalsaLix.Utilities.Common.BLL.Interfaces;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Legacy.Models;
using System.Data.Common;

namespace ZalsaLix.Utilities.Legacy.BLL.Services
{
    public class ConnectedUsersService : BindableBase, IConnectedUsersService
    {
        private readonly IFileSystem _fileSystem;
        private readonly ILoggingService _log;
        private readonly IIOExtensionService _ioExtensions;
        private readonly ISysInfoService _sysInfo;
        private readonly ILawInfoService _lawInfo;
        private readonly IAdsConnectionWrapper _connection;
        private readonly IDataDictionaryRepository _dataDictionary;

        /// <summary>
        /// Shared default settings instance; UseAdvantageLocalServer is read on every check, so a
        /// change to it takes effect on the next call.
        /// </summary>
        private readonly Common.Properties.Settings _settings = Common.Properties.Settings.Default;

        /// <summary>
        /// Set only by the throttled whole-database overload, and set before the query runs, so a
        /// query that fails still counts as a check for the next minute.
        /// </summary>
        public DateTime LastUsersCheck { get; private set; }

        private List<DBUser> _users;
        public virtual List<DBUser> Users
        {
            get { return _users; }
            private set { SetProperty(ref _users, value); }
        }

        private int _numUsers;
        public int NumUsers
        {
            get { return _numUsers; }
            set { SetProperty(ref _numUsers, value); }
        }

        private List<DBUser> _tableUsers;
        public List<DBUser> TableUsers
        {
            get { return _tableUsers; }
            private set { SetProperty(ref _tableUsers, value); }
        }

        public ConnectedUsersService(IFileSystem fileSystem,
            ILoggingService logger,
            IIOExtensionService ioExtensions,
            ISysInfoService sysInfo,
            ILawInfoService lawInfo,
            IAdsConnectionWrapper connection,
            IDataDictionaryRepository dataDictionary)
        {
            _fileSystem = fileSystem;
            _log = logger;
            _ioExtensions = ioExtensions;
            _sysInfo = sysInfo;
            _lawInfo = lawInfo;
            _connection = connection;
            _dataDictionary = dataDictionary;

            _connection.SkipUsersCheck = true;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a SQL string literal, e.g. O'Brien
        /// becomes O''Brien; null is returned unchanged.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            if (value == null)
            {
                return null;
            }

            return value.Replace("'", "''");
        }

        /// <summary>
        /// The handle is closed at once; the call is made only so that it throws when the file
        /// cannot be opened, for example while another process has it open.
        /// </summary>
        private void OpenFile(string file)
        {
            using (_fileSystem.File.Open(file, FileMode.Open))
            {
                //no-op
            }
        }

        /// <summary>
        /// Any IOException from OpenFile ends the scan at the first locked table and reaches
        /// IsDBLocked, which reports it as a locked database.
        /// </summary>
        private void CheckDBLockedLocalServer()
        {
            _log.WriteMethod();

            //if using a management API connection, disconnect
            if (_connection.IsConnected)
            {
                // Dropping this service's own connection first keeps its open tables from showing
                // up as a lock during the file scan.
                _connection.Disconnect();
            }

            _log.Write("Advantage Management API will not be used for testing database connections because the connection is either using Local Server, or the data dictionary does not exist.");

            List<string> filesToTest = _fileSystem.Directory.GetFiles(_lawInfo.DataPath, "*.adt").ToList();
            if (_lawInfo.AccountingExists)
            {
                filesToTest.AddRange(_fileSystem.Directory.GetFiles(_lawInfo.DataPath + "\\Accounting", "*.adt"));

                _log.Write("Added Accounting tables for testing.");
            }

            _log.Write("Testing database for file locking . . .");

            // Tables listed in the data dictionary's FreeTables are skipped, matching on the file
            // name only and ignoring case.
            foreach (string file in filesToTest)
            {
                if (_dataDictionary.FreeTables
                    .Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                OpenFile(file);
            }
        }

        /// <summary>
        /// Maps an ADS ApplicationID to a display name by its prefix, and the first match wins;
        /// only the "ARC" test is case-sensitive. The colon form uses its second and third fields,
        /// e.g. "x:PM:jsmith" gives "ZalsaLix (jsmith)". An ID with fewer than three colon parts,
        /// or with an unknown code, is returned as is.
        /// </summary>
        private string ParseApplicationID(string applicationID)
        {
            if (applicationID.StartsWith("ARC"))
            {
                return "arc32";
            }
            else if (applicationID.StartsWith("lawwin", StringComparison.OrdinalIgnoreCase))
            {
                return "ZalsaLix";
            }
            else if (applicationID.StartsWith("abacusa", StringComparison.OrdinalIgnoreCase))
            {
                return "Accounting";
            }
            else if (applicationID.StartsWith("msgs", StringComparison.OrdinalIgnoreCase))
            {
                return "MessageSlips";
            }
            else if (applicationID.StartsWith("abacusmo", StringComparison.OrdinalIgnoreCase))
            {
                return "Outlook Add-in";
            }
            else if (applicationID.StartsWith(Globals.AppShortName, StringComparison.OrdinalIgnoreCase))
            {
                return Globals.AppShortName;
            }
            else if(applicationID.Contains(":"))
            {
                string[] parts = applicationID.Split(':');
                if (parts.Length >= 3)
                {
                    string user = parts[2];

                    if (string.Equals(parts[1], "PM", StringComparison.OrdinalIgnoreCase))
                    {
                        return "ZalsaLix (" + user + ")";
                    }
                    else if (string.Equals(parts[1], "AM", StringComparison.OrdinalIgnoreCase))
                    {
                        return "Accounting (" + user + ")";
                    }
                    else if (string.Equals(parts[1], "MS", StringComparison.OrdinalIgnoreCase))
                    {
                        return "MessageSlips (" + user + ")";
                    }
                    else if (string.Equals(parts[1], "MO", StringComparison.OrdinalIgnoreCase))
                    {
                        return "Outlook Add-in (" + user + ")";
                    }
                }
            }

            return applicationID;
        }

        /// <summary>
        /// An empty table means the data dictionary abacus.add under DataPathUNC, and an existing
        /// file is turned into its UNC path. A bare name such as "matter" becomes
        /// DataPathUNC\Accounting\matter.adt if that file exists, and DataPathUNC\matter.adt
        /// otherwise.
        /// </summary>
        private string GetPathOfTableToTestForLocking(string table)
        {
            if (string.IsNullOrWhiteSpace(table))
            {
                table = _lawInfo.DataPathUNC + "\\" + "abacus.add";
            }
            else
            {
                if (!_ioExtensions.FileExists(table))
                {
                    //try to figure out the path
                    string checkPath = _lawInfo.DataPathUNC + "\\" + table + ".adt";
                    string checkPathAcct = _lawInfo.DataPathUNC + "\\Accounting\\" + table + ".adt";
                    if (_ioExtensions.FileExists(checkPathAcct))
                    {
                        table = checkPathAcct;
                    }
                    else
                    {
                        //Use the default path; it will either be valid, or throw an error at a later point if it doesn't exist
                        table = checkPath;
                    }
                }
                else
                {
                    table = _ioExtensions.GetUNCPath(table);
                }
            }

            return table;
        }

        /// <summary>
        /// Ordering by OSUserLoginName puts each login's rows next to each other, which the merge
        /// loop in CheckDBLockedManagementAPI_Impl depends on.
        /// </summary>
        private string BuildSQLStatementForCheckDBLockedManagementAPI(string table, bool includeThis)
        {
            //Build SQL statement            
            string sqlSelect = "SELECT DISTINCT [OSUserLoginName], [UserName], [ApplicationID] FROM " +
"(EXECUTE PROCEDURE sp_mgGetTableUsers('" + EscapeSqlLiteral(table) + "')) tu ";

            //if isn't included, filter except for this session
            if (!includeThis)
            {
                // When includeThis is false, rows whose ApplicationID equals the AppShortName
                // followed by ".exe" are left out.
                sqlSelect += "WHERE [ApplicationID] <> '" + EscapeSqlLiteral(Globals.AppShortName) + ".exe' ";
            }

            //order by
            sqlSelect += "ORDER BY [OSUserLoginName]";

            return sqlSelect;
        }

        /// <summary>
        /// Collapses the ordered rows into one DBUser per login, each with a list of application
        /// names. A null table gives a whole-database check; anything else checks that one table.
        /// </summary>
        private void CheckDBLockedManagementAPI_Impl(string table = null, bool includeThis = false)
        {
            if (_settings.UseAdvantageLocalServer)
            {
                throw new InvalidOperationException("ADS Management API cannot be used to check for connected users on Advantage Local Server connections.");
            }

            _connection.Connect(false, null, false, false);

            DbDataReader adsReader = _connection.ExecuteReader(
                BuildSQLStatementForCheckDBLockedManagementAPI(
                    GetPathOfTableToTestForLocking(table),
                    includeThis),
                true);

            List<DBUser> tableUsers = new List<DBUser>();
            // The starting placeholder stands for "no user yet"; the later null Username checks
            // keep it out of the result.
            DBUser lastUserBeingProcessed = new DBUser();

            while (adsReader.Read())
            {
                string username = adsReader.GetValue(0).ToString();
                string displayName = adsReader.GetValue(1).ToString();
                string application = adsReader.GetValue(2).ToString();

                application = ParseApplicationID(application);

                // Rows of the same login merge into one entry. If "ZalsaLix" is already listed and
                // "ZalsaLix (jsmith)" arrives, the plain entry is removed and the named one added.
                // If the named one is listed first, a later plain "ZalsaLix" is skipped by the
                // continue.
                if (lastUserBeingProcessed.Username == username)
                {
                    //remove duplicate apps which may exist due to ADNNNNNNN.TMP temp files being returned
                    // ZalsaLix
                    // ZalsaLix (username)

                    //keep the one with the username in it
                    string applicationWithoutUser = application;
                    // Removes the "(user)" suffix so "ZalsaLix (jsmith)" and "ZalsaLix" are
                    // treated as the same application.
                    if (application.EndsWith(")"))
                    {
                        applicationWithoutUser = application.Substring(0, application.IndexOf("(")).TrimEnd();
                    }

                    if (lastUserBeingProcessed.Applications.Any(a => a.StartsWith(applicationWithoutUser)))
                    {
                        if (application.EndsWith(")"))
                        {
                            lastUserBeingProcessed.Applications.RemoveAll(a => a.StartsWith(applicationWithoutUser));
                        }
                        else
                        {
                            continue;
                        }
                    }

                    lastUserBeingProcessed.Applications.Add(application);
                }
                else
                {
                    // A new login flushes the previous user to the list before a fresh entry is
                    // started.
                    if (lastUserBeingProcessed.Username != null)
                    {
                        tableUsers.Add(lastUserBeingProcessed);
                    }

                    lastUserBeingProcessed = new DBUser(username, displayName);
                    lastUserBeingProcessed.Applications.Add(application);
                }
            }
            adsReader.Dispose();

            //add last user
            if (lastUserBeingProcessed.Username != null &&
                !tableUsers.Any(u => u.Username == lastUserBeingProcessed.Username))
            {
                tableUsers.Add(lastUserBeingProcessed);
            }

            // Only a whole-database check replaces Users and NumUsers; a table check touches only
            // TableUsers.
            if (string.IsNullOrWhiteSpace(table))
            {
                Users = tableUsers;
                NumUsers = tableUsers.Count;
            }
            else
            {
                TableUsers = tableUsers;
            }
        }

        /// <summary>
        /// Builds one line per user in the form "name on machine: app1, app2" and trims the final
        /// newline. It returns null when Users is null or empty.
        /// </summary>
        private string BuildMessageTextForConnectedUsers()
        {
            string messageText = null;

            if (Users != null)
            {
                foreach (DBUser user in Users)
                {
                    messageText += user.Username + " on " + user.MachineName + ": " +
                        string.Join(", ", user.Applications) + Environment.NewLine;
                }

                if (messageText != null)
                {
                    messageText = messageText.TrimEnd();
                }
            }

            return messageText;
        }

        /// <summary>
        /// Unless ignoreLastCheckTime is set, a call within one minute of the previous check
        /// returns at once and leaves the earlier Users in place. An AdsException is wrapped in a
        /// DataAccessException that carries its Number.
        /// </summary>
        public void CheckDBLockedManagementAPI(bool includeThis = false, bool ignoreLastCheckTime = false)
        {
            _log.WriteMethod();

            if (!ignoreLastCheckTime)
            {
                //avoid being checked too frequently on certain calls
                if (LastUsersCheck > DateTime.Now.AddMinutes(-1))
                {
                    return;
                }
            }

            LastUsersCheck = DateTime.Now;

            try
            {
                CheckDBLockedManagementAPI_Impl(null, includeThis);
            }
            catch (AdsException e)
            {
                throw new DataAccessException("An error occurred testing for users connected to the data dictionary.",
                    e, e.Number);
            }
        }

        /// <summary>
        /// Not throttled, and it does not update LastUsersCheck; the results go to TableUsers only.
        /// </summary>
        public void CheckDBLockedManagementAPI(string table, bool includeThis = false)
        {
            _log.WriteMethod();

            try
            {
                CheckDBLockedManagementAPI_Impl(table, includeThis);
            }
            catch (AdsException e)
            {
                throw new DataAccessException("An error occurred testing for users connected to table: " + table + ".",
                    e, e.Number);
            }
        }

        /// <summary>
        /// Determines if the database is locked
        /// </summary>
        /// <param name="includeThis">Whether to include this user's session in the database check.</param>
        public void IsDBLocked(bool includeThis = false)
        {
            _log.WriteMethod();

            string mainExceptionText = "Cannot obtain exclusive use of the ZalsaLix database. Please ensure that all users are logged out of Abacus software and Outlook, and try again. ";

            // The management API is used only when Local Server is off and the data dictionary
            // file exists. This path calls the implementation directly, so it skips the one-minute
            // throttle and leaves LastUsersCheck unchanged.
            if (!_settings.UseAdvantageLocalServer && _ioExtensions.FileExists(_lawInfo.DataDictionaryPath))
            {
                //try to use management API
                _log.Write("Advantage Management API will be used for testing database connections");

                try
                {
                    CheckDBLockedManagementAPI_Impl(null, includeThis);
                }
                catch (AdsException e)
                {
                    throw new DataAccessException("An error occurred checking the database for connected users.",
                        e, e.Number);
                }

                //if Users is null, there were either no users found, or the database does not have a data dictionary
                if (Users == null || Users.Count == 0)
                {
                    _log.Write("No other database connections were found.");
                }
                else
                {
                    _log.Write(mainExceptionText + Users.Count.ToString() + " database connections were found.");                    

                    // The message lists every remaining connection, one line per user, below a
                    // blank line.
                    throw new DatabaseLockedException("The following users are still connected to the database: " +
                        Environment.NewLine + Environment.NewLine + BuildMessageTextForConnectedUsers());
                }
            }
            else
            {
                //use local server 
                try
                {
                    // Only an IOException becomes a DatabaseLockedException; any other exception
                    // from the file scan passes through unchanged.
                    CheckDBLockedLocalServer();

                    _log.Write("No table locks were found.", LogLevel.Debug);
                }
                catch (System.IO.IOException e)
                {
                    _log.WriteException(mainExceptionText, e);

                    throw new DatabaseLockedException("Cannot obtain exclusive use of the database.", e);
                }
            }
        }

        /// <summary>
        /// Fills TablesOpen for each user already in Users, keeping only tables under the data
        /// path.
        /// </summary>
        public void CheckTablesOpen()
        {
            _log.WriteMethod();

            string checkPath = _lawInfo.DataPathUNC;

            //checkPath is on workstation in APC
            string apcLocationOnWorkstation = null;
            if (_sysInfo.IsApc == true)
            {
                //check workstation
                string workstationId = _ioExtensions.GetMachineName().Split('-')[1];

                apcLocationOnWorkstation = @"D:\clients\" + workstationId;

                string apcPathAfterServerName = _lawInfo.DataPath.Substring(Path.GetPathRoot(_lawInfo.DataPath).Length);

                checkPath = apcLocationOnWorkstation + "\\" + apcPathAfterServerName.TrimStart('\\');
            }

            //get tables open for each user           
            for (int i = 0; i < Users.Count; i++)
            {
                List<string> tablesOpen = new List<string>();

                string sqlSelect = "SELECT DISTINCT [TableName] FROM (EXECUTE PROCEDURE sp_mgGetUserTables('" + EscapeSqlLiteral(Users[i].MachineName + "\\" + Users[i].Username) + "')) ut " +
                    @"WHERE [TableName] NOT LIKE '%.tmp'" + "AND [TableName] LIKE '" + EscapeSqlLiteral(checkPath) + @"\%' COLLATE ads_default_ci";

                // Connect is called again for every user before that user's query runs.
                _connection.Connect(false, null, false, false);

                using (DbDataReader adsReader = _connection.ExecuteReader(sqlSelect, true))
                {
                    while (adsReader.Read())
                    {
                        string table = adsReader.GetValue(0).ToString();

                        // A table under checkPath is shortened to its bare name, e.g.
                        // ...\Data\matter.adt gives "matter". A table under the APC workstation
                        // folder has that prefix shown as Z: instead.
                        if (table.StartsWith(checkPath, StringComparison.OrdinalIgnoreCase))
                        {
                            //strip off anything else so that we keep the tables short
                            table = Path.GetFileNameWithoutExtension(table);
                        }
                        else if (apcLocationOnWorkstation != null && table.StartsWith(apcLocationOnWorkstation, StringComparison.OrdinalIgnoreCase))
                        {
                            //Use Z: instead of the absolute path for APC redirected workstations
                            table = table.Replace(apcLocationOnWorkstation, "Z:");
                        }

                        tablesOpen.Add(table);
                    }
                }

                // Replaces, rather than adds to, any TablesOpen list the user already had.
                Users[i].TablesOpen = tablesOpen;
            }
        }

        public void KillUserConnection(DBUser user)
        {
            _log.WriteMethod();

            if(!Globals.AllowEndingConnections)
            {
                throw new InvalidOperationException("Killing user connections is prohibited in this application.");
            }

            string usernameToKill = user.MachineName + "\\" + user.Username;

            string sqlStatement = "EXECUTE PROCEDURE sp_mgKillUser('" + EscapeSqlLiteral(usernameToKill) + "')";

            try
            {
                _connection.ExecuteNonQuery(sqlStatement);
            }
            catch (AdsException e)
            {
                throw new Common.BLL.DataAccessException("An error occurred killing user: " + usernameToKill, e, e.Number);
            }
        }        
    }
}
