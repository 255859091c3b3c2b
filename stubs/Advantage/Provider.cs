// Stand-in for the Advantage .NET data provider (Advantage.Data.Provider), which is not served
// here: a small working replacement, ADO.NET-shaped, with only the members this project calls.
// SQLite does the work through Mono's own Mono.Data.Sqlite. Files are kept as ADS keeps them: a
// table is <folder>/<name>.adt (a SQLite database holding that one table), a data dictionary is
// <folder>/abacus.add (a SQLite database listing its tables, its one user and its connections).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace Advantage.Data.Provider
{
    /// <summary>
    /// Error numbers the stand-in raises, as ADS numbers them.
    /// </summary>
    internal static class AdsError
    {
        public const int TableBoundToDictionary = 5130;
        public const int NotInDictionary = 5132;
        public const int DictionaryExists = 5128;
        public const int ConnectionFailed = 6420;
        public const int CannotOpen = 7008;
        public const int IndexError = 7022;
        public const int FileNotFound = 7041;
        public const int UniqueKeyViolation = 7057;
        public const int LoginRefused = 7078;
        public const int SqlError = 7200;
        public const int Cancelled = 7209;
    }

    public class AdsException : DbException
    {
        public AdsException()
        {
        }

        public AdsException(string message, int number, Exception inner = null) : base("Error " + number + ": " + message, inner)
        {
            Number = number;
        }

        public int Number { get; }

        internal static AdsException From(SqliteException e)
        {
            switch (e.ErrorCode)
            {
                case SQLiteErrorCode.Constraint when e.Message.Contains("UNIQUE"):
                    return new AdsException("The insertion or update of a record would violate a unique key. " + e.Message, AdsError.UniqueKeyViolation, e);
                case SQLiteErrorCode.Busy:
                case SQLiteErrorCode.Locked:
                case SQLiteErrorCode.CantOpen:
                case SQLiteErrorCode.NotADatabase:
                case SQLiteErrorCode.Corrupt:
                    return new AdsException("The table could not be opened. " + e.Message, AdsError.CannotOpen, e);
                case SQLiteErrorCode.Interrupt:
                    return new AdsException("The statement was cancelled.", AdsError.Cancelled, e);
                default:
                    return new AdsException("AQE error: " + e.Message, AdsError.SqlError, e);
            }
        }
    }

    public partial class AdsConnection : DbConnection
    {
        private string _connectionString;
        private string _dataSource;
        private ConnectionState _state = ConnectionState.Closed;

        public AdsConnection()
        {
        }

        public AdsConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                _connectionString = value;
                var builder = new DbConnectionStringBuilder { ConnectionString = value };
                string Get(string key) => builder.TryGetValue(key, out var v) ? v?.ToString() : null;
                _dataSource = Get("Data Source");
                UserId = Get("User ID");
                Password = Get("Password");
                ServerTypes = Get("ServerType") ?? "REMOTE";
                TrimTrailingSpaces = string.Equals(Get("TrimTrailingSpaces"), "TRUE", StringComparison.OrdinalIgnoreCase);
            }
        }

        public override string DataSource => _dataSource;

        /// <summary>
        /// The data source as given: the dictionary file, or the folder of free tables.
        /// </summary>
        public override string Database => DataSource;

        public override string ServerVersion => "SQLite " + (_sqlite?.ServerVersion ?? "");

        public override ConnectionState State => _state;

        public bool IsDictionaryConn => DataSource != null && DataSource.EndsWith(".add", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The first server type the connection string allows.
        /// </summary>
        public string ServerType => ServerTypes.Split('|')[0].Trim().ToUpperInvariant();

        public IntPtr ConnectionHandle { get; private set; }

        private string UserId { get; set; }

        private string Password { get; set; }

        private string ServerTypes { get; set; }

        /// <summary>
        /// Whether text is read without the trailing spaces that pad char fields.
        /// </summary>
        private bool TrimTrailingSpaces { get; set; }

        public override void Open()
        {
            if (_state == ConnectionState.Open)
            {
                return;
            }

            OpenEngine();
            _state = ConnectionState.Open;
        }

        public override void Close()
        {
            if (_state != ConnectionState.Open)
            {
                return;
            }

            CloseEngine();
            _state = ConnectionState.Closed;
        }

        /// <summary>
        /// Forgets the tables this connection has opened, as the server's table cache would.
        /// </summary>
        public void CloseCachedTables()
        {
            ForgetOpenTables();
        }

        /// <summary>
        /// The stand-in keeps no pool of connections, so there is nothing to flush.
        /// </summary>
        public static void FlushConnectionPool()
        {
        }

        public new AdsTransaction BeginTransaction()
        {
            return (AdsTransaction)BeginDbTransaction(IsolationLevel.Unspecified);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new AdsTransaction(this, StartTransaction());
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbCommand CreateDbCommand()
        {
            return new AdsCommand(null, this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }
    }

    public class AdsTransaction : DbTransaction
    {
        private readonly AdsConnection _connection;
        private readonly SqliteTransaction _transaction;

        internal AdsTransaction(AdsConnection connection, SqliteTransaction transaction)
        {
            _connection = connection;
            _transaction = transaction;
        }

        public override IsolationLevel IsolationLevel => _transaction.IsolationLevel;

        protected override DbConnection DbConnection => _connection;

        public override void Commit()
        {
            _transaction.Commit();
            _connection.EndTransaction();
        }

        public override void Rollback()
        {
            _transaction.Rollback();
            _connection.EndTransaction();
        }
    }

    public class AdsCommand : DbCommand
    {
        private readonly DbParameterCollection _parameters = new SqliteCommand().Parameters;

        public AdsCommand()
        {
        }

        public AdsCommand(string commandText, AdsConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public override string CommandText { get; set; }

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new AdsConnection Connection { get; set; }

        /// <summary>
        /// The values of the statement's :name placeholders, bound when the command runs.
        /// </summary>
        public new List<AdsParameter> Parameters { get; } = new List<AdsParameter>();

        protected override DbConnection DbConnection
        {
            get => Connection;
            set => Connection = (AdsConnection)value;
        }

        /// <summary>
        /// Parameters added through the base DbCommand.Parameters or CreateParameter go into this
        /// separate SQLite collection, which Run never binds; only the list in the public
        /// Parameters property reaches the statement, whereas a real ADO.NET command binds the one
        /// collection both routes share.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection => _parameters;

        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel()
        {
            Connection?.Cancel();
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return new SqliteParameter();
        }

        private AdsResult Run()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("The command has no open connection.");
            }
            return Connection.Execute(CommandText, Parameters);
        }

        public override int ExecuteNonQuery()
        {
            return Run().RowsAffected;
        }

        public override object ExecuteScalar()
        {
            var result = Run();
            return result.Table != null && result.Table.Rows.Count > 0 && result.Table.Columns.Count > 0 ? result.Table.Rows[0][0] : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new AdsDataReader(Run(), behavior.HasFlag(CommandBehavior.SchemaOnly));
        }

        public AdsExtendedReader ExecuteExtendedReader()
        {
            return ExecuteExtendedReader(CommandBehavior.Default);
        }

        public AdsExtendedReader ExecuteExtendedReader(CommandBehavior behavior)
        {
            return new AdsExtendedReader(Run(), behavior.HasFlag(CommandBehavior.SchemaOnly));
        }

        /// <summary>
        /// Prepares the statement without running it; a statement that cannot run throws.
        /// </summary>
        public void VerifySQL(string sql)
        {
            Connection.Verify(sql);
        }
    }

    public class AdsParameter
    {
        public AdsParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; }

        public object Value { get; }
    }

    /// <summary>
    /// A reader over the rows the statement returned, read in full when it ran.
    /// </summary>
    public class AdsDataReader : DbDataReader
    {
        private readonly DataTableReader _reader;

        internal AdsDataReader(AdsResult result, bool schemaOnly)
        {
            Result = result;
            var table = result.Table ?? new DataTable();
            _reader = (schemaOnly ? table.Clone() : table).CreateDataReader();
        }

        internal AdsResult Result { get; }

        public override DataTable GetSchemaTable()
        {
            var schema = new DataTable("SchemaTable");
            schema.Columns.Add("ColumnName", typeof(string));
            schema.Columns.Add("ColumnOrdinal", typeof(int));
            schema.Columns.Add("ColumnSize", typeof(int));
            schema.Columns.Add("NumericScale", typeof(int));
            schema.Columns.Add("DataType", typeof(Type));
            schema.Columns.Add("ProviderTypeName", typeof(string));
            schema.Columns.Add("AllowDBNull", typeof(bool));
            for (var i = 0; i < Result.Columns.Count; i++)
            {
                var column = Result.Columns[i];
                schema.Rows.Add(column.Name, i, column.Size, column.Decimals, GetFieldType(i), column.TypeName, true);
            }
            return schema;
        }

        public override object this[int ordinal] => _reader[ordinal];
        public override object this[string name] => _reader[name];
        public override int Depth => _reader.Depth;
        public override int FieldCount => _reader.FieldCount;
        public override bool HasRows => _reader.HasRows;
        public override bool IsClosed => _reader.IsClosed;
        public override int RecordsAffected => Result.RowsAffected;
        public override bool GetBoolean(int ordinal) => _reader.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _reader.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _reader.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => Result.Columns[ordinal].TypeName;
        public override DateTime GetDateTime(int ordinal) => _reader.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _reader.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _reader.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => _reader.GetEnumerator();
        public override Type GetFieldType(int ordinal) => _reader.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => _reader.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _reader.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _reader.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _reader.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _reader.GetInt64(ordinal);
        public override string GetName(int ordinal) => Result.Columns[ordinal].Name;
        public override int GetOrdinal(string name) => _reader.GetOrdinal(name);
        public override string GetString(int ordinal) => _reader.GetString(ordinal);
        public override object GetValue(int ordinal) => _reader.GetValue(ordinal);
        public override int GetValues(object[] values) => _reader.GetValues(values);
        public override bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);
        public override bool NextResult() => _reader.NextResult();
        public override bool Read() => _reader.Read();
        public override void Close() => _reader.Close();
    }

    public class AdsExtendedReader : AdsDataReader
    {
        public enum FilterOption
        {
            IgnoreFilters,
            RespectFilters
        }

        internal AdsExtendedReader(AdsResult result, bool schemaOnly) : base(result, schemaOnly)
        {
        }

        /// <summary>
        /// The number of records the statement returned; the stand-in sets no filters.
        /// </summary>
        public int GetRecordCount(FilterOption filterOption)
        {
            return Result.Table?.Rows.Count ?? 0;
        }

        /// <summary>
        /// Copies the table the statement read, with its memo file, to destinationTable (.adt is
        /// added). The copy is a free table.
        /// </summary>
        public void CopyTable(FilterOption filterOption, string destinationTable)
        {
            if (Result.SourceFile == null)
            {
                throw new AdsException("The statement did not read a table to copy.", AdsError.SqlError);
            }

            var destination = AdsPaths.ToLocal(destinationTable);
            if (!destination.EndsWith(".adt", StringComparison.OrdinalIgnoreCase))
            {
                destination += ".adt";
            }

            // The stub copies the whole source file and ignores filterOption, so rows the
            // statement's WHERE left out are copied too; the Advantage reader's copy with
            // RespectFilters keeps only the records the cursor shows.
            File.Copy(Result.SourceFile, destination, true);
            var memo = AdsPaths.FindFile(Path.ChangeExtension(Result.SourceFile, ".adm"));
            if (memo != null)
            {
                File.Copy(memo, Path.ChangeExtension(destination, ".adm"), true);
            }
            AdsTableFile.SetBinding(destination, null);
        }
    }

    public class AdsDataAdapter : IDisposable
    {
        private readonly AdsCommand _command;

        public AdsDataAdapter(string selectCommandText, AdsConnection connection)
        {
            _command = new AdsCommand(selectCommandText, connection);
        }

        public int Fill(DataTable dataTable)
        {
            // Unlike a DbDataAdapter, which opens a closed connection for the fill and closes it
            // again, this stub calls Execute on the connection as it stands and skips the open
            // check AdsCommand.Run makes.
            var result = _command.Connection.Execute(_command.CommandText, _command.Parameters);
            if (result.Table == null)
            {
                return 0;
            }
            foreach (DataColumn column in result.Table.Columns)
            {
                if (!dataTable.Columns.Contains(column.ColumnName))
                {
                    dataTable.Columns.Add(column.ColumnName, column.DataType);
                }
            }
            foreach (DataRow row in result.Table.Rows)
            {
                // Values go in by position, not by column name as a DbDataAdapter maps them, so a
                // table that already has columns must hold the result's columns first and in the
                // same order.
                dataTable.Rows.Add(result.Table.Columns.Cast<DataColumn>().Select(c => row[c]).ToArray());
            }
            return result.Table.Rows.Count;
        }

        public int Fill(DataSet dataSet)
        {
            // The stub fills the set's first table whatever its name; a DbDataAdapter fills the
            // table named Table, adding it if absent.
            var table = dataSet.Tables.Count > 0 ? dataSet.Tables[0] : dataSet.Tables.Add("Table");
            return Fill(table);
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }
}
