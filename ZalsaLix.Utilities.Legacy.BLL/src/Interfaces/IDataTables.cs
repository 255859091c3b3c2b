using ZalsaLix.Utilities.Legacy.Models;
using System.Data;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    /// <summary>
    /// Holds in-memory copies of the main tables for the other repositories; each property stays
    /// empty until its Get method fills it.
    /// </summary>
    public interface IDataTables
    {
        DataTable Names { get; set; }
        DataTable Matters { get; set; }
        DataTable LawCodes { get; set; }
        DataTable LawUsers { get; set; }
        DataTable Xref { get; set; }
        DataTable ChartOfAccounts { get; set; }

        /// <summary>
        /// Clears all tables generally used for the application
        /// </summary>
        void ClearAll();

        /// <summary>
        /// Fills the Names DataTable property with data from the Names table.
        /// </summary>
        void GetNamesTable();

        /// <summary>
        /// Fills the Matters DataTable property with data from the Matters table.
        /// </summary>
        void GetMattersTable();

        /// <summary>
        /// Fills the Xref DataTable property with data from the Xref table.
        /// </summary>
        void GetXrefTable();

        /// <summary>
        /// Fills the LawCodes DataTable property with data from the Codes table.
        /// </summary>
        void GetCodesTable();

        /// <summary>
        /// Fills the LawUsers DataTable property with data from the Users table.
        /// </summary>
        void GetUsersTable();

        /// <summary>
        /// Fills the ChartOfAccounts DataTable property with data from the General Ledger Chart of Accounts table.
        /// </summary>
        void GetAccountsTable();
    }
}
