/*
 * Runs parameterized SQL and fills DataTables through the project's own calls on the stubbed
 * SqlConnection, opening and disposing a new connection for each call.
 */
extern alias stubs;
using System.Collections.Generic;
using System.Data;
using DalbeNo.Kernel;
using JaldeFen.Adoxc;
using Xunit;
using SqlConnection = stubs::System.Data.SqlClient.SqlConnection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>Writes and reads rows on the database stand-in (stubs/start-db.sh) through the project's own calls.</summary>
    static class StandIn
    {
        public const string ConnString = "Data Source=localhost;Initial Catalog=northwind;User ID=cmadoxc;Password=cmadoxc64";

        public static void Exec(string sql, params string[] values)
        {
            var parameters = new Dictionary<string, string>();
            // Values bind by position, so the first becomes @p0 and the second @p1, and the SQL
            // text must use those names; with no values the dictionary stays empty.
            for (int i = 0; i < values.Length; i++) parameters.Add("@p" + i, values[i]);
            using (var cnn = new SqlConnection(ConnString)) CMSysLog.ExecuteNonQuery(sql, parameters, cnn);
        }

        public static DataTable Query(string sql)
        {
            var dt = new DataTable();
            // QueryDataTable is given the new table, which is returned after the connection is
            // disposed.
            using (var cnn = new SqlConnection(ConnString)) DB.QueryDataTable(dt, sql, cnn);
            return dt;
        }
    }
}
