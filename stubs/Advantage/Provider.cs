// Stand-in for the Advantage .NET data provider (Advantage.Data.Provider), which is not served
// here: the types and members the project calls. The work over SQLite comes with the ADS stand-in
// issue; until then every call that would reach a database throws NotSupportedException.
using System;
using System.Data;
using System.Data.Common;

namespace Advantage.Data.Provider
{
    public class AdsException : DbException
    {
        public AdsException()
        {
        }

        public AdsException(string message, int number) : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }

    public class AdsConnection : IDisposable
    {
        public AdsConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }
        public ConnectionState State { get; private set; }
        public bool IsDictionaryConn => throw new NotSupportedException();
        public string ServerType => throw new NotSupportedException();
        public string Database => throw new NotSupportedException();
        public IntPtr ConnectionHandle => throw new NotSupportedException();
        public void Open() => throw new NotSupportedException();
        public void Close() => State = ConnectionState.Closed;
        public void CloseCachedTables() => throw new NotSupportedException();
        public IDbTransaction BeginTransaction() => throw new NotSupportedException();
        public static void FlushConnectionPool() => throw new NotSupportedException();
        public void Dispose() => Close();
    }

    public class AdsCommand : IDisposable
    {
        public AdsCommand()
        {
        }

        public AdsCommand(string commandText, AdsConnection connection)
        {
        }

        public int CommandTimeout { get; set; }
        public int ExecuteNonQuery() => throw new NotSupportedException();
        public object ExecuteScalar() => throw new NotSupportedException();
        public DbDataReader ExecuteReader() => throw new NotSupportedException();
        public DbDataReader ExecuteReader(CommandBehavior behavior) => throw new NotSupportedException();
        public AdsExtendedReader ExecuteExtendedReader() => throw new NotSupportedException();
        public AdsExtendedReader ExecuteExtendedReader(CommandBehavior behavior) => throw new NotSupportedException();
        public void VerifySQL(string sql) => throw new NotSupportedException();
        public void Dispose()
        {
        }
    }

    public class AdsExtendedReader
    {
        public enum FilterOption
        {
            IgnoreFilters,
            RespectFilters
        }

        public int GetRecordCount(FilterOption filterOption) => throw new NotSupportedException();
        public void CopyTable(FilterOption filterOption, string destinationTable) => throw new NotSupportedException();
    }

    public class AdsDataAdapter : IDisposable
    {
        public AdsDataAdapter(string selectCommandText, AdsConnection connection)
        {
        }

        public int Fill(DataTable dataTable) => throw new NotSupportedException();
        public int Fill(DataSet dataSet) => throw new NotSupportedException();
        public void Dispose()
        {
        }
    }
}

namespace AdvantageClientEngine
{
    public static class ACE
    {
        public const uint AE_SUCCESS = 0;
        public const ushort ADS_DEFAULT = 0;
        public const ushort ADS_ADT = 3;
        public const ushort ADS_ANSI = 1;
        public const ushort ADS_COMPATIBLE_LOCKING = 0;
        public const ushort ADS_IGNORERIGHTS = 1;

        public static uint AdsDisableAutoIncEnforcement(IntPtr hConnect) => throw new NotSupportedException();
        public static uint AdsEnableAutoIncEnforcement(IntPtr hConnect) => throw new NotSupportedException();
        public static uint AdsOpenTable(IntPtr hConnect, string pucName, string pucAlias, ushort usTableType, ushort usCharType, ushort usLockType, ushort usCheckRights, uint ulOptions, out IntPtr phTable) => throw new NotSupportedException();
        public static uint AdsDDFreeTable(string pucTableName, string pucPassword) => throw new NotSupportedException();
        public static uint AdsGetFieldDecimals(IntPtr hTable, string pucFldName, out ushort pusDecimals) => throw new NotSupportedException();
    }
}
