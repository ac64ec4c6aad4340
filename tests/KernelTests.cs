/*
 * Tests DalbeNo.Kernel's DB and Util classes against the same database and against this machine's
 * registry, /sys and /proc. The extern alias takes SqlConnection from the stubs assembly, and that
 * connection is handed to QueryDataTable. The DB tests write registry keys first, because
 * connection strings come from there: a list of servers that GetConnString rotates over, and
 * encoded VB settings for GetCMServerConnString. The Util tests cover hashing, machine ids, CM
 * dates, C37 numbers, XML, settings, unique file names and tag replacement. The machine-id
 * expectations rebuild each value from the same /sys files the Management stub reads.
 */
extern alias stubs;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DalbeNo.Kernel;
using Microsoft.Win32;
using Xunit;
using static BackEnd.Tests.StandIn;
using SqlConnection = stubs::System.Data.SqlClient.SqlConnection;

namespace BackEnd.Tests
{
    /// <summary>DalbeNo.Kernel's DB on the database stand-in and Mono's registry.</summary>
    public class DBTests
    {
        const string ServersKey = @"Software\DalbeNo\DBServers";
        /// <summary>
        /// The second entry is the first plus a suffix, so sorting by length puts the two back in
        /// this order.
        /// </summary>
        static readonly string[] Servers = { ConnString, ConnString + ";Persist Security Info=True" };

        /// <summary>Points HKCU\Software\DalbeNo\DBServers, which GlobalConn reads, at this machine.</summary>
        static void PointServersAtStandIn()
        {
            // Values are named db0, db1 and so on, one for each entry in Servers.
            using (var key = Registry.CurrentUser.CreateSubKey(ServersKey))
                for (int i = 0; i < Servers.Length; i++) key.SetValue("db" + i, Servers[i]);
        }

        [Fact]
        public void GetConnString_RotatesOverTheRegistryServers_AndGlobalConnQueries()
        {
            // With the key gone, GetConnString must fall back to a string that names the northwind
            // catalogue, holds no password and is not one of Servers.
            Registry.CurrentUser.DeleteSubKeyTree(ServersKey, false);
            Assert.Contains("Initial Catalog=northwind;", DB.GetConnString());
            Assert.DoesNotContain(DB.GetConnString(), Servers);
            Assert.DoesNotContain("Password", DB.GetConnString());

            PointServersAtStandIn();
            // Three calls over two servers: the first two give each entry once, and the third
            // comes round to the first again.
            var taken = new[] { DB.GetConnString(), DB.GetConnString(), DB.GetConnString() };
            Assert.Equal(Servers, taken.Take(2).OrderBy(s => s.Length));
            Assert.Equal(taken[0], taken[2]);

            var typed = new DataTable();
            typed.Columns.Add("n", typeof(int));
            // A text value cannot fill an int column, and the failure comes out as a plain
            // Exception.
            Assert.Throws<Exception>(() => DB.QueryDataTable(typed, "SELECT 'x' AS n"));
            var dt = new DataTable();
            // No connection is passed, so this runs on the registry servers; GETDate() must come
            // back as a DateTime.
            DB.QueryDataTable(dt, "SELECT GETDate()");
            Assert.IsType<DateTime>(dt.Rows[0][0]);
        }

