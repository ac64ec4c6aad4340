/*
 * Runs a short console demonstration. It connects a CMadoxc64Com object to the server named on the
 * command line and prints its version and error log. It then reads one table through GetData as a
 * recordset, and again through GetJsonData. Last, it calls several DalbeNo.Kernel helpers for
 * encoding, tag replacement, dates and machine ids, and prints each result.
 */
using System;
using System.Collections.Generic;
using DalbeNo.Kernel;
using JaldeFen.Adoxc.Com64;

// Does a COM client's part (a spreadsheet macro, say) with CMadoxc64Com, then a few DalbeNo.Kernel calls.
class Program
{
    static void Main(string[] args)
    {
        var com = new CMadoxc64Com();
        // With no argument the server is localhost; the error log is printed next so that anything
        // Server() logged shows before any query runs.
        com.Server(args.Length > 0 ? args[0] : "localhost");
        Console.WriteLine("version(): " + com.version());
        Console.WriteLine("ErrorLog() after Server(): " + string.Join(" | ", com.ErrorLog()));

        var rs = com.GetData("select * from {0}", "股價");
        Console.WriteLine("GetData rows: " + rs.RecordCount);
        for (; !rs.EOF; rs.MoveNext())
        {
            var cells = new List<string>();
            for (int i = 0; i < rs.Fields.Count; i++) cells.Add(rs.Fields[i].Name + "=" + rs.Fields[i].Value);
            Console.WriteLine("  " + string.Join(", ", cells));
        }
        Console.WriteLine("GetJsonData: " + (com.GetJsonData("select * from {0}", "股價", true) ?? "(null)"));
        Console.WriteLine("ErrorLog(): " + string.Join(" | ", com.ErrorLog()));

        string code = DB.EnCMCode("台積電2330");
        Console.WriteLine("EnCMCode: " + code + " -> DeCMCode: " + DB.DeCMCode(code));
        var tags = new Dictionary<string, string> { { "name", "台積電" }, { "id", "2330" } };
        Console.WriteLine("ReplaceTag: " + Util.ReplaceTag("[@name@] ([@id@])", "[@", "@]", tags));
        Console.WriteLine("ToPreDate: 20110101 -> " + "20110101".ToPreDate("D"));
        Console.WriteLine("GetDavidGUID: " + Util.GetDavidGUID());
        Console.WriteLine("GetLocalMAC: " + Util.GetLocalMAC());
    }
}
