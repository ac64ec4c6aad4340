/*
 * Exposes a COM-callable query service. Server or ServerTLS12 first decodes the stored credentials
 * and builds two connection strings: one in Global.ConnString and one in gADODB_Connstring. Each
 * query call then clears the log and opens a SqlConnection from Global.ConnString. tryGetQuerySQL
 * checks table permissions and rewrites the caller's table and column names into stored view and
 * column names. The rewritten SQL runs over a separate ADODB connection, which returns a detached
 * Recordset, or over the SqlConnection for JSON. Failures are logged instead of thrown, and
 * ErrorLog reads them back.
 */
using ADODB;
using DalbeNo.Kernel;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace JaldeFen.Adoxc.Com64
{
    /// <summary>
    /// Dual COM interface. GetData and GetDataNew check Global.ConnString before querying, and
    /// Server and ServerTLS12 are the members here that set it.
    /// </summary>
    [Guid("8F90612D-F125-4E40-A3CD-47B6143CEE99")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface ICMadoxc64Com
    {
        ADODB.Recordset GetData(string sql, string TableNames);
        /// <summary>
        /// When isReplaceByIndex is true, the Nth name in TableNames fills placeholder {N} in
        /// FormatSQL. When it is false, the table names appear literally in FormatSQL.
        /// </summary>
        ADODB.Recordset GetDataNew(String FormatSQL, String TableNames, bool isReplaceByIndex);
        void Server(String ServerName);
        void ServerTLS12(String ServerName);
        /// <summary>
        /// Returns the messages logged by the latest query call, because each query clears the log
        /// when it starts.
        /// </summary>
        String[] ErrorLog();
        String version();
    }

    [Guid("5F1EB45A-EA52-4960-8EC8-7AC75448D783")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class CMadoxc64Com : ICMadoxc64Com
    {
        string MyVersion = "";
        /// <summary>
        /// SetTimeout writes this field together with DB.QueryTimeout. The ADODB path sets its own
        /// command timeout of 600 seconds.
        /// </summary>
        private int f_Timeout = 6;
        /// <summary>
        /// Built by Init and used only by QueryRecordSet. The SqlConnection path uses
        /// Global.ConnString instead.
        /// </summary>
        private string gADODB_Connstring = "";
        public CMadoxc64Com()
        {
            MyVersion = Assembly.GetAssembly(typeof(CMadoxc64Com)).GetName().Version.ToString();
            Global.ProgName = "CMadoxc64com";
            Global.ProgID = "15";
        }
        public void Server(String serverName)
        {
            // Passes fixed encoded user and password strings to Init, which decodes them with
            // DB.DeCMCode.
            Init(serverName, "227.7S501.4S669.3S920S1276.5S1656S1593.9S", "227.7S501.4S669.3S920S1276.5S1656S1593.9S993.6S1076.4S");
        }

        public void ServerTLS12(String serverName)
        {
            // Same credentials as Server, but the flag makes Init build the ADODB string with the
            // SQLNCLI11 provider.
            Init(serverName, "227.7S501.4S669.3S920S1276.5S1656S1593.9S", "227.7S501.4S669.3S920S1276.5S1656S1593.9S993.6S1076.4S", true);
        }

        /// <summary>
        /// Init
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="enId"></param>
        /// <param name="enPW"></param>
        /// <param name="useSQLNCLI11"></param>
        private void Init(string serverName, string enId, string enPW, bool useSQLNCLI11 = false)
        {
            string dbId = "";
            string dbPW = "";

            // If either decode throws, Init logs the error and returns early, so both connection
            // strings keep whatever values they had before.
            try
            {
                dbId = DB.DeCMCode(enId);
                dbPW = DB.DeCMCode(enPW);

            }
            catch (Exception ex)
            {
                Global.Log("DeCode:" + ex.Message);
                return;
            }

            // Both connection strings target the NorthWind catalog. This one drives the
            // SqlConnection used for permission checks and name rewriting.
            Global.ConnString = "Password=" + dbPW + ";Persist Security Info=false;User ID=" + dbId + ";Initial Catalog=NorthWind" + ";Data Source=" + serverName;
            if (useSQLNCLI11)
            {
                gADODB_Connstring = "Provider=SQLNCLI11;DataTypeCompatibility=80;UID=" + dbId +
                    ";PWD=" + dbPW  +
                    ";Database=NorthWind" +
                    ";Server=" + serverName;
            }
            else
            {
                gADODB_Connstring = "Provider=SQLOLEDB;Initial Catalog=NorthWind" +
                    ";Data Source=" + serverName +
                    ";User ID=" + dbId + ";Password=" + dbPW +
                    ";";
            }
            Global.Init("");
            Global.StartTimer();
        }

        # region Recordset
        /// <summary>
        /// Create Table
        /// </summary>
        /// <param name="tableNames">databaseTable name</param>
        /// <returns></returns>
        public ADODB.Recordset GetData(String FormatSQL, string TableNames)
        {
            // GetData always uses index mode, so its SQL must use {0}, {1}, and so on as
            // placeholders.
            return GetRecordset(FormatSQL, TableNames, true);
        }

        /// <summary>
        /// Create Table
        /// </summary>
        /// <param name="tableNames">databaseTable name</param>
        /// <param name="isReplaceByIndex">將依序解析sql中的tableNames，若為false，則以資料庫Table名稱來替換</param>
        /// <returns></returns>
        public ADODB.Recordset GetDataNew(String FormatSQL, string TableNames, bool isReplaceByIndex)
        {
            return GetRecordset(FormatSQL, TableNames, isReplaceByIndex);
        }

        /// <summary>
        /// Create Table
        /// 目前COM可改用GetData ADO替代
        /// </summary>
        /// <param name="tableNames">databaseTable name</param>
        /// <param name="isReplaceByIndex">將依序解析sql中的tableNames，若為false，則以資料庫Table名稱來替換</param>
        /// <returns></returns>
        public string GetJsonData(String FormatSQL, string TableNames, bool isReplaceByIndex)
        {
            // Clears the log so that ErrorLog returns only the messages from this call.
            Global.ClearLog();
            string strJson = null;
            var viewName2Display = new Dictionary<string, string>();
            try
            {
                if (Global.ConnString == "")
                {
                    throw new Exception("尚未設定伺服器位置,請使用[Server]方法設定伺服器");
                }

                using (var cnn = new SqlConnection(Global.ConnString))
                {
                    cnn.Open();
                    var sql = tryGetQuerySQL(FormatSQL, TableNames, cnn, isReplaceByIndex, out viewName2Display);

                    var dt = QueryData(sql, cnn);
                    // A serialization failure or an earlier failure leaves strJson null, and null
                    // is what the caller receives.
                    if (dt != null)
                    {
                        strJson = JsonConvert.SerializeObject(dt);
                    }
                }
            }
            catch (Exception ex)
            {
                // Swaps stored view names in the message back to the names the caller passed in,
                // using the map that tryGetQuerySQL filled.
                string errMsg = ex.Message;
                foreach (var displayName in viewName2Display.Keys.ToArray())
                {
                    errMsg = errMsg.Replace(displayName, viewName2Display[displayName]);
                }
                Global.Log("GetData Exception:" + errMsg);
            }
            finally
            {
                viewName2Display = null;
            }
            return strJson;
        }

        public String version()
        {
            return MyVersion;
        }

        /// <summary>
        /// 讀取DataTable
        /// </summary>
        /// <param name="FormatSQL"></param>
        /// <param name="TableNames">將依序解析sql中的tableNames，若為false，則以資料庫Table名稱來替換</param>
        /// <param name="isReplaceByIndex"></param>
        /// <returns></returns>
        private ADODB.Recordset GetRecordset(String FormatSQL, string TableNames, bool isReplaceByIndex)
        {
            Global.ClearLog();
            // Returned as an empty Recordset when anything in the try block fails.
            Recordset rs = new ADODB.Recordset();
            var viewName2Display = new Dictionary<string, string>();
            try
            {
                if (Global.ConnString == "")
                {
                    throw new Exception("尚未設定伺服器位置,請使用[Server]方法設定伺服器");
                }

                using (var cnn = new SqlConnection(Global.ConnString))
                {
                    cnn.Open();
                    var sql = tryGetQuerySQL(FormatSQL, TableNames, cnn, isReplaceByIndex, out viewName2Display);
                    // The SqlConnection is needed only for the rewrite. QueryRecordSet opens its
                    // own ADODB connection from gADODB_Connstring.
                    rs = QueryRecordSet(sql);
                }
            }
            catch (Exception ex)
            {
                string errMsg = ex.Message;
                foreach (var displayName in viewName2Display.Keys.ToArray())
                {
                    errMsg = errMsg.Replace(displayName, viewName2Display[displayName]);
                }
                Global.Log("GetData Exception:" + errMsg);
            }
            finally
            {
                viewName2Display = null;
            }
            return rs;
        }

        public void SetTimeout(int sec)
        {
            DB.QueryTimeout = sec;
            f_Timeout = sec;
        }
        #endregion

        private string tryGetQuerySQL(String FormatSQL, String tableNames, SqlConnection cnn, bool isReplaceByIndex, out Dictionary<string, string> viewName2Display)
        {
            viewName2Display = new Dictionary<string, string>();
            string[] tableNameAry = null;
            // Splits names on commas or pipes and drops empty entries, so "A,,B|C" gives A, B, C.
            if (tableNames.Length > 0)
            {
                tableNameAry = tableNames.Split(new[] { ",", "|" }, StringSplitOptions.RemoveEmptyEntries);
            }
            // A null queue from the permission check stops the rewrite, and the method returns
            // null SQL.
            Queue<String> queTableAuth = Global.QueryCheckAuth(tableNameAry, cnn);   //先判斷會員是否有權限...
            if (queTableAuth == null)
            {
                return null;
            }

            try
            {
                //resolve user-input tablesNames sort by length descending
                List<string> tableNameList = new List<string>();
                // Index mode keeps the original order and any duplicates, because each position i
                // becomes placeholder {i}.
                if (isReplaceByIndex)
                {
                    tableNameList.AddRange(tableNameAry);
                }
                else
                {
                    foreach (var tableName in tableNameAry)
                    {
                        if (!tableNameList.Contains(tableName))
                        {
                            tableNameList.Add(tableName);
                        }
                    }

                    // Sorting longest first stops a short name from being rewritten inside a
                    // longer one. For example, "A|AB|A" becomes AB, A, so AB is replaced before A.
                    tableNameList = tableNameList.OrderByDescending(n => n.Length).ToList();
                }

                for (int i = 0; i < tableNameList.Count(); i++)
                {
                    // Brackets are stripped before the permission lookup. Names absent from the
                    // queue are left unchanged in the SQL.
                    string tableName_CM = Expansion.DeBrackets(tableNameList[i]);
                    if (queTableAuth.Contains(tableName_CM))
                    {
                        string std_table_name = tableName_CM;
                        if (isReplaceByIndex)
                        {
                            std_table_name = "{" + i.ToString() + "}";
                        }

                        string cmType = Global.CMNameChange.CMNewTableName(tableName_CM);   //轉換資料類型..
                        string CMenuId = Global.CMTableDefine.CMenuID(cmType);
                        CMSysLog.AddTableUseCount(Global.ProgID, "0", Global.CpuName(), CMenuId, cnn);
                        Dictionary<string, string> tmpColList = Global.CMNameChange.CMColNameList(CMenuId);
                        // Columns are rewritten while the table text is still present, because
                        // both the "table.col" and "table.[col]" forms match on it. For example,
                        // "{0}.Price" becomes "{0}.<mapped column>", and the later table pass
                        // turns it into "[view].<mapped column>".
                        foreach (var orgCol in tmpColList.Keys.ToArray())
                        {
                            FormatSQL = FormatSQL.Replace(std_table_name + "." + orgCol, std_table_name + "." + tmpColList[orgCol]);
                            FormatSQL = FormatSQL.Replace(std_table_name + ".[" + orgCol + "]", std_table_name + ".[" + tmpColList[orgCol] + "]");
                        }
                        string viewName = Global.CMTableDefine.ViewName(cmType);   //Table CMCode
                        // An empty view name is logged and the table is skipped. Its column
                        // rewrites have already been applied.
                        if (viewName == "")
                        {
                            Global.Log("找不到的資料表名稱~" + cmType);
                            continue; //如果找不到對應的表格名稱則跳過不替換TableName
                        }
                        viewName = Expansion.DeBrackets(DB.DeCMCode(viewName));
                        // Records view name → caller's name, so that error messages can be
                        // translated back.
                        viewName2Display[viewName] = tableName_CM;
                        FormatSQL = FormatSQL.Replace(std_table_name, "[" + viewName + "]");
                    }
                }
                Global.pGroup_FormatSQL(ref FormatSQL);
            }
            catch (Exception ex)
            {
                Global.Log("字串解析發生例外:" + ex.Message);
                // Any exception during the rewrite makes the method return null SQL.
                FormatSQL = null;
            }
            finally
            {
                queTableAuth = null;
            }
            return FormatSQL;
        }

        private Recordset QueryRecordSet(String sql)
        {
            Connection rcnn = new ADODB.Connection();
            Recordset rs = new Recordset();
            try
            {
                rcnn.CommandTimeout = 600;
                rcnn.Open(gADODB_Connstring, null, null, 0);
                // A client-side cursor is what lets the recordset stay usable once the connection
                // is closed below.
                rcnn.CursorLocation = CursorLocationEnum.adUseClient;
                rs.Open(sql, rcnn, ADODB.CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockOptimistic, -1);
            }
            catch (Exception ex)
            {
                // Wraps the error with a prefix. GetRecordset catches the wrapped exception and
                // logs it.
                throw new Exception(string.Format("讀取資料發生例外~{0}", ex.Message));
            }
            finally
            {
                // Detaching ActiveConnection turns rs into a disconnected recordset, so it stays
                // readable after rcnn closes. This runs on both success and failure.
                rs.ActiveConnection = null;
                if (rcnn.State == (int)ObjectStateEnum.adStateOpen)
                {
                    rcnn.Close();
                }
            }

            return rs;
        }

        private DataTable QueryData(String sql, SqlConnection cnn)
        {
            try
            {
                DataTable dt = new DataTable();
                DB.QueryDataTable(dt, sql, cnn);
                return dt;
            }
            catch (Exception ex)
            {
                // Wraps the error with a prefix that GetJsonData logs.
                throw new Exception(string.Format("資料讀取發生例外~{0}", ex.Message));
            }
        }

        [Obsolete]
        private bool IsOnlyTLS1_2
        {
            get
            {
                // True only when the trimmed setting equals "1". An empty or missing value gives
                // false.
                if (Util.VBGetSetting("Jaldefen", "clientdata", "Only_TLS1.2", "").Trim() == "1")
                {
                    return true;
                }
                return false;
            }
        }

        public String[] ErrorLog()
        {
            // Returns what Global has logged since the last ClearLog.
            return Global.GetLog();
        }
    }
}
