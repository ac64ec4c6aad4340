/*
 * String extension methods used to normalize table names and parse placeholder arguments and
 * settings. The three parsers map input they do not recognize to a fixed fallback, Unknow, S or an
 * empty list, instead of throwing.
 */
using System;
using System.Collections.Generic;

using DalbeNo.Kernel;

namespace JaldeFen.Adoxc
{
    public static class Expansion
    {
        /// <summary>
        /// Strips one outer pair of brackets: [Quotes] becomes Quotes and [a] becomes a, but [] is
        /// left as is because the length must exceed 2.
        /// </summary>
        internal static string DeBrackets(this string str)
        {
            if(str.Length > 2 && str.Substring(0,1) == "[" && str.Substring(str.Length-1 ,1) == "]")
            {
                return str.Substring(1, str.Length - 2);
            }

            return str;
        }

        internal static string DeCode(this string str)
        {
            return DB.DeCMCode(str);
        }

        /// <summary>
        /// Maps the placeholder type words used by Global.pGroup_FormatSQL; any other word gives
        /// Unknow.
        /// </summary>
        public static enum_StockGroupType ToStockGroupType(this string typeString)
        {
            enum_StockGroupType vlu = enum_StockGroupType.Unknow;
            switch (typeString)
            {
                case "代號":
                    vlu = enum_StockGroupType.TWSE;
                    break;
                case "產業":
                    vlu = enum_StockGroupType.Industry;
                    break;
                case "特殊":
                    vlu = enum_StockGroupType.TwStockGroup;
                    break;
                case "一般":
                    vlu = enum_StockGroupType.NonTwGroup;
                    break;
            }

            return vlu;
        }

        /// <summary>
        /// Anything other than exactly U or M, including null or lower case, maps to S.
        /// </summary>
        public static enum_UMS ToUMS(this string UMS)
        { 
            enum_UMS vlu = enum_UMS.S;
            switch (UMS)
            {
                case "U":
                    vlu = enum_UMS.U;
                    break;
                case "M":
                    vlu = enum_UMS.M;
                    break;
            }
            return vlu;
        }

        /// <summary>
        /// Splits on ; and then on =: a=1;b=2;c gives (a,1) and (b,2), while c and a part with a
        /// second = such as x=1=2 are dropped. Duplicate keys are all kept, in order.
        /// </summary>
        public static List<KeyValuePair<string,string>> ConvertKeyValue(this string keyValue)
        {
            List<KeyValuePair<string, string>> returnValue = new List<KeyValuePair<string, string>>();
            if (!string.IsNullOrEmpty(keyValue))
            {
                foreach (string keyValues in keyValue.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = keyValues.Split(new char[] {'='});
                    if (kv.Length == 2)
                    {
                        returnValue.Add(new KeyValuePair<string, string>(kv[0], kv[1]));
                    }
                }
            }

            return returnValue;
        }
    }
}
