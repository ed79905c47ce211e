/*
 * Loads the SpeedyCraft sync settings as soon as it is constructed. It reads the ConnectionInfo
 * text of one SyncSettings row and deserializes it into Setting. Any exception is caught and
 * stored in Error, leaving Setting null. Callers check Setting for null before use. GetMSSettings
 * looks up a single MSSettings value by key.
 */
using Fennotor.Import.SpeedyCraft.Model;
using System;
using System.Data;
using System.Linq;

namespace Fennotor.Import.SpeedyCraft
{
    class SpeedycraftSyncSettings
    {
        public string Error { get; protected set; }
        private Fennotor.Interop.UniV3.UserConnections.IUniClientConnection Connection;
        public ConnectionInfo Setting;

        public SpeedycraftSyncSettings(Fennotor.Interop.UniV3.UserConnections.IUniClientConnection conn)
        {
            Connection = conn;
            GetSettings();
        }

        /// <summary>
        /// Called only from the constructor, so Setting and Error are fixed once the object exists.
        /// </summary>
        void GetSettings()
        {
            try
            {
                // top 1 means a single row is used even if several rows share this SyncTypeRef.
                var settingsXML= Connection.GetSQL<string>("select top 1 ConnectionInfo from t..SyncSettings where SyncTypeRef = 10007");
                Setting= Fennotor.Import.Data.StringsSerializationMethods.DeserializeFromString<ConnectionInfo>(settingsXML);
            }
            catch (Exception ex)
            {
                this.Error = ex.ToString();
            }
        }

        string GetMSSettings(string SKey)
        {
            // The key match ignores case. A null key becomes an empty string, and single quotes in
            // the key are doubled before it is placed in the SQL text.
            string SQL = "select top 1 SValue as it from t..MSSettings where LOWER(SKey) = LOWER('" + (SKey ?? "").Replace("'", "''") + "');";
            try
            {
                DataTable dt = Connection.ExecuteDataTable(SQL);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The value column is aliased "it"; it is returned trimmed, and no row or any
                    // exception gives an empty string.
                    return dt.Rows[0]["it"].ToString().Trim();
                }
            }
            catch
            {
                return "";
            }
            return "";
        }
    }
}
