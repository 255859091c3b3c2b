/*
 * Exercises the legacy repositories against tables built by the Database test helper. The tests
 * cover loading the cached DataTables and clearing them, duplicate law codes, dictionary aliases
 * and the merge from laxdict, the fixup reset in lawsysini, and invalid links in law9 with their
 * fixes and deliberate bad entries. CreateNamesMattersXref supplies the names (law1), matters
 * (law3) and links (law9) that several tests start from. Each test works in its own Database and
 * disposes it at the end.
 */
using System.Data;
using System.Linq;
using Xunit;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;
using ZalsaLix.Utilities.Legacy.BLL.Repositories;

namespace ZalsaLix.Utilities.Tests
{
    public class RepositoryTests
    {
        /// <summary>
        /// In law9, row X1 agrees with law1 and law3. X2 has ID WRONG while its U_ID1 N1 belongs to
        /// SMITH. X3 has case 999 while its U_ID3 M2 belongs to case 200. These disagreements give
        /// the Xref tests their single expected invalid link.
        /// </summary>
        private static void CreateNamesMattersXref(Database db)
        {
            db.Create("law1", "[ID] char(10), [FIRST] char(20), [LAST] char(30), [CLASS] char(10), [ATTORNEY] char(5), [LABEL1] char(30), [LABEL2] char(30), " +
                              "[LABEL3] char(30), [LABEL4] char(30), [CITY] char(20), [STATE] char(2), [ZIP] char(10), [EMAIL] char(50), [U_ID] char(20), [ENTRY] integer",
                "'SMITH', 'Ann', 'Smith', 'CL', 'AB', '', '', '', '', 'Town', 'ST', '1', 'a@x', 'N1', 1",
                "'JONES', '', 'Jones', 'CL', 'AB', '', '', '', '', 'Town', 'ST', '1', 'j@x', 'N2', 2");
            // Matter 100's name is longer than law9's 30-character MATTER column, which makes the
            // cut visible when a matter link is fixed.
            db.Create("law3", "[CASENUM] char(10), [MATTER] char(60), [CASECODE] char(10), [ATTORNEY] char(5), [U_ID] char(20), [ENTRY] integer",
                "'100', 'Smith v. Jones, a matter with a long name', 'LIT', 'AB', 'M1', 1",
                "'200', 'Estate of Jones', 'EST', 'AB', 'M2', 2");
            db.Create("law9", "[ID] char(10), [CASENUM] char(10), [TYPE] char(10), [MATTER] char(30), [LAST] char(30), [U_ID] char(20), [U_ID1] char(20), [U_ID3] char(20)",
                "'SMITH', '100', 'CLIENT', 'Smith v. Jones', 'Smith, Ann', 'X1', 'N1', 'M1'",
                "'WRONG', '100', 'CLIENT', 'Smith v. Jones', 'Old', 'X2', 'N1', 'M1'",
                "'JONES', '999', 'PARTY', 'Old matter', 'Jones', 'X3', 'N2', 'M2'");
        }

