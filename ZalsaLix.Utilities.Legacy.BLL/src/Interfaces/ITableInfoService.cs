using ZalsaLix.Utilities.Legacy.Models;
using System.Collections.Generic;
using System.Data;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    /// <summary>
    /// Gives table metadata, such as paths, fields and record counts, and runs ad-hoc queries. The
    /// Validate methods are used for UI input checks.
    /// </summary>
    public interface ITableInfoService
    {
        /// <summary>
        /// Determines if a table is in the data dictionary - this is used primarily to validate the user input for the
        /// AdsConnectionWrapper as it will throw an exception.
        /// </summary>
        /// <param name="value">The value to validate</param>
        void ValidateTableInDatabase(string value, bool skipDDCheck = false);

        void ValidateIsTable(string value, bool filePathRequired = false);

        string GetTableFullPath(string table);

        List<string> GetFields(string table);

        List<ExtendedFieldInfo> GetExtendedFieldsList(string table);

        /// <summary>
        /// Pass isFreeTable for tables that are not in the data dictionary.
        /// </summary>
        int GetRecordCount(string table, bool isFreeTable = false);

        void AddFields(string table, Dictionary<string, string> fields);

        DataTable GetTableContents(string sqlStatement);
    }
}
