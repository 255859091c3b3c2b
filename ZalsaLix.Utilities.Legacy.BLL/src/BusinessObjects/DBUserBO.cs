using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;

using ZalsaLix.Utilities.Legacy.Models;

using Prism.Commands;
using Prism.Events;

using ZalsaLix.Utilities.Common.Interfaces;

namespace ZalsaLix.Utilities.Legacy.BLL.BusinessObjects
{
    /// <summary>
    /// Published after a user's connection has been killed. The payload is the affected user.
    /// </summary>
    public class NotifyUserKilled : PubSubEvent<DBUser>
    {
    }

    /// <summary>
    /// Published when killing a connection fails with a DataAccessException. The payload is the
    /// affected user.
    /// </summary>
    public class NotifyKillingFailed : PubSubEvent<DBUser>
    {
    }

    /// <summary>
    /// Wrapper for DBUser that provides Prism Commands. This allows contextual actions to be defined on the DBUser object.
    /// </summary>
    public class DBUserBO
    {
        private readonly IEventAggregator _events;
        
        private readonly ILoggingService _log;

        private readonly IConnectedUsersService _connectedUsers;
        

        /// <summary>
        /// Connected database user.
        /// </summary>
        public DBUser User { get; }


        /// <summary>
        /// Kill the Abacus process that owns this connection.
        /// </summary>
        public DelegateCommand KillUser { get; }


        public DBUserBO(DBUser user,
            IEventAggregator events,
            ILoggingService logger,
            IConnectedUsersService connectedUsers)
        {
            User = user;
           
            _events = events;
            _log = logger;
            _connectedUsers = connectedUsers;

            KillUser = new DelegateCommand(KillUserExecuted);
        }

        private void KillUserExecuted()
        {
            _log.WriteCommand();

            try
            {
                // NotifyUserKilled is published only if the kill call returns without throwing.
                _connectedUsers.KillUserConnection(User);
                _events.GetEvent<NotifyUserKilled>().Publish(User);
            }
            catch (DataAccessException e)
            {
                _log.WriteException("", e);
                _events.GetEvent<NotifyKillingFailed>().Publish(User);
            }
        }
    }
}
