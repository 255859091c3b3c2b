/*
 * Declares user lookups that enumerate LawUser records, plus a list of user IDs exposed as a
 * property.
 */
using ZalsaLix.Utilities.Legacy.Models;
using System.Collections.Generic;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    public interface IUsersRepository
    {
        List<string> UserIDs { get; }

        IEnumerable<LawUser> GetUsers();

        void GetUserIDs();
    }
}
