/*
 * Writes usage records into the UseTableTime and Clients tables with parameterized INSERTs on a
 * connection the caller supplies. Both Add methods build a name-to-value parameter map and pass it
 * to ExecuteNonQuery, which opens the connection if it is closed and leaves it open afterwards.
 */
using System.Linq;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace JaldeFen.Adoxc
{
    public static class CMSysLog
    {
        public static void AddTableUseCount(string ProID, string FunctionID, string CPUName, string CMenuID, SqlConnection conn)
        {
            string cmd = "INSERT UseTableTime (ProID,FunctionID,CMenuID,UserName) " +
                "VALUES (@ProID,@FuncID,@CMenuID,@CpuName)";

            Dictionary<string, string> parame = new Dictionary<string, string>();

            parame.Add("@ProID" ,ProID);
            parame.Add("@FuncID", FunctionID);
            parame.Add("@CMenuID", CMenuID);
            parame.Add("@CpuName", CPUName);

            ExecuteNonQuery(cmd, parame, conn);
        }

        public static void AddProgramUseCount(string ProgName,string CpuName, SqlConnection conn)
        {
            // UseTime and UseLogoutTime both take the server's GetDate() at insert time.
            string cmd = "INSERT Clients (Program,UserName,UseTime,UseLogoutTime) " +
                "VALUES (@ProgName,@CpuName,GetDate(),GetDate())";

            Dictionary<string, string> parame = new Dictionary<string, string>();

            parame.Add("@ProgName", ProgName);
            parame.Add("@CpuName", CpuName);
            ExecuteNonQuery(cmd, parame, conn);
        }

        /// <summary>
        /// Any failure, including opening the connection, is rethrown as a new Exception carrying
        /// only the original message.
        /// </summary>
        public static void ExecuteNonQuery(string strSQL, Dictionary<string, string> parame ,SqlConnection conn)
        {
            try
            {
                if (conn.State == System.Data.ConnectionState.Closed)
                {
                    conn.Open();
                }

                using (SqlCommand cmd = new SqlCommand(strSQL, conn))
                {
                    cmd.CommandText = strSQL;

                    if (parame != null)
                    {
                        foreach (string key in parame.Keys.ToArray())
                        {
                            // Every value is a string, so AddWithValue sends each parameter as a
                            // string type.
                            cmd.Parameters.AddWithValue(key, parame[key]);
                        }
                    }
                    cmd.ExecuteNonQuery();
                }
            }
            catch (System.Exception e)
            {
                throw new System.Exception("ExecuteNonQuery 執行SQL指令失敗:" + e.Message);
            }
        }
    }
}
