/*
 * Static date and number helpers shared by the sync handlers. DateTime2CustomStringFormat writes
 * the fixed 23-character text used in the SQL filter, and NewestDateString picks the newest date
 * in a result column as that text. DTString2DateTime2 reads that text back, and DTString2DateTime
 * reads the same layout without milliseconds. Both parsers return DateTime(1,1,1) instead of
 * throwing on bad digits, and report the outcome through a static flag. The StringTo helpers wrap
 * TryParse and return null when parsing fails.
 */
using System;
using System.Data;
using System.Linq;

namespace Fennotor.Sync.ValbeLix
{
    public static class HelpFunctions
    {

        /// <summary>
        /// Each flag holds the outcome of the most recent call of its parser: it is cleared on
        /// entry and set just before return, so read it right after the call.
        /// </summary>
        public static bool DTString2DateTime_ParsingError = false;
        public static bool DTString2DateTime2_ParsingError = false;


        /// <summary>
        /// The standard format m prints MonthDayPattern, so overriding that pattern on a new
        /// culture-independent DateTimeFormatInfo gives yyyy-MM-dd HH:mm:ss.fff. That is always 23
        /// characters, since every field is zero-padded.
        /// </summary>
        public static string DateTime2CustomStringFormat(DateTime dt)
        {
            System.Globalization.DateTimeFormatInfo dtfi = new System.Globalization.DateTimeFormatInfo();
            dtfi.MonthDayPattern = "yyyy-MM-dd HH:mm:ss.fff";
            return dt.ToString("m", dtfi);
        }

        /// <summary>
        /// The newest value of a date column among the rows read, as style 121 text; "" when no
        /// row has one. The watermarks take it, so a row edited after the read stays above them.
        /// </summary>
        public static string NewestDateString(DataTable table, string column)
        {
            // Max over nullable values skips nulls and yields null for an empty table or an
            // all-null column. A missing column, or one not holding dates, throws.
            return table.AsEnumerable().Max(r => r.Field<DateTime?>(column)) is DateTime newest ? DateTime2CustomStringFormat(newest) : "";
        }

        /// <summary>
        /// Slices yyyy-MM-dd HH:mm:ss by position without checking the separators at offsets 4, 7,
        /// 10, 13 and 16. A string shorter than 19 characters throws from Substring before any
        /// parsing.
        /// </summary>
        public static DateTime DTString2DateTime(String inDTString)
        {
            DTString2DateTime_ParsingError = false;
            string year = inDTString.Substring(0, 4);
            string month = inDTString.Substring(5, 2);
            string day = inDTString.Substring(8, 2);
            string hour = inDTString.Substring(11, 2);
            string minute = inDTString.Substring(14, 2);
            string second = inDTString.Substring(17, 2);
            int intDay = 0;
            int intMonth = 0;
            int intYear = 0;
            int intHour = 0;
            int intMinute = 0;
            int intSecond = 0;
            bool ParsingError = false;

            // Each field is parsed on its own; a bad field becomes 0 and sets the error.
            try { intDay = int.Parse(day); }
            catch { intDay = 0; ParsingError = true; }
            try { intMonth = int.Parse(month); }
            catch { intMonth = 0; ParsingError = true; }
            try { intYear = int.Parse(year); }
            catch { intYear = 0; ParsingError = true; }
            try { intHour = int.Parse(hour); }
            catch { intHour = 0; ParsingError = true; }
            try { intMinute = int.Parse(minute); }
            catch { intMinute = 0; ParsingError = true; }
            try { intSecond = int.Parse(second); }
            catch { intSecond = 0; ParsingError = true; }

            // Zero hour, minute or second is valid, but zero year, month or day counts as an
            // error.
            if (intMonth == 0 || intDay == 0 || intYear == 0)
            {
                ParsingError = true;
            }

            DateTime outvalueDt;

            if (!ParsingError)
            {
                try
                {
                    // Out-of-range values such as day 31 in month 4 or hour 25 make the
                    // constructor throw. The catch turns that into DateTime(1,1,1) with the error
                    // set.
                    outvalueDt = new DateTime(intYear, intMonth, intDay, intHour, intMinute, intSecond);
                }
                catch
                {
                    outvalueDt = new DateTime(0001, 1, 1, 0, 0, 0);
                    ParsingError = true;
                }
            }
            else
            {
                outvalueDt = new DateTime(0001, 1, 1, 0, 0, 0);
            }
            DTString2DateTime_ParsingError = ParsingError;
            return outvalueDt;

        }

        /// <summary>
        /// Same as DTString2DateTime with three millisecond digits at offset 20. It needs at least
        /// 23 characters, the exact length DateTime2CustomStringFormat writes.
        /// </summary>
        public static DateTime DTString2DateTime2(String inDTString)
        {
            DTString2DateTime2_ParsingError = false;
            string year = inDTString.Substring(0, 4);
            string month = inDTString.Substring(5, 2);
            string day = inDTString.Substring(8, 2);
            string hour = inDTString.Substring(11, 2);
            string minute = inDTString.Substring(14, 2);
            string second = inDTString.Substring(17, 2);
            string millisecond = inDTString.Substring(20, 3);
            int intDay = 0;
            int intMonth = 0;
            int intYear = 0;
            int intHour = 0;
            int intMinute = 0;
            int intSecond = 0;
            int intMilliSecond = 0;
            bool ParsingError = false;

            try { intDay = int.Parse(day); }
            catch { intDay = 0; ParsingError = true; }
            try { intMonth = int.Parse(month); }
            catch { intMonth = 0; ParsingError = true; }
            try { intYear = int.Parse(year); }
            catch { intYear = 0; ParsingError = true; }
            try { intHour = int.Parse(hour); }
            catch { intHour = 0; ParsingError = true; }
            try { intMinute = int.Parse(minute); }
            catch { intMinute = 0; ParsingError = true; }
            try { intSecond = int.Parse(second); }
            catch { intSecond = 0; ParsingError = true; }
            try { intMilliSecond = int.Parse(millisecond); }
            catch { intMilliSecond = 0; ParsingError = true; }

            if (intMonth == 0 || intDay == 0 || intYear == 0)
            {
                ParsingError = true;
            }

            DateTime outvalueDt;

            if (!ParsingError)
            {
                try
                {
                    outvalueDt = new DateTime(intYear, intMonth, intDay, intHour, intMinute, intSecond, intMilliSecond);
                }
                catch
                {
                    outvalueDt = new DateTime(0001, 1, 1, 0, 0, 0);
                    ParsingError = true;
                }
            }
            else
            {
                outvalueDt = new DateTime(0001, 1, 1, 0, 0, 0);
            }
            DTString2DateTime2_ParsingError = ParsingError;
            return outvalueDt;
        }

        /// <summary>
        /// TryParse returns false for null, empty or unparsable text, which becomes null here.
        /// </summary>
        public static int? StringToInt(string inValue)
        {
            if(int.TryParse(inValue, out int outValue))
            {
                return outValue;
            }
            return null;
        }

        /// <summary>
        /// DateTime, float and decimal parsing follow the current culture's formats and separators.
        /// </summary>
        public static DateTime? StringToDate(string inValue)
        {
            if(DateTime.TryParse(inValue, out DateTime outValue))
            {
                return outValue;
            }
            return null;
        }

        public static float? StringToFloat(string inValue)
        {
            if(float.TryParse(inValue, out float outValue))
            {
                return outValue;
            }
            return null;
        }

        public static decimal? StringToDecimal(string inValue)
        {
            if (decimal.TryParse(inValue, out decimal outValue))
            {
                return outValue;
            }
            return null;
        }
    }
}
