/*
 * Keeps one lazily created SqlConnection that the query helpers share, with its connection string
 * read from the current user's registry. GetConnString steps through the configured server entries
 * in turn each time it is called. CreateDTDAByTableName loads a whole table into a DataTable and
 * pairs it with a command-builder SqlDataAdapter, so edited rows can be written back. Both are
 * cached in two public dictionaries under the same bare table name. QueryDataTable runs SQL with
 * the shared timeout into a table the caller supplies. EnCMCode and DeCMCode turn text into a
 * digit-and-'S' code and back through Big5 bytes; they are used to read stored server settings and
 * to decode chosen DataTable columns.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace DalbeNo.Kernel
{
    /// <summary>
    /// Has no members; a single instance is handed out through DB.Ext.
    /// </summary>
    public class ExtendDB
    {

    }

    /// <summary>
    /// 提供資料庫相關功能的靜態類別
    /// 
    /// 此類別主要提供一般的資料庫查詢操作，以免讓開發人員頻繁撰寫類似功能的程式碼
    /// 
    /// 例如：DalbeNo.Kernel.DB.QueryDataTable();
    ///       DalbeNo.Kernel.DB.GetCMServerConnString();       
    /// </summary>
    public static class DB
    {
        /// <summary>
        /// Created on the first GlobalConn read and never replaced here, so every caller of
        /// GlobalConn shares its open or closed state.
        /// </summary>
        private static SqlConnection gConn = null;
        /// <summary>
        /// Value names under the DBServers registry key, read once on the first GetConnString call
        /// that finds the key; gCurrDBInd is the index of the name to use next.
        /// </summary>
        private static string[] gDBList = null;
        private static int gCurrDBInd = 0;

        /// <summary>
        /// Keyed by the table name without any "db.." prefix; CreateDTDAByTableName always stores
        /// the matching adapter in _DataAdapter under the same key.
        /// </summary>
        private static Dictionary<string, DataTable> _DataTables = new Dictionary<string,DataTable>();

        public static Dictionary<string, DataTable> DataTables
        {
            get
            {
                return _DataTables;
            }
        }
        private static Dictionary<string, SqlDataAdapter> _DataAdapter = new Dictionary<string, SqlDataAdapter>();

        public static Dictionary<string, SqlDataAdapter> DataAdapter
        {
            get
            {
                return _DataAdapter;
            }
        }

        /// <summary>
        /// Command timeout in seconds, applied to each command QueryDataTable builds; changing it
        /// affects every later query.
        /// </summary>
        public static int QueryTimeout = 120;

        /// <summary>
        /// 建立同步化的Table及對應的Adapter
        /// </summary>
        /// <param name="TableName">Table Name</param>
        /// <param name="PrimaryKeys">主索引欄位字串陣列</param>
        public static void CreateDTDAByTableName(string TableName,string[] PrimaryKeys)
        {
			// For "sales..Orders", splitting on ".." gives ["sales", "Orders"], so "Orders"
			// becomes the cache key. A name that starts with ".." leaves only one part, and index
			// [1] then throws.
			string PureTableName = TableName;
			if (TableName.Contains(".."))
			{
				PureTableName = TableName.Split(new string[] { ".." }, StringSplitOptions.RemoveEmptyEntries)[1];
			}
            // Disposing and removing any earlier entries lets a reload replace them; otherwise the
            // Add calls at the end would throw on a duplicate key.
            if (DataTables.ContainsKey(PureTableName))
            {
                DataTables[PureTableName].Dispose();
                DataTables.Remove(PureTableName);
            }
            if (DataAdapter.ContainsKey(PureTableName))
            {
                DataAdapter[PureTableName].Dispose();
                DataAdapter.Remove(PureTableName);
            }
            // The select uses the full name, prefix included. SqlCommandBuilder derives the
            // insert, update and delete commands from this select's schema; the update and delete
            // commands need key information in that schema, or the calls throw.
            SqlDataAdapter da = new SqlDataAdapter("select * from " + TableName, GlobalConn);
            SqlCommandBuilder cb = new SqlCommandBuilder(da);
            da.InsertCommand = cb.GetInsertCommand();
            da.UpdateCommand = cb.GetUpdateCommand();
            da.DeleteCommand = cb.GetDeleteCommand();
			DataTable dt = new DataTable(PureTableName);
            // Fill opens the shared connection if it is closed and returns it to its previous
            // state afterwards.
            da.Fill(dt);
            // With an empty array the table gets no PrimaryKey, so lookups by key such as
            // Rows.Find cannot be used on it.
            if (PrimaryKeys.Length > 0)
            {
                // Primary key
                DataColumn[] PK = new DataColumn[PrimaryKeys.Length];
                for (int i = 0; i < PrimaryKeys.Length; i++)
                {
                    PK[i] = dt.Columns[PrimaryKeys[i]];
                }
                dt.PrimaryKey = PK;
            }
            DataTables.Add(PureTableName, dt);
            DataAdapter.Add(PureTableName, da);
        }

        /// <summary>
        /// Shares the one ExtendDB instance with every caller of Ext.
        /// </summary>
        private static ExtendDB _Ext = new ExtendDB();
        public static ExtendDB Ext
        {
            get
            {
                return _Ext;
            }
        }

        /// <summary>
        /// 取得共用的預設集中式資料庫連線
        /// </summary>
        /// <returns>取回的system.data.sqlclient.sqlconnection物件</returns>
        /// <remarks>
        /// 此方法已應用在許多系統內，如果服務代號、資料庫名稱、使用者代號、使用者密碼
        /// 有變，將牽涉到大量的連線物件設定，所以透過此方式集中管理，一旦更改，將達
        /// 到事半功倍的效果
        /// </remarks>
        public static SqlConnection GlobalConn
        {
            get
            {
                // The connection string is read only here, at creation, so a later registry change
                // or the server rotation in GetConnString has no effect on this connection.
                if (gConn == null)
                {
                    gConn = new SqlConnection();
                    gConn.ConnectionString = GetConnString();
                }
                return gConn;
            }
        }

        /// <summary>
        /// 從登錄檔內取回已設定的，或是Server端預設資料庫連線字串
        /// </summary>
        /// <returns>回傳遠端資料庫連線字串</returns>
        /// <remarks>
        /// 此方法已應用在許多系統內，如果服務代號、資料庫名稱、使用者代號、使用者密碼
        /// 有變，將牽涉到大量的連線物件設定，所以透過此方式集中管理，一旦更改，將達
        /// 到事半功倍的效果
        /// </remarks>
        public static string GetConnString()
        {
            // If the key is absent, the built-in default string is returned unchanged.
            RegistryKey Key = Registry.CurrentUser.OpenSubKey("Software\\DalbeNo\\DBServers");
            string ConnString = "Data Source=dbserver01.example\\Instance;Initial Catalog=northwind;Integrated Security=True";

            if (Key != null)
            {
                // The name list is captured once, so values added under the key later are never
                // seen. Each call then returns the next value round-robin: with names A, B, C,
                // successive calls yield A, B, C, A.
                if (gDBList == null)
                {
                    gDBList = Key.GetValueNames();
                    gCurrDBInd = 0;
                }

                // A key that exists but holds no values also leaves the default string in place.
                if (gDBList.Length > 0)
                {
                    ConnString = Key.GetValue(gDBList[gCurrDBInd], ConnString).ToString();
                    gCurrDBInd = gCurrDBInd + 1;
                    if (gCurrDBInd >= gDBList.Length)
                        gCurrDBInd = 0;
                }
                Key.Close();
            }
            return ConnString;
        }

        /// <summary>
        /// 取回連線到集中式資料庫的連線字串
        /// </summary>
        /// <param name="DBName">String 物件，希望取回的集中式資料庫指定名稱</param>
        /// <returns>連結到指定Server的DB連線字串</returns>
        /// <remarks>
        /// 此方法已應用在許多系統內，如果服務代號、資料庫名稱、使用者代號、使用者密碼
        /// 有變，將牽涉到大量的連線物件設定，所以透過此方式集中管理，一旦更改，將達
        /// 到事半功倍的效果
        /// </remarks>
        public static string GetCMServerConnString(string DBName)
        {
            // Each of the three values is read from the VB settings area of the registry and
            // passed through DeCMCode. A missing value comes back as "", and DeCMCode("") yields
            // "", because Split gives [""] and the loop runs zero times.
            string pwd = DeCMCode(Util.VBGetSetting("Jaldefen", "clientdata", "UserPwd"));
            string uid = DeCMCode(Util.VBGetSetting("Jaldefen", "clientdata", "UserId"));
            string serverName = DeCMCode(Util.VBGetSetting("Jaldefen", "clientdata", "servername"));
            return "Data Source=" + serverName + ";Initial Catalog=" + DBName + ";Persist Security Info=True;User ID=" + uid + ";Password=" + pwd;
        }
        /// <summary>
        /// 以 NorthWind Database 作為預設 DB 取回連線到集中式資料庫的連線字串
        /// </summary>
        /// <returns>String，回傳預設連線字串 </returns>
        public static string GetCMServerConnString()
        {
            // Delegates to the one-argument overload with the fixed catalog name.
            return GetCMServerConnString("Northwind");
        }

        /// <summary>
        /// 將資料表查詢後，傳回 DataTable 物件
        /// </summary>
        /// <param name="QueryResult">DataTable ,查詢結果</param> 
        /// <param name="SQL">String，查詢字串</param>
        /// <param name="conn">SqlConnection，SQL連線</param>
        public static void QueryDataTable(DataTable QueryResult, string SQL, SqlConnection conn)
        {
            try
            {
                // The connection is only opened when it is Closed and is left open afterwards, so
                // later calls on the same connection reuse it.
                if (conn.State == ConnectionState.Closed)
                {
                    conn.Open();
                }
                SqlCommand cmd = new SqlCommand(SQL, conn);
                cmd.CommandTimeout = QueryTimeout;
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    // DataTable.Load adds to whatever columns and rows QueryResult already holds;
                    // it does not clear them first.
                    QueryResult.Load(rdr);
                }
            }
            catch (Exception ex)
            {
                // Only the message text is carried over; the original exception is not attached as
                // an inner exception.
                throw new Exception("QueryDataTable 查詢失敗:" + ex.Message);
            }
        }
        /// <summary>
        /// 將查詢後之資料表，回傳給 DataTable 物件
        /// </summary>
        /// <param name="QueryResult">DataTable ,查詢結果</param>
        /// <param name="SQL">String，查詢字串</param>
        public static void QueryDataTable(DataTable QueryResult, string SQL)
        {
            try
            {
                // Works like the overload above but against the shared GlobalConn, which therefore
                // stays open after the first query.
                if (GlobalConn.State == ConnectionState.Closed)
                {
                    GlobalConn.Open();
                }
                SqlCommand cmd = new SqlCommand(SQL, GlobalConn);
                cmd.CommandTimeout = QueryTimeout;
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    QueryResult.Load(rdr);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("QueryDataTable 查詢失敗:" + ex.Message);
            }

        }
        /// <summary>
        /// 解密系統用加密字串
        /// </summary>
        /// <param name="pwd">string，要解密的密碼</param>
        /// <returns>string：解密完成的密碼</returns>
        public static string DeCMCode(string pwd)
        {
            try
            {
                // Reverses EnCMCode. Take "A": EnCMCode writes 65×1×2.3 = "149.5S". Split gives
                // ["149.5", ""]. Math.Round(149.5) = 150, and 150/2.3/1 ≈ 65.2 rounds to 65,
                // giving 'A'. The number is parsed with the current culture, as EnCMCode formats
                // it, so both must run under the same decimal separator.
                string str = "";
                int charCode = 0;
                double b = 2.3;

                Encoding big5 = Encoding.GetEncoding("Big5");

                string[] chAry = pwd.Split('S');
                // The loop stops one piece short because the text after the final 'S' is always
                // the empty remainder.
                for (int i = 0; i < chAry.Length - 1; i++)
                {
                    // An empty piece is skipped, but i still advances, so the position divisor for
                    // later pieces still counts it.
                    if (chAry[i] == "") continue;
                    charCode = (int)Math.Round(Convert.ToDouble(chAry[i]));
                    charCode = (int)Math.Round(charCode / b / (i + 1));
                    // A nonzero high byte marks a two-byte Big5 character; its bytes are rebuilt
                    // high-first and decoded. Otherwise the code is used directly as a single
                    // character.
                    if ((charCode & 0xFF00) != 0)
                    {
                        byte[] big5Bytes = { (byte)((charCode & 0xFF00) >> 8), (byte)(charCode & 0xFF) };
                        string big5Str = big5.GetString(big5Bytes);
                        str = str + big5Str;
                    }
                    else
                    {
                        str = str + ((char)charCode).ToString();
                    }
                }

                return str;
            }
            catch (Exception ex)
            {
                throw new Exception("解密失敗-" + ex.Message);
            }

        }

        /// <summary>
        /// 進行系統密碼加密
        /// </summary>
        /// <param name="str">要加密的string</param>
        /// <returns>string：加密處理完成的密碼</returns>
        public static string EnCMCode(string str)
        {
            string tmpStr2 = "";
            Int16 tmpI;
            double b = 2.3;

            try
            {
                // The text is converted to Big5 bytes. Each character becomes X×code×2.3 written
                // in "G" format followed by 'S', where X is the character's 1-based position and
                // code is the byte or byte pair.
                Byte[] byteF =
                    System.Text.Encoding.Unicode.GetBytes(str);
                Byte[] byteD =
                System.Text.Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding("Big5"), byteF);

                int I = 0;
                int X = 1;

                while (I < byteD.Length)
                {
                    if (byteD[I] >= 128)
                    {
                        // A Big5 lead byte is 128 or higher, so the pair often exceeds Int16's
                        // range: 0xA4, 0x40 gives 42048, stored as -23488. DeCMCode's 0xFF00 and
                        // 0xFF masks still recover 0xA4 and 0x40. A lead byte at the very end
                        // makes byteD[I + 1] throw, and the catch rewraps that exception.
                        tmpI = (Int16)(byteD[I] * 256 + byteD[I + 1]);
                        tmpStr2 = tmpStr2 + (X * tmpI * b).ToString("G") + "S";
                        I = I + 2;
                        X = X + 1;
                    }
                    else
                    {
                        tmpI = byteD[I];
                        tmpStr2 = tmpStr2 + (X * tmpI * b).ToString("G") + "S";
                        I = I + 1;
                        X = X + 1;
                    }
                }
                return tmpStr2;
            }
            catch (Exception ex)
            {
                throw new Exception("加密失敗-" + ex.Message);
            }
        }
        /// <summary>
        /// 解密指定DataTable之指定欄位
        /// </summary>
        /// <param name="dt">要解密的DataTable</param>
        /// <param name="enCodeColumns">要解密的欄位字串，_開頭表示該欄位亦為加密，多個欄位，請以分號區隔</param>
        public static void DeDataTableCMCode(DataTable dt, string enCodeColumns)
        {
            // The requested names are split on ';' and sorted, so BinarySearch can match them
            // against each column's Caption, which equals ColumnName unless it was set separately.
            List<string> dtColumns = new List<string>();
            List<int> deCodeColumnsIndex = new List<int>();
            dtColumns.AddRange(enCodeColumns.Split(';'));
            dtColumns.Sort();

            for (int i = 0; i < dt.Columns.Count; i++)
            {
                if (dtColumns.BinarySearch(dt.Columns[i].Caption) >= 0)
                {
                    deCodeColumnsIndex.Add(i);
                }
            }

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow dr = dt.Rows[i];
                for (int j = 0; j < deCodeColumnsIndex.Count; j++)
                {
                    // Each matching cell is replaced in place by its decoded text; a DBNull cell
                    // becomes "" through ToString and decodes to "".
                    dr[deCodeColumnsIndex[j]] = DeCMCode(dr[deCodeColumnsIndex[j]].ToString());
                }
            }
        }
    }
}
