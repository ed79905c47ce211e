// Stand-in for the Uni ERP client connection (Fennotor.Interop.UniV3 / Fennotor.Connections): the
// interfaces the plug-ins call, and UniStandInConnection, a plain stand-in for Uni and its SQL Server
// database. It evaluates no SQL: a query gets a copy of the rows of the first answer whose fragment
// occurs in its text (case and whitespace ignored); every statement that writes is appended, with its
// parameter values, to StatementLog and reports success. Not the maker's code.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Fennotor.Interop.UniV3.UserConnections
{
    public interface IInstanceConnection
    {
        DataTable ExecuteDataTable(string sql, params object[] args);
        int Execute(string sql, params object[] args);
        T GetSQL<T>(string sql, params object[] args);
    }

    public interface IUniClientConnection : IInstanceConnection
    {
        DataTable GetSQL(string sql, params object[] args);
        T GetSQLDefault<T>(string sql, T defaultValue, params object[] args);
        IList<T> GetList<T>(string sql, params object[] args);
        IDictionary<string, object> GetDict(string sql, params object[] args);
        int UpdateSQL(string sql, params object[] args);
        SqlCommand GetCommand(string sql, CommandType commandType);
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        T CreateCOM<T>() where T : class;
        int UniUserID { get; }
        int ClientNo { get; }
        int ClientYear { get; }
        string ConnectionString { get; }
        dynamic US { get; }
    }

    /// <summary>One prepared answer: rows for every statement whose text holds Fragment.</summary>
    public class UniAnswer
    {
        public string Fragment { get; set; }
        public DataTable Rows { get; set; }
        /// <summary>When set, the statement fails with this database error.</summary>
        public string Error { get; set; }
    }

    public class UniStandInConnection : IUniClientConnection, Fennotor.Connections.Uni.IUniConnectionInfo
    {
        private int nextKey = 1000;

        public UniStandInConnection()
        {
            US = new UniStandInSession(this);
            ComObjects[typeof(Fennotor.Import.Data.UniV3.Orders.IUniOrder)] = () => new Fennotor.Import.Data.UniV3.Orders.UniOrderCOM(this);
        }

        public List<UniAnswer> Answers { get; } = new List<UniAnswer>();
        public List<string> StatementLog { get; } = new List<string>();
        public Dictionary<Type, Func<object>> ComObjects { get; } = new Dictionary<Type, Func<object>>();
        public int UniUserID { get; set; } = 1;
        public int ClientNo { get; set; } = 1;
        public int ClientYear { get; set; } = DateTime.Now.Year;
        public string ConnectionString { get; set; } = "Data Source=127.0.0.1;Initial Catalog=Uni";
        public dynamic US { get; }
        internal bool TransActive { get; set; }
        internal string LastError { get; set; } = "";

        /// <summary>Adds an answer; columns and rows are given as name/value pairs.</summary>
        public UniAnswer AddAnswer(string fragment, DataTable rows, string error = null)
        {
            var answer = new UniAnswer { Fragment = fragment, Rows = rows ?? new DataTable(), Error = error };
            Answers.Add(answer);
            return answer;
        }

        /// <summary>
        /// Loads answers from a plain XML file: &lt;Answer sql="fragment" [error="..."] [types="Col=Type;..."]&gt;
        /// with one &lt;Row Col="value" .../&gt; per row. Without a type a column is Int32 when every value
        /// is a whole number, DateTime when every value is a yyyy-MM-dd date, else String.
        /// </summary>
        public void LoadAnswers(string path)
        {
            foreach (XElement a in XDocument.Load(path).Root.Elements("Answer"))
            {
                var types = ((string)a.Attribute("types") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Split('=')).ToDictionary(t => t[0].Trim(), t => Type.GetType("System." + t[1].Trim(), true, true), StringComparer.OrdinalIgnoreCase);
                var rows = a.Elements("Row").ToList();
                var table = new DataTable();
                foreach (string col in rows.SelectMany(r => r.Attributes().Select(x => x.Name.LocalName)).Concat(types.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var values = rows.Select(r => (string)r.Attribute(col)).Where(v => v != null).ToList();
                    Type type;
                    if (!types.TryGetValue(col, out type))
                        type = values.Count > 0 && values.All(v => Regex.IsMatch(v, @"^-?\d{1,9}$")) ? typeof(int)
                             : values.Count > 0 && values.All(v => Regex.IsMatch(v, @"^\d{4}-\d\d-\d\d([T ][\d:.]+)?$")) ? typeof(DateTime)
                             : typeof(string);
                    table.Columns.Add(col, type);
                }
                foreach (XElement r in rows)
                {
                    DataRow row = table.NewRow();
                    foreach (XAttribute x in r.Attributes())
                        row[x.Name.LocalName] = ConvertTo(x.Value, table.Columns[x.Name.LocalName].DataType);
                    table.Rows.Add(row);
                }
                AddAnswer((string)a.Attribute("sql"), table, (string)a.Attribute("error"));
            }
        }

        private static object ConvertTo(string value, Type type)
        {
            if (type == typeof(DateTimeOffset))
                return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(Guid))
                return Guid.Parse(value);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static string Normalize(string sql)
        {
            return Regex.Replace(sql ?? "", @"\s+", " ").Trim();
        }

        private static bool IsWrite(string sql)
        {
            return Regex.IsMatch(sql, @"\b(insert|update|delete|merge|exec)\b", RegexOptions.IgnoreCase);
        }

        internal UniAnswer Find(string sql)
        {
            string text = Regex.Replace(sql ?? "", @"\s+", "").ToLowerInvariant();
            return Answers.FirstOrDefault(a => text.Contains(Regex.Replace(a.Fragment, @"\s+", "").ToLowerInvariant()));
        }

        private static string FormatValue(object v)
        {
            if (v == null || v is DBNull) return "NULL";
            if (v is DateTime d) return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal void Log(string kind, string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            string values = string.Join(", ", (parameters ?? Enumerable.Empty<KeyValuePair<string, object>>()).Select(p => p.Key + "=" + FormatValue(p.Value)));
            StatementLog.Add(kind + ": " + Normalize(sql) + (values.Length > 0 ? "  [" + values + "]" : ""));
        }

        private static IEnumerable<KeyValuePair<string, object>> Positional(object[] args)
        {
            return (args ?? new object[0]).Select((a, i) => new KeyValuePair<string, object>("@" + (i + 1), a));
        }

        /// <summary>
        /// Runs one statement against the answers. A write is logged and, without an answer, gives one
        /// row with a new key in column ID. A read without an answer gives no rows. An answer with an
        /// Error sets the database error and gives null.
        /// </summary>
        internal DataTable Run(string kind, string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            LastError = "";
            bool write = IsWrite(sql);
            if (write)
                Log(kind, sql, parameters);
            UniAnswer answer = Find(sql);
            if (answer != null && answer.Error != null)
            {
                LastError = answer.Error;
                return null;
            }
            if (answer != null)
                return answer.Rows.Copy();
            var table = new DataTable();
            if (write)
            {
                table.Columns.Add("ID", typeof(int));
                table.Rows.Add(++nextKey);
            }
            return table;
        }

        private static T FirstCell<T>(DataTable table, T defaultValue)
        {
            if (table == null || table.Rows.Count == 0 || table.Columns.Count == 0 || table.Rows[0][0] is DBNull)
                return defaultValue;
            object value = table.Rows[0][0];
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target == typeof(string) && value is DateTime d)
                return (T)(object)d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (target.IsInstanceOfType(value))
                return (T)value;
            return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        public DataTable ExecuteDataTable(string sql, params object[] args)
        {
            return Run("ExecuteDataTable", sql, Positional(args));
        }

        public int Execute(string sql, params object[] args)
        {
            DataTable result = Run("Execute", sql, Positional(args));
            return result == null ? -1 : Math.Max(result.Rows.Count, 1);
        }

        public T GetSQL<T>(string sql, params object[] args)
        {
            DataTable result = Run("GetSQL", sql, Positional(args));
            if (result == null)
                throw new InvalidOperationException(LastError);
            return FirstCell(result, default(T));
        }

        public DataTable GetSQL(string sql, params object[] args)
        {
            return Run("GetSQL", sql, Positional(args));
        }

        public T GetSQLDefault<T>(string sql, T defaultValue, params object[] args)
        {
            return FirstCell(Run("GetSQLDefault", sql, Positional(args)), defaultValue);
        }

        public IList<T> GetList<T>(string sql, params object[] args)
        {
            DataTable result = Run("GetList", sql, Positional(args));
            return result == null ? null : result.Rows.Cast<DataRow>().Select(r => FirstCell(OneRow(r), default(T))).ToList();
        }

        private static DataTable OneRow(DataRow row)
        {
            DataTable t = row.Table.Clone();
            t.ImportRow(row);
            return t;
        }

        public IDictionary<string, object> GetDict(string sql, params object[] args)
        {
            DataTable result = Run("GetDict", sql, Positional(args));
            if (result == null || result.Rows.Count == 0)
                return new Dictionary<string, object>();
            return result.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => result.Rows[0][c]);
        }

        public int UpdateSQL(string sql, params object[] args)
        {
            return Execute(sql, args);
        }

        /// <summary>Recorded only: the sealed SqlCommand has no server here, so running it fails.</summary>
        public SqlCommand GetCommand(string sql, CommandType commandType)
        {
            Log("GetCommand", sql, null);
            return new SqlCommand(sql) { CommandType = commandType };
        }

        public void BeginTransaction() { TransActive = true; Log("Transaction", "BEGIN TRANSACTION", null); }
        public void CommitTransaction() { TransActive = false; Log("Transaction", "COMMIT", null); }
        public void RollbackTransaction() { TransActive = false; Log("Transaction", "ROLLBACK", null); }

        public T CreateCOM<T>() where T : class
        {
            Func<object> create;
            if (!ComObjects.TryGetValue(typeof(T), out create))
                throw new InvalidOperationException("Uni COM object " + typeof(T).Name + " is not available.");
            return (T)create();
        }

        public DbConnection OpenConnection()
        {
            return new UniStandInDbConnection(this);
        }
    }

    /// <summary>The Uni COM session object (US) with its db layer.</summary>
    public class UniStandInSession
    {
        public UniStandInSession(UniStandInConnection connection)
        {
            Connection = connection;
            db = new UniStandInDb(connection);
        }
        public UniStandInConnection Connection { get; }
        public UniStandInDb db { get; }
    }

    public class UniStandInDb
    {
        private readonly UniStandInConnection connection;
        public UniStandInDb(UniStandInConnection connection) { this.connection = connection; }

        public string m_error => connection.LastError;
        public bool transActive => connection.TransActive;

        /// <summary>Column field of the first row, or defaultValue when there is none.</summary>
        public object GetSql(string sql, string field, object defaultValue)
        {
            DataTable t = connection.Run("US.db.GetSql", sql, null);
            if (t == null || t.Rows.Count == 0 || !t.Columns.Contains(field) || t.Rows[0][field] is DBNull)
                return defaultValue;
            return t.Rows[0][field];
        }

        public bool Execute(string sql) { return connection.Run("US.db.Execute", sql, null) != null; }
        public void beginTrans() { connection.BeginTransaction(); }
        public void commitTrans() { connection.CommitTransaction(); }
        public void rollBack() { connection.RollbackTransaction(); }
    }

    /// <summary>The open ADO.NET connection that Dapper runs on; it shares the stand-in's answers and log.</summary>
    public class UniStandInDbConnection : DbConnection
    {
        internal readonly UniStandInConnection Uni;
        /// <summary>
        /// The connection starts as Open, so commands run without any call to Open. SqlConnection,
        /// by contrast, starts Closed and must be opened first.
        /// </summary>
        private ConnectionState state = ConnectionState.Open;
        public UniStandInDbConnection(UniStandInConnection uni) { Uni = uni; }

        /// <summary>
        /// A value assigned here is dropped, and the getter keeps returning Uni's connection
        /// string. SqlConnection stores a connection string set while it is closed.
        /// </summary>
        public override string ConnectionString { get { return Uni.ConnectionString; } set { } }
        public override string Database => "Uni";
        public override string DataSource => "127.0.0.1";
        public override string ServerVersion => "stand-in";
        public override ConnectionState State => state;
        /// <summary>
        /// ChangeDatabase does nothing, and Database stays "Uni". SqlConnection.ChangeDatabase
        /// switches the open connection to the named database.
        /// </summary>
        public override void ChangeDatabase(string databaseName) { }
        public override void Open() { state = ConnectionState.Open; }
        /// <summary>
        /// Close only changes State. Commands made from this connection still run after Close,
        /// whereas SqlCommand throws when its connection is not open.
        /// </summary>
        public override void Close() { state = ConnectionState.Closed; }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // The requested isolation level is ignored, and a second transaction can be begun
            // while one is still open. SqlConnection throws when transactions are begun in
            // parallel.
            Uni.Log("Transaction", "BEGIN TRANSACTION (ADO.NET)", null);
            return new UniStandInDbTransaction(this);
        }
        protected override DbCommand CreateDbCommand() { return new UniStandInDbCommand { Connection = this }; }
    }

    public class UniStandInDbTransaction : DbTransaction
    {
        private readonly UniStandInDbConnection connection;
        private bool done;
        public UniStandInDbTransaction(UniStandInDbConnection connection) { this.connection = connection; }
        protected override DbConnection DbConnection => connection;
        /// <summary>
        /// This reports ReadCommitted whatever level BeginTransaction was given, whereas
        /// SqlTransaction reports the level it was begun with.
        /// </summary>
        public override IsolationLevel IsolationLevel => IsolationLevel.ReadCommitted;
        /// <summary>
        /// A Commit or Rollback after the transaction has finished logs again instead of throwing.
        /// SqlTransaction throws once it has completed.
        /// </summary>
        public override void Commit() { done = true; connection.Uni.Log("Transaction", "COMMIT (ADO.NET)", null); }
        public override void Rollback() { done = true; connection.Uni.Log("Transaction", "ROLLBACK (ADO.NET)", null); }
        protected override void Dispose(bool disposing)
        {
            if (!done) Rollback();
            base.Dispose(disposing);
        }
    }

    public class UniStandInDbCommand : DbCommand
    {
        private readonly SqlCommand parameterHolder = new SqlCommand();
        public override string CommandText { get; set; }
        /// <summary>
        /// CommandTimeout defaults to 0 here and is never applied, whereas SqlCommand defaults to
        /// 30 seconds.
        /// </summary>
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => parameterHolder.Parameters;
        /// <summary>
        /// Any transaction, or none, is accepted. SqlCommand throws when its connection has a
        /// pending local transaction that the command is not enlisted in.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new SqlParameter(); }

        private DataTable Run(string kind)
        {
            var parameters = parameterHolder.Parameters.Cast<SqlParameter>()
                .Select(p => new KeyValuePair<string, object>(p.ParameterName.StartsWith("@") ? p.ParameterName : "@" + p.ParameterName, p.Value));
            DataTable t = ((UniStandInDbConnection)DbConnection).Uni.Run(kind, CommandText, parameters.ToList());
            if (t == null)
                throw new InvalidOperationException(((UniStandInDbConnection)DbConnection).Uni.LastError);
            return t;
        }

        /// <summary>
        /// This returns at least 1, even for a read or when no row is affected.
        /// SqlCommand.ExecuteNonQuery returns the affected row count for INSERT, UPDATE and DELETE,
        /// and -1 for other statements.
        /// </summary>
        public override int ExecuteNonQuery() { return Math.Max(Run("Dapper Execute").Rows.Count, 1); }
        public override object ExecuteScalar()
        {
            DataTable t = Run("Dapper ExecuteScalar");
            return t.Rows.Count == 0 || t.Columns.Count == 0 ? null : t.Rows[0][0];
        }
        /// <summary>
        /// The CommandBehavior flags are ignored. With SqlCommand, CloseConnection closes the
        /// connection when the reader closes, and SingleRow limits the result.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return Run("Dapper Query").CreateDataReader(); }
    }

    namespace ConnectionExtensions
    {
        public static class UniConnectionExtensions
        {
            /// <summary>
            /// Updates the row where keyColumn = keyValue, or inserts it when there is none (key -1 =
            /// always insert). Returns the row key, or -1 on failure.
            /// </summary>
            public static int UpdateOrInsert(this IInstanceConnection connection, string table, string keyColumn, object keyValue, IDictionary<string, object> values)
            {
                var args = new List<object> { keyValue };
                args.AddRange(values.Values);
                var names = values.Keys.ToList();
                string sets = string.Join(", ", names.Select((n, i) => n + " = @" + (i + 2)));
                string sql = "DECLARE @ID INT = @1; "
                    + "IF @ID <> -1 AND EXISTS (SELECT 1 FROM " + table + " WHERE " + keyColumn + " = @ID) "
                    + "UPDATE " + table + " SET " + sets + " WHERE " + keyColumn + " = @ID "
                    + "ELSE BEGIN SET @ID = (SELECT ISNULL(MAX(" + keyColumn + "), 0) + 1 FROM " + table + "); "
                    + "INSERT INTO " + table + " (" + keyColumn + ", " + string.Join(", ", names) + ") VALUES (@ID, "
                    + string.Join(", ", names.Select((n, i) => "@" + (i + 2))) + ") END; SELECT @ID AS ID";
                DataTable result = connection.ExecuteDataTable(sql, args.ToArray());
                if (result == null || result.Rows.Count == 0)
                    return -1;
                int key = Convert.ToInt32(keyValue);
                return key != -1 ? key : Convert.ToInt32(result.Rows[0][0]);
            }
        }
    }
}

namespace Fennotor.Connections.Uni
{
    public interface IUniConnectionInfo
    {
        /// <summary>Returns an open connection.</summary>
        DbConnection OpenConnection();
    }
}

namespace Fennotor.Connections.USInterop
{
    public class USUniConnectionInfo : Fennotor.Connections.Uni.IUniConnectionInfo
    {
        private readonly Fennotor.Interop.UniV3.UserConnections.UniStandInSession us;
        public USUniConnectionInfo(object US) { us = (Fennotor.Interop.UniV3.UserConnections.UniStandInSession)US; }
        public DbConnection OpenConnection() { return us.Connection.OpenConnection(); }
    }
}
