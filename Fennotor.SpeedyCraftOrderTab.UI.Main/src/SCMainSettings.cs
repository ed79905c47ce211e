/*
 * Loads the stored ConnectionInfo as soon as it is constructed, by reading one XML text from
 * t..SyncSettings and deserializing it into Setting.
 */
using System;
using System.Linq;
using Fennotor.SpeedyCraftOrderTab.UI.Main.Model;
using Fennotor.Interop.UniV3.UserConnections;
using System.Xml.Serialization;

namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public class SCMainSettings
    {
        private IUniClientConnection Connection = null;

        public ConnectionInfo Setting = null;

        public string Error { get; protected set; }

        public SCMainSettings(IUniClientConnection conn)
        {
            Connection = conn;
            GetSettings();
        }

        private void GetSettings()
        {
            try
            {
                string settingsXML = Connection.GetSQL<string>("select top 1 ConnectionInfo from t..SyncSettings where SyncTypeRef = 10007");
                // Null or blank XML text yields null, so Setting stays null while Error stays
                // unset.
                Setting = StringsSerializationMethods.DeserializeFromString<ConnectionInfo>(settingsXML);
            }
            catch (Exception ex)
            {
                // If an exception is thrown, it happens before Setting is assigned, so Setting is
                // null whenever loading failed and Error holds the exception text.
                Error = ex.ToString();
                return;
            }

        }
    }
}
