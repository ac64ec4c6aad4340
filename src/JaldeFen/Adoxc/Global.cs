/*
 * Keeps the process-wide state of the query layer: the connection string, the cached lookup
 * objects, the authorization flag and a message queue that callers read with GetLog. Init must run
 * after ConnString is set; it loads CMsysdata, checks authorization against the server clock and
 * only then loads the other lookups, and StartTimer repeats the settings reload and check every
 * thirty minutes. QueryCheckAuth filters requested tables against a blocked list, and
 * pGroup_FormatSQL expands <CM...> placeholders in SQL into stock-code lists or subqueries. Most
 * failures are logged to the queue and return null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Management;
using System.Timers;

using DalbeNo.Kernel;

namespace JaldeFen.Adoxc.Com64
{
    static class Global
    {
        /// <summary>
        /// Message buffer read by GetLog; Log prefixes a short time, direct Enqueue calls do not.
        /// Only ClearLog removes entries.
        /// </summary>
        static private Queue<string> fLogList = new Queue<string>();

        internal static string ProgName = "";
        internal static string ProgID = "";
        internal static string ConnString = "";
        internal static CMNameChange CMNameChange = null;
        internal static CMTableDefine CMTableDefine = null;
        internal static CMSecondTicker CMSecondTicker = null;
        internal static CMsysdata CMsysdata = null;
        internal static CMIndustry CMIndustry = null;
        internal static CMIndex CMIndex = null;
        internal static int QueryRetryMaxCount = 1;


        /// <summary>
        /// Written only by chkProgAuth; QueryCheckAuth refuses all work while it is false.
        /// </summary>
        internal static bool AuthPass = false;
        
        /// <summary>
        /// Order matters: chkProgAuth reads CMsysdata, so that loads first, and a load failure or
        /// failed check returns before anything else is built, leaving the other lookups null. A
        /// CMNameChange failure is logged on its own so the rest still load, but in the second
        /// block one failure skips the constructors after it.
        /// </summary>
        internal static void Init(string Manager)
        {
            if (ConnString != "")
            {
                try
                {
                    CMsysdata = new CMsysdata(ConnString);
                }
                catch (Exception ex) 
                {
                    fLogList.Enqueue("無法取得系統資料表\r\n" + ex.Message);
                    return;
                }

                chkProgAuth(sysDate(ConnString));
                if (!AuthPass)
                {
                    Log("程式無使用權限");
                    return;
                }

                try
                {
                    CMNameChange = new CMNameChange(ConnString);
                }
                catch (Exception ex)
                {
                    Log("名稱對照例外:" + ex.Message);
                }

                try
                {
                    CMTableDefine = new CMTableDefine(Manager, CpuName(), ConnString);
                    CMSecondTicker = new CMSecondTicker(ConnString);
                    CMIndustry = new CMIndustry(ConnString, enum_UMS.S);
                    CMIndex = new CMIndex(ConnString);
                }
                catch (Exception ex)
                {
                    Log("讀取例外:" + ex.Message);
                }
            }
            else
            { 
                fLogList.Enqueue("尚未設定Server位置");
            }
        }

        /// <summary>
        /// Prefers the database server's clock so the authorization check does not depend on the
        /// local clock; any failure or empty result falls back to DateTime.Now.
        /// </summary>
        internal static DateTime sysDate(string cnnString)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(cnnString))
                {
                    conn.Open();
                    using (DataTable sysDT = new DataTable())
                    {
                        DB.QueryDataTable(sysDT, "SELECT GETDate()", conn);
                        if (sysDT.Rows.Count > 0)
                        {
                            return (DateTime)sysDT.Rows[0][0];
                        }
                    }
                }
            }
            catch { }

            return DateTime.Now;
        }

        internal static void chkProgAuth(DateTime nowTime)
        {
            // Reset first so that every early return and exception leaves AuthPass false.
            AuthPass = false;
            try
            { 
                // The NewAuthDate setting, after DB.DeCMCode, is a key=value list whose adoxc64
                // entry holds the date; when it is absent the CMadoxUserDate setting is used as
                // the date itself. A list without adoxc64 yields the default pair, whose Value is
                // null, and is rejected below.
                string authCode = CMsysdata.GetSetting("JaldeFen", "TYPE", "NewAuthDate");
                if (string.IsNullOrEmpty(authCode))
                {
                    authCode = CMsysdata.GetSetting("CMadox", "TYPE", "CMadoxUserDate");
                    authCode = DB.DeCMCode(authCode);
                }
                else
                {
                    authCode = DB.DeCMCode(authCode);
                    authCode = authCode.ConvertKeyValue()
                        .Where(o => o.Key == "adoxc64")
                        .FirstOrDefault()
                        .Value;
                }

                if (string.IsNullOrEmpty(authCode))
                {
                    return;
                }

                DateTime authDate = new DateTime();
                if (!DateTime.TryParse(authCode, out authDate))
                {
                    return;
                }

                // A date equal to or after nowTime passes; one twelve hours earlier gives -0.5
                // days and is rejected.
                if ((authDate - nowTime).TotalDays < 0)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                fLogList.Enqueue("program auth:" + ex.Message);
                return;
            }

            AuthPass = true;
        }

        /// <summary>
        /// Returns the requested names stripped of brackets, minus blocked ones, or null when
        /// unauthorized or on any exception; each call also records a Clients usage row.
        /// </summary>
        internal static Queue<string> QueryCheckAuth(string[] tbNames, SqlConnection cnn)
        {
            if (!AuthPass)
            {
                fLogList.Enqueue("程式沒有使用權限");
                return null;
            }

            Queue<string> returnTable = new Queue<string>();
            try
            {
                CMSysLog.AddProgramUseCount(ProgName, CpuName(), cnn);

                Queue<string> unableTable = UnableTables();

                foreach (string tbName in tbNames)
                {
                    string pureTbName = tbName.DeBrackets();
                    string CMenuID = CMTableDefine.CMenuID(pureTbName);

                    // An unknown table name maps to CMenuID "", which the blocked list never
                    // contains because empty entries are dropped, so such names pass through.
                    if (!unableTable.Contains(CMenuID))
                    {
                        returnTable.Enqueue(pureTbName);
                    }
                    else
                    {
                        fLogList.Enqueue("此表格未授權~" + pureTbName);
                    }
                }

            }
            catch (Exception ex)
            {
                fLogList.Enqueue("發生例外~checkAuth~" + ex.Message);
                return null;
            }
            return returnTable;
        }

        /// <summary>
        /// The setting holds an encoded comma list of blocked CMenuIDs; empty entries are dropped,
        /// so "a,,b" gives a and b. No setting blocks no table.
        /// </summary>
        private static Queue<string> UnableTables()
        {
            string unable = CMsysdata.GetSetting("JaldefenServer", "TYPE", "MainTable");
            if (unable == "")
            {
                return new Queue<string>();
            }
            unable = DB.DeCMCode(unable);
            return new Queue<string>(unable.Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries));
        }


        /// <summary>
        /// Replaces each &lt;CM...&gt; placeholder, matched case-insensitively, until none remain.
        /// The text between &lt;CM and &gt; is split on commas: &lt;CM產業,12&gt; gives type 產業 and
        /// id 12, and &lt;CM一般,A,T,N&gt; passes table T, sample A and sub-sample N to the string
        /// overload of StockGroup. A placeholder with no closing &gt; ends the loop and stays in
        /// the SQL.
        /// </summary>
        internal static void pGroup_FormatSQL(ref string FormatSQL)
        {
            while (FormatSQL.IndexOf("<CM", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                int I = FormatSQL.IndexOf("<CM", StringComparison.CurrentCultureIgnoreCase);
                int J = FormatSQL.IndexOf(">", I);
                if (J == -1) { break; }
                string SordTxt = FormatSQL.Substring(I, J - I + 1);
                string[] InvokeString = SordTxt.Substring(3).Replace(">", "")
                    .Split(new string[] { "," }, StringSplitOptions.None);

                HashSet<string> dataTicker = new HashSet<string>();
                // A type that matches no case keeps this single "" element and becomes ('').
                dataTicker.Add("");
                string dynamicSql = "";
                switch (InvokeString[0])
                {
                    case "代號":
                        // When StockGroup fails it returns null, and the placeholder is reported
                        // below.
                        dataTicker = StockGroup(InvokeString[0].ToStockGroupType(), InvokeString[1], ref dynamicSql);
                        break;
                    case "產業":
                        // A third argument picks the table set: S or any unrecognized value reuses
                        // the cached CMIndustry, while U or M loads a fresh one for this call
                        // only.
                        if (InvokeString.Length > 2)
                        {
                            if (InvokeString[2].ToUMS() == enum_UMS.S)
                            {
                                dataTicker = CMIndustry.Ticker(InvokeString[1]);
                            }
                            else
                            {
                                CMIndustry cmi = new CMIndustry(ConnString, InvokeString[2].ToUMS());
                                dataTicker = cmi.Ticker(InvokeString[1]);
                            }
                        }
                        else
                        {
                            dataTicker = CMIndustry.Ticker(InvokeString[1]);
                        }

                        break;
                    case "指數":
                        dataTicker = CMIndex.GetTicker(InvokeString[1]);
                        break;
                    case "特殊":
                        dataTicker = StockGroup(InvokeString[0].ToStockGroupType(), InvokeString[1], ref dynamicSql);
                        break;
                    case "一般":
                        dataTicker = StockGroup(InvokeString[2], InvokeString[1], InvokeString[3], ref dynamicSql);
                        break;
                }
                if (dataTicker == null)
                {
                    throw new Exception("動態樣本取得失敗:" + SordTxt);
                }

                // StockGroup fills dynamicSql, so 代號, 特殊 and 一般 become a subquery; the others
                // become a literal list, codes 1101 and 1102 giving ('1101','1102') and an empty
                // set giving (''). Replace substitutes every copy of the same placeholder text at
                // once.
                if (string.IsNullOrEmpty(dynamicSql))
                {
                    FormatSQL = FormatSQL.Replace(SordTxt,
                        string.Format("('{0}')",
                        string.Join("','",
                        dataTicker.ToArray())));
                }
                else
                    FormatSQL = FormatSQL.Replace(SordTxt,
                        string.Format("({0})", dynamicSql));
            }
        }

        /// <summary>
        /// 取得股票組合族群(台股)
        /// </summary>
        /// <param name="GroupType">族群種類</param>
        /// <param name="id">族群標籤(ex:上市=1)</param>
        /// <param name="sqlUse">系統使用的族群的SQL敘述</param>
        /// <returns>族群股票</returns>
        internal static HashSet<string> StockGroup(enum_StockGroupType GroupType, string id, ref string sqlUse)
        {
            HashSet<string> ticker = new HashSet<string>();
            try
            {
                using (SqlConnection db = new SqlConnection(Global.ConnString))
                {
                    db.Open();

                    // Only TWSE and TwStockGroup set sqlUse here; for any other type sqlUse keeps
                    // the value the caller passed in.
                    switch (GroupType)
                    {
                        case enum_StockGroupType.TWSE:
                            switch (id)
                            {
                                // Known ids filter sysindicall by 上市上櫃; 證/權證 and 數/指數 are aliases
                                // for fixed code lists, and any other id is used as an 產業代號 in
                                // sysindicallCombin.
                                case "1":
                                case "2":
                                case "Y1":
                                    sqlUse = string.Format("Select 股票代號 " +
                                        "from sysindicall where 上市上櫃='{0}'", id);
                                    break;
                                case "證":
                                case "權證":
                                    sqlUse = "Select 股票代號 from sysindicall " +
                                        "where 上市上櫃 in ('4') ";
                                    break;
                                case "數":
                                case "指數":
                                    sqlUse = "Select 股票代號 from  sysindicall " +
                                        "where 上市上櫃 in ('6','3','8','9','0','A','C')";
                                    break;
                                default:
                                    sqlUse = string.Format("Select 股票代號 " +
                                        "from sysindicallCombin where 產業代號 = {0} ", ToSqlLiteral(id));
                                    break;
                            }
                            break;

                        case enum_StockGroupType.TwStockGroup:
                            sqlUse = string.Format(
                                "SELECT [2].股票代號 FROM sysgleace [1] " +
                                "INNER JOIN sysfaticy [2] " +
                                "ON  [1].代號 =[2].所屬ID  WHERE [1].代號= {0} ", ToSqlLiteral(id));
                            break;
                       
                    }
                    DataTable temp = new DataTable();
                    DB.QueryDataTable(temp, sqlUse, db);

                    if (temp != null)
                    {
                        foreach (DataRow tmpRw in temp.Rows)
                        {
                            ticker.Add(tmpRw[0].ToString());
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
                // The cause goes to the log and null is returned, which pGroup_FormatSQL turns
                // into an exception naming the placeholder.
                fLogList.Enqueue(string.Format("動態樣本取得發生例外:(Group Type={0} id={1}) \r\n{2}", 
                    GroupType.ToString(), id,ex.Message));
                return null;
            }

            return ticker;
        }

        /// <summary>
        /// Quotes a value as an SQL string literal with embedded quotes doubled: a'b becomes
        /// 'a''b', and null becomes ''.
        /// </summary>
        private static string ToSqlLiteral(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }


        /// <summary>
        /// 取得股票組合族群(非台股表)
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="SordId"></param>
        /// <param name="secondName"></param>
        /// <param name="sqlUse"></param>
        /// <returns></returns>
        internal static HashSet<string> StockGroup(string tableName, string SordId, string secondName, ref string sqlUse)
        {
            HashSet<string> ticker = new HashSet<string>();
            try
            {
                DataTable temp = new DataTable();
                using (SqlConnection db = new SqlConnection(Global.ConnString))
                {
                    db.Open();
                    // Two lookups: the table's own definition row, then the row whose CMenuID is
                    // that row's 樣本表 value; a miss at either step returns null. The second row
                    // supplies the CMenuID and decoded view name for the SQL.
                    DataRow cMsys = CMTableDefine.CMSystemData(CMTableDefine.CMenuID(tableName));

                    if (cMsys == null)
                    {
                        return null;
                    }

                    DataRow relTbSys = CMTableDefine.CMSystemData(cMsys["樣本表"].ToString());
                    if (relTbSys == null)
                    {
                        return null;
                    }

                    // Throws when the sub-sample is not configured; the catch below logs that and
                    // returns null.
                    sqlUse = CMSecondTicker.GetTickSQLString(
                        relTbSys["CMenuID"].ToString(),
                        relTbSys["CSViewName"].ToString().DeCode(),
                        SordId,
                        secondName);

                    DB.QueryDataTable(temp, sqlUse, db);
                    if (temp != null)
                    {
                        foreach (DataRow tmpRw in temp.Rows)
                        {
                            ticker.Add(tmpRw[0].ToString());
                        }
                    }

                    return ticker;
                }
            }
            catch (Exception ex)
            {
                fLogList.Enqueue(string.Format("動態樣本(非台股)取得發生例外:(id={0}) \r\n{1}", SordId,ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Created once; f_TimeCount counts one-minute ticks toward the thirtieth, which triggers a
        /// reload.
        /// </summary>
        internal static Timer f_CMTimer = null;
        internal static int f_TimeCount = 0;
        internal static void StartTimer()
        {
            if (f_CMTimer == null)
            {
                f_CMTimer = new Timer();
                f_CMTimer.Interval = 60000;
                f_CMTimer.Elapsed += new ElapsedEventHandler(
                    (o, arg) =>
                    { f_TimeCount += 1;
                        // Every thirtieth tick reloads the settings and rechecks authorization
                        // against server time, so a date that expires while running turns AuthPass
                        // off. If the reload fails, the previous CMsysdata is kept and the check
                        // uses it.
                        if (f_TimeCount >= 30)
                        {

                            try
                            {
                                CMsysdata = new CMsysdata(ConnString);
                            
                            }
                            catch (Exception ex)
                            {
                                fLogList.Enqueue("無法取得系統資料表\r\n" + ex.Message);
                            }

                            chkProgAuth(sysDate(ConnString));
                            f_TimeCount = 0;
                        }
                    });
            }
            // A second call restarts the same timer without adding another handler.
            f_CMTimer.Enabled = true;
            f_CMTimer.Start();
        }


        internal static string CpuName()
        {
            // Null when COMPUTERNAME is not set.
            return System.Environment.GetEnvironmentVariable("COMPUTERNAME");
        }


        /// <summary>
        /// Blocks the calling thread in 5 ms sleeps until at least millSec milliseconds pass; zero
        /// or a negative value returns at once.
        /// </summary>
        internal static void delayMillSec(int millSec)
        {
            try
            {
                DateTime dtNow = DateTime.Now;
                while ((DateTime.Now - dtNow).TotalMilliseconds < millSec)
                {
                    System.Threading.Thread.Sleep(5);
                }
            }
            catch { }
        }

        internal static void Log(string logMsg)
        {
            fLogList.Enqueue(DateTime.Now.ToShortTimeString() + ":" + logMsg);
        }

        internal static void ClearLog()
        {
            fLogList.Clear();
        }

        internal static string[] GetLog()
        {
            // A copy of the messages in arrival order; the queue keeps them.
            return fLogList.ToArray();
        }
    }
}
