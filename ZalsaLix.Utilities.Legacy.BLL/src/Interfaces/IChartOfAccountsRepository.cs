/*
 * Declares an accounts lookup that returns a key-ordered string dictionary and can be narrowed
 * with trustOnly.
 */
using System.Collections.Generic;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    public interface IChartOfAccountsRepository
    {
        SortedDictionary<string, string> GetAccounts(bool trustOnly = false);
    }
}
