/*
 * Database-neutral contract for a handler: set ConnectionString and Connect, then either fill a
 * table or set, or call CreateCommand before ExecuteNonQuery, ExecuteScalar or ExecuteReader,
 * which all run that stored command.
 */
using System.Data;
using System.Data.Common;

namespace ZalsaLix.Utilities.DataAccess
{
    public interface IDataConnectionHandler
    {
        string ConnectionString { set; }
        bool IsConnected { get; }
        /// <summary>
        /// Returns the string with the user ID and password values replaced by ***.
        /// </summary>
        string GetConnectionString();
        void Connect();
        void Disconnect();
        DataTable GetDataTable(string sqlStatement);
        DataSet GetDataSet(string sqlStatement);
        void CreateCommand(string sqlStatement);
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        int ExecuteNonQuery();
        object ExecuteScalar();
        DbDataReader ExecuteReader(bool schemaOnly = false);
        void DisableTriggers();
        void EnableTriggers();
    }
}
