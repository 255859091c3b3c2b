/*
 * Builds the list of known table fields from the lawdict data dictionary and tops lawdict up from
 * laxdict. GetLawDictAliases must run first: it fills DictAliases, a map from table file name to
 * upper-case alias, from built-in defaults plus the LawExtra table. GetFieldsFromLawDict keeps the
 * lawdict fields whose alias is in that map, or one of two note aliases, and returns them sorted.
 * MergeFromMaster copies missing field definitions from laxdict. CreateBadEntries deletes one
 * lawdict row and inserts an irregular one.
 */
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Legacy.BLL.Base;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using ZalsaLix.Utilities.Scan.Models;
using MoreLinq;
using System.Collections.Generic;
using System.Linq;

namespace ZalsaLix.Utilities.Legacy.BLL.Repositories
{
    public class LawDictRepository : RepositoryBase, ILawDictRepository
    {
        public SortedDictionary<string, string> DictAliases { get; private set; }

        public LawDictRepository(ILoggingService logger, IAdsConnectionWrapper connection, IDataTables tables)
            : base(logger, connection, tables)
        {
        }

        /// <summary>
        /// A new instance is built on every call, so additions made by GetLawDictAliases are not
        /// carried into a later reset.
        /// </summary>
        private SortedDictionary<string, string> GetDefaultDictAliases()
        {
            return new SortedDictionary<string, string>
            {
                { "law1", "NAMES" },
                { "law2", "EVENTS" },
                { "law3", "MATTERS" },
                { "law9", "XREF" },
                { "lawdocs", "DOCS" },
                { "lawnotes", "NOTES" }
            };
        }

        public void GetLawDictAliases()
        {
            _log.WriteMethod();

            // Resetting to the defaults first keeps repeated calls from piling up rows read
            // earlier.
            DictAliases = GetDefaultDictAliases();

            // Aliases are upper-cased in SQL to match the upper-case defaults and the upper-cased
            // DBF_ALIAS compared in GetFieldsFromLawDict. Rows with a null or empty name or alias
            // are skipped.
            string sql = "SELECT [FILENAME], UPPER([FILEALIAS]) " +
                         "FROM [LawExtra] " +
                         "WHERE [FILENAME] IS NOT NULL AND [FILENAME] <> '' " +
                         "AND [FILEALIAS] IS NOT NULL AND [FILEALIAS] <> ''";

            using (var reader = _connection.ExecuteReader(sql))
            {
                while (reader.Read())
                {
                    string tbl = GetStringFromDB(reader.GetValue(0));
                    string alias = GetStringFromDB(reader.GetValue(1));

                    // A table already present keeps its alias. Defaults win over LawExtra, and for
                    // a repeated LawExtra file name the first row read wins. Keys compare
                    // case-sensitively, so "LAW1" would be added beside "law1".
                    if (!DictAliases.ContainsKey(tbl))
                    {
                        DictAliases.Add(tbl, alias);
                    }
                }
            }
        }

        public List<TableField> GetFieldsFromLawDict()
        {
            _log.WriteMethod();

            var fields = new List<TableField>();

            string sql = "SELECT UPPER([DBF_ALIAS]), UPPER([FIELD_NAME]) " +
                         "FROM [lawdict] " +
                         "WHERE [DBF_ALIAS] IS NOT NULL AND [DBF_ALIAS] <> '' " +
                         "AND [FIELD_NAME] IS NOT NULL AND [FIELD_NAME] <> ''";

            using (var reader = _connection.ExecuteReader(sql))
            {
                while (reader.Read())
                {
                    string alias = GetStringFromDB(reader.GetValue(0));
                    string fieldName = GetStringFromDB(reader.GetValue(1));

                    // NAMENOTE and MATTNOTE are accepted even with no entry in DictAliases.
                    // ContainsValue scans the whole map for each row. DictAliases is null until
                    // GetLawDictAliases runs, and this check then throws.
                    if (DictAliases.ContainsValue(alias) ||
                        alias == "NAMENOTE" ||
                        alias == "MATTNOTE")
                    {
                        fields.Add(new TableField(alias, fieldName));
                    }
                }
            }

            _log.Write("Generated field names and aliases list from LawDict.");

            // Sorted by TableName, then Field, whatever order lawdict returned the rows in.
            return fields.OrderBy(f => f.TableName)
                         .ThenBy(f => f.Field)
                         .ToList();
        }

