/*
 * Checks ExportService's CSV and Excel output by writing into a TempFolder and reading the files
 * back, CSV as text lines and workbooks through EPPlus's ExcelPackage. The Excel test passes
 * several collections and a DataTable through one service instance before a single SaveExcel,
 * which shows how blocks are laid out on a sheet across calls. A second instance shows that a
 * failed save does not stop the next one. Write failures in either format surface as
 * OperationFailedException naming the path.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Abstractions;
using OfficeOpenXml;
using Xunit;
using ZalsaLix.Utilities.Common.BLL;
using ZalsaLix.Utilities.Common.BLL.Services;

namespace ZalsaLix.Utilities.Tests
{
    public class ExportServiceTests
    {
        public class Row
        {
            public string Code { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// The CSV still writes Secret (header Code,Count,Secret), while the Excel block leaves
            /// no Secret header in row 3.
            /// </summary>
            [HideProperty(true)]
            public string Secret { get; set; }
        }

        /// <summary>
        /// A type with one property; its Excel block is written without a header row.
        /// </summary>
        public class Single
        {
            public string Value { get; set; }
        }

        [Fact]
        public void WriteAndSaveCsv_WritesHeaderAndRecords()
        {
            using (var folder = new TempFolder())
            {
                var path = folder.File("rows.csv");
                new ExportService(folder.Log, new FileSystem()).WriteAndSaveCsv(path, new[] { new Row { Code = "A", Count = 2, Secret = "s" } });

                // The header is the property names in declared order, followed by one line per
                // record.
                Assert.Equal(new[] { "Code,Count,Secret", "A,2,s" }, File.ReadAllLines(path));
            }
        }

        [Fact]
        public void WriteAndSaveCsv_FailureIsOperationFailed()
        {
            using (var folder = new TempFolder())
            {
                // The missing subfolder is never created, so the write fails and the exception
                // message names the path.
                var path = Path.Combine(folder.Path, "missing", "rows.csv");
                var ex = Assert.Throws<OperationFailedException>(() => new ExportService(folder.Log, new FileSystem()).WriteAndSaveCsv(path, new[] { new Row() }));
                Assert.Contains(path, ex.Message);
            }
        }

        [Fact]
        public void Excel_BlocksSitSideBySideWithHeaderAndHiddenPropertyRules()
        {
            using (var folder = new TempFolder())
            {
                var path = folder.File("report.xlsx");
                // The file exists but is not a workbook; the reads at the end succeed, so the save
                // replaces it.
                File.WriteAllText(path, "not a workbook");
                var export = new ExportService(folder.Log, new FileSystem());

                // The title goes in row 1, headers in row 3 and records from row 4, so B, the
                // second record, lands in row 5.
                export.WriteCollectionToExcel(path, new List<Row> { new Row { Code = "A", Count = 1 }, new Row { Code = "B", Count = 2 } }, "Codes", "Codes in use");
                export.WriteCollectionToExcel(path, new List<Single> { new Single { Value = "x" } }, "Codes");
                // Row blocks take two columns, since Secret gets none, and each block is followed
                // by one spare column. That puts A and B in columns 1 and 2, x in 4, C in 6 and 7,
                // and y in 9. By that count the empty list here takes no columns.
                export.WriteCollectionToExcel(path, new List<Row>(), "Codes");
                export.WriteCollectionToExcel(path, new List<Row> { new Row { Code = "C" } }, "Codes");
                var table = new DataTable();
                table.Columns.Add("Name");
                table.Rows.Add("law1");
                export.WriteDataTableToExcel(path, table, "Tables");
                export.WriteCollectionToExcel(path, new List<Single> { new Single { Value = "y" } }, "Codes");
                // All sheets and blocks written above reach the file together on this one save.
                export.SaveExcel();

                // After a save that failed, the next save writes the path it is given.
                var tablesPath = folder.File("tables.xlsx");
                var retried = new ExportService(folder.Log, new FileSystem());
                // WriteAndSaveDataTableToExcel writes and saves in one call. The first call fails
                // on a missing folder, and the same instance then saves to a valid path.
                Assert.Throws<OperationFailedException>(() => retried.WriteAndSaveDataTableToExcel(folder.File("missing/tables.xlsx"), table, "Tables"));
                retried.WriteAndSaveDataTableToExcel(tablesPath, table, "Tables");

                using (var package = new ExcelPackage(new FileInfo(path)))
                {
                    var codes = package.Workbook.Worksheets["Codes"];
                    Assert.Equal("Codes in use", codes.Cells[1, 1].Value);
                    Assert.Equal("Code", codes.Cells[3, 1].Value);
                    Assert.Equal("Count", codes.Cells[3, 2].Value);
                    Assert.Null(codes.Cells[3, 3].Value);
                    Assert.Equal("B", codes.Cells[5, 1].Value);
                    // The one-property block has no header row and starts after one spare column.
                    Assert.Equal("x", codes.Cells[1, 4].Value);
                    Assert.Equal("Code", codes.Cells[1, 6].Value);
                    // Back on Codes after Tables, the block goes after Codes' last column.
                    Assert.Equal("y", codes.Cells[1, 9].Value);
                    Assert.Equal("law1", package.Workbook.Worksheets["Tables"].Cells[2, 1].Value);
                }

                using (var package = new ExcelPackage(new FileInfo(tablesPath)))
                {
                    var tables = package.Workbook.Worksheets["Tables"];
                    // A DataTable block puts its column names in row 1, directly above the data.
                    Assert.Equal("Name", tables.Cells[1, 1].Value);
                    Assert.Equal("law1", tables.Cells[2, 1].Value);
                }
            }
        }
    }
}
