/*
 * Exercises table repair and table merge against a database built for each test. Each test creates
 * a dictionary table through Database, writes a free table in another folder with CreateFreeTable,
 * and re-reads the dictionary's table names. It then drives a repair or merge object and checks
 * the rows read back through Rows. The repair tests cover in-place repair, replacement from
 * another .adt file with the old data kept under ALROTemp, and refusal of unknown or mismatched
 * tables. The merge tests start from the two-row law1 that PrepareMerge builds and cover key
 * detection, difference listing, duplicate keys, validation, cancellation and autoinc collisions
 * answered through the Globals defaults.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Advantage.Data.Provider;
using Xunit;
using ZalsaLix.Utilities.Common;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.Events;

namespace ZalsaLix.Utilities.Tests
{
    public class UtilityTests
    {
        /// <summary>
        /// Shared schema for law1 and the merge tables: U_ID is the key the merge test expects to
        /// be detected, TIME_STAMP the modified key, and PK an autoinc that PrepareMerge puts under
        /// a unique index.
        /// </summary>
        private const string Columns = "[U_ID] char(10), [PK] autoinc, [NAME] char(20), [TIME_STAMP] timestamp";

        /// <summary>
        /// A free table at path (without .adt) with the given rows.
        /// </summary>
        private static void CreateFreeTable(string path, string columns, params string[] rows)
        {
            // The data source is only the folder of path, so the table is created as a free table
            // there rather than in the dictionary. CREATE and INSERT use the full bracketed path,
            // and each row string is pasted as-is into VALUES, in the order given.
            using (var connection = new AdsConnection("Data Source=" + Path.GetDirectoryName(path)))
            {
                connection.Open();
                new AdsCommand($"CREATE TABLE [{path}] ({columns})", connection).ExecuteNonQuery();
                foreach (var row in rows)
                {
                    new AdsCommand($"INSERT INTO [{path}] VALUES ({row})", connection).ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Connect is called before every query so that a read can follow ExecuteAndDisconnect or
        /// Execute; the whole result comes back as a DataTable.
        /// </summary>
        private static DataTable Rows(Database db, string sql)
        {
            db.Connection.Connect();
            return db.Connection.GetDataTable(sql);
        }

        [Fact]
        public void TableRepair_RepairsInPlaceAndReplacesFromAnotherTable()
        {
            using (var db = new Database())
            {
                // law1 starts with the single row OLD, while the replacement folder holds a free
                // table of the same name and shape whose row is NEW.
                db.Create("law1", "[ID] char(10)", "'OLD'");
                var replacement = db.Folder.File("replacement");
                Directory.CreateDirectory(replacement);
                CreateFreeTable(replacement + "/law1", "[ID] char(10)", "'NEW'");
                // The dictionary's table names are re-read after the tables exist and before any
                // repair object checks TableToRepair.
                db.Dictionary.GetTableNames();

                var repair = db.NewTableRepair();
                repair.TableToRepair = "law1";
                Assert.False(repair.HasErrors);
                // A repair without ReplaceTable keeps the data, so OLD is still read back.
                repair.ExecuteAndDisconnect();
                Assert.Equal("OLD", Rows(db, "SELECT [ID] FROM [law1]").Rows[0][0]);

                repair = db.NewTableRepair();
                repair.TableToRepair = "law1";
                repair.ReplaceTable = true;
                repair.ReplacementTable = replacement + "/law1.adt";
                Assert.False(repair.HasErrors);
                // Passes here because both tables have one char(10) ID column; the second test
                // shows that an integer ID makes this check throw.
                repair.CheckIfTablesMismatched();
                repair.ExecuteAndDisconnect();

                Assert.Equal("NEW", Rows(db, "SELECT [ID] FROM [law1]").Rows[0][0]);
                // After replacement, law1 stays registered in the dictionary and its old data
                // survives as a copy in ALROTemp under the data path. That copy is read by
                // connecting to the folder with Connect(true, folder).
                Assert.True(db.Dictionary.TableInDatabase("law1"));
                db.Connection.Connect(true, db.DataPath + "\\ALROTemp");
                Assert.Equal("OLD", db.Connection.GetDataTable("SELECT [ID] FROM [law1]").Rows[0][0]);

                // A path left after replace is turned off is not used; a replacement's memo goes
                // beside a table that had none; a failed copy puts the table back in the dictionary.
                var newer = db.Folder.File("newer");
                Directory.CreateDirectory(newer);
                CreateFreeTable(newer + "/law1", "[ID] char(10)", "'NEWER'");
                File.WriteAllText(newer + "/law1.adm", "memo");
                repair = db.NewTableRepair();
                repair.TableToRepair = "law1";
                repair.ReplaceTable = true;
                repair.ReplacementTable = newer + "/law1.adt";
                // ReplacementTable keeps the newer path, but with ReplaceTable switched back off
                // the run is an in-place repair, so NEW stays.
                repair.ReplaceTable = false;
                repair.ExecuteAndDisconnect();
                Assert.Equal("NEW", Rows(db, "SELECT [ID] FROM [law1]").Rows[0][0]);
                // The same object with ReplaceTable on again reuses the stored path: NEWER is
                // copied in, and its .adm memo file is placed beside law1.
                repair.ReplaceTable = true;
                repair.ExecuteAndDisconnect();
                Assert.Equal("NEWER", Rows(db, "SELECT [ID] FROM [law1]").Rows[0][0]);
                Assert.Equal("memo", File.ReadAllText(db.DataPath + "\\law1.adm"));
                // With the source file gone, the third run throws OperationFailedException, yet
                // law1 is still listed once the names are re-read.
                File.Delete(newer + "/law1.adt");
                Assert.Throws<OperationFailedException>(() => repair.ExecuteAndDisconnect());
                db.Dictionary.GetTableNames();
                Assert.True(db.Dictionary.TableInDatabase("law1"));
            }
        }

        [Fact]
        public void TableRepair_RefusesMismatchedAndUnknownTables()
        {
            using (var db = new Database())
            {
                db.Create("law1", "[ID] char(10)");
                var replacement = db.Folder.File("other");
                Directory.CreateDirectory(replacement);
                CreateFreeTable(replacement + "/law1", "[ID] integer");
                db.Dictionary.GetTableNames();

                var repair = db.NewTableRepair();
                // "nothing" is not a dictionary table, so HasErrors is set and Execute throws
                // FileNotFoundException.
                repair.TableToRepair = "nothing";
                Assert.True(repair.HasErrors);
                Assert.Throws<FileNotFoundException>(() => repair.Execute());

                // The object is reused; the replacement declares ID as integer against char(10),
                // so the check throws ValidationException.
                repair.TableToRepair = "law1";
                repair.ReplacementTable = replacement + "/law1.adt";
                Assert.Throws<ValidationException>(() => repair.CheckIfTablesMismatched());
            }
        }

        /// <summary>
        /// Builds law1 with rows A and B, whose NULL PK lets the autoinc assign them 1 and 2. It
        /// then writes a free merge table under merge/ with the given columns and rows, and returns
        /// a merge object pointed at both tables.
        /// </summary>
        private static ZalsaLix.Utilities.Legacy.BLL.SharedUtilities.MergeTables PrepareMerge(Database db, string mergeColumns, params string[] mergeRows)
        {
            db.Create("law1", Columns,
                "'A', NULL, 'Ann', '2020-01-01 10:00:00'",
                "'B', NULL, 'Bob', '2020-01-01 10:00:00'");
            // The unique index on PK makes a merged row that carries an existing PK collide; the
            // autoinc-retry test depends on this.
            db.Sql("CREATE UNIQUE INDEX [PKX] ON [law1] ([PK])");
            Directory.CreateDirectory(db.Folder.File("merge"));
            CreateFreeTable(db.Folder.File("merge/law1"), mergeColumns, mergeRows);
            db.Dictionary.GetTableNames();

            var merge = db.NewMergeTables();
            merge.CurrentTable = "law1";
            merge.MergeTable = db.Folder.File("merge/law1.adt");
            return merge;
        }

        [Fact]
        public void Merge_AddsNewAndNewerRecordsByKey()
        {
            using (var db = new Database())
            {
                // Traced: B has a newer timestamp than the current B, A an older one than the
                // current A, and C is new twice. So with MergeModified on, the differences are B,
                // C, C; with it off, only the two new C rows count.
                var merge = PrepareMerge(db, Columns,
                    "'B', 2, 'Bobby', '2021-01-01 10:00:00'",
                    "'A', 1, 'Old Ann', '2019-01-01 10:00:00'",
                    "'C', 3, 'Cy', '2020-01-01 10:00:00'",
                    "'C', 4, 'Cy again', '2020-01-01 10:00:00'");
                merge.MergeModified = true;

                merge.ValidateMergeAndModifiedKey();
                Assert.Equal(new[] { "U_ID" }, merge.Keys);
                Assert.Equal("TIME_STAMP", merge.ModifiedKey);
                merge.CheckIfMismatchedFields();
                merge.CheckIfMismatchedFieldTypes();

                Assert.Equal(new[] { "B", "C", "C" }, merge.GetDifferencesTable().AsEnumerable().Select(r => r.Field<string>("U_ID")));
                merge.MergeModified = false;
                Assert.Equal(new[] { "C", "C" }, merge.GetDifferencesTable().AsEnumerable().Select(r => r.Field<string>("U_ID")));
                merge.MergeModified = true;
                // C is the only U_ID repeated in the merge table; the call with false is expected
                // to return no rows.
                Assert.Equal("C", merge.GetTableOfUniqueIdentifierValuesThatAreDuplicated(true).Rows.Cast<DataRow>().Single()[0]);
                Assert.Empty(merge.GetTableOfUniqueIdentifierValuesThatAreDuplicated(false).Rows);

                merge.Execute();

                // Three records: B updated to Bobby plus both C rows inserted with their own PK
                // values 3 and 4. A keeps Ann, because its merge row is older.
                Assert.Equal(3, merge.RecordsAffected);
                var names = Rows(db, "SELECT [U_ID], [NAME], [PK] FROM [law1] ORDER BY [U_ID], [NAME]");
                Assert.Equal(new[] { "A:Ann:1", "B:Bobby:2", "C:Cy:3", "C:Cy again:4" }, names.AsEnumerable().Select(r => $"{r[0]}:{r[1]}:{r[2]}"));
                Assert.True(File.Exists(db.DataPath + "\\ALROTemp\\law1.adt"));
            }
        }

        [Fact]
        public void Merge_ValidationRefusesMissingKeysAndExtraFields()
        {
            using (var db = new Database())
            {
                // The merge table has NAME and EXTRA but no U_ID, so a requested key NOPE fails,
                // no key is found once the keys are cleared, and the field check names EXTRA.
                var merge = PrepareMerge(db, "[NAME] char(20), [EXTRA] char(5)", "'Zed', 'x'");
                merge.Keys.Add("NOPE");
                Assert.Throws<ValidationException>(() => merge.ValidateMergeAndModifiedKey());
                merge.Keys.Clear();

                Assert.Throws<ValidationException>(() => merge.ValidateMergeAndModifiedKey());
                var ex = Assert.Throws<ValidationException>(() => merge.CheckIfMismatchedFields());
                Assert.Contains("EXTRA", ex.Message);

                // Another merge table is compared anew, so its mismatched type is found.
                Directory.CreateDirectory(db.Folder.File("typed"));
                CreateFreeTable(db.Folder.File("typed/law1"), "[U_ID] char(10), [NAME] integer", "'Z', 1");
                // Pointing at another merge table makes the types be compared anew; NAME is
                // integer there, so the check throws.
                merge.MergeTable = db.Folder.File("typed/law1.adt");
                Assert.Throws<ValidationException>(() => merge.CheckIfMismatchedFieldTypes());

                // Cancelled after the missing fields were added, the table is restored from the backup.
                merge.MergeTable = db.Folder.File("merge/law1.adt");
                merge.Keys.Clear();
                merge.Keys.Add("NAME");
                merge.AddMissingFields = true;
                // The handler cancels from inside a Progress notification once Operation reports
                // adding missing fields. The cancel therefore lands after EXTRA was added, and the
                // test expects law1 without EXTRA afterwards.
                db.Progress.PropertyChanged += (sender, e) =>
                {
                    if (db.Progress.Operation == "Adding missing fields")
                    {
                        db.Progress.CancellationSource.Cancel();
                    }
                };
                Assert.Throws<OperationCanceledException>(() => merge.Execute());
                Assert.DoesNotContain("EXTRA", db.TableInfo.GetFields("law1"));
            }
        }

        [Fact]
        public void Merge_UniqueKeyViolationRetriesWithNewAutoincValuesOnlyOnYes()
        {
            using (var db = new Database())
            {
                // Silent with DefaultResult answers the merge's question without a dialog; finally
                // resets both so later tests see the defaults.
                Globals.Silent = true;
                try
                {
                    // Row D carries PK 1, which collides with A's PK under the unique index PKX.
                    var merge = PrepareMerge(db, Columns, "'D', 1, 'Dee', '2020-01-01 10:00:00'");
                    merge.CheckIfMismatchedFields();
                    ShowMsgBoxEventArgs asked = null;
                    db.Events.GetEvent<ShowMsgBox>().Subscribe(e => asked = e);

                    // Answered No, Execute asks a YesNo question and throws
                    // OperationCanceledException; law1 keeps its two rows and stays in the
                    // dictionary.
                    Globals.DefaultResult = false;
                    Assert.Throws<OperationCanceledException>(() => merge.Execute());
                    Assert.Equal(MessageButtons.YesNo, asked.Buttons);
                    Assert.Equal(2, Rows(db, "SELECT * FROM [law1]").Rows.Count);
                    Assert.True(db.Dictionary.TableInDatabase("law1"));

                    // Answered Yes, the merge is retried with new autoinc values, so D is stored
                    // with PK 3 after A and B.
                    Globals.DefaultResult = true;
                    merge.Execute();
                    Assert.Equal(new[] { "A:1", "B:2", "D:3" }, Rows(db, "SELECT [U_ID], [PK] FROM [law1] ORDER BY [PK]").AsEnumerable().Select(r => $"{r[0]}:{r[1]}"));

                    // A later merge answered No restores the table as it was before that merge.
                    db.Connection.Connect(true, db.Folder.File("merge"));
                    db.Connection.ExecuteNonQuery("INSERT INTO [law1] VALUES ('E', 2, 'Eve', '2020-01-01 10:00:00')");
                    Globals.DefaultResult = false;
                    Assert.Throws<OperationCanceledException>(() => merge.Execute());
                    Assert.Equal(new[] { "A", "B", "D" }, Rows(db, "SELECT [U_ID] FROM [law1] ORDER BY [PK]").AsEnumerable().Select(r => r[0]));
                }
                finally
                {
                    Globals.Silent = false;
                    Globals.DefaultResult = null;
                }
            }
        }
    }
}