        [Fact]
        public void DataTables_LoadTablesAndClearAllOnNotifyClearCachedData()
        {
            using (var db = new Database())
            {
                CreateNamesMattersXref(db);
                db.Create("Matters", "[AbacusID] char(20), [Client Number] char(10), [Originating Timekeeper] char(5), [Assigned Timekeeper] char(5)",
                    "'M1', 'C1', 'AB', 'AB'");
                db.Create("lawcodes", "[CODETYPE] char(10), [CODE] char(10), [DESCRIPT] char(30), [U_ID] char(20)",
                    "'WHO', 'AB', 'Ann B', 'C1'", "'WHAT', 'X', 'x', 'C2'", "'CLASS', '', 'blank', 'C3'");
                db.Create("lawusers", "[OPERATOR] char(5), [FIRSTNAME] char(20), [LASTNAME] char(20), [EMAILADDR] char(50), [ADSID] char(60)",
                    "'AB', 'Ann', 'Bee', 'ab@x', 'S-1-5-21-1'");
                db.Create("Chart of Accounts", "[Account Number] char(10), [Description] char(30), [SubAccountType] char(2)",
                    "'1000', 'Trust', 'TB'", "'2000', 'Operating', 'OP'", "'1000', 'Trust again', 'TB'");

                db.Tables.GetNamesTable();
                db.Tables.GetMattersTable();
                db.Tables.GetXrefTable();
                db.Tables.GetCodesTable();
                db.Tables.GetUsersTable();
                db.Tables.GetAccountsTable();

                Assert.Equal(2, db.Tables.Names.Rows.Count);
                Assert.Equal("C1", db.Tables.Matters.Rows[0]["Client Number"]);
                // The second matter, M2, has no row in Matters, so its Client Number is expected
                // to be DBNull while M1 picks up C1.
                Assert.Equal(System.DBNull.Value, db.Tables.Matters.Rows[1]["Client Number"]);
                Assert.Equal(3, db.Tables.Xref.Rows.Count);
                // Only the WHO rows of lawcodes are expected in the cached LawCodes table; the
                // WHAT and CLASS rows are left out.
                Assert.Equal(new[] { "WHO" }, db.Tables.LawCodes.AsEnumerable().Select(r => r.Field<string>("CODETYPE")));

                var accounts = new ChartOfAccountsRepository(db.Log, db.Connection, db.Tables);
                // Account 1000 appears twice in the chart but only once among the keys, alongside
                // 2000.
                Assert.Equal(new[] { "1000", "2000" }, accounts.GetAccounts().Keys);
                // trustOnly leaves the one 1000 entry, and its value is the first row's
                // description, Trust, not Trust again.
                Assert.Equal("Trust", Assert.Single(accounts.GetAccounts(trustOnly: true)).Value);

                var users = new UsersRepository(db.Log, db.Connection, db.Tables);
                Assert.Equal("ab@x", users.GetUsers().Single().Email);
                users.GetUserIDs();
                // UserIDs is filled by the GetUserIDs call above and holds the OPERATOR values.
                Assert.Equal(new[] { "AB" }, users.UserIDs);

                // ResetData must drop every cached table, including the ones loaded through the
                // repositories, as the six null checks below require.
                db.LawInfo.ResetData();

                Assert.Null(db.Tables.Names);
                Assert.Null(db.Tables.Matters);
                Assert.Null(db.Tables.Xref);
                Assert.Null(db.Tables.LawCodes);
                Assert.Null(db.Tables.LawUsers);
                Assert.Null(db.Tables.ChartOfAccounts);
            }
        }

        [Fact]
        public void DataTables_MissingTableIsDataAccessException()
        {
            using (var db = new Database())
            {
                // With no law1 table in this database, the load is expected to surface as a
                // DataAccessException carrying number 7041.
                var ex = Assert.Throws<ZalsaLix.Utilities.Common.BLL.DataAccessException>(() => db.Tables.GetNamesTable());
                Assert.Equal(7041, ex.Number);
            }
        }

        [Fact]
        public void LawCodes_ByTypeDuplicatesAndDeletingThemKeepsTheFirst()
        {
            using (var db = new Database())
            {
                // The second WHO code is 'AB ' with a trailing space; it is expected to count as
                // the same code as 'AB', which makes the two WHO rows a duplicate pair.
                db.Create("lawcodes", "[CODETYPE] char(10), [CODE] char(10), [DESCRIPT] char(30), [U_ID] char(20)",
                    "'WHO', 'AB', 'Ann B', 'U1'", "'WHO', 'AB ', 'Ann again', 'U2'", "'CLASS', 'CL', 'Client', 'U3'",
                    "'CASECODE', 'LIT', 'Litigation', 'U4'", "'WHAT', 'W1', 'one', 'U5'", "'WHAT', 'W2', 'two', 'U6'");
                var codes = new LawCodesRepository(db.Log, db.Connection, db.Tables);

                codes.GetCodes(CodeType.Who);
                codes.GetCodes(CodeType.Class);
                // Only one WHO entry is kept, with the first row's description.
                Assert.Equal("Ann B", Assert.Single(codes.WhoCodes).Value);
                Assert.Equal("Client", codes.Classes["CL"]);
                // Only Who and Class were requested, so CaseCodes is never filled and stays null.
                Assert.Null(codes.CaseCodes);

                var duplicates = codes.GetDuplicates();
                // Both rows of a duplicate pair are returned, in table order.
                Assert.Equal(new[] { "Ann B", "Ann again" }, duplicates.Select(d => d.Description));

                codes.DeleteDuplicates();

                Assert.Empty(codes.GetDuplicates());
                var left = db.Connection.GetDataTable("SELECT [U_ID] FROM [lawcodes] WHERE [CODETYPE] = 'WHO'");
                // After DeleteDuplicates, only U1, the first of the pair, is left.
                Assert.Equal("U1", left.Rows.Cast<DataRow>().Single()[0]);

                // The random WHAT row takes the first WHAT code, which may be its own.
                codes.CreateBadEntries();
                Assert.Equal(1L, db.Connection.ExecuteScalar("SELECT COUNT(*) FROM [lawcodes] WHERE [U_ID] = 'U5' AND [CODE] = 'W1'"));
                // The WHAT count stays at 2, so the bad entry changes an existing row instead of
                // adding one.
                Assert.Equal(2L, db.Connection.ExecuteScalar("SELECT COUNT(*) FROM [lawcodes] WHERE [CODETYPE] = 'WHAT'"));
            }
        }

