// Part of the stand-in for the Advantage .NET data provider: runs ADS statements over SQLite,
// keeps the data dictionary, its one user and its table of open connections, and answers the
// system procedures this project calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace Advantage.Data.Provider
{
    internal class AdsColumn
    {
        public string Name { get; set; }

        /// <summary>
        /// The ADS type name as declared, such as char, numeric or integer.
        /// </summary>
        public string TypeName { get; set; }

        public int Size { get; set; }

        public int Decimals { get; set; }

        /// <summary>
        /// Splits a declared type such as "numeric(10,2)" into its name, size and decimals.
        /// </summary>
        public static AdsColumn FromDeclaredType(string name, string declaredType)
        {
            var match = Regex.Match((declaredType ?? "").Trim().ToLowerInvariant(), @"^([a-z_ ]*?)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\))?(\s+collate.*)?$");
            var typeName = match.Success ? match.Groups[1].Value.Trim() : declaredType.ToLowerInvariant();
            var size = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : DefaultSize(typeName);
            var decimals = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0;
            return new AdsColumn { Name = name, TypeName = typeName, Size = size, Decimals = decimals };
        }

        private static int DefaultSize(string typeName)
        {
            switch (typeName)
            {
                case "logical": return 1;
                case "shortint": return 2;
                case "integer": case "autoinc": case "date": case "time": return 4;
                case "double": case "timestamp": case "money": case "curdouble": case "modtime": case "rowversion": return 8;
                case "memo": case "blob": case "image": case "binary": return 9;
                default: return 0;
            }
        }
    }

    internal class AdsResult
    {
        public int RowsAffected { get; set; } = -1;

        public DataTable Table { get; set; }

        public List<AdsColumn> Columns { get; set; } = new List<AdsColumn>();

        /// <summary>
        /// The first table file the statement read.
        /// </summary>
        public string SourceFile { get; set; }
    }

    internal static class AdsPaths
    {
        /// <summary>
        /// A Windows-style path as the program writes it (\data\law1.adt) as a local path.
        /// </summary>
        public static string ToLocal(string path) => path.Replace('\\', '/');

        public static bool IsPath(string name) => name.Contains("\\") || name.Contains("/") || name.EndsWith(".adt", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The file at the path, matching its name without regard to case as Windows would.
        /// </summary>
        public static string FindFile(string path)
        {
            if (File.Exists(path))
            {
                return path;
            }
            var folder = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return null;
            }
            var name = Path.GetFileName(path);
            return Directory.GetFiles(folder).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A table file: one SQLite table, and ads_meta with the dictionary it is bound to.
    /// </summary>
    internal static class AdsTableFile
    {
        public static SqliteConnection Open(string file)
        {
            var connection = new SqliteConnection("Data Source=" + file + ";Version=3");
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA busy_timeout = 5000";
                command.ExecuteNonQuery();
            }
            return connection;
        }

        public static string TableName(SqliteConnection connection, string schema = "main")
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT name FROM " + AdsSql.Quote(schema) + ".sqlite_master WHERE type = 'table' AND name NOT LIKE 'ads!_%' ESCAPE '!' AND name NOT LIKE 'sqlite!_%' ESCAPE '!' LIMIT 1";
                return command.ExecuteScalar() as string;
            }
        }

        public static string GetBinding(string file)
        {
            using (var connection = Open(file))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT Value FROM ads_meta WHERE Key = 'dictionary'";
                try
                {
                    return command.ExecuteScalar() as string;
                }
                catch (SqliteException)
                {
                    // A file with no ads_meta table was never bound.
                    return null;
                }
            }
        }

        /// <summary>
        /// Binds the table to the dictionary at the path, or frees it when the path is null.
        /// </summary>
        public static void SetBinding(string file, string dictionary)
        {
            using (var connection = Open(file))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE IF NOT EXISTS ads_meta (Key TEXT PRIMARY KEY, Value TEXT); " +
                    (dictionary == null ? "DELETE FROM ads_meta WHERE Key = 'dictionary'" : "INSERT OR REPLACE INTO ads_meta VALUES ('dictionary', @dictionary)");
                command.Parameters.Add(new SqliteParameter("@dictionary", dictionary));
                command.ExecuteNonQuery();
            }
        }

        public static List<AdsColumn> Columns(string file)
        {
            using (var connection = Open(file))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA table_info(" + AdsSql.Quote(TableName(connection) ?? "") + ")";
                var columns = new List<AdsColumn>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columns.Add(AdsColumn.FromDeclaredType(reader.GetString(1), reader.IsDBNull(2) ? "" : reader.GetString(2)));
                    }
                }
                return columns;
            }
        }
    }

    public partial class AdsConnection
    {
        private static readonly Dictionary<IntPtr, AdsConnection> Handles = new Dictionary<IntPtr, AdsConnection>();
        private static int _lastHandle;

        private SqliteConnection _sqlite;
        private SqliteTransaction _transaction;
        private SqliteCommand _running;
        private readonly Dictionary<string, string> _attached = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<string> _tablesOpen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private long _registryId;
        private int _lastSchema;

        /// <summary>
        /// While true, values given for autoinc fields are replaced by new ones.
        /// </summary>
        internal bool AutoIncEnforced { get; set; } = true;

        internal static AdsConnection FromHandle(IntPtr handle)
        {
            lock (Handles)
            {
                return Handles.TryGetValue(handle, out var connection) ? connection : null;
            }
        }

        private string DictionaryFile => AdsPaths.ToLocal(DataSource);

        /// <summary>
        /// The local folder of the tables.
        /// </summary>
        internal string Folder => IsDictionaryConn ? Path.GetDirectoryName(DictionaryFile) : AdsPaths.ToLocal(DataSource).TrimEnd('/');

        /// <summary>
        /// The folder of the tables as the connection string gives it, for the names of open tables.
        /// </summary>
        private string FolderAsGiven
        {
            get
            {
                var source = DataSource.TrimEnd('\\', '/');
                return IsDictionaryConn ? source.Substring(0, Math.Max(0, source.LastIndexOfAny(new[] { '\\', '/' }))) : source;
            }
        }

        private void OpenEngine()
        {
            if (IsDictionaryConn ? !File.Exists(DictionaryFile) : !Directory.Exists(Folder))
            {
                throw new AdsException("Unable to connect to the database at: " + DataSource, AdsError.ConnectionFailed);
            }

            _sqlite = AdsTableFile.Open(IsDictionaryConn ? DictionaryFile : ":memory:");

            if (IsDictionaryConn)
            {
                var users = Scalar("SELECT COUNT(*) FROM ads_users WHERE Name = @p0 COLLATE NOCASE AND Password = @p1", UserId ?? "", Password ?? "");
                if (Convert.ToInt32(users) == 0)
                {
                    _sqlite.Dispose();
                    throw new AdsException("The user name or password is not valid for the data dictionary.", AdsError.LoginRefused);
                }

                // The program's file name, as Windows would give it.
                var application = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule.FileName) + ".exe";
                Scalar("INSERT INTO ads_connections (Pid, OSUser, Machine, UserName, Application, TablesOpen) VALUES (@p0, @p1, @p2, @p3, @p4, '')",
                    Process.GetCurrentProcess().Id, Environment.UserName, Environment.MachineName, UserId, application);
                _registryId = Convert.ToInt64(Scalar("SELECT last_insert_rowid()"));
            }

            lock (Handles)
            {
                ConnectionHandle = new IntPtr(++_lastHandle);
                Handles[ConnectionHandle] = this;
            }
        }

        private void CloseEngine()
        {
            try
            {
                _transaction?.Dispose();
                _transaction = null;
                DetachAll();
                if (_registryId != 0)
                {
                    Scalar("DELETE FROM ads_connections WHERE Id = @p0", _registryId);
                }
            }
            catch (SqliteException)
            {
                // The connection is closed all the same.
            }
            finally
            {
                _registryId = 0;
                _tablesOpen.Clear();
                _sqlite.Dispose();
                _sqlite = null;
                lock (Handles)
                {
                    Handles.Remove(ConnectionHandle);
                }
            }
        }

        private object Scalar(string sql, params object[] values)
        {
            using (var command = _sqlite.CreateCommand())
            {
                command.CommandText = sql;
                command.Transaction = _transaction;
                for (var i = 0; i < values.Length; i++)
                {
                    command.Parameters.Add(new SqliteParameter("@p" + i, values[i] ?? DBNull.Value));
                }
                return command.ExecuteScalar();
            }
        }

        internal void Cancel()
        {
            _running?.Cancel();
        }

        internal SqliteTransaction StartTransaction()
        {
            // SQLite cannot attach a file inside a transaction, so the tables are attached first.
            var files = IsDictionaryConn
                ? DictionaryTables().Select(t => FindTableFile(t)).Where(f => f != null)
                : Directory.GetFiles(Folder, "*.adt");
            // Only the first nine table files are attached before the transaction begins, and once
            // it has begun Attach throws CannotOpen for any other table. Advantage sets no such
            // limit on the tables one transaction may use.
            foreach (var file in files.Take(9))
            {
                Attach(file);
            }
            _transaction = _sqlite.BeginTransaction();
            return _transaction;
        }

        internal void EndTransaction()
        {
            _transaction = null;
            DetachAll();
        }

        private void ForgetOpenTables()
        {
            _tablesOpen.Clear();
            UpdateRegistry();
        }

        private void UpdateRegistry()
        {
            if (_registryId != 0)
            {
                Scalar("UPDATE ads_connections SET TablesOpen = @p0 WHERE Id = @p1", string.Join("\n", _tablesOpen), _registryId);
            }
        }

        /// <summary>
        /// A connection ended by sp_mgKillUser is gone from the dictionary's list; it closes.
        /// </summary>
        private void CheckNotKilled()
        {
            if (_registryId != 0 && Convert.ToInt32(Scalar("SELECT COUNT(*) FROM ads_connections WHERE Id = @p0", _registryId)) == 0)
            {
                _registryId = 0;
                Close();
                throw new AdsException("The connection was ended by the server.", AdsError.ConnectionFailed);
            }
        }

        #region Tables

        private IEnumerable<string> DictionaryTables()
        {
            var names = new List<string>();
            using (var command = _sqlite.CreateCommand())
            {
                command.CommandText = "SELECT Name FROM ads_tables";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) names.Add(reader.GetString(0));
                }
            }
            return names;
        }

        /// <summary>
        /// The file of a table named in SQL: a path, a dictionary table, or a free table in the folder.
        /// </summary>
        internal string FindTableFile(string name)
        {
            if (AdsPaths.IsPath(name))
            {
                var path = AdsPaths.ToLocal(name);
                return AdsPaths.FindFile(path.EndsWith(".adt", StringComparison.OrdinalIgnoreCase) ? path : path + ".adt");
            }

            if (IsDictionaryConn && Scalar("SELECT Table_Relative_Path FROM ads_tables WHERE Name = @p0 COLLATE NOCASE", name) is string relative)
            {
                return AdsPaths.FindFile(Path.Combine(Folder, AdsPaths.ToLocal(relative).TrimStart('.', '/')));
            }

            return AdsPaths.FindFile(Path.Combine(Folder, name + ".adt"));
        }

        /// <summary>
        /// The table's path in the form the connection string uses, as the server lists open tables.
        /// </summary>
        private string DisplayPath(string file)
        {
            var full = Path.GetFullPath(file);
            var folder = Path.GetFullPath(Folder).TrimEnd('/') + "/";
            return full.StartsWith(folder, StringComparison.Ordinal)
                ? FolderAsGiven + "\\" + full.Substring(folder.Length).Replace('/', '\\')
                : full.Replace('/', '\\');
        }

        private string RelativePath(string file)
        {
            var full = Path.GetFullPath(file);
            var folder = Path.GetFullPath(Folder).TrimEnd('/') + "/";
            return full.StartsWith(folder, StringComparison.Ordinal) ? ".\\" + full.Substring(folder.Length).Replace('/', '\\') : full;
        }

        private string Attach(string file)
        {
            var key = Path.GetFullPath(file);
            if (_attached.TryGetValue(key, out var schema))
            {
                return schema;
            }
            if (_transaction != null)
            {
                throw new AdsException("The table cannot be opened inside this transaction: " + file, AdsError.CannotOpen);
            }
            if (_attached.Count >= 9)
            {
                DetachAll();
            }

            schema = "s" + (++_lastSchema);
            using (var command = _sqlite.CreateCommand())
            {
                command.CommandText = "ATTACH DATABASE @file AS " + schema;
                command.Parameters.Add(new SqliteParameter("@file", key));
                command.ExecuteNonQuery();
            }
            _attached[key] = schema;

            if (_tablesOpen.Add(DisplayPath(file)))
            {
                UpdateRegistry();
            }
            return schema;
        }

        private void DetachAll()
        {
            foreach (var schema in _attached.Values.ToList())
            {
                using (var command = _sqlite.CreateCommand())
                {
                    command.CommandText = "DETACH DATABASE " + schema;
                    command.ExecuteNonQuery();
                }
            }
            _attached.Clear();
        }

        /// <summary>
        /// The SQLite name of a table named in SQL, attaching its file.
        /// </summary>
        private string ResolveTable(string name, AdsResult result)
        {
            if (name.StartsWith("temp.", StringComparison.Ordinal))
            {
                return name;
            }
            // Of Advantage's system views, only system.tables is known in this stub, and it is
            // read from ads_tables, which has just the Name and Table_Relative_Path columns.
            // Advantage's own view has more columns than these. Other system views, such as
            // system.columns, reach the file lookup below and fail as tables that were not found.
            if (string.Equals(name, "system.tables", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsDictionaryConn)
                {
                    throw new AdsException("system.tables needs a data dictionary connection.", AdsError.SqlError);
                }
                return "main.ads_tables";
            }

            var file = FindTableFile(name) ?? throw new AdsException("The table was not found: " + name, AdsError.FileNotFound);
            var schema = Attach(file);
            result.SourceFile = result.SourceFile ?? file;
            return schema + "." + AdsSql.Quote(AdsTableFile.TableName(_sqlite, schema) ?? Path.GetFileNameWithoutExtension(file));
        }

        #endregion

        #region Execution

        internal AdsResult Execute(string sql, List<AdsParameter> parameters)
        {
            CheckNotKilled();
            var result = new AdsResult { RowsAffected = 0 };
            try
            {
                var statements = AdsSql.SplitStatements(AdsSql.Bind(AdsSql.Tokenize(sql), parameters));
                if (statements.Count > 0 && AdsSql.Significant(statements[0])[0].Is("DECLARE"))
                {
                    RunCursorScript(statements, result);
                }
                else
                {
                    foreach (var statement in statements)
                    {
                        RunStatement(AdsSql.Significant(statement), result);
                    }
                }
                return result;
            }
            catch (SqliteException e)
            {
                throw AdsException.From(e);
            }
            finally
            {
                if (_sqlite != null && _transaction == null)
                {
                    DetachAll();
                }
            }
        }

        internal void Verify(string sql)
        {
            CheckNotKilled();
            try
            {
                foreach (var statement in AdsSql.SplitStatements(AdsSql.Tokenize(sql)))
                {
                    var tokens = AdsSql.Significant(statement);
                    if (tokens[0].Is("SELECT") || tokens[0].Is("INSERT") || tokens[0].Is("UPDATE") || tokens[0].Is("DELETE"))
                    {
                        RunSqlite("EXPLAIN " + AdsSql.Rewrite(tokens, t => ResolveTable(t.Name, new AdsResult())), new AdsResult(), false);
                    }
                }
            }
            catch (SqliteException e)
            {
                throw AdsException.From(e);
            }
            finally
            {
                if (_sqlite != null && _transaction == null)
                {
                    DetachAll();
                }
            }
        }

        private void RunStatement(List<Token> tokens, AdsResult result)
        {
            var first = tokens[0];
            var second = tokens.Count > 1 ? tokens[1] : new Token(TokenKind.Space, "");

            if (first.Is("CREATE") && second.Is("DATABASE"))
            {
                CreateDictionary(tokens);
            }
            else if (first.Is("CREATE") && second.Is("TABLE"))
            {
                CreateTable(tokens);
            }
            else if (first.Is("CREATE") && (second.Is("INDEX") || second.Is("UNIQUE")))
            {
                CreateIndex(tokens);
            }
            else if (first.Is("DROP") && second.Is("TABLE"))
            {
                DropTable(tokens);
            }
            else if (first.Is("EXECUTE") && second.Is("PROCEDURE"))
            {
                var table = RunProcedure(tokens.Skip(2).ToList());
                // Every column of a procedure's result is described as char in this stub, whatever
                // its DataTable type; ConnNumber, for example, is a long. Advantage reports the
                // procedures' own field types.
                SetResult(result, table, table.Columns.Cast<DataColumn>().Select(c => new AdsColumn { Name = c.ColumnName, TypeName = "char" }).ToList());
            }
            else if (first.Is("ALTER") && second.Is("TABLE"))
            {
                AlterTable(tokens, result);
            }
            else if (first.Is("MERGE"))
            {
                Merge(tokens, result);
            }
            else if (first.Is("UPDATE") && tokens.Count > 2 && tokens[2].Is("SET") && AdsSql.FindTopLevel(tokens, 3, t => t.Is("FROM")) > 0)
            {
                UpdateFromJoin(tokens, result);
            }
            else
            {
                RunGeneral(tokens, result);
            }
        }

        private void RunGeneral(List<Token> tokens, AdsResult result)
        {
            var temporary = new List<string>();
            try
            {
                // (EXECUTE PROCEDURE ...) alias in a FROM reads the procedure's rows from a temp table.
                for (var i = 0; i + 2 < tokens.Count; i++)
                {
                    if (!(tokens[i].IsSymbol("(") && tokens[i + 1].Is("EXECUTE") && tokens[i + 2].Is("PROCEDURE")))
                    {
                        continue;
                    }
                    var close = AdsSql.FindTopLevel(tokens, i + 1, t => t.IsSymbol(")"));
                    var rows = RunProcedure(tokens.GetRange(i + 3, close - i - 3));
                    var name = "temp.proc" + (temporary.Count + 1);
                    CreateTempTable(name, rows);
                    temporary.Add(name);
                    tokens = tokens.Take(i).Concat(new[] { new Token(TokenKind.Word, name) }).Concat(tokens.Skip(close + 1)).ToList();
                }

                var sql = AdsSql.Rewrite(tokens, t => ResolveTable(t.Name, result));
                RunSqlite(sql, result, tokens[0].Is("SELECT"));
            }
            finally
            {
                foreach (var name in temporary)
                {
                    RunSqlite("DROP TABLE IF EXISTS " + name, new AdsResult(), false);
                }
            }
        }

        private void CreateTempTable(string name, DataTable rows)
        {
            var columns = rows.Columns.Cast<DataColumn>().Select(c => AdsSql.Quote(c.ColumnName)).ToList();
            RunSqlite("CREATE TABLE " + name + " (" + string.Join(", ", columns) + ")", new AdsResult(), false);
            foreach (DataRow row in rows.Rows)
            {
                using (var command = _sqlite.CreateCommand())
                {
                    command.CommandText = "INSERT INTO " + name + " VALUES (" + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
                    for (var i = 0; i < columns.Count; i++)
                    {
                        command.Parameters.Add(new SqliteParameter("@p" + i, row[i]));
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        private void RunSqlite(string sql, AdsResult result, bool returnsRows)
        {
            using (var command = _sqlite.CreateCommand())
            {
                command.CommandText = sql;
                command.Transaction = _transaction;
                _running = command;
                try
                {
                    if (!returnsRows)
                    {
                        result.RowsAffected += command.ExecuteNonQuery();
                        return;
                    }

                    using (var reader = command.ExecuteReader())
                    {
                        var table = new DataTable("Table");
                        var columns = new List<AdsColumn>();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            var name = reader.GetName(i);
                            columns.Add(AdsColumn.FromDeclaredType(name, reader.GetDataTypeName(i)));
                            var columnName = name;
                            for (var n = 1; table.Columns.Contains(columnName); n++) columnName = name + "_" + n;
                            var type = reader.GetFieldType(i);
                            table.Columns.Add(columnName, type == typeof(object) || type == null ? typeof(object) : type);
                        }
                        while (reader.Read())
                        {
                            var values = new object[reader.FieldCount];
                            for (var i = 0; i < values.Length; i++)
                            {
                                try
                                {
                                    values[i] = reader.GetValue(i);
                                    if (TrimTrailingSpaces && values[i] is string text)
                                    {
                                        values[i] = text.TrimEnd(' ');
                                    }
                                }
                                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
                                {
                                    values[i] = DBNull.Value;
                                }
                            }
                            table.Rows.Add(values);
                        }
                        SetResult(result, table, columns);
                    }
                }
                finally
                {
                    _running = null;
                }
            }
        }

        private static void SetResult(AdsResult result, DataTable table, List<AdsColumn> columns)
        {
            result.Table = table;
            result.Columns = columns;
            result.RowsAffected = table.Rows.Count;
        }

        #endregion

        #region Statements SQLite does not have

        /// <summary>
        /// CREATE DATABASE [path\abacus.add] PASSWORD 'pw': a dictionary whose one user is AdsSys.
        /// </summary>
        private void CreateDictionary(List<Token> tokens)
        {
            var file = AdsPaths.ToLocal(tokens[2].Name);
            var passwordAt = tokens.FindIndex(t => t.Is("PASSWORD"));
            var password = passwordAt > 0 ? tokens[passwordAt + 1].Name : "";
            if (File.Exists(file))
            {
                throw new AdsException("The data dictionary already exists: " + file, AdsError.DictionaryExists);
            }

            using (var connection = AdsTableFile.Open(file))
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "CREATE TABLE ads_tables (Name TEXT PRIMARY KEY COLLATE NOCASE, Table_Relative_Path TEXT); " +
                    "CREATE TABLE ads_users (Name TEXT PRIMARY KEY COLLATE NOCASE, Password TEXT); " +
                    "CREATE TABLE ads_connections (Id INTEGER PRIMARY KEY, Pid INTEGER, OSUser TEXT, Machine TEXT, UserName TEXT, Application TEXT, TablesOpen TEXT); " +
                    "INSERT INTO ads_users VALUES ('AdsSys', @password)";
                command.Parameters.Add(new SqliteParameter("@password", password));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// CREATE TABLE makes the table's file; on a dictionary connection the table joins it.
        /// </summary>
        private void CreateTable(List<Token> tokens)
        {
            var name = tokens[2].Name;
            var file = AdsPaths.IsPath(name) ? AdsPaths.ToLocal(name) : Path.Combine(Folder, name + ".adt");
            if (!file.EndsWith(".adt", StringComparison.OrdinalIgnoreCase)) file += ".adt";
            if (AdsPaths.FindFile(file) != null)
            {
                throw new AdsException("The table already exists: " + name, AdsError.SqlError);
            }

            var tableName = Path.GetFileNameWithoutExtension(file);
            var open = tokens.FindIndex(t => t.IsSymbol("("));
            var definitions = AdsSql.SplitCommas(tokens.GetRange(open + 1, tokens.Count - open - 2));
            var columns = new List<string>();
            var autoinc = new List<string>();
            foreach (var definition in definitions)
            {
                var type = AdsSql.JoinTight(definition.Skip(1));
                var column = definition[0].Name;
                if (type.StartsWith("autoinc", StringComparison.OrdinalIgnoreCase)) autoinc.Add(column);
                columns.Add(AdsSql.Quote(column) + " " + type + Collation(type));
            }

            using (var connection = AdsTableFile.Open(file))
            using (var command = connection.CreateCommand())
            {
                var table = AdsSql.Quote(tableName);
                // Autoinc values come from a trigger that sets the column to its largest value
                // plus one, and only when the row was inserted with NULL there. So after the row
                // with the highest number is deleted, that number is given out again. Advantage
                // keeps the last value it handed out and does not reuse it.
                command.CommandText = "CREATE TABLE " + table + " (" + string.Join(", ", columns) + "); " +
                    "CREATE TABLE ads_meta (Key TEXT PRIMARY KEY, Value TEXT); " +
                    string.Concat(autoinc.Select(c =>
                        "CREATE TRIGGER " + AdsSql.Quote("autoinc_" + c) + " AFTER INSERT ON " + table + " WHEN NEW." + AdsSql.Quote(c) + " IS NULL BEGIN " +
                        "UPDATE " + table + " SET " + AdsSql.Quote(c) + " = (SELECT IFNULL(MAX(" + AdsSql.Quote(c) + "), 0) + 1 FROM " + table + ") WHERE rowid = NEW.rowid; END; "));
                command.ExecuteNonQuery();
            }

            if (IsDictionaryConn && !AdsPaths.IsPath(name))
            {
                AddToDictionary(tableName, file);
            }
        }

        /// <summary>
        /// char fields are padded, so trailing spaces do not count in comparisons; cichar fields
        /// also ignore case.
        /// </summary>
        private static string Collation(string type)
        {
            if (type.StartsWith("cichar", StringComparison.OrdinalIgnoreCase)) return " COLLATE NOCASE";
            if (type.StartsWith("char", StringComparison.OrdinalIgnoreCase)) return " COLLATE RTRIM";
            return "";
        }

        private void CreateIndex(List<Token> tokens)
        {
            var on = tokens.FindIndex(t => t.Is("ON"));
            var file = FindTableFile(tokens[on + 1].Name) ?? throw new AdsException("The table was not found: " + tokens[on + 1].Name, AdsError.FileNotFound);
            var schema = Attach(file);
            var columns = AdsSql.Join(tokens.Skip(on + 2).Select(t => new Token(t.Kind, t.Kind == TokenKind.Bracket ? AdsSql.Quote(t.Name) : t.Text)));
            // The index goes into the table's own SQLite file, under the attached schema.
            // Advantage writes the indexes of an ADT table to an .adi file beside the table.
            RunSqlite("CREATE " + (tokens[1].Is("UNIQUE") ? "UNIQUE " : "") + "INDEX " + schema + "." + AdsSql.Quote(tokens[on - 1].Name) +
                " ON " + AdsSql.Quote(AdsTableFile.TableName(_sqlite, schema)) + " " + columns, new AdsResult(), false);
        }

        /// <summary>
        /// DROP TABLE [t] FROM DATABASE NO_DELETE leaves the dictionary and keeps the file; a plain
        /// DROP TABLE deletes the file too.
        /// </summary>
        private void DropTable(List<Token> tokens)
        {
            var name = tokens[2].Name;
            var file = FindTableFile(name);
            var inDictionary = IsDictionaryConn && Convert.ToInt32(Scalar("SELECT COUNT(*) FROM ads_tables WHERE Name = @p0 COLLATE NOCASE", name)) > 0;
            var keepFile = tokens.Any(t => t.Is("NO_DELETE"));

            if (tokens.Any(t => t.Is("DATABASE")) && !inDictionary)
            {
                throw new AdsException("The requested object was not found in the data dictionary: " + name, AdsError.NotInDictionary);
            }
            if (file != null && keepFile)
            {
                // Cleared before the dictionary row goes: it fails (7008) while another program
                // holds the file, and the table then stays whole in the dictionary.
                AdsTableFile.SetBinding(file, null);
            }
            if (inDictionary)
            {
                Scalar("DELETE FROM ads_tables WHERE Name = @p0 COLLATE NOCASE", name);
            }
            if (file == null)
            {
                if (!inDictionary) throw new AdsException("The table was not found: " + name, AdsError.FileNotFound);
                return;
            }
            if (keepFile)
            {
                return;
            }
            foreach (var extension in new[] { ".adt", ".adi", ".adm" })
            {
                var part = AdsPaths.FindFile(Path.ChangeExtension(file, extension));
                if (part != null) File.Delete(part);
            }
        }

        /// <summary>
        /// ALTER TABLE [t] ADD [a] type ADD [b] type ...
        /// </summary>
        private void AlterTable(List<Token> tokens, AdsResult result)
        {
            var table = ResolveTable(tokens[2].Name, result);
            var at = 3;
            while (at < tokens.Count && tokens[at].Is("ADD"))
            {
                var next = tokens.FindIndex(at + 1, t => t.Is("ADD"));
                var end = next < 0 ? tokens.Count : next;
                var type = AdsSql.JoinTight(tokens.GetRange(at + 2, end - at - 2));
                RunSqlite("ALTER TABLE " + table + " ADD COLUMN " + AdsSql.Quote(tokens[at + 1].Name) + " " + type + Collation(type), new AdsResult(), false);
                at = end;
            }
        }

        /// <summary>
        /// MERGE [t] AS t1 USING [m] AS t2 ON ... WHEN NOT MATCHED THEN INSERT (..) VALUES (..), or
        /// WHEN MATCHED THEN UPDATE SET ..., as an INSERT ... SELECT or an UPDATE ... FROM. While
        /// autoinc is enforced, autoinc fields are left for the table to number.
        /// </summary>
        private void Merge(List<Token> tokens, AdsResult result)
        {
            var target = tokens[1];
            var targetAlias = tokens[3].Name;
            var usingAt = tokens.FindIndex(t => t.Is("USING"));
            var source = tokens[usingAt + 1];
            var sourceAlias = tokens[usingAt + 3].Name;
            var onAt = tokens.FindIndex(t => t.Is("ON"));
            var whenAt = AdsSql.FindTopLevel(tokens, onAt, t => t.Is("WHEN"));
            var condition = AdsSql.JoinSpaced(tokens.GetRange(onAt + 1, whenAt - onAt - 1));

            var targetFile = FindTableFile(target.Name) ?? throw new AdsException("The table was not found: " + target.Name, AdsError.FileNotFound);
            var autoinc = AutoIncEnforced
                ? AdsTableFile.Columns(targetFile).Where(c => c.TypeName == "autoinc").Select(c => c.Name).ToList()
                : new List<string>();

            string sql;
            if (tokens[whenAt + 1].Is("NOT"))
            {
                var insertAt = tokens.FindIndex(whenAt, t => t.Is("INSERT"));
                var valuesAt = tokens.FindIndex(insertAt, t => t.Is("VALUES"));
                var fields = AdsSql.SplitCommas(tokens.GetRange(insertAt + 2, valuesAt - insertAt - 3));
                var values = AdsSql.SplitCommas(tokens.GetRange(valuesAt + 2, tokens.Count - valuesAt - 3));
                var kept = Enumerable.Range(0, fields.Count).Where(i => !autoinc.Contains(fields[i].Last().Name, StringComparer.OrdinalIgnoreCase)).ToList();
                sql = "INSERT INTO " + target.Text + " (" + string.Join(", ", kept.Select(i => AdsSql.Join(fields[i]))) + ") " +
                      "SELECT " + string.Join(", ", kept.Select(i => AdsSql.Join(values[i]))) + " FROM " + source.Text + " AS " + sourceAlias +
                      " WHERE NOT EXISTS (SELECT 1 FROM " + target.Text + " AS " + targetAlias + " WHERE " + condition + ")";
            }
            else
            {
                var setAt = tokens.FindIndex(whenAt, t => t.Is("SET"));
                var setters = UnqualifiedSetters(tokens.GetRange(setAt + 1, tokens.Count - setAt - 1))
                    .Where(s => !autoinc.Contains(s[0].Name, StringComparer.OrdinalIgnoreCase));
                sql = "UPDATE " + target.Text + " AS " + targetAlias + " SET " + string.Join(", ", setters.Select(AdsSql.JoinSpaced)) +
                      " FROM " + source.Text + " AS " + sourceAlias + " WHERE " + condition;
            }
            RunGeneral(AdsSql.Significant(AdsSql.Tokenize(sql)), result);
        }

        /// <summary>
        /// UPDATE x SET x.[c] = ... FROM [t] x INNER JOIN [u] y ON ... WHERE ...
        /// </summary>
        private void UpdateFromJoin(List<Token> tokens, AdsResult result)
        {
            var alias = tokens[1].Name;
            var fromAt = AdsSql.FindTopLevel(tokens, 3, t => t.Is("FROM"));
            var joinAt = AdsSql.FindTopLevel(tokens, fromAt, t => t.Is("JOIN"));
            var onAt = AdsSql.FindTopLevel(tokens, joinAt, t => t.Is("ON"));
            var whereAt = AdsSql.FindTopLevel(tokens, onAt, t => t.Is("WHERE"));
            string Text(int start, int end) => AdsSql.JoinSpaced(tokens.GetRange(start, end - start));

            var first = tokens.GetRange(fromAt + 1, joinAt - fromAt - 1).Where(t => !t.Is("INNER") && !t.Is("AS")).ToList();
            var second = tokens.GetRange(joinAt + 1, onAt - joinAt - 1).Where(t => !t.Is("AS")).ToList();
            var (targetTable, otherTable, otherAlias) = string.Equals(first[1].Name, alias, StringComparison.OrdinalIgnoreCase)
                ? (first[0], second[0], second[1].Text)
                : (second[0], first[0], first[1].Text);

            var setters = UnqualifiedSetters(tokens.GetRange(3, fromAt - 3));
            var condition = "(" + Text(onAt + 1, whereAt < 0 ? tokens.Count : whereAt) + ")" + (whereAt < 0 ? "" : " AND (" + Text(whereAt + 1, tokens.Count) + ")");
            var sql = "UPDATE " + targetTable.Text + " AS " + alias + " SET " + string.Join(", ", setters.Select(AdsSql.JoinSpaced)) +
                      " FROM " + otherTable.Text + " AS " + otherAlias + " WHERE " + condition;
            RunGeneral(AdsSql.Significant(AdsSql.Tokenize(sql)), result);
        }

        /// <summary>
        /// The SET list's assignments, with any alias taken off the fields set (x.[c] = ... becomes
        /// [c] = ...), as SQLite's UPDATE wants them.
        /// </summary>
        private static IEnumerable<List<Token>> UnqualifiedSetters(List<Token> setList)
        {
            return AdsSql.SplitCommas(setList).Select(s => s[1].IsSymbol(".") ? s.Skip(2).ToList() : s);
        }

        /// <summary>
        /// DECLARE c CURSOR; OPEN c AS SELECT ...; WHILE FETCH c DO statement; END WHILE; CLOSE c;
        /// runs the statement once per row, with c.[field] taking that row's value.
        /// </summary>
        private void RunCursorScript(List<List<Token>> statements, AdsResult result)
        {
            var cursor = AdsSql.Significant(statements[0])[1].Name;
            var rows = new AdsResult();
            var body = new List<List<Token>>();
            var inLoop = false;
            foreach (var statement in statements.Skip(1).Select(AdsSql.Significant))
            {
                if (statement[0].Is("OPEN"))
                {
                    var asAt = statement.FindIndex(t => t.Is("AS"));
                    RunGeneral(statement.Skip(asAt + 1).ToList(), rows);
                }
                else if (statement[0].Is("WHILE"))
                {
                    inLoop = true;
                    body.Add(statement.Skip(statement.FindIndex(t => t.Is("DO")) + 1).ToList());
                }
                else if (statement[0].Is("END"))
                {
                    inLoop = false;
                }
                else if (inLoop)
                {
                    body.Add(statement);
                }
            }

            var total = 0;
            foreach (DataRow row in rows.Table.Rows)
            {
                foreach (var statement in body)
                {
                    var bound = new List<Token>();
                    for (var i = 0; i < statement.Count; i++)
                    {
                        if (statement[i].IsName && string.Equals(statement[i].Name, cursor, StringComparison.OrdinalIgnoreCase) &&
                            i + 2 < statement.Count && statement[i + 1].IsSymbol("."))
                        {
                            var value = row[rows.Table.Columns.Cast<DataColumn>().First(c => string.Equals(c.ColumnName, statement[i + 2].Name, StringComparison.OrdinalIgnoreCase))];
                            bound.Add(new Token(TokenKind.String, value == DBNull.Value ? "NULL" : AdsSql.Literal(Convert.ToString(value, CultureInfo.InvariantCulture))));
                            i += 2;
                        }
                        else
                        {
                            bound.Add(statement[i]);
                        }
                    }
                    var step = new AdsResult { RowsAffected = 0 };
                    RunStatement(bound, step);
                    total += step.RowsAffected;
                }
            }
            result.RowsAffected = total;
        }

        #endregion

        #region Procedures

        private DataTable RunProcedure(List<Token> call)
        {
            var name = call[0].Name;
            var arguments = call.Count > 2
                ? AdsSql.SplitCommas(call.GetRange(2, call.Count - 3)).Select(a => a.Count == 0 || a[0].Is("NULL") ? null : a[0].Name).ToList()
                : new List<string>();
            var table = new DataTable("Table");

            switch (name.ToLowerInvariant())
            {
                case "sp_addtabletodatabase":
                    RequireDictionary(name);
                    AddTableToDatabase(arguments[0], arguments[1]);
                    break;
                case "sp_disabletriggers":
                case "sp_enabletriggers":
                    // The stand-in's dictionaries hold no triggers, so there are none to switch.
                    RequireDictionary(name);
                    break;
                case "sp_mggettableusers":
                    table.Columns.Add("UserName");
                    table.Columns.Add("ConnNumber", typeof(long));
                    table.Columns.Add("OSUserLoginName");
                    table.Columns.Add("ApplicationID");
                    foreach (var connection in LiveConnections())
                    {
                        if (arguments[0].EndsWith("abacus.add", StringComparison.OrdinalIgnoreCase) ||
                            connection.Tables.Contains(arguments[0], StringComparer.OrdinalIgnoreCase))
                        {
                            table.Rows.Add(connection.Machine, connection.Id, connection.OSUser, connection.Application);
                        }
                    }
                    break;
                case "sp_mggetusertables":
                    table.Columns.Add("TableName");
                    foreach (var connection in LiveConnections().Where(c => string.Equals(c.Machine + "\\" + c.OSUser, arguments[0], StringComparison.OrdinalIgnoreCase)))
                    {
                        foreach (var open in connection.Tables)
                        {
                            table.Rows.Add(open);
                        }
                    }
                    break;
                case "sp_mgkilluser":
                    var killed = LiveConnections().Where(c => c.Id != _registryId && string.Equals(c.Machine + "\\" + c.OSUser, arguments[0], StringComparison.OrdinalIgnoreCase)).ToList();
                    if (killed.Count == 0)
                    {
                        throw new AdsException("The user is not connected: " + arguments[0], AdsError.SqlError);
                    }
                    foreach (var connection in killed)
                    {
                        Scalar("DELETE FROM ads_connections WHERE Id = @p0", connection.Id);
                    }
                    break;
                default:
                    // Any procedure name not listed above throws "not found" in this stub, though
                    // Advantage defines many more system procedures.
                    throw new AdsException("The procedure was not found: " + name, AdsError.SqlError);
            }
            return table;
        }

        private void RequireDictionary(string procedure)
        {
            if (!IsDictionaryConn)
            {
                throw new AdsException(procedure + " needs a data dictionary connection.", AdsError.SqlError);
            }
        }

        private void AddTableToDatabase(string name, string path)
        {
            if (Convert.ToInt32(Scalar("SELECT COUNT(*) FROM ads_tables WHERE Name = @p0 COLLATE NOCASE", name)) > 0)
            {
                throw new AdsException("An object with the same name already exists in the data dictionary: " + name, AdsError.SqlError);
            }

            var file = AdsPaths.FindFile(AdsPaths.ToLocal(path)) ?? throw new AdsException("The table was not found: " + path, AdsError.FileNotFound);

            // Indexes live in the table file; an .adi beside it must at least be an intact one.
            var index = AdsPaths.FindFile(Path.ChangeExtension(file, ".adi"));
            if (index != null && new FileInfo(index).Length > 0 && !File.ReadAllText(index).StartsWith("SQLite format 3", StringComparison.Ordinal))
            {
                throw new AdsException("The index file is not valid: " + index, AdsError.IndexError);
            }

            var binding = AdsTableFile.GetBinding(file);
            if (!string.IsNullOrEmpty(binding))
            {
                throw new AdsException("The table is still bound to the data dictionary: " + binding, AdsError.TableBoundToDictionary);
            }
            AddToDictionary(name, file);
        }

        private void AddToDictionary(string name, string file)
        {
            AdsTableFile.SetBinding(file, Path.GetFullPath(DictionaryFile));
            Scalar("INSERT INTO ads_tables (Name, Table_Relative_Path) VALUES (@p0, @p1)", name, RelativePath(file));
        }

        private class ConnectionRow
        {
            public long Id { get; set; }
            public string OSUser { get; set; }
            public string Machine { get; set; }
            public string Application { get; set; }
            public string[] Tables { get; set; }
        }

        /// <summary>
        /// The dictionary's connections, less those of processes that have ended.
        /// </summary>
        private List<ConnectionRow> LiveConnections()
        {
            RequireDictionary("The management procedures");
            var rows = new List<ConnectionRow>();
            var dead = new List<long>();
            using (var command = _sqlite.CreateCommand())
            {
                command.CommandText = "SELECT Id, Pid, OSUser, Machine, Application, TablesOpen FROM ads_connections ORDER BY Id";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var pid = reader.GetInt64(1);
                        if (pid != Process.GetCurrentProcess().Id && !Directory.Exists("/proc/" + pid))
                        {
                            dead.Add(reader.GetInt64(0));
                            continue;
                        }
                        rows.Add(new ConnectionRow
                        {
                            Id = reader.GetInt64(0),
                            OSUser = reader.GetString(2),
                            Machine = reader.GetString(3),
                            Application = reader.GetString(4),
                            Tables = reader.GetString(5).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        });
                    }
                }
            }
            foreach (var id in dead)
            {
                Scalar("DELETE FROM ads_connections WHERE Id = @p0", id);
            }
            return rows;
        }

        #endregion
    }
}
