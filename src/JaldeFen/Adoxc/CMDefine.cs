/*
 * Loads several lookup tables from SQL Server into in-memory DataTables when each object is
 * constructed, and answers later lookups from memory without querying again. Each constructor
 * opens its own connection, fills its tables through DB.QueryDataTable and disposes the
 * connection, so a lookup only sees rows that existed when the object was built. CMNameChange maps
 * old table and column names to new ones, CMTableDefine and CMSecondTicker describe tables and
 * build sub-sample SQL, CMsysdata serves keyed settings, and CMIndustry and CMIndex turn a group
 * or index name into a set of stock codes. Most misses return an empty string, null or an empty
 * set; GetTickSQLString and CMIndex.GetTicker throw instead.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;

using DalbeNo.Kernel;
using JaldeFen.Adoxc.Com64;

namespace JaldeFen.Adoxc
{
    /// <summary>
    /// Holds the table-rename and column-rename lists, keyed so that lookups by old name go through
    /// the primary-key index instead of a scan.
    /// </summary>
    public class CMNameChange
    {
        private DataTable dt_TableNames = new DataTable();
        private DataTable dt_ColNames = new DataTable();

        public CMNameChange(string cnnString)
        {
            using (SqlConnection cnn = new SqlConnection(cnnString))
            {
                cnn.Open();
                DB.QueryDataTable(dt_TableNames, "select 新表格名稱,舊表格名稱 from systableschange ", cnn);
                // Setting the key after the load requires 舊表格名稱 to be unique and non-null across
                // the loaded rows; ADO.NET throws otherwise, and Global.Init catches and logs
                // that.
                dt_TableNames.PrimaryKey = new DataColumn[] { dt_TableNames.Columns["舊表格名稱"] };

                DB.QueryDataTable(dt_ColNames, "select 所屬表格CMenuId,舊欄位名稱,新欄位名稱 from sysfieldschange ", cnn);
                // The two-column key makes 舊欄位名稱 unique within one 所屬表格CMenuId, which is what lets
                // CMColNameList call Dictionary.Add without meeting a duplicate key.
                dt_ColNames.PrimaryKey = new DataColumn[] { dt_ColNames.Columns["所屬表格CMenuId"],dt_ColNames.Columns["舊欄位名稱"] };
            }
        }

        /// <summary>
        /// Returns the new name of a renamed table, or the given name unchanged when it has no row,
        /// so callers can pass every name through it.
        /// </summary>
        public string CMNewTableName(string oldTbName)
        {
            DataRow tbSetting = dt_TableNames.Rows.Find(oldTbName);
            if (tbSetting == null)
            {
                return oldTbName;
            }
            return tbSetting["新表格名稱"].ToString();
        }


        public Dictionary<string, string> CMColNameList(string CMenuID)
        {
            Dictionary<string, string> cmColNameDictionary = new Dictionary<string, string>();
            // DataTable.Select filter; an ID that matches no rows gives an empty dictionary.
            string findString = string.Format("所屬表格CMenuId='{0}'", CMenuID);
            foreach (DataRow r in dt_ColNames.Select(findString))
            {
                cmColNameDictionary.Add(r["舊欄位名稱"].ToString(), r["新欄位名稱"].ToString());
            }

            return cmColNameDictionary;
        }
    }

    /// <summary>
    /// Keeps the table-definition rows visible to the given manager and computer name, loaded by
    /// one query, and resolves display name, CMenuID and view name against one another.
    /// </summary>
    public class CMTableDefine
    {
        private DataTable dtCMTbDefine = new DataTable();

        public CMTableDefine(string Manager, string CpuName, string cnnString)
        {
            using (SqlConnection cnn = new SqlConnection(cnnString))
            {
                cnn.Open();
                // Rows with 系統或匯入表='S' are always kept; 'U' rows are kept only when a joined
                // sysclece row grants them system-wide, to the manager ({0}) or to the computer
                // name ({1}). Because of the LEFT JOIN a sysqan row can appear once per matching
                // grant, and the lookups below take the first row in this ORDER BY order. Quotes
                // in both arguments are doubled, so a'b stays inside its literal.
                string sql = string.Format(
                @"SELECT 
[編號]
,[CMenuID]
,[顯示名稱]
,[CSViewName]
,[代號種類]
,[週期編號]
,[系統或匯入表]
,[代號來源表名稱]
,[樣本表]"+
"FROM sysqan [1] LEFT OUTER JOIN "+ 
"(select * from sysclece  "+
"WHERE (權限 = '\\系統的' and 使用者名稱 = '\\系統的') OR  "+ 
"(權限 = '\\管理者' and 使用者名稱 = '{0}') OR  "+ 
"(權限 = '\\使用者' AND 使用者名稱 = '{1}') OR  "+ 
"(權限 = '\\系統的' and 使用者名稱 = '{1}')   " +
") as [2] " +
"ON [1].編號 = [2].條件編號 "+ 
"WHERE ([1].系統或匯入表='U' " +
" AND (([2].權限 = '\\系統的' and [2].使用者名稱 = '\\系統的') OR      " +
"([2].權限 = '\\管理者' and [2].使用者名稱 = '{0}') OR     " +
"([2].權限 = '\\使用者' AND [2].使用者名稱 = '{1}') OR      " +
"([2].權限 = '\\系統的' and [2].使用者名稱 = '{1}'))" +
") OR ([1].系統或匯入表='S') " +
"ORDER BY [1].系統或匯入表,[1].選單排序,[1].顯示名稱 DESC,[2].條件名稱 DESC ",
                (Manager ?? "").Replace("'", "''"), (CpuName ?? "").Replace("'", "''"));
                DB.QueryDataTable(dtCMTbDefine, sql, cnn);
            }
        }

        public string CMenuID(string CMTableName)
        {
            // Matches 顯示名稱 against the name after DB.EnCMCode; when no row matches, the result is
            // "".
            string queryString = string.Format("顯示名稱='{0}'", DB.EnCMCode(CMTableName));
            DataRow[] dr = dtCMTbDefine.Select(queryString);
            if (dr.Length == 0)
            {
                return "";
            }
            else
            {
                return dr[0]["CMenuID"].ToString();
            }
        }

        /// <summary>
        /// 取得表格細節設定
        /// </summary>
        /// <param name="CMenuID">表格代號</param>
        /// <returns></returns>
        public DataRow CMSystemData( string CMenuID)
        {
            // Returns the whole first matching row so callers can read any column, such as 樣本表 or
            // CSViewName; null when nothing matches.
            string queryString = string.Format("CMenuID='{0}'", CMenuID);
            DataRow[] dr = dtCMTbDefine.Select(queryString);
            if (dr.Length == 0)
            {
                return null;
            }
            else
            {
                return dr[0];
            }
        }

        public string ViewName(string CMTableName)
        {
            string queryString = string.Format("顯示名稱='{0}'", DB.EnCMCode(CMTableName));
            DataRow[] dr = dtCMTbDefine.Select(queryString);
            if (dr.Length == 0)
            {
                return "";
            }
            else
            {
                return dr[0]["CSViewName"].ToString();
            }
        }

        /// <summary>
        /// Reverse of ViewName: searches by CSViewName and passes the stored 顯示名稱 through
        /// DB.DeCMCode before returning it.
        /// </summary>
        public string TableDisplayName(string CSViewName)
        {
            string queryString = string.Format("CSViewName='{0}'", CSViewName);
            DataRow[] dr = dtCMTbDefine.Select(queryString);
            if (dr.Length == 0)
            {
                return "";
            }
            else
            {
                return DB.DeCMCode(dr[0]["顯示名稱"].ToString());
            }
        }
    }

    /// <summary>
    /// Settings addressed by the three-part key appname, sectionname, keyname.
    /// </summary>
    public class CMsysdata
    {
        private DataTable dt_sysdata = new DataTable();

        public CMsysdata(string cnnString)
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(cnnString))
                {
                    cnn.Open();
                    // Uses a three-part name, so it reads sysdata from the northwind database
                    // whatever database the connection string names.
                    string queryString = "SELECT appname, sectionname, keyname, setting FROM northwind..sysdata";
                    DB.QueryDataTable(dt_sysdata, queryString, cnn);
                    dt_sysdata.PrimaryKey = new DataColumn[]
                    {
                        dt_sysdata.Columns["appname"], 
                        dt_sysdata.Columns["sectionname"], 
                        dt_sysdata.Columns["keyname"] 
                    };
                }
            }
            catch (Exception e)
            {
                // Failures reach the caller; Global.Init and the timer catch them and log.
                throw e;
            }
        }

        public string GetSetting(string appName , string sectionName , string keyName)
        {
            // Key values must follow the order of the PrimaryKey columns set in the constructor. A
            // missing setting returns "", the same as a setting stored empty.
            DataRow r = dt_sysdata.Rows.Find(new string[] { appName, sectionName, keyName });
            if (r == null)
            {
                return "";
            }

            return r["setting"].ToString();
        }
    }

    /// <summary>
    /// 取得股票組合族群(非台股表)
    /// 表名.樣本代號,樣本分類,族群代號
    /// </summary>
    public class CMSecondTicker
    {
        /// <summary>
        /// Sub-classification settings from sysclasub, without a key, searched with Select.
        /// </summary>
        private DataTable dt_SecondTicker = new DataTable();
        public CMSecondTicker(string cnnString)
        {
            using (SqlConnection cnn = new SqlConnection(cnnString))
            {
                cnn.Open();
                string queryString = "SELECT [CMenuID] ,[次分類代號所屬cmenuid] ,[次分類中文名稱] ,[次分類英文名稱] ,[對應欄位名稱] FROM [sysclasub]";
                DB.QueryDataTable(dt_SecondTicker, queryString, cnn);
            }
        }

        
        /// <summary>
        /// 取得次樣本(執行SQL)
        /// </summary>
        /// <param name="CMenuID">表格代號</param>
        /// <param name="viewName">表格視圖名稱</param>
        /// <param name="SordId">母樣本代號</param>
        /// <param name="secondName">次樣本名稱</param>
        /// <returns></returns>
        public string GetTickSQLString(string CMenuID, string viewName, string SordId, string secondName)
        {
            // The first row for this CMenuID and 次分類中文名稱 names the column holding the sample
            // codes; no row throws, which Global.StockGroup turns into a null result.
            string queryString = string.Format("CMenuID='{0}' AND  次分類中文名稱='{1}'", CMenuID,secondName);
            DataRow[] dr = dt_SecondTicker.Select(queryString);

            if (dr.Length == 0)
            {
                throw new Exception(string.Format("找不到次樣本設定!({0})", secondName));
            }

            // Wrapping both the column value and the code in 、 matches whole entries only: the
            // value A、BB becomes 、A、BB、, which contains 、BB、 but not 、B、, so SordId B does not
            // match BB.
            return string.Format("select 代號 from {0} where '、'+{1}+'、' like '%、{2}、%'",
                viewName, dr[0]["對應欄位名稱"].ToString(), (SordId ?? "").Replace("'", "''"));
        }
    }

    /// <summary>
    /// 股票組合族群(台股)
    /// </summary>
    public class CMIndustry
    {
        /// <summary>
        /// Group tree: each row's 代號 is a group and 上層ID its parent group.
        /// </summary>
        private DataTable dt_Main = new DataTable();
        /// <summary>
        /// Membership rows linking a group (所屬ID) to a stock code (股票代號).
        /// </summary>
        private DataTable dt_Sub = new DataTable();

        /// <summary>
        /// U reads the tables prefixed with the computer name, so a computer PC01 gives
        /// [PC01_sysnmclass1]; M reads sysnmclass1/syssbmclass1 and S the unsuffixed tables. Any
        /// other value leaves both names empty.
        /// </summary>
        public CMIndustry(string cnnString, enum_UMS UMS)
        {
            try
            {
                string tableName = "";
                string choiceTable = "";

                switch (UMS)
                { 
                    case enum_UMS.U:
                        tableName = string.Format("[{1}_{0}]", "sysnmclass1", Global.CpuName());
                        choiceTable = string.Format("[{1}_{0}]", "syssbmclass1", Global.CpuName());
                        break;
                    case enum_UMS.M:
                        tableName = "[sysnmclass1]";
                        choiceTable = "[syssbmclass1]";
                        break;
                    case enum_UMS.S:
                        tableName = "[sysnmclass]";
                        choiceTable = "[syssbmclass]";
                        break;
                }

                using (SqlConnection cnn = new SqlConnection(cnnString))
                {
                    cnn.Open();
                    string queryString = "select 代號,名稱,上層ID from " + tableName;
                    DB.QueryDataTable(dt_Main, queryString, cnn);
                    queryString = "select 所屬ID,股票代號 from " + choiceTable;
                    DB.QueryDataTable(dt_Sub, queryString, cnn);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Same tables as the S case of the other constructor.
        /// </summary>
        public CMIndustry(string cnnString)
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(cnnString))
                {
                    cnn.Open();
                    string queryString = "select 代號,名稱,上層ID from sysnmclass";
                    DB.QueryDataTable(dt_Main, queryString, cnn);
                    queryString = "select 所屬ID,股票代號 from syssbmclass";
                    DB.QueryDataTable(dt_Sub, queryString, cnn);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Collects the stock codes of a group and of every group below it; an unknown group gives
        /// an empty set.
        /// </summary>
        public HashSet<string> Ticker(string GroupID)
        {
            HashSet<string> ticker = new HashSet<string>();
            int level = 0;
            getTicker(GroupID, ref ticker, ref level);
            return ticker;
        }

        /// <summary>
        /// level is passed by ref, so it counts expansions across the whole walk rather than depth.
        /// Once it passes 100, further groups still add their own stocks but their children are not
        /// visited, which bounds the walk even if 上層ID links form a cycle.
        /// </summary>
        private void getTicker(string GroupID, ref HashSet<string> ticker, ref int level)
        {
            string queryString = string.Format("所屬ID='{0}'", GroupID);
            foreach (DataRow r in dt_Sub.Select(queryString, "股票代號 ASC"))
            {
                if (!ticker.Contains(r["股票代號"].ToString()))
                {
                    ticker.Add(r["股票代號"].ToString());
                }
            }

            HashSet<string> children = getMain_Children(GroupID);
            if (level > 100)
            {
                return;
            }

            level = level + 1;
            foreach (string r in children.ToArray())
            {
                getTicker(r, ref ticker,ref level);
            }   
        }

        /// <summary>
        /// Distinct child group codes whose 上層ID equals ID, in 代號 order.
        /// </summary>
        private HashSet<string> getMain_Children(string ID)
        {
            string queryString = string.Format("上層ID='{0}'",ID);
            DataRow[] dr = dt_Main.Select(queryString, "代號 ASC");
            HashSet<string> children = new HashSet<string>();
            foreach (DataRow r in dr)
            {
                if (!children.Contains(r["代號"].ToString()))
                {
                    children.Add(r["代號"].ToString());
                }
            }

            return children;
        }
    }

    /// <summary>
    /// Index definitions whose stock list is one comma-separated column, filtered to 哪一面='H' and to
    /// the grants visible to this computer.
    /// </summary>
    public class CMIndex
    {
        private DataTable f_IndexStock = new DataTable();
        
        public CMIndex(string cnnString)
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(cnnString))
                {
                    cnn.Open();
                    // This verbatim string keeps \系統的 with a single backslash, the same text
                    // CMTableDefine writes as \\系統的 in a regular string.
                    string cmd = 
@"SELECT [1].條件編號,股票代號,[2].條件名稱 FROM sysindex [1]
left JOIN sysclece [2] 
ON [1].條件編號 = [2].條件編號
left JOIN sysdisher [3]
ON [1].條件編號=[3].條件編號
WHERE [3].哪一面='H' AND (([2].權限 = '\系統的' and [2].使用者名稱 = '\系統的')
     OR ([2].權限 = '\管理者' and [2].使用者名稱 = '\管理者')
     OR ([2].權限 = '\使用者' AND [2].使用者名稱 = '{0}')
     OR ([2].權限 = '\系統的' and [2].使用者名稱 = '{0}'))";

                    cmd = string.Format(cmd, Global.CpuName());
                    DB.QueryDataTable(f_IndexStock, cmd, cnn);
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// 取得股票組合族群(台股)-指數
        /// </summary>
        /// <param name="name">指數名稱</param>
        /// <returns></returns>
        public HashSet<string> GetTicker(string name)
        {
            string queryString = string.Format("條件名稱='{0}'", name);
            DataRow[] dr = f_IndexStock.Select(queryString);

            HashSet<string> ticker = new HashSet<string>();


            // No row gives an empty set, one row gives its stock list, and more than one throws
            // because the name is ambiguous.
            switch (dr.Length)
            { 
                case 0:
                    break;
                case 1: //成功
                    if (dr[0]["股票代號"] != DBNull.Value)
                    {
                        // Quotes are stripped before splitting, so '2330','2317' yields 2330 and
                        // 2317; empty entries from doubled commas are dropped.
                        string[] indexTicker = dr[0]["股票代號"].ToString().Replace("'", "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        for (int j = 0; j < indexTicker.Length; j++)
                        {
                            string tmpPass = indexTicker[j];
                            if (ticker.Contains(tmpPass) == false)
                            {
                                ticker.Add(tmpPass);
                            }
                        }
                    }
                    break;
                default:
                    throw new Exception("[重覆的條件名稱]:" + name);
            }

            return ticker;
        }
      
    }
}
