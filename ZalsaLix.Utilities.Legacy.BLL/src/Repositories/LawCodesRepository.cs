/*
 * Loads, reports and prunes entries of the lawcodes table by code type. GetCodes reads the
 * LawCodes DataTable held by the shared tables object, loading it on first use, and turns one code
 * type into a code-to-description map stored in WhoCodes, Classes or CaseCodes. GetDuplicates and
 * DeleteDuplicates run SQL on the connection instead. The first lists every row whose code type
 * and code repeat, and the second keeps one row per repeated pair. CreateBadEntries copies one
 * WHAT code onto another WHAT row.
 */
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Legacy.BLL.Base;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using ZalsaLix.Utilities.Legacy.Models;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ZalsaLix.Utilities.Legacy.BLL.Repositories
{
    public class LawCodesRepository : RepositoryBase, ILawCodesRepository
    {
        private SortedDictionary<string, string> _whoCodes;
        /// <summary>
        /// Null until GetCodes is called with CodeType.Who; each such call replaces the whole map,
        /// and Classes and CaseCodes follow the same rule for their types.
        /// </summary>
        public SortedDictionary<string, string> WhoCodes
        {
            get => _whoCodes;
            private set => SetProperty(ref _whoCodes, value);
        }

        private SortedDictionary<string, string> _classes;
        public SortedDictionary<string, string> Classes
        {
            get => _classes;
            private set => SetProperty(ref _classes, value);
        }

        private SortedDictionary<string, string> _caseCodes;
        public SortedDictionary<string, string> CaseCodes
        {
            get => _caseCodes;
            private set => SetProperty(ref _caseCodes, value);
        }

        public LawCodesRepository(ILoggingService logger, IAdsConnectionWrapper connection, IDataTables tables) :
            base(logger, connection, tables) { }

        public void GetCodes(CodeType codeType)
        {
            _log.WriteMethod();

            // The table is loaded once and reused by later calls; the query below relies on
            // GetCodesTable having filled LawCodes.
            if (_tables.LawCodes == null)
            {
                _tables.GetCodesTable();
            }

            // Rows match when CODETYPE equals the enum name ignoring case and CODE is not null.
            // DistinctBy keeps the first row for each code, so ToDictionary meets no repeated key:
            // rows (WHO, A1, First) and (who, A1, Second) give {A1: First}. Codes compare exactly,
            // so "A1" and "A1 " stay separate keys.
            var dict = new SortedDictionary<string, string>(
                (from c in _tables.LawCodes.AsEnumerable()
                 where string.Equals(
                     c.Field<string>("CODETYPE"),
                     codeType.ToString(),
                     StringComparison.OrdinalIgnoreCase
                 ) && c.Field<string>("CODE") != null
                 select c
                ).DistinctBy(c => c.Field<string>("CODE")).
                ToDictionary(
                    c => c.Field<string>("CODE"),
                    c => c.Field<string>("DESCRIPT")
                )
            );

            // Any other CodeType value builds the map but stores it in no property.
            switch (codeType)
            {
                case CodeType.Who:
                    WhoCodes = dict;
                    break;
                case CodeType.Class:
                    Classes = dict;
                    break;
                case CodeType.CaseCode:
                    CaseCodes = dict;
                    break;
            }
        }

        public List<LawCode> GetDuplicates()
        {
            _log.WriteMethod();

            var lawCodes = new List<LawCode>();

            // Repeats are found by grouping on CODETYPE and CODE with COUNT(*) > 1. Rows are then
            // matched on CODETYPE joined to the trimmed code, and empty or null codes are
            // excluded. Every row of a repeated pair is returned, not one per group.
            string sql = "SELECT [CODETYPE], [CODE], [DESCRIPT] " +
                         "FROM [lawcodes] " +
                         "WHERE " +
                             "[CODE] <> '' " +
                             "AND [CODE] IS NOT NULL " +
                             "AND [CODETYPE] + TRIM([CODE]) IN " +
                         "( " +
                             "SELECT [CODETYPE] + TRIM([CODE]) FROM [lawcodes] " +
                             "GROUP BY [CODETYPE], [CODE] HAVING COUNT(*) > 1" +
                         ")";

            using (var reader = _connection.ExecuteReader(sql))
            {
                while (reader.Read())
                {
                    string codeType = GetStringFromDB(reader.GetValue(0));
                    string code = GetStringFromDB(reader.GetValue(1));
                    string descript = GetStringFromDB(reader.GetValue(2));

                    // The code type is upper-cased in the result; code and description are kept as
                    // read.
                    lawCodes.Add(new LawCode(codeType.ToUpper(), code, descript));
                }
            }

            return lawCodes;
        }

        public void DeleteDuplicates()
        {
            _log.WriteMethod();

            // A cursor walks each distinct (CODETYPE, trimmed CODE) group that occurs more than
            // once, reading the unaliased trim column back as EXPR. For each group, rows with a
            // RowID above the group's lowest are deleted, so RowIDs 4, 9 and 12 leave only 4.
            string sql = "DECLARE dups CURSOR; " +
                         "OPEN dups AS " +
                             "SELECT DISTINCT a.[CODETYPE], a.[EXPR] FROM " +
                             "(" +
                             "SELECT lc.[CODETYPE], trim(lc.[CODE]) FROM [lawcodes] lc " +
                             "GROUP BY lc.[CODETYPE], trim(lc.[CODE]) HAVING COUNT(*) > 1 " +
                             ") a; " +
                             "WHILE FETCH dups DO DELETE FROM [lawcodes] WHERE RowID > " +
                             "" +
                             "( " +
                             "SELECT MIN(lc2.RowID) FROM [lawcodes] lc2 " +
                             "WHERE lc2.[CODETYPE] = dups.[CODETYPE] AND trim(lc2.[CODE]) = dups.[EXPR]" +
                             ") " +
                             "AND [codetype] = dups.[codetype] AND trim([code]) = dups.[EXPR]; " +
                             "END WHILE; " +
                             "CLOSE dups;";

            int rowsAffected = _connection.ExecuteNonQuery(sql);

            _log.Write("Duplicates deleted from lawcodes successfully. " +
                $"Records deleted: {rowsAffected}");
        }

        public void CreateBadEntries()
        {
            _log.WriteMethod();

            // Sets the CODE of a randomly picked WHAT row to the code TOP 1 returns among WHAT
            // rows, so two WHAT rows share a code unless the pick is that same row. Single quotes
            // in the picked U_ID are doubled so the literal stays intact.
            string[] queries =
            {
                "UPDATE [lawcodes] " +
                    "SET [CODE] = (SELECT TOP 1 [CODE] FROM [lawcodes] WHERE [CODETYPE] = 'WHAT') " +
                    "WHERE [U_ID] = '" + GetRandomFromSQLResults(
                        "SELECT [U_ID] FROM [lawcodes] WHERE [CODETYPE] = 'WHAT'"
                    )?.Replace("'", "''") + "'"
            };

            foreach (string sql in queries)
            {
                _connection.ExecuteNonQuery(sql);
            }
        }
    }
}
