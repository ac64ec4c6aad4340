/*
 * Holds static helpers used across the program. They include MD5 hex hashing and comparison, and
 * WMI lookups for the MAC address, CPU id and disk or board serials, each with fallback values.
 * Short identifiers are built from the MAC, the time and shared random numbers, written in a
 * 37-symbol alphabet that ToC37String and C37ToInt64 convert to and from. Extension methods parse
 * "CM" date strings of 4, 6 or 8 digits and step them back one period. Further helpers read and
 * write registry settings, build XML, find unused file names, and replace tag-delimited keys in
 * templates from a dictionary or a delegate.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Management;
using System.Data;
using System.Globalization;

namespace DalbeNo.Kernel
{
    /// <summary>
    /// 目前未具功能
    /// </summary>
    public class ExtendUtil
    {
    }

    /// <summary>
    /// Has no members; one instance is exposed through Util.Dlgs.
    /// </summary>
    public class ExtendDlgs
    {
    }

    /// <summary>
    /// 內嵌工具函數的靜態類別
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Shared by GetDavidGUID and GetDavidGUID2 and created on first use by either, so they
        /// draw from one random sequence.
        /// </summary>
        private static System.Random sRandom = null;
        /// <summary>
        /// A symbol's index is its digit value: '_' = 0, '0'..'9' = 1..10, 'A'..'Z' = 11..36.
        /// ToC37String indexes by remainder and C37ToInt64 inverts the mapping; GetDavidGUID also
        /// indexes month (1..12) and day (1..31) directly, so December is 'B' and day 31 is 'U'.
        /// </summary>
        private static char[] C37Ary = { '_', '0', '1', '2', '3', '4', '5', '6', '7', '8',
                                       '9', 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I',
                                       'J', 'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S',
                                       'T', 'U', 'V', 'W', 'X', 'Y', 'Z'};
        /// <summary>
        /// Computed on the first GetDavidGUID call and reused while it stays nonzero.
        /// </summary>
        private static long macNo = 0;

        /// <summary>
        /// Receives the untrimmed text between the tags and returns what replaces the whole tag.
        /// </summary>
        public delegate string ReplaceTagDelegate(string tagString);

        private static ExtendDlgs _Dlgs = new ExtendDlgs();
        public static ExtendDlgs Dlgs
        {
            get
            {
                return _Dlgs;
            }
        }

        private static ExtendUtil _Ext = new ExtendUtil();
        /// <summary>
        /// 未安排任何功能 
        /// </summary>
        public static ExtendUtil Ext
        {
            get
            {
                return _Ext;
            }
        }
        /// <summary>
        /// 取得字串的 MD5 編碼字串
        /// </summary>
        /// <param name="input">String: 要取得其 MD5 編碼的字串陣列</param>
        /// <returns>String: 取得的 MD5 編碼字串</returns>
        public static string GetMd5Hash(string input)
        {
            // Create a new instance of the MD5 object.
            MD5 md5Hasher = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hasher.ComputeHash(Encoding.Default.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" writes each of the 16 hash bytes as two lowercase hex digits, giving 32
                // characters. Encoding.Default depends on the runtime and system code page, so
                // non-ASCII input can hash differently elsewhere.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        /// <summary>
        /// 檢查字串是否符合原始 MD5 編碼
        /// </summary>
        /// <param name="input">String: 要檢驗的字串陣列</param>
        /// <param name="hash">String: 要比較的 MD5 字串</param>
        /// <returns>Boolean: 傳回字串是否與 MD5 字串相符</returns>
        public static bool VerifyMd5Hash(string input, string hash)
        {
            // Hash the input.
            string hashOfInput = GetMd5Hash(input);

            // Create a StringComparer an compare the hashes.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            // The comparison ignores case, so a stored uppercase hash still matches the lowercase
            // output of GetMd5Hash.
            if (0 == comparer.Compare(hashOfInput, hash))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 讀回參與網路卡的 MAC Address
        /// </summary>
        /// <returns>String, 參與網路卡的 MAC Address</returns>
        public static string GetLocalMAC()
        {
            try
            {
                string MAC = "";

                // The first adapter configuration in WMI order with a non-null MacAddress wins, in
                // colon-separated form that GetDavidGUID splits. No match, or any WMI error, gives
                // "".
                ManagementObjectSearcher Query = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration");
                foreach (ManagementObject MO in Query.Get())
                {
                    if (MO["MacAddress"] != null)
                    {
                        MAC = MO["MacAddress"].ToString();
                        break;
                    }
                }

                return MAC;
            }
            catch (Exception)
            {
                return "";
            }

        }
        /// <summary>
        /// 讀回 CPU 編碼
        /// </summary>
        /// <returns>String, CPU的ID</returns>
        public static string GetCpuID()
        {
            try
            {
                // Only the processor whose DeviceID is CPU0 is queried; a missing property makes
                // ToString throw, and the catch returns "".
                ManagementObject MO = new ManagementObject("Win32_Processor.DeviceID='CPU0'");
                return MO.GetPropertyValue("ProcessorId").ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Windows 使用  WMI 之下 Win32_PhysicalMedia 達到讀取硬碟序號
        /// </summary>
        /// <returns>String, HD serial number</returns>
        public static string GetHDSerialNo()
        {
            try
            {
                // Null serials set "None" and the search continues; the first non-null serial ends
                // it. With no rows the result stays "NotFound"; if every serial is null, the Model
                // of physical drive 0 is returned instead of a serial.
                string HD_SerialNo = "NotFound";
                ManagementObjectSearcher Query = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
                foreach (ManagementObject MO in Query.Get())
                {
                    if (MO["SerialNumber"] == null)
                    {
                        HD_SerialNo = "None";
                    }
                    else
                    {
                        HD_SerialNo = MO["SerialNumber"].ToString();
                        break;
                    }
                }
                if (HD_SerialNo == "None")
                {
                    ManagementObject dm = new ManagementObject("Win32_DiskDrive.DeviceID='\\\\.\\PHYSICALDRIVE0'");
                    HD_SerialNo = dm.GetPropertyValue("Model").ToString();
                }
                return HD_SerialNo;

            }
            catch (Exception)
            {
                return "NotFound";
            }
        }
        /// <summary>
        /// Windows 使用  WMI 之下 Win32_BaseBoard 達到讀取主機 序號
        /// </summary>
        /// <returns>String, 主機 serial number</returns>
        public static string GetMainBoardSerialNo()
        {
            try
            {
                // The first board with a serial decides the result. If that serial is the
                // placeholder text or empty, the Product name is returned instead. If every serial
                // is null, "None" is returned, with no further fallback here.
                string MB_SerialNo = "NotFound";
                ManagementObjectSearcher Query = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard");
                foreach (ManagementObject MO in Query.Get())
                {
                    if (MO["SerialNumber"] == null)
                    {
                        MB_SerialNo = "None";
                    }
                    else
                    {
                        MB_SerialNo = MO["SerialNumber"].ToString();
                        if (MB_SerialNo != "To be filled by O.E.M." && MB_SerialNo != "")
                            break;
                        else
                        {
                            MB_SerialNo = MO["Product"].ToString();
                            break;
                        }
                    }
                }
                return MB_SerialNo;
            }
            catch (Exception)
            {
                return "NotFound";
            }
        }

        /// <summary>
        /// Holds the last identifier GetDavidGUID returned, so an identical next result is
        /// regenerated.
        /// </summary>
        private static string _PreDavidGUID = "";

        /// <summary>
        /// 37進位版 GUID (取得目前環境的GUID)
        /// </summary>
        /// <returns>String, 取得目前環境的GUID</returns>
        public static string GetDavidGUID()
        {
            // Builds 13 symbols: 4 from the machine number, 1 for the month, 1 for the day, 3 for
            // the second of the day and 4 random.
            if (sRandom == null)
            {
                sRandom = new Random();
            }

            string strRet = "";
            DateTime dt;
            string tt;

            if (macNo == 0)
            {
                // A colon-separated MAC splits into six hex bytes, folded last-to-first, so the
                // final byte is most significant. Without a MAC, Split yields one piece and a
                // random number below 37^4 = 1874161 is used, which fits in four symbols.
                string[] AryMac = GetLocalMAC().Split(':');
                if (AryMac.Length > 1)
                {
                    for (int i = AryMac.Length - 1; i >= 0; i--)
                    {
                        macNo = macNo * 256 + int.Parse(AryMac[i], System.Globalization.NumberStyles.AllowHexSpecifier);
                    }
                }
                else
                {
                    macNo = sRandom.Next(1874161);
                }
            }

            strRet = macNo.ToC37String();
            // When longer than four symbols, Remove keeps the first symbol and the last three;
            // shorter results are then padded with '_', whose value is zero.
            while (strRet.Length > 4)
            {
                strRet = strRet.Remove(1, strRet.Length - 4);
            }
            while (strRet.Length < 4)
            {
                strRet = "_" + strRet;
            }

            dt = DateTime.Now;
            strRet += C37Ary[dt.Month].ToString();
            strRet += C37Ary[dt.Day].ToString();
            // The second of the day reaches 86399, which is four symbols ("0P33"); trimming keeps
            // the first and last two, giving "033".
            tt = ToC37String(dt.Hour * 3600 + dt.Minute * 60 + dt.Second);
            while (tt.Length > 3)
            {
                tt = tt.Remove(1, tt.Length - 3);
            }
            while (tt.Length < 3)
            {
                tt = "_" + tt;
            }
            strRet += tt;

            // The random value is below 37^4, so it has at most four symbols and is left-padded
            // with '_' to exactly four.
            tt = ToC37String(sRandom.Next(1874161));
            if (tt.Length > 4)
            {
                strRet = strRet.Remove(1, tt.Length - 4);
            }
            while (tt.Length < 4)
            {
                tt = "_" + tt;
            }
            strRet += tt;

            // If the new identifier equals the previous one, for example two calls in the same
            // second with the same random draw, the method calls itself until the result differs.
            if (strRet == _PreDavidGUID) strRet = GetDavidGUID();
            _PreDavidGUID = strRet;

            return strRet;
        }

        /// <summary>
        /// Builds 10 symbols: 1 for the day, 4 for hundredths of a second since midnight and 5
        /// random; it ignores the MAC and does not compare against _PreDavidGUID.
        /// </summary>
        public static string GetDavidGUID2()
        {
            if (sRandom == null)
            {
                sRandom = new Random();
            }

            string strRet = "";
            string tt;

            DateTime dt = DateTime.Now;
            strRet += C37Ary[dt.Day].ToString();
            // Hundredths reach 8639999, beyond 37^4 = 1874161, so later times need five symbols
            // and are trimmed to the first symbol plus the last three.
            tt = ToC37String(dt.Hour * 3600 * 100 + dt.Minute * 60 * 100 + dt.Second * 100 + dt.Millisecond / 10);
            while (tt.Length > 4)
            {
                tt = tt.Remove(1, tt.Length - 4);
            }
            while (tt.Length < 4)
            {
                tt = "_" + tt;
            }
            strRet += tt;

            // The limit is 37^5, so the random part has at most five symbols before padding.
            tt = ToC37String(sRandom.Next(69343957));
            if (tt.Length > 5)
            {
                strRet = strRet.Remove(1, tt.Length - 5);
            }
            while (tt.Length < 5)
            {
                tt = "_" + tt;
            }
            strRet += tt;

            return strRet;
        }

        /// <summary>
        /// 為字串加上 CM 格式的讀回日期時間，格式為： yyyy/mm/dd
        /// </summary>
        /// <returns>	DateTime, 字串格式化的日期</returns>
        /// <param name="dateStr">類型為 String, 即將被格式化為日期的字串</param>
        /// <example>
        /// > Dim a As DateTime
        /// > a = "20070601".CMDateToDateTime
        /// > Debug.Writeline "a is " & a.ToString
        /// 
        /// '結果 a is 2007/06/01 上午 12:00:00
        /// </example>
        public static DateTime CMDateToDateTime(this string dateStr)
        {
            DateTime dt;
            // Eight digits give that day, six give the first of that month, four give January 1;
            // any other length throws. Non-digits make int.Parse throw, and an impossible month or
            // day makes the DateTime constructor throw.
            if (dateStr.Length == 8)
            {
                dt = new DateTime(int.Parse(dateStr.Substring(0, 4)),
                    int.Parse(dateStr.Substring(4, 2)), int.Parse(dateStr.Substring(6, 2)));
            }
            else if (dateStr.Length == 6)
            {
                dt = new DateTime(int.Parse(dateStr.Substring(0, 4)), int.Parse(dateStr.Substring(4, 2)), 1);
            }
            else if (dateStr.Length == 4)
            {
                dt = new DateTime(int.Parse(dateStr.Substring(0, 4)), 1, 1);
            }
            else
            {
                throw new Exception("錯誤的CM日期格式");
            }
            return dt;
        }
        /// <summary>
        /// 為字串加上 CM 格式的讀回日期時間，格式為： yyyy/mm/dd
        /// </summary>
        /// <param name="dateStr">類型為 String, 即將被格式化為日期的字串</param>
        /// <example>
        /// > Dim a As DateTime
        /// > a = "201103".CMQuarterDateTime
        /// > Debug.Writeline "a is " & a.ToString
        /// 
        /// '結果 a is 2011/7/1 上午 12:00:00
        /// </example>
        /// <returns>	DateTime, 字串格式化的日期</returns>
        public static DateTime CMQuarterDateTime(this string dateStr)
        {
            DateTime dt;
            if (dateStr.Length == 6)
            {
                // The last two digits are a quarter number mapped to its first month: "201103"
                // gives (3−1)×3+1 = 7, so 2011-07-01.
                dt = new DateTime(int.Parse(dateStr.Substring(0, 4)),
                    (int.Parse(dateStr.Substring(4, 2)) - 1) * 3 + 1, 1);
            }
            else
            {
                throw new Exception("錯誤的CM日期格式");
            }
            return dt;
        }
        /// <summary>
        /// 傳回 CM 日期字串指定頻率的前一期 CM 日期
        /// </summary>
        /// <param name="dateStr">String, CM 日期字串</param>
        /// <param name="Period">String, 指定頻率</param>
        /// <returns></returns>
        /// <example>
        /// "120.ToPreDate(Dim a As DateTime)"
        /// > 取回 119
        /// 
        /// "20120.ToPreDate(Dim a As DateTime)"
        /// > 取回 20119
        /// 
        /// "20110102.ToPreDate(Dim a As DateTime)"
        /// > 取回 20101231
        /// 
        /// "20120102.ToPreDate(Dim a As DateTime)"
        /// > 取回 20120101
        /// 
        /// "20120102.ToPreDate(Dim a As DateTime)"
        /// > 取回 20120101
        /// 
        /// </example>
        public static string ToPreDate(this string dateStr, string Period)
        {
            string result = "";
            int val;

            // An unrecognised Period leaves the result as "".
            switch (Period)
            {
                case "Y":
                    result = (int.Parse(dateStr) - 1).ToString();
                    break;
                case "Q":
                    val = int.Parse(dateStr);
                    // Treats the value as yyyyQQ: 201201 ends in 1, so subtracting 97 gives
                    // 201104; any other ending steps back one, e.g. 201203 to 201202.
                    if (val % 10 == 1)
                    {
                        val -= 97;
                    }
                    else
                    {
                        val -= 1;
                    }
                    result = val.ToString();
                    break;
                case "M":
                    val = int.Parse(dateStr);
                    // Treats the value as yyyyMM: January 201201 minus 89 gives 201112; other
                    // months step back one.
                    if (val % 100 == 1)
                    {
                        val -= 89;
                    }
                    else
                    {
                        val -= 1;
                    }
                    result = val.ToString();
                    break;
                case "D":
                    // Parses through CMDateToDateTime, so "20110101" yields "20101231". A 4- or
                    // 6-digit input is treated as its first day, so the result is the day before
                    // that.
                    DateTime dt = dateStr.CMDateToDateTime().AddDays(-1);
                    result = dt.ToString("yyyyMMdd");
                    break;
            }

            return result;
        }
        /// <summary>
        /// 將長整數轉為 CM 三十七進位號碼格式的字串，其中 CM 三十七進位格式：
        /// 進制	（三十七進位）
        /// 10	0..9 A..Z
        /// 37	_ 0..9 A..Z
        /// </summary>
        /// <param name="i">Int64, 即將被格式化為 CM 三十七進位號碼的數字</param>
        /// <returns>String, 傳回三十七進位格式化的字串</returns>
        public static string ToC37String(this long i)
        {
            string sRet = "";
            long remain = 0;
            // The do-while emits at least one symbol, so 0 becomes "_". Because '0' stands for 1,
            // 38 = 1×37+1 becomes "00". A negative value gives a negative remainder, and the array
            // index then throws.
            do
            {
                remain = i % 37;
                i = i / 37;
                sRet = C37Ary[remain].ToString() + sRet;
            } while (i > 0);

            return sRet;
        }
        /// <summary>
        /// 將 CM 三十七進位號碼格式的字串讀回長整數，其中 CM 三十七進位格式：
        /// 進制	（三十七進位）
        /// 10	0..9 A..Z
        /// 37	_ 0..9 A..Z
        /// </summary>
        /// <param name="s">String, CM 三十七進位號碼的字串</param>
        /// <returns>Int64, 傳回讀回的長整數</returns>
        public static long C37ToInt64(this string s)
        {
            long sRet = 0;
            char ch1 = '_';
            int ind = 0;
            // Inverse of ToC37String: "00" gives 1×37+1 = 38. Leading '_' adds nothing, so padded
            // identifiers parse to the same number. Any character that is not '_' or a digit is
            // assumed to be an uppercase letter, without checking.
            for (int i = 0; i < s.Length; i++)
            {
                ch1 = s[i];
                if (ch1 == '_')
                {
                    ind = 0;
                }
                else if (ch1 >= '0' && ch1 <= '9')
                {
                    ind = 1 + ch1 - '0';
                }
                else
                {
                    ind = 11 + ch1 - 'A';
                }
                sRet = sRet * 37 + ind;
            }
            return sRet;
        }

        /// <summary>
        /// 用以找出當日所在月份的第幾個日期所在的位置，工作日誌主要應用
        /// 例，想知道本月第二個星期三的日期時
        /// 範例
        /// Debug.Print DateTime.Now.FindLastTradeDay(2, DayOfWeek.Wednesday)
        /// </summary>
        /// <param name="dt">DateTime: 要決定的時間資訊</param>
        /// <param name="theTimes">Integer: 指定 DayOfWeek 停留時間</param>
        /// <param name="weekDay">DayOfWeek: 欲決定的 DayOfWeek</param>
        /// <returns>DateTime: 傳回發現的時間資訊</returns>
        public static DateTime FindLastTradeDay(this DateTime dt, int theTimes, DayOfWeek weekDay)
        {
            int countTimes = 0;
            // Walks day by day from the 1st of dt's month, counting days that fall on weekDay. If
            // the month starts on a Monday, the second Wednesday is found on the 10th. A count of
            // zero or less returns the 1st; asking for more matches than the month has walks on
            // into the next month.
            DateTime dtTmp = new DateTime(dt.Year, dt.Month, 1);

            while (countTimes < theTimes)
            {
                if (dtTmp.DayOfWeek == weekDay)
                {
                    countTimes++;
                }
                if (countTimes == theTimes)
                {
                    break;
                }
                else
                {
                    dtTmp = dtTmp.AddDays(1);
                }
            }

            return dtTmp;
        }
        /// <summary>
        /// CM快速方式，快速取得XML文件
        /// </summary>
        /// <param name="RootNode">查詢字串Root Node</param>
        /// <param name="ID">查詢ID</param>
        /// <returns>XmlDocument: 根據查詢條件傳回的XmlDocument</returns>
        public static XmlDocument CreateXMLDoc(string RootNode, string ID)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(RootNode);
            // A null ID omits the attribute, while an empty string still adds an empty ID
            // attribute.
            if (ID != null) root.SetAttribute("ID", ID);
            doc.AppendChild(root);
            return doc;
        }
        /// <summary>
        /// 快速將指定的XML字串附加到XML節點下
        /// </summary>
        /// <param name="doc">指定的XmlDocument</param>
        /// <param name="parent">要被附加的XmlElement</param>
        /// <param name="NodeName">被附加的Node Name</param>
        /// <param name="NodeValue">被附加的Node Value</param>
        /// <returns>XmlElement: 新增加的Node</returns>
        public static XmlElement AddNewElement(XmlDocument doc, XmlElement parent, string NodeName, string NodeValue)
        {
            // A null parent falls back to the document's root element, so the document must
            // already have one, as CreateXMLDoc provides.
            if (parent == null)
                parent = doc.DocumentElement;

            XmlElement e = doc.CreateElement(NodeName);
            e.AppendChild(doc.CreateTextNode(NodeValue));
            parent.AppendChild(e);

            return e;
        }

        /// <summary>
        /// 模擬 VB GetSetting 方法
        /// </summary>
        /// <param name="AppName">Sting: 要讀取的 AppName</param>
        /// <param name="Section">Sting: 要讀取的 Section</param>
        /// <param name="Key">Sting: 要讀取的 Key</param>
        /// <param name="Default">Sting: 當找不到對應的 Registry Value 時，傳的預設值</param>
        /// <returns></returns>
        public static string VBGetSetting(string AppName, string Section, string Key, string Default)
        {
            // Reads from the HKCU area used by VB's GetSetting. A missing key returns "" even when
            // a Default is given; Default only applies when the key exists but the value is
            // missing.
            RegistryKey myKey = Registry.CurrentUser.OpenSubKey("Software\\VB and VBA Program Settings\\" + AppName + "\\" + Section);
            string returnValue = "";

            if (myKey != null)
            {
                if (Default != "")
                {
                    returnValue = myKey.GetValue(Key, Default).ToString();
                }
                else
                {
                    // With no default, Convert.ToString turns a missing value (null) into "".
                    returnValue = Convert.ToString(myKey.GetValue(Key));
                }
                myKey.Close();
            }

            return returnValue;
        }

        /// <summary>
        /// 傳回由自變數 AppName、Section、Key 在 Windows 登錄檔讀取的登錄專案值
        /// </summary>
        /// <param name="AppName">Sting: 要讀取的 AppName</param>
        /// <param name="Section">Sting: 要讀取的 Section</param>
        /// <param name="Key">Sting: 要讀取的 Key</param>
        /// <returns></returns>
        public static string VBGetSetting(string AppName, string Section, string Key)
        {
            return VBGetSetting(AppName, Section, Key, "");
        }

        /// <summary>
        /// 取得當前使用者環境指定的系統配置值
        /// </summary>
        /// <param name="AppName">Sting: 要讀取的 AppName</param>
        /// <param name="Section">Sting: 要讀取的 Section</param>
        /// <param name="Key">Sting: 要讀取的 Key</param>
        /// <param name="Default">Sting: 當找不到對應的 Registry Value 時，傳的預設值</param>
        /// <returns>String: 當前使用者環境指定的系統配置值</returns>
        public static string GetUserSetting(string AppName, string Section, string Key, string Default)
        {
            // Same lookup rules as VBGetSetting, but under the application's own key in
            // HKEY_CURRENT_USER.
            RegistryKey myKey = Registry.CurrentUser.OpenSubKey("Software\\JaldeFen\\" + AppName + "\\" + Section);
            string returnValue = "";

            if (myKey != null)
            {
                if (Default != "")
                {
                    returnValue = myKey.GetValue(Key, Default).ToString();
                }
                else
                {
                    returnValue = Convert.ToString(myKey.GetValue(Key));
                }
                myKey.Close();
            }

            return returnValue;
        }

        /// <summary>
        /// 取得主機整台主機共同適用的系統配置值
        /// </summary>
        /// <param name="AppName">Sting: 要讀取的 AppName</param>
        /// <param name="Section">Sting: 要讀取的 Section</param>
        /// <param name="Key">Sting: 要讀取的 Key</param>
        /// <param name="Default">Sting: 當找不到對應的 Registry Value 時，傳的預設值</param>
        /// <returns>String: 主機整台主機共同適用的系統配置值</returns>
        public static string GetMachineSetting(string AppName, string Section, string Key, string Default)
        {
            // Same lookup rules, but machine-wide under HKEY_LOCAL_MACHINE.
            RegistryKey myKey = Registry.LocalMachine.OpenSubKey("Software\\JaldeFen\\" + AppName + "\\" + Section);
            string returnValue = "";

            if (myKey != null)
            {
                if (Default != "")
                {
                    returnValue = myKey.GetValue(Key, Default).ToString();
                }
                else
                {
                    returnValue = Convert.ToString(myKey.GetValue(Key));
                }
                myKey.Close();
            }

            return returnValue;
        }

        /// <summary>
        /// 設定當前使用者環境指定的系統值
        /// </summary>
        /// <param name="AppName">Sting: 要讀取的 AppName</param>
        /// <param name="Section">Sting: 要讀取的 Section</param>
        /// <param name="Key">Sting: 要讀取的 Key</param>
        /// <param name="Value">Sting: 欲改寫入 Regsitry 的值</param>
        public static void SetUserSetting(string AppName, string Section, string Key, string Value)
        {
            // CreateSubKey opens the path or creates any missing part of it, and the value is
            // stored as a string.
            using (RegistryKey myKey = Registry.CurrentUser.CreateSubKey("Software\\JaldeFen\\" + AppName + "\\" + Section))
            {
                myKey.SetValue(Key, Value);
            }
        }

        /// <summary>
        /// 設定主機整台主機共同適用的系統值
        /// </summary>
        /// <param name="AppName">Sting: 要讀取的 AppName</param>
        /// <param name="Section">Sting: 要讀取的 Section</param>
        /// <param name="Key">Sting: 要讀取的 Key</param>
        /// <param name="Value">Sting: 欲改寫入 Regsitry 的值</param>
        public static void SetMachineSetting(string AppName, string Section, string Key, string Value)
        {
            // Writing under HKEY_LOCAL_MACHINE normally needs elevated rights; without them
            // CreateSubKey throws.
            using (RegistryKey myKey = Registry.LocalMachine.CreateSubKey("Software\\JaldeFen\\" + AppName + "\\" + Section))
            {
                myKey.SetValue(Key, Value);
            }
        }

        /// <summary>
        /// 依傳入的檔名，取得目前可用的檔名(如：原檔名= string.xls ==> 改為：string_1.xls)
        /// </summary>
        /// <param name="filename">要檢測的檔名</param>
        /// <returns>由系統取得改良後可用的檔名 </returns>
        public static string GetUniqueFileName(string filename)
        {
            // Returns the input unchanged if no such file exists. Each candidate is built from the
            // original name, not the previous candidate: "C:\t\a.xls" gives "C:\t\a_1.xls", then
            // "C:\t\a_2.xls". Only files are checked, not directories.
            string newName = filename;
            int count = 1;
            while (File.Exists(newName))
            {
                newName = (Path.GetDirectoryName(filename) == "" ? "" : Path.GetDirectoryName(filename) + @"\")
                    + Path.GetFileNameWithoutExtension(filename)
                    + "_" + count.ToString()
                    + Path.GetExtension(filename);
                count++;
            }
            return newName;
        }
        /// <summary>
        /// 取代傳入字串指定的參數內容
        /// </summary>
        /// <param name="OriginalStr">原始字串</param>
        /// <param name="StartTag">字串中的起始取代字元</param>
        /// <param name="EndTag">字串中的結束取代字元</param>
        /// <param name="ReplaceDict">指定的取代集合</param>
        /// <returns>取代後的字串</returns>
        public static string ReplaceTag(string OriginalStr, string StartTag, string EndTag, Dictionary<string, object> ReplaceDict)
        {
            // Same substitution without recording which keys were replaced.
            return ReplaceTag(OriginalStr, StartTag, EndTag, ReplaceDict, null);
        }

        /// <summary>
        /// 取代傳入字串指定的參數內容
        /// </summary>
        /// <param name="OriginalStr">原始字串</param>
        /// <param name="StartTag">字串中的起始取代字元</param>
        /// <param name="EndTag">字串中的結束取代字元</param>
        /// <param name="ReplaceDict">指定的取代集合</param>
        /// <param name="ReplaceHistory">成功取代的歷史紀錄集合</param>
        /// <returns>取代後的字串</returns>
        public static string ReplaceTag(string OriginalStr,
            string StartTag,
            string EndTag,
            Dictionary<string, object> ReplaceDict,
            Dictionary<string, object> ReplaceHistory)
        {
            string retStr = "";
            string quoteStr = "";
            int bSharpInd = -1; // #1#的起始位置
            int eSharpInd = -1; // #1#的結束位置
            int cInd = 0;       // #1#在retStr的起始位置
            int i = 0;
            // Walks the text, copying plain stretches and each StartTag…EndTag span. With "#" as
            // both tags, "Hi #name#!" and {"name": "Bob"} give "Hi Bob!". A StartTag with no
            // EndTag after it is copied through verbatim with the rest of the text.
            while (i < OriginalStr.Length)
            {
                // 找出 #1# 或 [@INT1@] 形式
                bSharpInd = OriginalStr.IndexOf(StartTag, i);
                if (bSharpInd == -1)
                {
                    retStr = retStr + OriginalStr.Substring(i, OriginalStr.Length - i);
                    return retStr;
                }
                else
                {
                    if (bSharpInd > i)
                    {
                        retStr = retStr + OriginalStr.Substring(i, bSharpInd - i);
                    }
                    i = bSharpInd;
                    eSharpInd = OriginalStr.IndexOf(EndTag, i + StartTag.Length);
                    if (eSharpInd == -1)
                    {
                        retStr = retStr + OriginalStr.Substring(i, OriginalStr.Length - i);
                        return retStr;
                    }
                    else
                    {
                        cInd = i + StartTag.Length;
                        quoteStr = OriginalStr.Substring(cInd, eSharpInd - cInd);
                        bSharpInd = quoteStr.IndexOf(StartTag, 0);
                        // With tags "[@" and "@]", "x [@a [@id@]" leaves the key "a [@id"; "[@a "
                        // is copied through and i moves to the inner tag, so only "id" is looked
                        // up.
                        while (bSharpInd != -1)
                        {
                            // 若巢狀的 StartTag 存在的話，應該是讀入 StartTag
                            retStr = retStr + StartTag + quoteStr.Substring(0, bSharpInd);
                            i = i + StartTag.Length + bSharpInd;
                            quoteStr = quoteStr.Substring(bSharpInd + StartTag.Length,
                                quoteStr.Length - bSharpInd - StartTag.Length);
                            bSharpInd = quoteStr.IndexOf(StartTag, 0);
                        }
                        // The key is trimmed, so "[@ id @]" matches the entry "id".
                        quoteStr = quoteStr.Trim();
                        object tmpObj = null;
                        if (ReplaceDict.TryGetValue(quoteStr, out tmpObj))
                        {
                            // A key found more than once is recorded once, with its value
                            // overwritten.
                            if (ReplaceHistory != null)
                                ReplaceHistory[quoteStr] = tmpObj;
                            // Convert.ToString turns a null dictionary value into "".
                            retStr = retStr + Convert.ToString(tmpObj);
                        }
                        else
                        {
                            // An unknown key keeps the original span from the innermost StartTag
                            // through the EndTag.
                            retStr = retStr + OriginalStr.Substring(i, (eSharpInd + EndTag.Length) - i);
                        }
                        i = eSharpInd + EndTag.Length;
                    }
                }
            }
            return retStr;
        }

        /// <summary>
        /// 取代傳入字串指定的參數內容（須自訂取代處理動作）
        /// </summary>
        /// <param name="OriginalStr">原始字串</param>
        /// <param name="StartTag">字串中的起始取代字元</param>
        /// <param name="EndTag">字串中的結束取代字元</param>
        /// <param name="ReplaceTagEvent">自訂取代動作方法及參數</param>
        /// <returns>取代後的字串</returns>
        public static string ReplaceTag(string OriginalStr, string StartTag, string EndTag, ReplaceTagDelegate ReplaceTagEvent)
        {
            string retStr = "";
            string quoteStr = "";
            int bSharpInd = -1; // #1#的起始位置
            int eSharpInd = -1; // #1#的結束位置
            int cInd = 0;       // #1#在retStr的起始位置
            int i = 0;
            // Same walk as the dictionary overloads, but every complete tag pair is replaced by
            // the delegate's result, with no trimming and no fallback to the original text.
            while (i < OriginalStr.Length)
            {
                // 找出 #1# 或 [@INT1@] 形式
                bSharpInd = OriginalStr.IndexOf(StartTag, i);
                if (bSharpInd == -1)
                {
                    retStr = retStr + OriginalStr.Substring(i, OriginalStr.Length - i);
                    return retStr;
                }
                else
                {
                    if (bSharpInd > i)
                    {
                        retStr = retStr + OriginalStr.Substring(i, bSharpInd - i);
                    }
                    i = bSharpInd;
                    eSharpInd = OriginalStr.IndexOf(EndTag, i + StartTag.Length);
                    if (eSharpInd == -1)
                    {
                        retStr = retStr + OriginalStr.Substring(i, OriginalStr.Length - i);
                        return retStr;
                    }
                    else
                    {
                        cInd = i + StartTag.Length;
                        quoteStr = OriginalStr.Substring(cInd, eSharpInd - cInd);
                        bSharpInd = quoteStr.IndexOf(StartTag, 0);
                        while (bSharpInd != -1)
                        {
                            // 若巢狀的 StartTag 存在的話，應該是讀入 StartTag
                            retStr = retStr + StartTag + quoteStr.Substring(0, bSharpInd);
                            i = i + StartTag.Length + bSharpInd;
                            quoteStr = quoteStr.Substring(bSharpInd + StartTag.Length,
                                quoteStr.Length - bSharpInd - StartTag.Length);
                            bSharpInd = quoteStr.IndexOf(StartTag, 0);
                        }
                        // A null delegate result adds nothing, and the whole span, tags included,
                        // disappears from the output.
                        retStr = retStr + ReplaceTagEvent.Invoke(quoteStr);
                        i = eSharpInd + EndTag.Length;
                    }
                }
            }
            return retStr;
        }

        /// <summary>
        /// 取代傳入字串指定的參數內容
        /// </summary>
        /// <param name="OriginalStr">原始字串</param>
        /// <param name="StartTag">字串中的起始取代字元</param>
        /// <param name="EndTag">字串中的結束取代字元</param>
        /// <param name="ReplaceDict">指定的取代集合</param>
        /// <returns>取代後的字串</returns>
        public static string ReplaceTag(string OriginalStr, string StartTag, string EndTag, Dictionary<string, string> ReplaceDict)
        {
            return ReplaceTag(OriginalStr, StartTag, EndTag, ReplaceDict, null);
        }

        /// <summary>
        /// 取代傳入字串指定的參數內容
        /// </summary>
        /// <param name="OriginalStr">原始字串</param>
        /// <param name="StartTag">字串中的起始取代字元</param>
        /// <param name="EndTag">字串中的結束取代字元</param>
        /// <param name="ReplaceDict">指定的取代集合</param>
        /// <param name="ReplaceHistory">成功取代的歷史紀錄集合</param>
        /// <returns>取代後的字串</returns>
        public static string ReplaceTag(string OriginalStr,
            string StartTag,
            string EndTag,
            Dictionary<string, string> ReplaceDict,
            Dictionary<string, string> ReplaceHistory)
        {
            string retStr = "";
            string quoteStr = "";
            int bSharpInd = -1; // #1#的起始位置
            int eSharpInd = -1; // #1#的結束位置
            int cInd = 0;       // #1#在retStr的起始位置
            int i = 0;
            // Same walk as the object-valued overload, with string values recorded into a
            // string-valued history.
            while (i < OriginalStr.Length)
            {
                // 找出 #1# 或 [@INT1@] 形式
                bSharpInd = OriginalStr.IndexOf(StartTag, i);
                if (bSharpInd == -1)
                {
                    retStr = retStr + OriginalStr.Substring(i, OriginalStr.Length - i);
                    return retStr;
                }
                else
                {
                    if (bSharpInd > i)
                    {
                        retStr = retStr + OriginalStr.Substring(i, bSharpInd - i);
                    }
                    i = bSharpInd;
                    eSharpInd = OriginalStr.IndexOf(EndTag, i + StartTag.Length);
                    if (eSharpInd == -1)
                    {
                        retStr = retStr + OriginalStr.Substring(i, OriginalStr.Length - i);
                        return retStr;
                    }
                    else
                    {
                        cInd = i + StartTag.Length;
                        quoteStr = OriginalStr.Substring(cInd, eSharpInd - cInd);
                        bSharpInd = quoteStr.IndexOf(StartTag, 0);
                        while (bSharpInd != -1)
                        {
                            // 若巢狀的 StartTag 存在的話，應該是讀入 StartTag
                            retStr = retStr + StartTag + quoteStr.Substring(0, bSharpInd);
                            i = i + StartTag.Length + bSharpInd;
                            quoteStr = quoteStr.Substring(bSharpInd + StartTag.Length,
                                quoteStr.Length - bSharpInd - StartTag.Length);
                            bSharpInd = quoteStr.IndexOf(StartTag, 0);
                        }
                        quoteStr = quoteStr.Trim();
                        string tmpStr = null;
                        if (ReplaceDict.TryGetValue(quoteStr, out tmpStr))
                        {
                            if (ReplaceHistory != null)
                                ReplaceHistory[quoteStr] = tmpStr;
                            // A null string value concatenates as empty text, so that tag
                            // disappears.
                            retStr = retStr + Convert.ToString(tmpStr);
                        }
                        else
                        {
                            retStr = retStr + OriginalStr.Substring(i, (eSharpInd + EndTag.Length) - i);
                        }
                        i = eSharpInd + EndTag.Length;
                    }
                }
            }
            return retStr;
        }
    }
}
