/*
 * Declares a comparison of a master table's field structure against a secondary table. Field lists
 * are exposed by category: fields only in one table, fields whose type differs, and fields whose
 * ordinal differs. The table names last tested are also exposed. Every operation takes the same
 * table-and-secondary-table pair.
 */
using System;
using System.Collections.Generic;

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    public interface ITableComparisonService
    {
        string FirstTableLastTested { get; }
        string SecondTableLastTested { get; }
        List<string> FieldsInMaster { get; }
        List<string> FieldsInSecondary { get; }
        List<string> FieldsNotInSecondary { get; }
        Dictionary<string, string> FieldsNotInMaster { get; }
        List<Tuple<string, string, string>> FieldsDifferentType { get; }

        /// <summary>
        /// Fields whose ordinal position differs between the compared tables.
        /// </summary>
        List<Tuple<string, int, int>> FieldsDifferentOrdinal { get; }

        bool CompareStructures(string table, string secondaryTable);
        void TestForMissingFields(string table, string secondaryTable);
        void AddMissingFields(string table, string secondaryTable);

        /// <summary>
        /// Gives back a bool result and a text report; as an out parameter, the report must be
        /// assigned by every implementation before it returns.
        /// </summary>
        bool RunTableFieldComparison(string table, string secondaryTable, out string report);
    }
}
