/*
 * Loads selected columns of legacy Advantage database tables into cached DataTable properties, one
 * Get method per table. Each Get method first asks the shared connection wrapper to connect, runs
 * a fixed SELECT, and replaces its property with the result. Properties stay null until their
 * method runs. Publishing NotifyClearCachedData drops every cached table, so callers must reload
 * afterwards. Advantage errors are rethrown as DataAccessException carrying the provider's error
 * number.
 */
using System.Runtime.CompilerServices;
using Advantage.Data.Provider;
using Prism.Events;
using System.Data;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;


namespace ZalsaLix.Utilities.Legacy.BLL.DataAccess
{
    public class DataTables : IDataTables
    {
        private readonly ILoggingService _log;

        private readonly IAdsConnectionWrapper _connection;
        
        private readonly IEventAggregator _events;
        

        /// <summary>
        /// Null until GetNamesTable runs, and again after ClearAll. The other table properties
        /// follow the same rule, each with its own Get method.
        /// </summary>
        public virtual DataTable Names { get; set; }

        public virtual DataTable Matters { get; set; }

        public virtual DataTable LawCodes { get; set; }

        public virtual DataTable LawUsers { get; set; }

        public virtual DataTable Xref { get; set; }

        public virtual DataTable ChartOfAccounts { get; set; }


        public DataTables(ILoggingService logger,
            IAdsConnectionWrapper connection,
            IEventAggregator events)
        {
            _log = logger;
            _connection = connection;
            _events = events;

            // Subscribing here means any publisher of NotifyClearCachedData can empty this cache
            // at any time.
            _events.GetEvent<NotifyClearCachedData>().Subscribe(ClearAll);
        }


        /// <summary>
        /// Only drops the references; nothing is reloaded until the matching Get method is called
        /// again.
        /// </summary>
        public void ClearAll()
        {
            Names = null;
            Matters = null;
            LawCodes = null;
            LawUsers = null;
            Xref = null;
            ChartOfAccounts = null;
        }

        
        public void GetNamesTable()
        {
            _log.WriteMethod();

            try
            {
                // Connecting before each query means the Get methods need no set order and can run
                // alone.
                _connection.Connect(false);

                var commandText = "SELECT [ID], [FIRST], [LAST], [CLASS], [ATTORNEY], " +
                    "[LABEL1], [LABEL2], [LABEL3], [LABEL4], [CITY], [STATE], [ZIP], [EMAIL], [U_ID] " +
                    "FROM [law1]";

                Names = _connection.GetDataTable(commandText);
            }
            catch (AdsException adsException)
            {
                // Only AdsException is translated; other exceptions pass through unwrapped. The
                // provider's error number is passed along with the new exception.
                throw new DataAccessException("An error occurred obtaining the list of names from the database.", adsException, adsException.Number);
            }
        }

        public void GetMattersTable()
        {
            _log.WriteMethod();

            try
            {
                _connection.Connect(false);

                // The LEFT JOIN keeps every law3 row. A matter without a Matters row whose
                // AbacusID equals its U_ID gets nulls in the Matters columns, and rows come sorted
                // by case number.
                var commandText = "SELECT l3.[CASENUM], l3.[MATTER], l3.[CASECODE], " + 
                    " m.[Client Number], l3.[ATTORNEY], m.[Originating Timekeeper], m.[Assigned Timekeeper], l3.[U_ID] " +
                    "FROM [law3] l3 " +
                    "LEFT JOIN [Matters] m ON m.[AbacusID] = l3.[U_ID] " +
                    "ORDER BY l3.[CASENUM]";

                Matters = _connection.GetDataTable(commandText);
            }
            catch (AdsException adsException)
            {
                throw new DataAccessException("An error occurred obtaining the list of matters from law3 and Matters.", adsException, adsException.Number);
            }
        }


        public void GetXrefTable()
        {
            _log.WriteMethod();

            try
            {
                _connection.Connect(false);

                var commandText = "SELECT [ID], [CASENUM], [TYPE], [MATTER], [LAST], [U_ID], [U_ID1], [U_ID3] " + 
                    "FROM [law9]";

                Xref = _connection.GetDataTable(commandText);
            }
            catch (AdsException adsException)
            {
                throw new DataAccessException("An error occurred obtaining the list of names from the database.", adsException, adsException.Number);
            }
        }


        public void GetCodesTable()
        {
            _log.WriteMethod();

            try
            {
                _connection.Connect(false);

                // Keeps only the three listed code types and drops null or empty codes. Results
                // are sorted by type, then code.
                var commandText = "SELECT [CODETYPE], [CODE], [DESCRIPT], [U_ID] " +  
                    "FROM [lawcodes] " + 
                    "WHERE [CODETYPE] IN ('CASECODE', 'CLASS', 'WHO') AND [CODE] IS NOT NULL AND [CODE] <> '' " +
                    "ORDER BY [CODETYPE], [CODE]";

                LawCodes = _connection.GetDataTable(commandText);
            }
            catch (AdsException adsException)
            {
                throw new DataAccessException("An error occurred obtaining codes from lawcodes.", adsException, adsException.Number);
            }
        }


        public void GetUsersTable()
        {
            _log.WriteMethod();

            try
            {
                _connection.Connect(false);

                var commandText = "SELECT [OPERATOR], [FIRSTNAME], [LASTNAME], [EMAILADDR], [ADSID] " +
                                  "FROM [lawusers]";

                LawUsers = _connection.GetDataTable(commandText);
            }
            catch (AdsException adsException)
            {
                throw new DataAccessException("An error occurred obtaining the list of users from lawusers.", adsException, adsException.Number);
            }
        }


        public void GetAccountsTable()
        {
            _log.WriteMethod();

            try
            {
                _connection.Connect(false);

                // Square brackets allow names with spaces, such as the Chart of Accounts table and
                // its Account Number column.
                var commandText = "SELECT [Account Number], [Description], [SubAccountType] " +
                    "FROM [Chart of Accounts] " +
                    "ORDER BY [Account Number]";

                ChartOfAccounts = _connection.GetDataTable(commandText);
            }
            catch (AdsException adsException)
            {
                throw new DataAccessException("An error occurred obtaining the accounts list from Chart of Accounts.", adsException, adsException.Number);
            }
        }
    }
}
