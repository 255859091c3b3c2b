/*
 * Declares writing records or a DataTable to CSV or to an Excel worksheet. Separate write steps
 * and SaveExcel sit beside combined WriteAndSave forms. Worksheet names default to "Worksheet" and
 * descriptions default to null.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;


namespace ZalsaLix.Utilities.Common.BLL.Interfaces
{
	public interface IExportService
	{
		bool DeleteExisting { get; set; }

		void WriteAndSaveCsv(string path, IEnumerable records);

		void WriteCollectionToExcel<T>(string path, IEnumerable<T> records, string worksheetName = "Worksheet", string description = null);

		void WriteDataTableToExcel(string path, DataTable table, string worksheetName = "Worksheet", string description = null);

		void SaveExcel();

		void WriteAndSaveCollectionToExcel<T>(string path, IEnumerable<T> records, string worksheetName = "Worksheet", string description = null);

		void WriteAndSaveDataTableToExcel(string path, DataTable table, string worksheetName = "Worksheet", string description = null);
	}
}
