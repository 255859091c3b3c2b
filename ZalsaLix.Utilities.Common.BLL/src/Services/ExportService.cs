using System;
using System.Collections;
using System.Collections.Generic;
using ZalsaLix.Utilities.Common.Interfaces;
using CsvHelper;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using OfficeOpenXml;
using OfficeOpenXml.Table;
using System.Data;

namespace ZalsaLix.Utilities.Common.BLL.Services
{
    /// <summary>
    /// Holds one open Excel package across calls. Each Write*ToExcel call adds to it until
    /// SaveExcel, and blocks are placed side by side on a worksheet. The fields are shared mutable
    /// state.
    /// </summary>
    public class ExportService : Interfaces.IExportService
    {
        #region Fields and Properties
        /// <summary>
        /// Only the first package after this is set honours it. InitializeExcelPackage clears it,
        /// so later packages open the existing file and add to it.
        /// </summary>
        public bool DeleteExisting { get; set; } = true;

        private readonly ILoggingService _log;
        private readonly IFileSystem _fileSystem;

        private int _nextColumn = 1;
        private string _prevWorksheet;
        private ExcelPackage _excelPackage;
        #endregion

        #region Constructor
        public ExportService(ILoggingService logger, IFileSystem fileSystem)
        {
            _log = logger;
            _fileSystem = fileSystem;
        }
        #endregion

        #region Methods
        public void WriteAndSaveCsv(string path, IEnumerable records)
        {
            _log.WriteMethod();

            try
            {
                // CreateText replaces any existing file at the path.
                using (TextWriter writer = _fileSystem.File.CreateText(path))
                {
                    using (var csv = new CsvWriter(writer))
                    {
                        csv.WriteRecords(records);
                    }
                }
            }
            catch (Exception ex)
            {
                // GetFullPath resolves against the process working directory, not the injected
                // file system.
                throw new OperationFailedException($@"An error occurred writing the list to the CSV file at: {Path.GetFullPath(path)}", ex);
            }
        }

        private void InitializeExcelPackage(string path)
        {
            // While a package is open, the path argument is ignored and writes go into that
            // package.
            if (_excelPackage != null)
            {
                return;
            }

            if (DeleteExisting && _fileSystem.File.Exists(path))
            {
                _log.Write("File already exists at: " + path + ", and will be deleted.");
                _fileSystem.File.Delete(path);
            }

            // The package opens the file through System.IO. The injected file system only covers
            // the existence check and the delete.
            var fileInfo = new FileInfo(path);
            _excelPackage = new ExcelPackage(fileInfo);

            // Reset DeleteExisting back to false
            DeleteExisting = false;
        }

        private ExcelWorksheet GetWorksheet(string worksheetName)
        {
            // Check if the worksheet already exists
            if (_excelPackage.Workbook.Worksheets == null || !_excelPackage.Workbook.Worksheets.Any(w => w.Name == worksheetName))
            {
                return _excelPackage.Workbook.Worksheets.Add(worksheetName);
            }
            return _excelPackage.Workbook.Worksheets[worksheetName];
        }

        private void WriteDescription(ExcelWorksheet worksheet, string description)
        {
            worksheet.Cells[1, _nextColumn].Value = description;
            worksheet.Cells[1, _nextColumn].Style.Font.Bold = true;
        }

        private bool ShouldColumnHeadersBeWritten(Type type)
        {
            // Headers appear only when the type has two or more settable public properties. A type
            // with one settable property, or a string, gets no header row.
            if (type.GetProperties().Where(p => p.GetSetMethod() != null).Count() > 1)
            {
                return true;
            }
            return false;
        }

