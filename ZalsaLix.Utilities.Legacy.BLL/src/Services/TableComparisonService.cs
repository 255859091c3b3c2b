/*
 * Compares the column layouts of two Advantage .adt tables, whose field lists come from
 * ITableInfoService, and keeps the results in public properties. CompareStructures resets those
 * properties, loads both lists and lets ObtainDifferenceInfo sort each field into one of the
 * difference collections. TestForMissingFields, AddMissingFields and RunTableFieldComparison all
 * run or reuse that comparison and then read the properties. AddMissingFields reuses the last
 * results when the same two names were compared and fields are still pending, and it then adds the
 * secondary-only fields using type strings built from size and decimals. Because the results live
 * on the instance, each call depends on what the previous one left behind.
 */
using Advantage.Data.Provider;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.Base;
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using ZalsaLix.Utilities.Legacy.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalsaLix.Utilities.Legacy.BLL.Services
{
    public class TableComparisonService : ValidatableBindableBase, ITableComparisonService
    {
        private readonly ILoggingService _log;
        private readonly ITableInfoService _tableInfo;

        /// <summary>
        /// These hold the names passed to the most recent CompareStructures call; AddMissingFields
        /// compares against them to decide whether the stored results can be reused.
        /// </summary>
        public virtual string FirstTableLastTested { get; private set; }
        public virtual string SecondTableLastTested { get; private set; }
        public List<string> FieldsInMaster { get; private set; }
        public List<string> FieldsInSecondary { get; private set; }
        public List<string> FieldsNotInSecondary { get; private set; }
        /// <summary>
        /// This maps each secondary-only field name to a type declaration such as varchar(50),
        /// which is the form AddFields receives.
        /// </summary>
        public virtual Dictionary<string, string> FieldsNotInMaster { get; private set; }
        /// <summary>
        /// Each entry is the field name, then the master type, then the secondary type.
        /// </summary>
        public List<Tuple<string, string, string>> FieldsDifferentType { get; private set; }
        /// <summary>
        /// Each entry is the field name, then the master ordinal, then the secondary ordinal.
        /// </summary>
        public List<Tuple<string, int, int>> FieldsDifferentOrdinal { get; private set; }

        public TableComparisonService(ILoggingService logger, ITableInfoService tableInfo)
        {
            _log = logger;
            _tableInfo = tableInfo;
        }

        /// <summary>
        /// Performs a comparison between the two passed Lists of ExtendedFieldInfo, populating the
        /// FieldsNotInSecondary, FieldsNotInMaster, FieldsDifferentType, and FieldsDifferentOrdinal properties.
        /// </summary>
        /// <param name="masterFieldInfo"></param>
        /// <param name="secondaryFieldInfo"></param>
        private void ObtainDifferenceInfo(List<ExtendedFieldInfo> masterFieldInfo, List<ExtendedFieldInfo> secondaryFieldInfo)
        {
            foreach (ExtendedFieldInfo field in masterFieldInfo)
            {
                // Names are matched ignoring case, and Find returns the first secondary field that
                // matches.
                ExtendedFieldInfo matchingField = secondaryFieldInfo.Find(rf => string.Equals(rf.Name, field.Name, StringComparison.OrdinalIgnoreCase));

                // This is an else-if chain, so each master field lands in at most one list; a
                // field whose type differs is not checked for ordinal as well.
                if (matchingField == null)
                {
                    FieldsNotInSecondary.Add(field.Name);
                }
                else if (field.Type != matchingField.Type)
                {
                    FieldsDifferentType.Add(new Tuple<string, string, string>(field.Name, field.Type, matchingField.Type));
                }
                else if (field.Ordinal != matchingField.Ordinal)
                {
                    FieldsDifferentOrdinal.Add(new Tuple<string, int, int>(field.Name, field.Ordinal, matchingField.Ordinal));
                }
            }

            // Except with a case-insensitive comparer yields the distinct secondary names that
            // have no master counterpart; the next line maps those names back to full field
            // objects so size and decimals are available.
            IEnumerable<string> fieldNamesNotInMaster = secondaryFieldInfo.Select(f => f.Name).Except(masterFieldInfo.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            IEnumerable<ExtendedFieldInfo> fieldsNotInMaster = secondaryFieldInfo.Where(f2 => fieldNamesNotInMaster.Any(f1 => string.Equals(f1, f2.Name, StringComparison.OrdinalIgnoreCase)));

            // This replaces the dictionary that CompareStructures created, so only entries added
            // below remain.
            FieldsNotInMaster = new Dictionary<string, string>();

            foreach (ExtendedFieldInfo field in fieldsNotInMaster)
            {
                // Type names are matched case-sensitively. For example, a varchar field with Size
                // 50 becomes "varchar(50)"; any type not handled below is stored as its bare name.
                List<string> typesWithSize = new List<string>() { "char", "varchar", "cichar" };
                if (typesWithSize.Contains(field.Type))
                {
                    FieldsNotInMaster.Add(field.Name, $"{field.Type}({field.Size.ToString()})");
                }
                else if (field.Type == "numeric")
                {
                    // For example, Size 10 and Decimals 2 give "numeric(10,2)".
                    FieldsNotInMaster.Add(field.Name, $"{field.Type}({field.Size.ToString()},{field.Decimals.ToString()})");
                }
                else if (field.Type == "double")
                {
                    // Only the decimals are used here, so Decimals 4 gives "double(4)".
                    FieldsNotInMaster.Add(field.Name, $"{field.Type}({field.Decimals.ToString()})");
                }
                else
                {
                    FieldsNotInMaster.Add(field.Name, field.Type);
                }
            }

        }

        /// <summary>
        /// Logs the results of the comparison of the two tables' structures.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="secondaryTable"></param>
        private void LogCompareStructuresResults(string table, string secondaryTable)
        {
            // This method is called only after a mismatch has been found, so the warning line is
            // always written first.
            _log.Write($"Table structures do not match between the two tables ({table} and {secondaryTable})", LogLevel.Warning);

            if (FieldsNotInSecondary.Count > 0)
            {
                _log.Write("Fields in " + table + ", but not " + secondaryTable + ": " + string.Join(", ", FieldsNotInSecondary), LogLevel.Info);
            }
            if (FieldsNotInMaster.Count > 0)
            {
                _log.Write("Fields in " + secondaryTable + ", but not " + table + ": " + string.Join(", ", FieldsNotInMaster.Keys), LogLevel.Info);
            }
            if (FieldsDifferentType.Count > 0)
            {
                // Each entry is written through Tuple's ToString, which gives "(Name, type1,
                // type2)"; RunTableFieldComparison formats the same data differently.
                _log.Write("Fields in both tables, but with mismatched types: " + string.Join(", ", FieldsDifferentType), LogLevel.Info);
            }
            if (FieldsDifferentOrdinal.Count > 0)
            {
                _log.Write("Fields in both tables, but with mismatched ordinals: " + string.Join(", ", FieldsDifferentOrdinal.Select(t => t.Item1 + " (T1: " + t.Item2.ToString() + ", T2: " + t.Item3.ToString() + ")")), LogLevel.Info);
            }

        }

        /// <summary>
        /// Compares two ZalsaLix .adt structures, and determines if any of their fields are different. Will throw an exception if the provided table name values are empty.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="secondaryTable"></param>
        /// <returns></returns>
        public virtual bool CompareStructures(string table, string secondaryTable)
        {
            _log.WriteMethod();
            // Blank names throw before any property changes, so the results of the previous
            // comparison stay intact.
            if (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(secondaryTable))
            {
                throw new ArgumentException("table and secondaryTable must be provided for CompareStructures to proceed.");
            }

            // The names are recorded and the lists emptied before loading. If a load throws, the
            // new names remain set with empty results.
            FirstTableLastTested = table;
            SecondTableLastTested = secondaryTable;

            List<ExtendedFieldInfo> masterFieldInfo = new List<ExtendedFieldInfo>();
            List<ExtendedFieldInfo> secondaryFieldInfo = new List<ExtendedFieldInfo>();
            FieldsNotInMaster = new Dictionary<string, string>();
            FieldsNotInSecondary = new List<string>();
            FieldsDifferentOrdinal = new List<Tuple<string, int, int>>();
            FieldsDifferentType = new List<Tuple<string, string, string>>();

            masterFieldInfo = _tableInfo.GetExtendedFieldsList(table);
            secondaryFieldInfo = _tableInfo.GetExtendedFieldsList(secondaryTable);

            // This must run after both lists are loaded. FieldsInMaster and FieldsInSecondary are
            // filled afterwards from the same lists.
            ObtainDifferenceInfo(masterFieldInfo, secondaryFieldInfo);

            FieldsInMaster = masterFieldInfo.Select(f => f.Name).ToList();
            FieldsInSecondary = secondaryFieldInfo.Select(f => f.Name).ToList();

            // Any single difference fails the comparison, including a field whose only difference
            // is its ordinal position.
            if (FieldsNotInMaster.Count > 0 || FieldsNotInSecondary.Count > 0 || FieldsDifferentType.Count > 0 || FieldsDifferentOrdinal.Count > 0)
            {
                LogCompareStructuresResults(table, secondaryTable);
                return false;
            }
            else
            {
                _log.Write($"Table structures match between {table} and {secondaryTable}", LogLevel.Success);
                return true;
            }
        }

        /// <summary>
        /// Evaluates the fields in the passed table vs. the fields in the passed secondary table to determine
        /// if the first table is missing fields. Throws an exception if table is missing fields.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="secondaryTable"></param>
        public void TestForMissingFields(string table, string secondaryTable)
        {
            _log.WriteMethod();
            // The boolean result is ignored. Only secondary-only fields cause a throw, so type or
            // ordinal differences and master-only fields pass silently.
            CompareStructures(table, secondaryTable);

            if (FieldsNotInMaster.Count > 0)
            {
                throw new ValidationException("Fields in the second table are missing from the first: " + string.Join(", ", FieldsNotInMaster.Keys));
            }
        }

        /// <summary>
        /// Evaluates the fields in the passed table vs. the fields in the passed secondary table to determine
        /// if any missing fields need to be added. If so, the missing fields are added to the passed table.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="secondaryTable"></param>
        public void AddMissingFields(string table, string secondaryTable)
        {
            _log.WriteMethod();
            // The comparison is skipped only when both names match the last test (ignoring case)
            // and fields are pending. An empty FieldsNotInMaster forces a fresh read, which is
            // what the Clear below relies on.
            if (!string.Equals(FirstTableLastTested, table, StringComparison.OrdinalIgnoreCase) || !string.Equals(SecondTableLastTested, secondaryTable, StringComparison.OrdinalIgnoreCase) || FieldsNotInMaster == null || FieldsNotInMaster.Count == 0)
            {
                CompareStructures(table, secondaryTable);
            }

            if (FieldsNotInMaster.Count > 0)
            {
                // AddFields receives the name-to-declaration map that ObtainDifferenceInfo built,
                // for example "Notes" mapped to "char(40)".
                _tableInfo.AddFields(table, FieldsNotInMaster);
                // FieldsNotInMaster is cleared, as those fields now exist, so a later call compares
                // again; the other results still describe the layout before the fields were added.
                FieldsNotInMaster.Clear();
                // FieldsInMaster is read again from the table so that it includes the added
                // fields.
                FieldsInMaster = _tableInfo.GetFields(table);
            }
            else
            {
                _log.Write("Field structures match between the two tables. No field structure changes are required.", LogLevel.Success);
            }
        }

        /// <summary>
        /// Runs a comparison of the .ADT field structures of the two passed tables.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="secondaryTable"></param>
        /// <param name="report"></param>
        /// <returns></returns>
        public bool RunTableFieldComparison(string table, string secondaryTable, out string report)
        {
            _log.WriteMethod();
            bool passed;
            try
            {
                // CompareStructures throws ArgumentException for blank names, and that exception
                // is not caught here; only AdsException is wrapped.
                if (CompareStructures(table, secondaryTable))
                {
                    // When the structures match, the master field list also names every secondary
                    // field, so only FieldsInMaster is printed.
                    report = $"The tables specified have matching field structures.\r\n\r\nFields in both tables: " + (string.Join(", ", FieldsInMaster));
                    passed = true;
                }
                else
                {
                    report = "The tables specified do NOT have matching field structures.";
                    if (FieldsNotInSecondary.Count > 0)
                    {
                        report += "\r\n\r\nFields in first table, but not second: " + string.Join(", ", FieldsNotInSecondary);
                    }
                    if (FieldsNotInMaster.Count > 0)
                    {
                        report += "\r\n\r\nFields in second table, but not first: " + string.Join(", ", FieldsNotInMaster.Keys);
                    }
                    if (FieldsDifferentType.Count > 0)
                    {
                        // The type mismatches are written as "Name (T1: x, T2: y)", in the same
                        // style as the ordinal line.
                        report += "\r\n\r\nFields in both tables, but with mismatched types: " + string.Join(", ", FieldsDifferentType.Select(t => t.Item1 + " (T1: " + t.Item2 + ", T2: " + t.Item3 + ")"));
                    }
                    if (FieldsDifferentOrdinal.Count > 0)
                    {
                        report += "\r\n\r\nFields in both tables, but with mismatched ordinals: " + string.Join(", ", FieldsDifferentOrdinal.Select(t => t.Item1 + " (T1: " + t.Item2.ToString() + ", T2: " + t.Item3.ToString() + ")"));
                    }

                    passed = false;
                }
            }
            catch (AdsException e)
            {
                // The AdsException and its Number are passed along to DataAccessException, so
                // callers see one exception type for data errors here.
                throw new DataAccessException($"An error occurred comparing field structures between {table} and {secondaryTable}.", e, e.Number);
            }

            // Every path that reaches this line has assigned both report and passed.
            return passed;

        }

    }
}