        [Fact]
        public void QueryDataTable_OnTheConnectionFromTheEncodedVBSettings()
        {
            // Each setting is stored encoded. The expected string shows that the catalogue
            // Northwind and Persist Security Info come from GetCMServerConnString itself, not from
            // the key.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\VB and VBA Program Settings\Jaldefen\clientdata"))
            {
                key.SetValue("UserId", DB.EnCMCode("cmadoxc"));
                key.SetValue("UserPwd", DB.EnCMCode("cmadoxc64"));
                key.SetValue("servername", DB.EnCMCode("localhost"));
            }
            string connString = DB.GetCMServerConnString();
            Assert.Equal("Data Source=localhost;Initial Catalog=Northwind;Persist Security Info=True;User ID=cmadoxc;Password=cmadoxc64", connString);

            // Deleting first leaves exactly one KernelTest row, which Single() below depends on.
            Exec("delete from sysdata where appname = 'KernelTest'; insert sysdata values ('KernelTest','S','k',@p0)", "台積電");
            var dt = new DataTable();
            using (var cnn = new SqlConnection(connString))
            {
                // The stub's rewrite turns the three-part name northwind..sysdata into
                // northwind.sysdata.
                DB.QueryDataTable(dt, "select appname, sectionname, keyname, setting from northwind..sysdata where appname = 'KernelTest'", cnn);
                Assert.Equal("台積電", dt.Rows.Cast<DataRow>().Single()["setting"]);
                var error = Assert.Throws<Exception>(() => DB.QueryDataTable(new DataTable(), "select nocol from sysdata", cnn));
                Assert.StartsWith("QueryDataTable 查詢失敗:", error.Message);
                var typed = new DataTable();
                typed.Columns.Add("setting", typeof(int));
                // The same type mismatch as in the previous test, this time through a passed
                // connection.
                Assert.Throws<Exception>(() => DB.QueryDataTable(typed, "select setting from sysdata where appname = 'KernelTest'", cnn));
                // After those failures the connection must still serve a query, loaded into dt,
                // which already has columns from the first query.
                DB.QueryDataTable(dt, "select appname from sysdata where appname = 'KernelTest'", cnn);
            }
        }

        [Fact]
        public void CreateDTDAByTableName_TwiceForADbName_AndItsAdapterWritesChangesBack()
        {
            PointServersAtStandIn();
            Exec("delete from sysdata where appname = 'KernelTest'; insert sysdata values ('KernelTest','S','k1','v1'),('KernelTest','S','k2','v2')");
            var keys = new[] { "appname", "sectionname", "keyname" };
            // The second call for the same name must not throw; tables and adapters are then keyed
            // by the part after the dots, sysdata.
            DB.CreateDTDAByTableName("northwind..sysdata", keys);
            DB.CreateDTDAByTableName("northwind..sysdata", keys);

            DataTable dt = DB.DataTables["sysdata"];
            // The key columns become the primary key in the order given, which Rows.Find below
            // needs.
            Assert.Equal(keys, dt.PrimaryKey.Select(c => c.ColumnName));
            dt.Rows.Find(new object[] { "KernelTest", "S", "k1" })["setting"] = "v1b";
            dt.Rows.Find(new object[] { "KernelTest", "S", "k2" }).Delete();
            dt.Rows.Add("KernelTest", "S", "k3", "v3");
            // One update, one delete and one insert go back through the adapter, leaving k1=v1b
            // and k3=v3.
            DB.DataAdapter["sysdata"].Update(dt);

            var rows = Query("select keyname, setting from sysdata where appname = 'KernelTest' order by keyname").Rows.Cast<DataRow>();
            Assert.Equal(new[] { "k1=v1b", "k3=v3" }, rows.Select(r => r[0] + "=" + r[1]));
        }

        [Fact]
        public void CMCode_RoundTripsChineseText_AndDecodesOnlyTheNamedColumns()
        {
            string text = "台積電 2330 股價";
            Assert.Equal(text, DB.DeCMCode(DB.EnCMCode(text)));
            // Pins the encoder's exact output for a fixed input, not only the round trip.
            Assert.Equal("227.7S501.4S669.3S920S1276.5S1656S1593.9S", DB.EnCMCode("cmadoxc"));

            var dt = new DataTable();
            dt.Columns.Add("顯示名稱");
            dt.Columns.Add("CMenuID");
            dt.Columns.Add("CSViewName");
            dt.Rows.Add(DB.EnCMCode("股價"), DB.EnCMCode("P1"), DB.EnCMCode("v_price"));
            // Column names are separated by ';'; CMenuID is not named, so it stays encoded.
            DB.DeDataTableCMCode(dt, "顯示名稱;CSViewName");
            Assert.Equal(new object[] { "股價", DB.EnCMCode("P1"), "v_price" }, dt.Rows[0].ItemArray);
        }
    }

