// Stand-in for System.Data.SqlClient (SQL Server): the members that src/ calls, handed on to
// MySqlConnector and the MariaDB server that stubs/start-db.sh starts. What MariaDB's MSSQL mode
// lacks is rewritten here: "db..table" becomes "db.table", and "+" beside a string literal "||".
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        internal readonly MySqlConnection Inner;
        public SqlConnection() { Inner = new MySqlConnection(); }
        public SqlConnection(string connectionString) { Inner = new MySqlConnection(ForMariaDb(connectionString)); }
        /// <summary>
        /// The getter gives MySqlConnector's form of the string with NoBackslashEscapes added, not
        /// the string as it was set, which is what SqlClient returns.
        /// </summary>
        public string ConnectionString { get => Inner.ConnectionString; set => Inner.ConnectionString = ForMariaDb(value); }
        public ConnectionState State => Inner.State;
        public void Open() => Inner.Open();
        public void Close() => Inner.Close();
        public void Dispose() => Inner.Dispose();

        // The server runs with NO_BACKSLASH_ESCAPES, as T-SQL reads a backslash: parameters are quoted to match.
        static string ForMariaDb(string connectionString) =>
            new MySqlConnectionStringBuilder(connectionString) { NoBackslashEscapes = true }.ConnectionString;
    }

    public class SqlCommand : IDisposable
    {
        static readonly Regex TSql = new Regex(@"'(?:[^']|'')*'|(?<=')\s*\+|\+(?=\s*')|\.\.");
        internal readonly MySqlCommand Inner;
        internal SqlCommand(MySqlCommand inner) { Inner = inner; }
        /// <summary>
        /// A null connection fails here on connection.Inner, whereas SqlClient accepts a command
        /// with no connection.
        /// </summary>
        public SqlCommand(string cmdText, SqlConnection connection) : this(new MySqlCommand(Rewrite(cmdText), connection.Inner)) { }
        /// <summary>
        /// The getter returns the rewritten text, not the text that was set, which is what
        /// SqlClient returns.
        /// </summary>
        public string CommandText { get => Inner.CommandText; set => Inner.CommandText = Rewrite(value); }
        public int CommandTimeout { get => Inner.CommandTimeout; set => Inner.CommandTimeout = value; }
        public MySqlParameterCollection Parameters => Inner.Parameters;
        public SqlDataReader ExecuteReader() => new SqlDataReader(Inner.ExecuteReader());
        public int ExecuteNonQuery() => Inner.ExecuteNonQuery();
        public void Dispose() => Inner.Dispose();

        /// <summary>
        /// String literals are matched first and kept whole, so only text outside quotes changes:
        /// northwind..sysdata becomes northwind.sysdata and 'a' + x becomes 'a' || x, while 'x..y'
        /// and 1 + 2 stay as they are.
        /// </summary>
        internal static string Rewrite(string sql) => sql == null ? null : TSql.Replace(sql, m =>
            m.Value[0] == '\'' ? m.Value : m.Value == ".." ? "." : m.Value.Replace("+", "||"));
    }

    public class SqlDataReader : DbDataReader
    {
        readonly DbDataReader r;
        internal SqlDataReader(DbDataReader reader) { r = reader; }
        public override int Depth => r.Depth;
        public override int FieldCount => r.FieldCount;
        public override bool HasRows => r.HasRows;
        public override bool IsClosed => r.IsClosed;
        public override int RecordsAffected => r.RecordsAffected;
        public override object this[int ordinal] => r[ordinal];
        public override object this[string name] => r[name];
        public override bool GetBoolean(int ordinal) => r.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => r.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => r.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => r.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => r.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => r.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => r.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => r.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => r.GetDouble(ordinal);
        public override System.Collections.IEnumerator GetEnumerator() => r.GetEnumerator();
        public override Type GetFieldType(int ordinal) => r.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => r.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => r.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => r.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => r.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => r.GetInt64(ordinal);
        public override string GetName(int ordinal) => r.GetName(ordinal);
        public override int GetOrdinal(string name) => r.GetOrdinal(name);
        public override string GetString(int ordinal) => r.GetString(ordinal);
        public override object GetValue(int ordinal) => r.GetValue(ordinal);
        public override int GetValues(object[] values) => r.GetValues(values);
        public override bool IsDBNull(int ordinal) => r.IsDBNull(ordinal);
        public override bool NextResult() => r.NextResult();
        public override bool Read() => r.Read();
        // SqlClient reports no key columns unless CommandBehavior.KeyInfo was asked for, so
        // DataTable.Load gets none here either.
        public override DataTable GetSchemaTable() => null;
        public override void Close() => r.Close();
    }

    public class SqlDataAdapter : IDisposable
    {
        internal readonly MySqlDataAdapter Inner;
        SqlCommand insert, update, delete;
        public SqlDataAdapter(string selectCommandText, SqlConnection selectConnection)
        {
            Inner = new MySqlDataAdapter(SqlCommand.Rewrite(selectCommandText), selectConnection.Inner);
        }
        public SqlCommand InsertCommand { get => insert; set { insert = value; Inner.InsertCommand = value?.Inner; } }
        public SqlCommand UpdateCommand { get => update; set { update = value; Inner.UpdateCommand = value?.Inner; } }
        public SqlCommand DeleteCommand { get => delete; set { delete = value; Inner.DeleteCommand = value?.Inner; } }
        public int Fill(DataTable dataTable) => Inner.Fill(dataTable);
        public int Update(DataTable dataTable) => Inner.Update(dataTable);
        public void Dispose() => Inner.Dispose();
    }

    public class SqlCommandBuilder
    {
        readonly MySqlCommandBuilder inner;
        public SqlCommandBuilder(SqlDataAdapter adapter) { inner = new MySqlCommandBuilder(adapter.Inner); }
        public SqlCommand GetInsertCommand() => new SqlCommand(inner.GetInsertCommand());
        public SqlCommand GetUpdateCommand() => new SqlCommand(inner.GetUpdateCommand());
        public SqlCommand GetDeleteCommand() => new SqlCommand(inner.GetDeleteCommand());
    }
}