        [Fact]
        public void LawDict_AliasesFieldsAndMergeFromMaster()
        {
            using (var db = new Database())
            {
                // LawExtra maps law1 to other and extra to extras, and also has a row with a blank
                // file name.
                db.Create("LawExtra", "[FILENAME] char(20), [FILEALIAS] char(20)", "'law1', 'other'", "'extra', 'extras'", "'', 'none'");
                const string columns = "[DBF_ALIAS] char(10), [FIELD_NAME] char(10), [FIELD_TYPE] char(1), [FIELD_LEN] integer, [FIELD_DEC] integer, [AXS] char(1), " +
                    "[DISPLAY] char(20), [DESCRIPT] char(20), [PICTURE] char(10), [VALID] char(10), [LISTBOX] char(10), [READER] char(10), " +
                    "[OLD_NAME] char(10), [OLD_TYPE] char(1), [OLD_LEN] integer, [OLD_DEC] integer, [FIELD_NUM] integer, [PK] integer";
                db.Create("lawdict", columns,
                    "'names', 'last', 'C', 30, 0, '', 'Last', 'Last', '', '', '', '', 'LAST', 'C', 30, 0, 1, 5",
                    "'EXTRAS', 'X', 'C', 1, 0, '', 'X', 'X', '', '', '', '', 'X', 'C', 1, 0, 1, 6",
                    "'OTHER', 'Y', 'C', 1, 0, '', 'Y', 'Y', '', '', '', '', 'Y', 'C', 1, 0, 1, 7");
                db.Create("laxdict", columns,
                    "'names', 'last', 'C', 30, 0, '', 'Last', 'Last', '', '', '', '', 'LAST', 'C', 30, 0, 1, 5",
                    "'NAMES', 'FIRST', 'C', 20, 0, '', 'First', 'First', '', '', '', '', 'FIRST', 'C', 20, 0, 2, 8");
                var dict = new LawDictRepository(db.Log, db.Connection, db.Tables);

                dict.GetLawDictAliases();
                // law1 still maps to NAMES even though LawExtra lists it with the alias other.
                Assert.Equal("NAMES", dict.DictAliases["law1"]);
                // The alias from LawExtra comes back upper-cased, extras to EXTRAS.
                Assert.Equal("EXTRAS", dict.DictAliases["extra"]);

                var fields = dict.GetFieldsFromLawDict();
                // OTHER.Y is missing because no file maps to OTHER, and the lower-case names row
                // is reported as NAMES.LAST.
                Assert.Equal(new[] { "EXTRAS.X", "NAMES.LAST" }, fields.Select(f => f.TableName + "." + f.Field));

                // laxdict's names.last (PK 5) is already in lawdict, so only NAMES.FIRST is added.
                // A second merge adds nothing.
                Assert.Equal(1, dict.MergeFromMaster());
                Assert.Equal(0, dict.MergeFromMaster());
                // The merged row keeps its PK of 8 from laxdict.
                Assert.Equal(8L, db.Connection.ExecuteScalar("SELECT [PK] FROM [lawdict] WHERE [FIELD_NAME] = 'FIRST'"));

                dict.CreateBadEntries();
                // CreateBadEntries removes the PK 5 row and adds a field named INVALID.
                Assert.Equal(0L, db.Connection.ExecuteScalar("SELECT COUNT(*) FROM [lawdict] WHERE [PK] = 5"));
                Assert.Equal(1L, db.Connection.ExecuteScalar("SELECT COUNT(*) FROM [lawdict] WHERE [FIELD_NAME] = 'INVALID'"));
            }
        }

        [Fact]
        public void LawSysIni_ResetFixupsSetsOnlyVersionFixups()
        {
            using (var db = new Database())
            {
                // The connection is opened before the raw statements that build lawsysini.
                db.Connection.Connect(true);
                db.Connection.ExecuteNonQuery("CREATE TABLE [lawsysini] ([KEY] char(20), [VALUE] char(10))");
                db.Connection.ExecuteNonQuery("INSERT INTO [lawsysini] VALUES ('V23Fixup', '1')");
                db.Connection.ExecuteNonQuery("INSERT INTO [lawsysini] VALUES ('V22Fixup', '1')");
                db.Connection.ExecuteNonQuery("INSERT INTO [lawsysini] VALUES ('Other', '1')");

                // Two of the three keys, V23Fixup and V22Fixup, are reset; the count returned is
                // 2.
                Assert.Equal(2, new LawSysIniRepository(db.Log, db.Connection).ResetFixups());
                Assert.Equal("1", db.Connection.ExecuteScalar("SELECT [VALUE] FROM [lawsysini] WHERE [KEY] = 'Other'"));
            }
        }