    /// <summary>DalbeNo.Kernel's Util.</summary>
    public class UtilTests
    {
        [Fact]
        public void Md5_HashesAndVerifies()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Util.GetMd5Hash("abc"));
            // Verification ignores the case of the hex digits, while the hash itself comes out
            // lower-case.
            Assert.True(Util.VerifyMd5Hash("abc", "900150983CD24FB0D6963F7D28E17F72"));
            Assert.False(Util.VerifyMd5Hash("abd", "900150983cd24fb0d6963f7d28e17f72"));
        }

        static string Sys(string file) => File.Exists(file) ? File.ReadAllText(file).Trim() : null;

        [Fact]
        public void MachineIds_AreThisMachinesOrUtilsFallback()
        {
            // Mirrors the Management stub: interfaces in ordinal order, loopback skipped, and the
            // first address that is not all zeros, upper-cased.
            string mac = Directory.GetDirectories("/sys/class/net").OrderBy(d => d, StringComparer.Ordinal)
                .Where(d => Path.GetFileName(d) != "lo").Select(d => Sys(d + "/address").ToUpperInvariant())
                .First(m => m.Trim('0', ':') != "");
            Assert.Equal(mac, Util.GetLocalMAC());

            // Sixteen hex digits: the stub's eight for the feature bits, then eight for the
            // signature.
            Assert.Matches("^[0-9A-F]{16}$", Util.GetCpuID());
            string disk = Directory.GetDirectories("/sys/block").OrderBy(d => d, StringComparer.Ordinal).First(d => Directory.Exists(d + "/device"));
            // The stub's disk serial is null when neither serial file exists. Util then falls back
            // to the disk model, which the stub in turn takes from the device folder name.
            Assert.Equal(Sys(disk + "/serial") ?? Sys(disk + "/device/serial") ?? Sys(disk + "/device/model") ?? Path.GetFileName(disk), Util.GetHDSerialNo());
            // Without a board serial file the property is null, and Util is expected to give None.
            Assert.Equal(Sys("/sys/class/dmi/id/board_serial") ?? "None", Util.GetMainBoardSerialNo());
        }

        [Fact]
        public void DavidGUIDs_StartFromTheMacAndDoNotRepeat()
        {
            long macNo = 0;
            // Folds the MAC bytes in reverse, so the first byte is least significant: 01:02 gives
            // 2·256+1 = 513.
            foreach (string part in Util.GetLocalMAC().Split(':').Reverse()) macNo = macNo * 256 + Convert.ToInt32(part, 16);
            string prefix = macNo.ToC37String();
            // The expected prefix is the first character and the last three characters of that
            // number in C37.
            prefix = prefix.Substring(0, 1) + prefix.Substring(prefix.Length - 3);

            string first = Util.GetDavidGUID(), second = Util.GetDavidGUID();
            // The id must have 13 characters and start with that prefix, and two calls in a row
            // must differ.
            Assert.Equal(13, first.Length);
            Assert.StartsWith(prefix, first);
            Assert.NotEqual(first, second);

            string third = Util.GetDavidGUID2(), fourth = Util.GetDavidGUID2();
            Assert.Equal(10, third.Length);
            Assert.NotEqual(third, fourth);
        }

        [Fact]
        public void CMDates_ParseAndStepBack()
        {
            Assert.Equal(new DateTime(2007, 6, 1), "20070601".CMDateToDateTime());
            Assert.Equal(new DateTime(2007, 6, 1), "200706".CMDateToDateTime());
            Assert.Equal(new DateTime(2007, 1, 1), "2007".CMDateToDateTime());
            // Five digits fit none of the 8-, 6- and 4-digit forms above, so this throws with that
            // message.
            Assert.Equal("錯誤的CM日期格式", Assert.Throws<Exception>(() => "20076".CMDateToDateTime()).Message);
            // Quarter 03 of 2011 gives 1 July 2011.
            Assert.Equal(new DateTime(2011, 7, 1), "201103".CMQuarterDateTime());

            Assert.Equal("2011", "2012".ToPreDate("Y"));
            // The quarter number wraps: quarter 01 of 2011 steps back to quarter 04 of 2010.
            Assert.Equal("201004", "201101".ToPreDate("Q"));
            Assert.Equal("201102", "201103".ToPreDate("Q"));
            Assert.Equal("201112", "201201".ToPreDate("M"));
            Assert.Equal("20101231", "20110101".ToPreDate("D"));

            // Monday 14 December 2026 falls after that month's second Wednesday, 9 December, which
            // is the expected day.
            Assert.Equal(new DateTime(2026, 12, 9), new DateTime(2026, 12, 14).FindLastTradeDay(2, DayOfWeek.Wednesday));
        }

        [Fact]
        public void C37_RoundTrips()
        {
            Assert.Equal("_", 0L.ToC37String());
            // '_' is the zero digit and '0' the digit one: 37 = 1·37 + 0 gives '0' then '_'.
            Assert.Equal("0_", 37L.ToC37String());
            Assert.Equal(123456789L, 123456789L.ToC37String().C37ToInt64());
        }

        [Fact]
        public void Xml_CreatesTheDocumentAndAddsElements()
        {
            var doc = Util.CreateXMLDoc("Root", "7");
            var a = Util.AddNewElement(doc, null, "A", "1");
            Util.AddNewElement(doc, a, "B", "台");
            // A null parent adds the element under the root. The second argument of CreateXMLDoc
            // becomes the ID attribute, and a null one leaves it out.
            Assert.Equal("<Root ID=\"7\"><A>1<B>台</B></A></Root>", doc.OuterXml);
            Assert.Equal("<Root />", Util.CreateXMLDoc("Root", null).OuterXml);
        }

        [Fact]
        public void Settings_AreWrittenAndReadWithAndWithoutADefault()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\VB and VBA Program Settings\UtilTest\S"))
                key.SetValue("K", "vb");
            Assert.Equal("vb", Util.VBGetSetting("UtilTest", "S", "K"));
            Assert.Equal("d", Util.VBGetSetting("UtilTest", "S", "Missing", "d"));
            // A missing section or value gives an empty string when no default is passed.
            Assert.Equal("", Util.VBGetSetting("UtilTest", "NoSection", "K"));
            Assert.Equal("", Util.VBGetSetting("UtilTest", "S", "Missing"));

            Util.SetUserSetting("UtilTest", "S", "K", "user");
            Assert.Equal("user", Util.GetUserSetting("UtilTest", "S", "K", ""));
            Assert.Equal("d", Util.GetUserSetting("UtilTest", "S", "Missing", "d"));
            Assert.Equal("", Util.GetUserSetting("UtilTest", "S", "Missing", ""));

            Util.SetMachineSetting("UtilTest", "S", "K", "machine");
            Assert.Equal("machine", Util.GetMachineSetting("UtilTest", "S", "K", ""));
            Assert.Equal("d", Util.GetMachineSetting("UtilTest", "S", "Missing", "d"));
            Assert.Equal("", Util.GetMachineSetting("UtilTest", "S", "Missing", ""));
        }

        [Fact]
        public void GetUniqueFileName_NumbersATakenName()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "report.xls");
            Assert.Equal(file, Util.GetUniqueFileName(file));
            File.WriteAllText(file, "");
            // Util joins the numbered name with a backslash, so the expectation is built with one
            // rather than with Path.Combine.
            Assert.Equal(dir + @"\report_1.xls", Util.GetUniqueFileName(file));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ReplaceTag_ReplacesKnownTagsAndKeepsTheRest()
        {
            var objects = new Dictionary<string, object> { { "INT1", 5 } };
            var objectHistory = new Dictionary<string, object>();
            // Spaces inside the delimiters are trimmed before lookup, an unknown tag stays as
            // written, and each replaced tag goes into the history with its value.
            Assert.Equal("a 5 [@X@] b", Util.ReplaceTag("a [@ INT1 @] [@X@] b", "[@", "@]", objects, objectHistory));
            Assert.Equal(5, Assert.Single(objectHistory).Value);
            Assert.Equal("5", Util.ReplaceTag("#INT1#", "#", "#", objects));

            var strings = new Dictionary<string, string> { { "1", "one" }, { "2", "two" } };
            var stringHistory = new Dictionary<string, string>();
            Assert.Equal("one and two", Util.ReplaceTag("#1# and #2#", "#", "#", strings, stringHistory));
            Assert.Equal(new[] { "1", "2" }, stringHistory.Keys);
            // The last opener before a closer starts the tag, so the earlier [@ stays as text.
            Assert.Equal("x [@one", Util.ReplaceTag("x [@[@1@]", "[@", "@]", strings));
            // An opener with no closer is left as it is.
            Assert.Equal("open [@1", Util.ReplaceTag("open [@1", "[@", "@]", strings));

            // With a function, every tag is replaced; no tag is looked up first.
            Assert.Equal("<1><TWO>", Util.ReplaceTag("{1}{two}", "{", "}", tag => "<" + tag.ToUpper() + ">"));
            Assert.Equal("<1>", Util.ReplaceTag("#1#", "#", "#", tag => "<" + tag + ">"));
        }
    }
}
