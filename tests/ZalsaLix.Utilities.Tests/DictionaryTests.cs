/*
 * Exercises the dictionary, table-info and comparison services against a real dictionary built by
 * Database, each test in its own Database. CreateFreeTable makes a table outside the dictionary by
 * switching the connection wrapper to a plain folder. Tests then add such tables to the
 * dictionary, remove them and add them again. They follow AddTable and RemoveTable through the
 * recovery cases named by their error numbers, read fields and record counts by table name and by
 * file path, and compare two tables field by field.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Advantage.Data.Provider;
using Xunit;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;

namespace ZalsaLix.Utilities.Tests
{
    public class DictionaryTests
    {
        private static void CreateFreeTable(Database db, string folder, string table)
        {
            // Connect(true, folder) opens a free-table connection on the folder rather than the
            // dictionary, so the table is a loose .adt file with one row whose AMOUNT is 1.25.
            Directory.CreateDirectory(folder);
            db.Connection.Connect(true, folder);
            db.Connection.ExecuteNonQuery($"CREATE TABLE [{table}] ([U_ID] char(10), [AMOUNT] numeric(10,2))");
            db.Connection.ExecuteNonQuery($"INSERT INTO [{table}] VALUES ('A', 1.25)");
        }

        [Fact]
        public void Dictionary_ListsTablesAndAddsAndRemovesThem()
        {
            using (var db = new Database())
            {
                db.Create("law1", "[ID] char(10)");
                CreateFreeTable(db, db.DataPath + "\\Accounting", "Ledger");
                var notified = 0;
                db.Events.GetEvent<NotifyNewTableCollection>().Subscribe(() => notified++);

                // GetTableNames lists only dictionary tables, so the free Ledger is absent. The
                // counter shows one NotifyNewTableCollection event for the load.
                db.Dictionary.GetTableNames();
                Assert.Equal(new[] { "law1" }, db.Dictionary.Tables.Select(t => t.Name));
                Assert.Equal(1, notified);

                db.Dictionary.AddTable(db.DataPath + "\\Accounting\\Ledger.adt");
                // A table added from the Accounting subfolder is flagged IsAccountingTable.
                Assert.True(db.Dictionary.Tables.Single(t => t.Name == "Ledger").IsAccountingTable);
                // TableInDatabase matches names without regard to case ("ledger" finds "Ledger")
                // and also accepts the table's full .adt path.
                Assert.True(db.Dictionary.TableInDatabase("ledger"));
                Assert.True(db.Dictionary.TableInDatabase(db.DataPath + "\\Accounting\\Ledger.adt"));
                db.Connection.Connect();
                // Once added, the table's data is read through the dictionary connection by its
                // name alone.
                Assert.Equal(1.25m, db.Connection.ExecuteScalar("SELECT [AMOUNT] FROM [Ledger]"));

                // RemoveTable drops the entry from Tables at once. The reload below confirms the
                // dictionary itself no longer holds it.
                db.Dictionary.RemoveTable("Ledger");
                Assert.DoesNotContain(db.Dictionary.Tables, t => t.Name == "Ledger");
                db.Dictionary.GetTableNames();
                Assert.False(db.Dictionary.TableInDatabase("Ledger"));
                // Removed from the dictionary only: the file stays and is free again.
                Assert.True(File.Exists(db.DataPath + "\\Accounting\\Ledger.adt"));
                // Re-adding the freed file succeeds, so removal leaves nothing that blocks a
                // second add.
                db.Dictionary.AddTable(db.DataPath + "\\Accounting\\Ledger.adt");
                Assert.True(db.Dictionary.TableInDatabase("Ledger"));
            }
        }

        [Fact]
        public void Dictionary_RecoversFromNotInDictionaryBoundAndIndexErrors()
        {
            using (var db = new Database())
            {
                db.Create("law1", "[ID] char(10)");
                db.Dictionary.GetTableNames();

                // 5132: removing a table the dictionary does not hold frees its file instead.
                CreateFreeTable(db, db.DataPath, "loose");
                // No assertion follows; the step passes only if RemoveTable does not throw for a
                // table outside the dictionary.
                db.Dictionary.RemoveTable("loose");

                // 5130: a table still bound to another dictionary is freed, then added.
                var otherPath = db.Folder.File("other");
                Directory.CreateDirectory(otherPath);
                using (var other = new AdsConnection("Data Source=" + otherPath))
                {
                    other.Open();
                    new AdsCommand("CREATE DATABASE [" + otherPath + "/abacus.add] PASSWORD 'pw'", other).ExecuteNonQuery();
                }
                // The first connection opened the bare folder to create the dictionary. This one
                // logs into it, so CREATE TABLE puts the table inside it.
                using (var other = new AdsConnection("Data Source=" + otherPath + "/abacus.add; User ID=AdsSys; Password=pw"))
                {
                    other.Open();
                    new AdsCommand("CREATE TABLE [bound] ([ID] char(10))", other).ExecuteNonQuery();
                }
                File.Copy(otherPath + "/bound.adt", db.TablePath("bound"));
                db.Dictionary.AddTable(db.TablePath("bound"));
                Assert.True(db.Dictionary.TableInDatabase("bound"));

                // A damaged index file beside the table is deleted, then the table is added.
                File.WriteAllText(db.DataPath + "\\loose.adi", "damaged");
                db.Dictionary.AddTable(db.TablePath("loose"));
                Assert.True(db.Dictionary.TableInDatabase("loose"));
                Assert.False(File.Exists(db.DataPath + "\\loose.adi"));

                // Adding a table already in the dictionary reintegrates it.
                db.Dictionary.AddTable(db.TablePath("law1"));
                Assert.True(db.Dictionary.TableInDatabase("law1"));

                // 7008: a file that cannot be opened is retried once after a flush, then reported.
                File.WriteAllText(db.TablePath("broken"), "not a table");
                // The provider's error number is carried on DataAccessException.Number, and the
                // file that failed is not left in the dictionary.
                var ex = Assert.Throws<DataAccessException>(() => db.Dictionary.AddTable(db.TablePath("broken")));
                Assert.Equal(7008, ex.Number);
                Assert.False(db.Dictionary.TableInDatabase("broken"));
            }
        }

        [Fact]
        public void TableInfo_FieldsExtendedFieldsCountsAndContents()
        {
            using (var db = new Database())
            {
                // Each row string is the body of a VALUES list, so these two INSERTs give law3 two
                // records.
                db.Create("law3", "[CASENUM] char(10), [FEE] numeric(12,3), [ENTRY] integer, [NOTES] memo", "'100', 1.5, 1, 'x'", "'200', 2.5, 2, 'y'");
                CreateFreeTable(db, db.DataPath + "\\free", "Other");

                Assert.Equal(new List<string> { "CASENUM", "FEE", "ENTRY", "NOTES" }, db.TableInfo.GetFields("law3"));

                var fields = db.TableInfo.GetExtendedFieldsList("law3");
                // Each field reads as type, size and decimals: integer reports size 4, memo 9, and
                // only numeric(12,3) has decimals.
                Assert.Equal(new[] { "char:10:0", "numeric:12:3", "integer:4:0", "memo:9:0" }, fields.Select(f => $"{f.Type}:{f.Size}:{f.Decimals}"));
                // Ordinals count from zero, so ENTRY, the third column, is 2.
                Assert.Equal(2, fields.Single(f => f.Name == "ENTRY").Ordinal);
                // Lookup by name ignores case: LAW3 gives the same fields.
                Assert.Equal(fields.Select(f => f.Name), db.TableInfo.GetExtendedFieldsList("LAW3").Select(f => f.Name));

                // A full path reads a free table's fields without adding it to the dictionary.
                var freeFields = db.TableInfo.GetExtendedFieldsList(db.DataPath + "\\free\\Other.adt");
                Assert.Equal(2, freeFields.Single(f => f.Name == "AMOUNT").Decimals);

                Assert.Equal(2, db.TableInfo.GetRecordCount("law3"));
                Assert.Equal(1, db.TableInfo.GetRecordCount(db.DataPath + "\\free\\Other.adt", true));

                db.TableInfo.AddFields("law3", new Dictionary<string, string> { { "ADDED", "char(5)" }, { "MORE", "integer" } });
                // The four original fields are followed by the two added ones, so skipping three
                // leaves NOTES, ADDED, MORE.
                Assert.Equal(new[] { "NOTES", "ADDED", "MORE" }, db.TableInfo.GetFields("law3").Skip(3));

                var contents = db.TableInfo.GetTableContents("SELECT TOP 1 [CASENUM] FROM [law3] ORDER BY [ENTRY] DESC");
                Assert.Equal("200", contents.Rows.Cast<System.Data.DataRow>().Single()[0]);
                // Whether the query succeeds or throws, Progress is not left indeterminate
                // afterwards.
                Assert.False(db.Progress.IsIndeterminate);

                Assert.Throws<DataAccessException>(() => db.TableInfo.GetTableContents("SELECT [NOPE] FROM [law3]"));
                Assert.False(db.Progress.IsIndeterminate);
            }
        }

        [Fact]
        public void TableComparison_ReportsDifferencesAndAddsMissingFields()
        {
            using (var db = new Database())
            {
                db.Create("master", "[A] char(5), [B] integer, [C] char(5), [D] double");
                db.Create("second", "[B] integer, [A] char(5), [C] integer, [E] char(3)");

                // CompareStructures returns false once any difference is found, and it fills four
                // lists. D is only in master, and E is only in second (keyed by name). C is char
                // in one table and integer in the other. A and B sit at swapped ordinals, which
                // are sorted here because their order is not part of the check.
                Assert.False(db.TableComparison.CompareStructures("master", "second"));
                Assert.Equal(new[] { "D" }, db.TableComparison.FieldsNotInSecondary);
                Assert.Equal(new[] { "E" }, db.TableComparison.FieldsNotInMaster.Keys);
                Assert.Equal("C", db.TableComparison.FieldsDifferentType.Single().Item1);
                Assert.Equal(new[] { "A", "B" }, db.TableComparison.FieldsDifferentOrdinal.Select(f => f.Item1).OrderBy(f => f));

                // The target table comes first and the source second, so fields missing from
                // second are added from master and D appears.
                db.TableComparison.AddMissingFields("second", "master");
                Assert.Contains("D", db.TableInfo.GetFields("second"));
            }
        }
    }
}
