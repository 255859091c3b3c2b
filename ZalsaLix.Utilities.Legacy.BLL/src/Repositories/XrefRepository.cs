/*
 * Checks and repairs the links that law9 cross-reference rows hold to law1 name records and law3
 * matter records. Each link is kept twice, as a unique id (U_ID1 or U_ID3) and as a readable key
 * (ID or CASENUM), and trustUID picks which copy counts as correct. The join runs on the trusted
 * copy, and rows whose other copy differs are reported. The Fix methods use the same joins and
 * filters as the matching GetInvalid methods, so they update the rows those would report at that
 * moment. GetLinks reads the cached law9 DataTable instead, and CreateBadEntries breaks two
 * randomly picked rows.
 */
using ZalsaLix.Utilities.Common.Interfaces;
using ZalsaLix.Utilities.Legacy.BLL.Base;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using ZalsaLix.Utilities.Legacy.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ZalsaLix.Utilities.Legacy.BLL.Repositories
{
    public class XrefRepository : RepositoryBase, IXrefRepository
    {
        public XrefRepository(ILoggingService logger, IAdsConnectionWrapper connection, IDataTables tables)
            : base(logger, connection, tables)
        {
        }

        public IEnumerable<XrefLink> GetLinks()
        {
            _log.WriteMethod();

            // Loaded once and reused; the query relies on GetXrefTable having filled Xref.
            if (_tables.Xref == null)
            {
                _tables.GetXrefTable();
            }

            // The projection is deferred: rows are read and XrefLink objects built each time the
            // result is enumerated, so changes made to the cached table in between show up.
            // Ordering compares LAST as strings.
            return from n in _tables.Xref.AsEnumerable()
                   orderby n.Field<string>("LAST")
                   select new XrefLink(
                       n.Field<String>("ID"),
                       n.Field<String>("CASENUM"),
                       n.Field<String>("TYPE"),
                       n.Field<String>("MATTER"),
                       n.Field<String>("LAST"),
                       n.Field<String>("U_ID"),
                       n.Field<String>("U_ID1"),
                       n.Field<String>("U_ID3")
                   );
        }

        /// <summary>
        /// With trustUID, names are joined on U_ID1 = U_ID and rows whose ID differs are returned.
        /// Without it, they are joined on ID and rows whose U_ID1 differs are returned. A law9 row
        /// with no law1 match on the chosen key is not reported.
        /// </summary>
        public List<XrefNameComparison> GetInvalidNameLinks(bool trustUID = true)
        {
            _log.WriteMethod();

            string sql;

            var links = new List<XrefNameComparison>();

            if (trustUID)
            {
                sql = "SELECT " +
                          "xref.[ID], " +
                          "xref.[CASENUM], " +
                          "xref.[TYPE], " +
                          "xref.[MATTER], " +
                          "xref.[LAST], " +
                          "xref.[U_ID], " +
                          "xref.[U_ID1], " +
                          "xref.[U_ID3], " +
                          "names.[ID], " +
                          "trim(names.[LAST]) + ', ' + trim(names.[FIRST]) " +
                      "FROM [law9] xref " +
                      "INNER JOIN [law1] names " +
                          "ON xref.[U_ID1] = names.[U_ID] " +
                      "WHERE xref.[ID] <> names.[ID] " +
                      "ORDER BY xref.[LAST]";
            }
            else
            {
                sql = "SELECT " +
                          "xref.[ID], " +
                          "xref.[CASENUM], " +
                          "xref.[TYPE], " +
                          "xref.[MATTER], " +
                          "xref.[LAST], " +
                          "xref.[U_ID], " +
                          "xref.[U_ID1], " +
                          "xref.[U_ID3], " +
                          "names.[ID], " +
                          "trim(names.[LAST]) + ', ' + trim(names.[FIRST]) " +
                      "FROM [law9] xref " +
                      "INNER JOIN [law1] names " +
                          "ON xref.[ID] = names.[ID] " +
                      "WHERE xref.[U_ID1] <> names.[U_ID] " +
                      "ORDER BY xref.[LAST]";
            }

            using (var reader = _connection.ExecuteReader(sql))
            {
                while (reader.Read())
                {
                    string id = GetStringFromDB(reader.GetValue(0));
                    string casenum = GetStringFromDB(reader.GetValue(1));
                    string type = GetStringFromDB(reader.GetValue(2));
                    string matter = GetStringFromDB(reader.GetValue(3));
                    string last = GetStringFromDB(reader.GetValue(4));
                    string uId = GetStringFromDB(reader.GetValue(5));
                    string uId1 = GetStringFromDB(reader.GetValue(6));
                    string uId3 = GetStringFromDB(reader.GetValue(7));
                    string nameId = GetStringFromDB(reader.GetValue(8));
                    // Reader positions follow the SELECT list. Position 9 is the law1 name built
                    // from trimmed LAST, a comma and a space, and trimmed FIRST, so LAST 'ABC  '
                    // with FIRST 'D' gives 'ABC, D'.
                    string name = GetStringFromDB(reader.GetValue(9));

                    links.Add(new XrefNameComparison(id, casenum, type, matter, last, uId, uId1, uId3, nameId,
                        name)
                    );
                }
            }

            return links;
        }

        /// <summary>
        /// Same pattern against law3. With trustUID the join is on U_ID3 = U_ID and rows whose
        /// CASENUM differs are returned; otherwise it is on CASENUM and rows whose U_ID3 differs
        /// are returned. Results are ordered by law9's MATTER.
        /// </summary>
        public List<XrefMatterComparison> GetInvalidMatterLinks(bool trustUID = true)
        {
            _log.WriteMethod();

            string sql;

            var links = new List<XrefMatterComparison>();

            if (trustUID)
            {
                sql = "SELECT " +
                          "xref.[ID], " +
                          "xref.[CASENUM], " +
                          "xref.[TYPE], " +
                          "xref.[MATTER], " +
                          "xref.[LAST], " +
                          "xref.[U_ID], " +
                          "xref.[U_ID1], " +
                          "xref.[U_ID3], " +
                          "matters.[CASENUM], " +
                          "matters.[MATTER] " +
                      "FROM [law9] xref " +
                      "INNER JOIN [law3] matters " +
                          "ON xref.[U_ID3] = matters.[U_ID] " +
                      "WHERE xref.[CASENUM] <> matters.[CASENUM] " +
                      "ORDER BY xref.[MATTER]";
            }
            else
            {
                sql = "SELECT " +
                          "xref.[ID], " +
                          "xref.[CASENUM], " +
                          "xref.[TYPE], " +
                          "xref.[MATTER], " +
                          "xref.[LAST], " +
                          "xref.[U_ID], " +
                          "xref.[U_ID1], " +
                          "xref.[U_ID3], " +
                          "matters.[CASENUM], " +
                          "matters.[MATTER] " +
                      "FROM [law9] xref " +
                      "INNER JOIN [law3] matters " +
                          "ON xref.[CASENUM] = matters.[CASENUM] " +
                      "WHERE xref.[U_ID3] <> matters.[U_ID] " +
                      "ORDER BY xref.[MATTER]";
            }

            using (var reader = _connection.ExecuteReader(sql))
            {
                while (reader.Read())
                {
                    string id = GetStringFromDB(reader.GetValue(0));
                    string casenum = GetStringFromDB(reader.GetValue(1));
                    string type = GetStringFromDB(reader.GetValue(2));
                    string matter = GetStringFromDB(reader.GetValue(3));
                    string last = GetStringFromDB(reader.GetValue(4));
                    string uId = GetStringFromDB(reader.GetValue(5));
                    string uId1 = GetStringFromDB(reader.GetValue(6));
                    string uId3 = GetStringFromDB(reader.GetValue(7));
                    // Positions 8 and 9 are law3's own CASENUM and MATTER, returned beside law9's
                    // copies for comparison.
                    string matterNum = GetStringFromDB(reader.GetValue(8));
                    string matterName = GetStringFromDB(reader.GetValue(9));

                    links.Add(new XrefMatterComparison(id, casenum, type, matter, last, uId, uId1, uId3, matterNum,
                        matterName)
                    );
                }
            }

            return links;
        }

        /// <summary>
        /// With trustUID, law9's ID is overwritten from law1; otherwise U_ID1 is. LAST is rebuilt
        /// from law1 either way, so GetInvalidNameLinks with the same flag shows beforehand which
        /// rows change.
        /// </summary>
        public void FixNameLinks(bool trustUID = true)
        {
            _log.WriteMethod();

            string sql;

            if (trustUID)
            {
                // LAST becomes trimmed LAST, a comma and a space, and trimmed FIRST, so 'ABC' with
                // 'D' gives 'ABC, D'. When FIRST is empty it becomes law1's LAST as stored.
                sql = "UPDATE xref SET " +
                          "xref.[ID] = names.[ID], " +
                          "xref.[LAST] = " +
                               "CASE names.[FIRST] " +
                                   "WHEN '' THEN names.[LAST] " +
                                   "ELSE TRIM(names.[LAST]) + ', ' + TRIM(names.[FIRST]) " +
                               "END " +
                      "FROM [law9] xref " +
                      "INNER JOIN [law1] names " +
                          "ON xref.[U_ID1] = names.[U_ID] " +
                      "WHERE xref.[ID] <> names.[ID]";
            }
            else
            {
                sql = "UPDATE xref SET " +
                          "xref.[U_ID1] = names.[U_ID], " +
                          "xref.[LAST] = " +
                               "CASE names.[FIRST] " +
                                   "WHEN '' THEN names.[LAST] " +
                                   "ELSE TRIM(names.[LAST]) + ', ' + TRIM(names.[FIRST]) " +
                               "END " +
                      "FROM [law9] xref " +
                      "INNER JOIN [law1] names " +
                          "ON xref.[ID] = names.[ID] " +
                      "WHERE xref.[U_ID1] <> names.[U_ID]";
            }

            // The count is only logged; the method returns nothing.
            int rowsAffected = _connection.ExecuteNonQuery(sql);

            _log.Write("Invalid name links in law9 fixed successfully. " +
                $"Records updated: {rowsAffected}");
        }

        /// <summary>
        /// With trustUID, law9's CASENUM is overwritten from law3; otherwise U_ID3 is. MATTER is
        /// refreshed from law3 in both cases, mirroring GetInvalidMatterLinks.
        /// </summary>
        public void FixMatterLinks(bool trustUID = true)
        {
            _log.WriteMethod();

            string sql;

            if (trustUID)
            {
                // SUBSTRING starts at 1, so MATTER keeps law3's first 30 characters: a
                // 45-character matter is cut to 30, and a 12-character one is copied whole.
                sql = "UPDATE xref SET " +
                          "xref.[CASENUM] = matters.[CASENUM], " +
                          "xref.[MATTER] = SUBSTRING(matters.[MATTER], 1, 30) " +
                      "FROM [law9] xref " +
                      "INNER JOIN [law3] matters " +
                          "ON xref.[U_ID3] = matters.[U_ID] " +
                      "WHERE xref.[CASENUM] <> matters.[CASENUM]";
            }
            else
            {
                sql = "UPDATE xref SET " +
                          "xref.[U_ID3] = matters.[U_ID], " +
                          "xref.[MATTER] = SUBSTRING(matters.[MATTER], 1, 30) " +
                      "FROM [law9] xref " +
                      "INNER JOIN [law3] matters " +
                          "ON xref.[CASENUM] = matters.[CASENUM] " +
                      "WHERE xref.[U_ID3] <> matters.[U_ID]";
            }

            int rowsAffected = _connection.ExecuteNonQuery(sql);

            _log.Write("Invalid matter links in law9 fixed successfully. " +
                $"Records updated: {rowsAffected}");
        }

        public void CreateBadEntries()
        {
            _log.WriteMethod();

            // The random U_IDs below are taken from the cached rows, so the table must be loaded
            // first.
            if (_tables.Xref == null)
            {
                _tables.GetXrefTable();
            }

            // Each UPDATE targets one law9 row picked by GetRandomUID from the cached table. The
            // first gives its pick the ID of the law1 row with the highest ENTRY. The second gives
            // a second pick the CASENUM of the law3 row with the highest ENTRY. Single quotes in a
            // picked U_ID are doubled so the literal stays intact. Both picks are made here,
            // before the row-count check.
            string[] queries =
            {
                "UPDATE [law9] " +
                    "SET [ID] = (" +
                        "SELECT TOP 1 [ID] " +
                        "FROM [law1] " +
                        "ORDER BY [ENTRY] DESC" +
                    ") " +
                    "WHERE [U_ID] = '" + GetRandomUID(_tables.Xref, "U_ID")?.Replace("'", "''") + "'",

                "UPDATE [law9] " +
                    "SET [CASENUM] = (" +
                        "SELECT TOP 1 [CASENUM] " +
                        "FROM [law3] " +
                        "ORDER BY [ENTRY] DESC" +
                    ") " +
                    "WHERE [U_ID] = '" + GetRandomUID(_tables.Xref, "U_ID")?.Replace("'", "''") + "'"
            };

            // There must be more cached rows than statements. With two queries law9 needs at least
            // 3 rows, and 2 rows throws before anything is written.
            if (_tables.Xref.Rows.Count <= queries.Length)
            {
                throw new InvalidOperationException(
                    $"law9 does not have a sufficient number of records for testing. Records " +
                    $"required: {queries.Length}, actual number: {_tables.Xref.Rows.Count}"
                );
            }

            // Statements run one by one, and each call's row count is discarded.
            foreach (string sql in queries)
            {
                _connection.ExecuteNonQuery(sql);
            }
        }
    }
}
