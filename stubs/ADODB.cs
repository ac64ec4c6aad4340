// Stand-in for ADODB (the Windows COM component ADO): a Connection and a disconnected, client-side
// Recordset over the SqlClient stand-in, with what ICMadoxc64Com.cs calls and a COM client reads.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace ADODB
{
    /// <summary>
    /// Imitates ADO's Connection and a client-side Recordset over SqlClient, where Recordset.Open
    /// loads every row into a DataTable and Fields and Field read the current row by position.
    /// </summary>
    public enum CursorLocationEnum { adUseClient = 3 }
    public enum CursorTypeEnum { adOpenKeyset = 1 }
    public enum LockTypeEnum { adLockOptimistic = 3 }
    public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }

    public class Connection
    {
        internal SqlConnection Sql;
        public int CommandTimeout { get; set; } = 30;
        public CursorLocationEnum CursorLocation { get; set; }
        public int State => Sql?.State == ConnectionState.Open ? (int)ObjectStateEnum.adStateOpen : (int)ObjectStateEnum.adStateClosed;

        /// <summary>Takes an OLE DB string (SQLOLEDB or SQLNCLI11) and drops its provider-only keys.</summary>
        public void Open(string ConnectionString, string UserID, string Password, int Options)
        {
            // This stub ignores UserID, Password and Options, unlike ADO, which uses UserID and
            // Password as credentials.
            var b = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            b.Remove("Provider");
            b.Remove("DataTypeCompatibility");
            Sql = new SqlConnection(b.ConnectionString);
            Sql.Open();
        }

        public void Close() => Sql?.Close();
    }

    public class Recordset
    {
        DataTable rows = new DataTable();
        int position;

        public object ActiveConnection { get; set; }

        /// <summary>Runs Source and keeps every row, so the Recordset reads on after its connection closes.</summary>
        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options)
        {
            var cnn = (Connection)ActiveConnection;
            this.ActiveConnection = cnn;
            using (var cmd = new SqlCommand((string)Source, cnn.Sql))
            {
                cmd.CommandTimeout = cnn.CommandTimeout;
                rows = new DataTable();
                rows.Load(cmd.ExecuteReader());
                position = 0;
            }
        }

        public Fields Fields => new Fields(this);
        public bool EOF => position >= rows.Rows.Count;
        public int RecordCount => rows.Rows.Count;
        public void MoveNext() => position++;

        internal DataColumnCollection Columns => rows.Columns;
        internal object Value(DataColumn column) => rows.Rows[position][column];
    }

    public class Fields
    {
        readonly Recordset rs;
        internal Fields(Recordset recordset) { rs = recordset; }
        public int Count => rs.Columns.Count;
        public Field this[object Index] => new Field(rs, Index is string name ? rs.Columns[name] : rs.Columns[Convert.ToInt32(Index)]);
    }

    public class Field
    {
        readonly Recordset rs;
        readonly DataColumn column;
        internal Field(Recordset recordset, DataColumn dataColumn) { rs = recordset; column = dataColumn; }
        public string Name => column.ColumnName;
        public object Value => rs.Value(column);
    }
}
