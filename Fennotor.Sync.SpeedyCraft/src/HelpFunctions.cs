using System;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// The parse and format helpers of the SpeedyCraft handlers. They are the ValbeLix sync's
    /// HelpFunctions and the import library's HelpMethods, reached under the name these handlers use.
    /// </summary>
    public static class HelpFunctions
    {
        public static string DateTime2CustomStringFormat(DateTime dt) => Fennotor.Sync.ValbeLix.HelpFunctions.DateTime2CustomStringFormat(dt);
        public static string NewestDateString(System.Data.DataTable table, string column) => Fennotor.Sync.ValbeLix.HelpFunctions.NewestDateString(table, column);
        public static DateTime DTString2DateTime(string inDTString) => Fennotor.Sync.ValbeLix.HelpFunctions.DTString2DateTime(inDTString);
        public static DateTime DTString2DateTime2(string inDTString) => Fennotor.Sync.ValbeLix.HelpFunctions.DTString2DateTime2(inDTString);
        public static int? StringToInt(string inValue) => Fennotor.Sync.ValbeLix.HelpFunctions.StringToInt(inValue);
        public static DateTime? StringToDate(string inValue) => Fennotor.Sync.ValbeLix.HelpFunctions.StringToDate(inValue);
        public static float? StringToFloat(string inValue) => Fennotor.Sync.ValbeLix.HelpFunctions.StringToFloat(inValue);
        public static decimal? StringToDecimal(string inValue) => Fennotor.Sync.ValbeLix.HelpFunctions.StringToDecimal(inValue);

        /// <summary>Whether the folder exists and the Users group may write to it.</summary>
        public static bool HasWritePermission(string folder) => Fennotor.Import.SpeedyCraft.HelpMethods.HasFolderWritePermission(folder);

        /// <summary>The text cut to at most max characters; "" for null.</summary>
        public static string TruncateString(string value, int max) => value == null ? "" : Fennotor.Import.SpeedyCraft.HelpMethods.TruncateString(value, max);
    }
}