        [Fact]
        public void Xref_InvalidNameLinksBothWaysAndTheirFixes()
        {
            using (var db = new Database())
            {
                CreateNamesMattersXref(db);
                var xref = new XrefRepository(db.Log, db.Connection, db.Tables);

                var byUid = Assert.Single(xref.GetInvalidNameLinks());
                Assert.Equal("X2", byUid.U_ID);
                // X2 is judged through its U_ID1 N1, which points to law1's SMITH. The expected
                // name is law1's LAST and FIRST joined as Smith, Ann.
                Assert.Equal("SMITH", byUid.IDLaw1);
                Assert.Equal("Smith, Ann", byUid.LastAndFirstLaw1);

                xref.FixNameLinks();
                Assert.Empty(xref.GetInvalidNameLinks());
                var fixedRow = db.Connection.GetDataTable("SELECT [ID], [LAST] FROM [law9] WHERE [U_ID] = 'X2'").Rows[0];
                Assert.Equal("SMITH", fixedRow[0]);
                // The fix copies law1's ID and joined name into the law9 row.
                Assert.Equal("Smith, Ann", fixedRow[1]);

                db.Sql("UPDATE [law9] SET [U_ID1] = 'N1' WHERE [U_ID] = 'X3'");
                // Passing false checks the link the other way. X3's ID is JONES but its U_ID1 now
                // points to N1, so X3 is the one flagged.
                var byId = Assert.Single(xref.GetInvalidNameLinks(false));
                Assert.Equal("X3", byId.U_ID);
                xref.FixNameLinks(false);
                Assert.Empty(xref.GetInvalidNameLinks(false));
                var jones = db.Connection.GetDataTable("SELECT [U_ID1], [LAST] FROM [law9] WHERE [U_ID] = 'X3'").Rows[0];
                Assert.Equal("N2", jones[0]);
                // Fixing by ID copies JONES's U_ID N2 into U_ID1. Because JONES has a blank FIRST,
                // LAST becomes just Jones with no comma.
                Assert.Equal("Jones", jones[1]);
            }
        }

        [Fact]
        public void Xref_InvalidMatterLinksBothWaysFixesAndBadEntries()
        {
            using (var db = new Database())
            {
                CreateNamesMattersXref(db);
                var xref = new XrefRepository(db.Log, db.Connection, db.Tables);

                var byUid = Assert.Single(xref.GetInvalidMatterLinks());
                Assert.Equal("X3", byUid.U_ID);
                // X3's U_ID3 M2 belongs to case 200 in law3, which differs from law9's 999.
                Assert.Equal("200", byUid.CaseNumLaw3);

                xref.FixMatterLinks();
                Assert.Empty(xref.GetInvalidMatterLinks());

                db.Sql("UPDATE [law9] SET [U_ID3] = 'M2' WHERE [U_ID] = 'X1'");
                // X1 now has case 100 but U_ID3 M2, so a check by case number flags it.
                Assert.Equal("X1", Assert.Single(xref.GetInvalidMatterLinks(false)).U_ID);
                xref.FixMatterLinks(false);
                var row = db.Connection.GetDataTable("SELECT [U_ID3], [MATTER] FROM [law9] WHERE [U_ID] = 'X1'").Rows[0];
                Assert.Equal("M1", row[0]);
                // The fix takes law3's matter for case 100 and cuts it to law9's 30 characters.
                // Those 30 characters end in a space, which the expected value drops.
                Assert.Equal("Smith v. Jones, a matter with", row[1]);

                xref.CreateBadEntries();
                // After CreateBadEntries, at least one invalid name or matter link is expected.
                Assert.NotEmpty(xref.GetInvalidNameLinks().Concat<object>(xref.GetInvalidMatterLinks()));

                // Two rows, one with a blank U_ID: every try ends in the exhaustion error, none loops.
                db.Sql("DELETE FROM [law9] WHERE [U_ID] = 'X3'");
                db.Sql("UPDATE [law9] SET [U_ID] = '' WHERE [U_ID] = 'X2'");
                // Reloads the shared xref table so it holds law9 as changed by the two statements
                // above.
                db.Tables.GetXrefTable();
                // Runs the tries on another task with a 20-second wait, so a CreateBadEntries that
                // never returns fails the test instead of hanging it.
                var tries = System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = 0; i < 10; i++)
                        Assert.Throws<System.InvalidOperationException>(() => new XrefRepository(db.Log, db.Connection, db.Tables).CreateBadEntries());
                });
                Assert.True(tries.Wait(System.TimeSpan.FromSeconds(20)), "CreateBadEntries did not return");
            }
        }
    }
}
