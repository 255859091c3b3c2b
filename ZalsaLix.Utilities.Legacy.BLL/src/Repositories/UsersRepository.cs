/*
 * Reads user rows from the shared IDataTables holder and turns them into LawUser objects or a list
 * of operator IDs. Both readers load the users table through GetUsersTable only when LawUsers is
 * null, so later calls reuse the cached table.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using ZalsaLix.Utilities.Legacy.Models;
using Prism.Mvvm;

namespace ZalsaLix.Utilities.Legacy.BLL.Repositories
{
    public class UsersRepository : BindableBase, IUsersRepository
    {
        private readonly ILoggingService _log;
        private readonly IAdsConnectionWrapper _connection;
        private readonly IDataTables _tables;
        
        /// <summary>
        /// Stays null until GetUserIDs first runs.
        /// </summary>
        private List<string> _userIDs;
        public List<string> UserIDs
        {
            get => _userIDs;
            private set => SetProperty(ref _userIDs, value);
        }

        public UsersRepository(ILoggingService logger, IAdsConnectionWrapper adsConnectionWrapper, IDataTables tables)
        {
            _log = logger;
            _connection = adsConnectionWrapper;
            _tables = tables;
        }
        
        public IEnumerable<LawUser> GetUsers()
        {
            _log.WriteMethod();
            // Lazy load: LawUsers is read directly afterwards, so GetUsersTable must leave it
            // filled.
            if (_tables.LawUsers == null)
            {
                _tables.GetUsersTable();
            }

            // ToList gives callers a snapshot, and Field<string> yields null for DBNull columns.
            return _tables.LawUsers.AsEnumerable().Select(n => new LawUser(
                n.Field<string>("OPERATOR")
                , n.Field<string>("FIRSTNAME")
                , n.Field<string>("LASTNAME")
                , n.Field<string>("EMAILADDR")
                , n.Field<string>("ADSID"))
            ).ToList();
        }

        public void GetUserIDs()
        {
            _log.WriteMethod();
            if (_tables.LawUsers == null)
            {
                _tables.GetUsersTable();
            }

            // Each call builds a new list, so SetProperty always sees a changed reference and
            // raises PropertyChanged.
            UserIDs = (from n in _tables.LawUsers.AsEnumerable()
                select n.Field<string>("OPERATOR")).ToList();
        }
    }
}