        public void WriteCollectionToExcel<T>(string path, IEnumerable<T> records, string worksheetName = "Worksheet", string description = null)
        {
            _log.WriteMethod();

            // If no records exist, don't write anything
            if (records.Count() == 0)
            {
                _log.WriteDebug("No records exist in the collection. Collection will NOT be exported to Excel");
                return;
            }

            InitializeExcelPackage(path);
            var worksheet = GetWorksheet(worksheetName);

            // Let's set our first cells on which to load the list (and column headers)  to 1,1 since no description is being added
            int row = 1;

            // Another worksheet continues after its own last column, with one spare column, or
            // at the first column when it is new
            if (_prevWorksheet != worksheetName)
            {
                _nextColumn = worksheet.Dimension == null ? 1 : worksheet.Dimension.End.Column + 2;
            }

            // If a valid description is being supplied, add it the the appropriate cell (A1) and move our starting cells to A3
            if (!string.IsNullOrWhiteSpace(description))
            {
                WriteDescription(worksheet, description);
                row = 3;
            }

            // Columns come from the runtime type of the first record, so every record is taken to
            // have that shape.
            var type = records.First().GetType();

            var includeHeaders = ShouldColumnHeadersBeWritten(type);

            // Get the PropertyInfo collection to loop through and find fields which should be skipped in the export loop
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                        .Where(p => p.PropertyType != typeof(ICommand) && !p.GetCustomAttributes(typeof(HideProperty), true).Any(attribute => (attribute as HideProperty).Hide))
                                        .ToArray();

            // Write to our workbook range object
            worksheet.Cells[row, _nextColumn]
                .LoadFromCollection(
                records,
                includeHeaders,
                TableStyles.Medium9,
                BindingFlags.Instance | BindingFlags.Public,
                properties
                );

            // AutoFit the columns being added
            worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();

            // The next block starts after the sheet's last column, with one spare column for spacing
            _nextColumn = worksheet.Dimension.End.Column + 2;
            _prevWorksheet = worksheetName;
        }

        public void WriteDataTableToExcel(string path, DataTable table, string worksheetName = "Worksheet", string description = null)
        {
            // An empty table is still written, as a header row.
            _log.WriteMethod();

            InitializeExcelPackage(path);

            // Get a unique counter name for the new data table: the first "Table" + n that the
            // workbook does not hold yet, as a collection's tables and an earlier file's are named
            // the same way
            var tableNum = 1;
            while (_excelPackage.Workbook.Worksheets.SelectMany(w => w.Tables).Any(t => string.Equals(t.Name, "Table" + tableNum, StringComparison.OrdinalIgnoreCase)))
            {
                tableNum++;
            }
            table.TableName = "Table" + tableNum;
            var worksheet = GetWorksheet(worksheetName);

            var row = 1;

            // Another worksheet continues after its own last column, with one spare column, or
            // at the first column when it is new
            if (_prevWorksheet != worksheetName)
            {
                _nextColumn = worksheet.Dimension == null ? 1 : worksheet.Dimension.End.Column + 2;
            }

            // If a valid description is being supplied, add it the the appropriate cell (A1) and move our starting cells to A3
            if (!string.IsNullOrWhiteSpace(description))
            {
                WriteDescription(worksheet, description);
                row = 3;
            }

            // Write to our workbook range object
            worksheet.Cells[row, _nextColumn]
                .LoadFromDataTable(
                table,
                true,
                TableStyles.Medium9
                );
            
            // AutoFit the columns being added
            worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();

            // The next block starts after the sheet's last column, with one spare column for spacing
            _nextColumn = worksheet.Dimension.End.Column + 2;
            _prevWorksheet = worksheetName;
        }

        public void SaveExcel()
        {
            _log.WriteMethod();
            // Requires an open package. Calling this before any write finds _excelPackage null.
            _excelPackage.Save();
            _excelPackage.Dispose();
            // Clearing the field makes the next write open a new package. Because DeleteExisting
            // is now false, that package builds on the saved file.
            _excelPackage = null;
        }

        /// <summary>
        /// Drops the package of a failed write or save, so the next write opens the path it is
        /// given and starts its worksheet at the first column.
        /// </summary>
        private void DiscardExcelPackage()
        {
            _excelPackage?.Dispose();
            _excelPackage = null;
            _prevWorksheet = null;
        }

        public void WriteAndSaveCollectionToExcel<T>(string path, IEnumerable<T> records, string worksheetName = "Worksheet", string description = null)
        {
            try
            {
                WriteCollectionToExcel(path, records, worksheetName, description);

                // Only save if we wrote to the excel package
                if(_excelPackage != null)
                {
                    SaveExcel();
                }
                
            }
            catch(Exception ex)
            {
                DiscardExcelPackage();
                throw new OperationFailedException($@"An error occurred writing the collection to the Excel file at: {Path.GetFullPath(path)}", ex);
            }
        }

        public void WriteAndSaveDataTableToExcel(string path, DataTable table, string worksheetName = "Worksheet", string description = null)
        {
            try
            {
                WriteDataTableToExcel(path, table, worksheetName, description);

                // Only save if we wrote to the excel package
                if (_excelPackage != null)
                {
                    SaveExcel();
                }
            }
            catch (Exception ex)
            {
                DiscardExcelPackage();
                throw new OperationFailedException($@"An error occurred writing the data table to the Excel file at: {Path.GetFullPath(path)}", ex);
            }
        }
        #endregion
    }
}
