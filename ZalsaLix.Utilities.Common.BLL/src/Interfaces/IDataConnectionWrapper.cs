/*
 * Declares a disposable wrapper over a database connection. It runs SQL text and returns tables,
 * data sets, readers, scalars or affected-row counts. It also exposes switches for automatic
 * transactions, backup skipping and triggers.
 */
using System;
using System.Data;
using System.Data.Common;


namespace ZalsaLix.Utilities.Common.BLL.Interfaces
{
	public interface IDataConnectionWrapper : IDisposable
	{
		bool AutoTransaction { get; set; }
		bool SkipAutoBackup { get; set; }
		string DataPath { get; }

		bool IsConnected { get; }

		void Disconnect();

		DataTable GetDataTable(string sqlStatement);

		DataSet GetDataSet(string sqlStatement);

		void DisableTriggers();

		void EnableTriggers();

		DbDataReader ExecuteReader(string sqlStatement, bool hideQuery = false, bool schemaOnly = false);

		object ExecuteScalar(string sqlStatement, bool hideQuery = false);

		int ExecuteNonQuery(string sqlStatement);

		int ExecuteNonQuery(string sqlStatement, bool hideQuery);
	}
}