        public int MergeFromMaster()
        {
            _log.WriteMethod();

            // The LEFT JOIN leaves dict.[FIELD_NAME] null for laxdict rows that have no lawdict
            // row with the same DBF_ALIAS and FIELD_NAME. Those rows are inserted, with all
            // eighteen columns copied as they are. Existing lawdict rows are not updated.
            var sql = "INSERT INTO [lawdict] (" +
                          "[DBF_ALIAS]," +
                          "[FIELD_NAME]," +
                          "[FIELD_TYPE]," +
                          "[FIELD_LEN]," +
                          "[FIELD_DEC]," +
                          "[AXS]," +
                          "[DISPLAY]," +
                          "[DESCRIPT]," +
                          "[PICTURE]," +
                          "[VALID]," +
                          "[LISTBOX]," +
                          "[READER]," +
                          "[OLD_NAME]," +
                          "[OLD_TYPE]," +
                          "[OLD_LEN]," +
                          "[OLD_DEC]," +
                          "[FIELD_NUM]," +
                          "[PK]" +
                      ") " +
                      "SELECT lax.[DBF_ALIAS]," +
                        "lax.[FIELD_NAME]," +
                        "lax.[FIELD_TYPE]," +
                        "lax.[FIELD_LEN]," +
                        "lax.[FIELD_DEC]," +
                        "lax.[AXS]," +
                        "lax.[DISPLAY]," +
                        "lax.[DESCRIPT]," +
                        "lax.[PICTURE]," +
                        "lax.[VALID]," +
                        "lax.[LISTBOX]," +
                        "lax.[READER]," +
                        "lax.[OLD_NAME]," +
                        "lax.[OLD_TYPE]," +
                        "lax.[OLD_LEN]," +
                        "lax.[OLD_DEC]," +
                        "lax.[FIELD_NUM]," +
                        "lax.[PK] " +
                      "FROM [laxdict] " +
                          "lax LEFT JOIN [lawdict] dict " +
                              "on dict.[DBF_ALIAS] = lax.[DBF_ALIAS] " +
                              "AND dict.[FIELD_NAME] = lax.[FIELD_NAME] " +
                      "WHERE dict.[FIELD_NAME] is null;";

            int rowsAffected = _connection.ExecuteNonQuery(sql);

            _log.Write("Records were merged from laxdict successfully. " +
                $"Records merged: {rowsAffected}");

            // The returned count is the same value written to the log.
            return rowsAffected;
        }

        public void CreateBadEntries()
        {
            // The two statements run in order. The lawdict row with PK 5 is deleted, or nothing is
            // if there is none. Then a NAMES row with field INVALID, type C, length 3 and
            // FIELD_NUM 999 is inserted with no PK value.
            string[] queries =
            {
                "DELETE FROM [LawDict] WHERE [PK] = 5",
                "INSERT INTO [LawDict] (" +
                    "[DBF_ALIAS], " +
                    "[FIELD_NAME], " +
                    "[FIELD_TYPE], " +
                    "[FIELD_LEN], " +
                    "[FIELD_DEC], " +
                    "[AXS], " +
                    "[DISPLAY], " +
                    "[DESCRIPT], " +
                    "[PICTURE], " +
                    "[VALID], " +
                    "[LISTBOX], " +
                    "[READER], " +
                    "[OLD_NAME], " +
                    "[OLD_TYPE], " +
                    "[OLD_LEN], " +
                    "[OLD_DEC], " +
                    "[FIELD_NUM]) " +
                    "VALUES(" +
                    "'NAMES', 'INVALID', 'C', 3, 0, '', " +
                    "'Invalid', " +
                    "'Invalid', '', '', '', " +
                    "'', " +
                    "'INVALID', 'C', 3, 0, 999)"
            };

            foreach (string sql in queries)
            {
                _connection.ExecuteNonQuery(sql);
            }
        }
    }
}
