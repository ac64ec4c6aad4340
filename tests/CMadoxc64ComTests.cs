/*
 * Tests CMadoxc64Com the way a COM client uses it, against the database the StandIn helpers reach.
 * The constructor gives each test fresh rows: it empties the system tables, creates two small
 * tables that stand for the views, and writes catalogue, sample and index rows so that display
 * names, menu ids and sample placeholders resolve. Most tests go through Open(), which gets past
 * the licence step by setting Global directly. The licence test calls Server() alone and checks
 * the refusal. Rows() flattens a recordset into one string so each expectation is a single
 * literal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalbeNo.Kernel;
using JaldeFen.Adoxc;
using JaldeFen.Adoxc.Com64;
using Xunit;
using static BackEnd.Tests.StandIn;

namespace BackEnd.Tests
{
    /// <summary>CMadoxc64Com as a COM client calls it, on the database stand-in with rows written here.</summary>
    public class CMadoxc64ComTests
    {
        const string Codes = "select 代號 from {0} where 代號 in ";

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test and no
        /// rows carry over between them.
        /// </summary>
        public CMadoxc64ComTests()
        {
            Environment.SetEnvironmentVariable("COMPUTERNAME", "TESTPC");
            foreach (var table in new[] { "sysdata", "systableschange", "sysfieldschange", "sysqan", "sysclece", "sysclasub", "sysnmclass",
                "syssbmclass", "sysnmclass1", "syssbmclass1", "sysindex", "sysdisher", "sysindicall", "sysindicallCombin", "sysgleace",
                "sysfaticy", "UseTableTime", "Clients" })
                Exec("delete from " + table);
            Exec("DROP TABLE IF EXISTS v_price, v_sample; CREATE TABLE v_price (代號 nvarchar(10), 收盤價 int); CREATE TABLE v_sample (代號 nvarchar(10), 分類 nvarchar(50))");
            // Prices by code are 2330=500, 2317=100, 1101=40 and 6488=300; v_sample below has no
            // 6488, so joins with it drop that code.
            Exec("insert v_price values (@p0,500),(@p1,100),(@p2,40),(@p3,300)", "2330", "2317", "1101", "6488");
            Exec("insert v_sample values (@p0,@p1),(@p2,@p3),(@p4,@p5)", "2330", "半導體、電子", "2317", "電子", "1101", "水泥");
            // Display and view names are stored encoded, as CMTableDefine reads them.
            Exec("insert sysqan (編號,CMenuID,顯示名稱,CSViewName,系統或匯入表,樣本表,選單排序) values (1,@p0,@p1,@p2,'S','SMP',1),(2,'SMP',@p3,@p4,'S','',2)",
                "P1", DB.EnCMCode("股價"), DB.EnCMCode("v_price"), DB.EnCMCode("股價樣本"), DB.EnCMCode("[v_sample]"));
            // Sub-category 產業別 of menu SMP maps to column 分類. Together with sysqan's SMP row (view
            // [v_sample]), this lets <CM一般,電子,股價,產業別> find codes in v_sample, because 股價 names SMP
            // as its sample table.
            Exec("insert sysclasub (CMenuID,次分類中文名稱,對應欄位名稱) values ('SMP',@p0,@p1)", "產業別", "分類");
            // Index group 1 holds 2330 and 2317, so <CM代號,1> yields 2317,2330; 6488 is in group 2
            // and stays out.
            Exec("insert sysindicall values (@p0,'1'),(@p1,'1'),(@p2,'2')", "2330", "2317", "6488");
            // Class 12 sits under 10, and 13 under 12. <cm產業,12> expects 2330 and 6488, the codes
            // of 12 and its child 13, but not 1101 from the parent 10.
            Exec("insert sysnmclass values ('10','',''),('12','','10'),('13','','12'); insert syssbmclass values ('12',@p0),('13',@p1),('10',@p2)", "2330", "6488", "1101");
            // The second pair of tables gives class 12 only 2317, which is what the <CM產業,12,M>
            // case expects.
            Exec("insert sysnmclass1 values ('12','',''); insert syssbmclass1 values ('12',@p0)", "2317");
            // Condition 7, named 台灣50, stores its codes as a quoted SQL list, which <CM指數,台灣50>
            // turns into 2317,2330; @p1 fills both 權限 and 使用者名稱.
            Exec("insert sysclece (條件編號,條件名稱,權限,使用者名稱) values (7,@p0,@p1,@p1); insert sysdisher values (7,'H'); insert sysindex values (7,@p2)",
                "台灣50", "\\系統的", "'2330','2317'");
            // Group G1 holds only 1101, matching the <CM特殊,G1> case.
            Exec("insert sysgleace values ('G1'); insert sysfaticy values ('G1',@p0)", "1101");
        }

        /// <summary>Server(), then on behind the licence check as Global.Init goes on once it passes.</summary>
        static CMadoxc64Com Open(bool tls = false)
        {
            var com = new CMadoxc64Com();
            if (tls) com.ServerTLS12("localhost"); else com.Server("localhost");
            // These Global objects read Global.ConnString as it stands after the Server or
            // ServerTLS12 call above.
            Global.AuthPass = true;
            Global.CMNameChange = new CMNameChange(Global.ConnString);
            Global.CMTableDefine = new CMTableDefine("", Global.CpuName(), Global.ConnString);
            Global.CMSecondTicker = new CMSecondTicker(Global.ConnString);
            Global.CMIndustry = new CMIndustry(Global.ConnString, enum_UMS.S);
            Global.CMIndex = new CMIndex(Global.ConnString);
            return com;
        }

        static string Rows(ADODB.Recordset rs)
        {
            var rows = new List<string>();
            // The loop reads the recordset through to EOF, so a recordset can go through here only
            // once; an empty one gives an empty string.
            for (; !rs.EOF; rs.MoveNext())
                rows.Add(string.Join(" ", Enumerable.Range(0, rs.Fields.Count).Select(i => rs.Fields[i].Value)));
            return string.Join(",", rows);
        }

        [Theory]
        [InlineData(null, null, null)]
        [InlineData("JaldeFen", "NewAuthDate", "adoxc64=2000/01/01;")]
        [InlineData("JaldeFen", "NewAuthDate", "adoxc=2999/12/31;")]
        [InlineData("CMadox", "CMadoxUserDate", "2000/01/01")]
        public void Server_RefusesQueriesWithoutAValidLicenceDate(string app, string key, string date)
        {
            // The null case writes no row at all; each other case writes a row whose date must
            // still not pass.
            if (app != null) Exec("insert sysdata values (@p0,'TYPE',@p1,@p2)", app, key, DB.EnCMCode(date));
            var com = new CMadoxc64Com();
            com.Server("localhost");
            Assert.False(Global.AuthPass);
            Assert.Contains(com.ErrorLog(), m => m.EndsWith("程式無使用權限"));

            // A refused query still returns a recordset, only an empty one, and logs its own
            // message besides the one from Server().
            Assert.Equal("", Rows(com.GetData("select 代號 from {0}", "股價")));
            Assert.Contains("程式沒有使用權限", com.ErrorLog());
        }

        [Fact]
        public void GetData_ReturnsTheViewsRowsAndLogsTheUse()
        {
            var com = Open();
            var rs = com.GetData("select 代號, 收盤價 from {0} order by 代號", "[股價]");
            Assert.Equal(4, rs.RecordCount);
            Assert.Equal("收盤價", rs.Fields[1].Name);
            Assert.Equal("1101 40,2317 100,2330 500,6488 300", Rows(rs));
            Assert.Empty(com.ErrorLog());

            var client = Query("select Program, UserName, UseTime from Clients").Rows.Cast<System.Data.DataRow>().Single();
            Assert.Equal("CMadoxc64com TESTPC", client[0] + " " + client[1]);
            Assert.IsType<DateTime>(client[2]);
            // The use is logged with ProID 15, FunctionID 0, the table's menu id P1 and the
            // machine name as user.
            var use = Query("select ProID, FunctionID, CMenuID, UserName from UseTableTime").Rows[0].ItemArray;
            Assert.Equal("15 0 P1 TESTPC", string.Join(" ", use));

            // Comma-separated display names fill {0}, {1} and so on in order; here both name the
            // same table.
            Assert.Equal("2330", Rows(com.GetData("select a.代號 from {0} a join {1} b on a.代號 = b.代號 where a.代號 = '2330'", "股價,股價")));
        }

        [Fact]
        public void ServerTLS12_QueriesThroughItsOwnConnectionString()
        {
            var com = Open(tls: true);
            Assert.Equal("2330 500", Rows(com.GetData("select 代號, 收盤價 from {0} where 代號 = '2330'", "股價")));
        }

        [Fact]
        public void GetDataNew_ReplacesTableNamesLongestFirst()
        {
            var com = Open();
            // 股價 is a prefix of 股價樣本, so replacing the shorter name first would turn 股價樣本 into
            // v_price樣本; replacing the longest first keeps each name whole. 6488 is absent because
            // v_sample has no row for it.
            var rs = com.GetDataNew("select 股價.代號, 分類 from 股價 join 股價樣本 on 股價.代號 = 股價樣本.代號 order by 股價.代號", "股價,股價樣本", false);
            Assert.Equal("1101 水泥,2317 電子,2330 半導體、電子", Rows(rs));
        }

        [Fact]
        public void GetJsonData_ReturnsTheRowsAsJson()
        {
            var com = Open();
            Assert.Equal("[{\"代號\":\"2317\",\"收盤價\":100}]", com.GetJsonData("select * from {0} where 代號 = '2317'", "股價", true));
        }

        [Fact]
        public void GetData_RefusesATableThatMainTableBlocks()
        {
            // MainTable holds encoded menu ids, and P1 is 股價's menu id, so the query is refused.
            Exec("insert sysdata values ('JaldefenServer','TYPE','MainTable',@p0)", DB.EnCMCode("X9,,P1"));
            var com = Open();
            Assert.Equal("", Rows(com.GetData("select 代號 from {0}", "股價")));
            Assert.Contains("此表格未授權~股價", com.ErrorLog());
        }

        [Fact]
        public void GetData_MapsOldTableAndColumnNamesToNew()
        {
            // The old table name 舊股價 maps to 股價, and for menu P1 the old column 收盤 maps to 收盤價, so
            // the result column carries the new name.
            Exec("insert systableschange values (@p0,@p1); insert sysfieldschange values ('P1',@p2,@p3)", "股價", "舊股價", "收盤", "收盤價");
            var com = Open();
            var rs = com.GetData("select {0}.代號, {0}.收盤 from {0} where {0}.代號 = '6488'", "舊股價");
            Assert.Equal("6488 300", Rows(rs));
            Assert.Equal("收盤價", rs.Fields[1].Name);
        }

        [Theory]
        [InlineData("<CM代號,1>", "2317,2330")]
        [InlineData("<cm產業,12>", "2330,6488")]
        [InlineData("<CM產業,12,M>", "2317")]
        [InlineData("<CM指數,台灣50>", "2317,2330")]
        [InlineData("<CM特殊,G1>", "1101")]
        [InlineData("<CM一般,電子,股價,產業別>", "2317,2330")]
        public void GetData_ExpandsSamplePlaceholdersToTheirCodes(string placeholder, string codes)
        {
            var com = Open();
            // Codes ends with "in ", so each placeholder must expand to something the SQL accepts
            // after in.
            Assert.Equal(codes, Rows(com.GetData(Codes + placeholder + " order by 代號", "股價")));
            Assert.Empty(com.ErrorLog());
        }

        [Fact]
        public void GetData_ReportsASamplePlaceholderWhoseTableHasNoSampleTable()
        {
            var com = Open();
            // 股價樣本's sysqan row has an empty sample table, so the placeholder over it cannot be
            // resolved and the whole query is dropped.
            Assert.Equal("", Rows(com.GetData(Codes + "<CM一般,電子,股價樣本,產業別>", "股價")));
            Assert.Contains(com.ErrorLog(), m => m.EndsWith("字串解析發生例外:動態樣本取得失敗:<CM一般,電子,股價樣本,產業別>"));
        }

        [Fact]
        public void GetData_FailingQueryNamesTheDisplayNameNotTheView()
        {
            var com = Open();
            // nocol does not exist, so the query fails; the logged message must name the display
            // name, not the view it was replaced with.
            Assert.Equal("", Rows(com.GetData("select {0}.nocol from {0}", "股價")));
            var error = Assert.Single(com.ErrorLog());
            Assert.Contains("股價.nocol", error);
            Assert.DoesNotContain("v_price", error);
        }

        [Fact]
        public void SetTimeoutAndVersion()
        {
            var com = new CMadoxc64Com();
            com.SetTimeout(45);
            Assert.Equal(45, DB.QueryTimeout);
            // DB.QueryTimeout is static and shared by every test, so it is set to 120 again after
            // the check.
            DB.QueryTimeout = 120;
            Assert.Equal(typeof(CMadoxc64Com).Assembly.GetName().Version.ToString(), com.version());
        }
    }
}
