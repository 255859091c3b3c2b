using ZalsaLix.Utilities.Legacy.Models;
using System;
using System.Collections.Generic;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    /// <summary>
    /// Tracks who is connected to the data path, so operations that need exclusive access can check
    /// first and, if needed, end other sessions.
    /// </summary>
    public interface IConnectedUsersService
    {
        /// <summary>
        /// Used to throttle repeated checks to one every 8 seconds.
        /// </summary>
        DateTime LastUsersCheck { get; }
        List<DBUser> Users { get; }
        int NumUsers { get; set; }
        List<DBUser> TableUsers { get; }

        /// <summary>
        /// Retrieves the users connected to the datapath through the Management API and places them in the Users property. If includeThis is false, the user running
        /// this code (that is connected) is removed from the list. If ignoreLastCheckTime is TRUE, then a check is performed regardless of whether or not
        /// the last time this method was called was less than 8 seconds ago.
        /// </summary>
        /// <param name="includeThis">True includes this user in the Users list</param>
        /// <param name="ignoreLastCheckTime">True ignores the time passed since last call to this method per the users.ini file</param>
        void CheckDBLockedManagementAPI(bool includeThis = false, bool ignoreLastCheckTime = false);

        /// <summary>
        /// Retrieves the users connected to the datapath through the Management API and places them in the Users property. If includeThis is false, the user running
        /// this code (that is connected) is removed from the list. The last check time per the users.ini file must be more than 8 seconds ago to run the check.
        /// </summary>
        /// <param name="table">The table to check</param>
        /// <param name="includeThis">True includes this user in the Users list</param>
        void CheckDBLockedManagementAPI(string table, bool includeThis = false);

        /// <summary>
        /// Determines if the datapath has users connected to it through the Users table, which can be checked through three different methods (1) if records exist
        /// in the users table, the database is locked, (2) if a table is not free, the database is locked, or (3) if the connection was created with exclusive rights,
        /// then the database is locked.
        /// </summary>
        /// <param name="includeThis">Determines whether or not to consider the current user using the tool as someone who is preventing exclusive access</param>
        void IsDBLocked(bool includeThis = false);

        /// <summary>
        /// Checks all tables listed in users.ini and ensures they can be opened exclusively.
        /// </summary>
        void CheckTablesOpen();

        /// <summary>
        /// Ends the given user's connection to the database.
        /// </summary>
        void KillUserConnection(DBUser user);
    }
}
