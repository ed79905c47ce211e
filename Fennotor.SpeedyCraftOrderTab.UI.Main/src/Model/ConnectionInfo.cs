/*
 * Settings record that SCMainSettings reads back from XML; XmlSerializer fills its public
 * read-write properties through the implicit parameterless constructor.
 */
using System;
using System.Xml.Serialization;

namespace Fennotor.SpeedyCraftOrderTab.UI.Main.Model
{
    [Serializable]
    public class ConnectionInfo
    {
        public string SpeedyCraftServerName { get; set; }
        public string SpeedyCraftDataBaseIP { get; set; }
        /// <summary>
        /// The port is kept as text, not as a number.
        /// </summary>
        public string SpeedyCraftDataBasePort { get; set; }
        public string SpeedyCraftDataBaseEngine { get; set; }

        public string SpeedyCraftImpExpLib { get; set; }

        /// <summary>
        /// Any bool flag missing from the stored XML stays false after deserialization.
        /// </summary>
        public bool ClientNotUseContractingModule { get; set; }
        public bool ExportOrderProductsToSC { get; set; }
        public bool EnableSetProjectCloseDateFromOrderCloseDateInSpeedycraft { get; set; }

        public bool EnableSetExportOrderProductsDefaultOn { get; set; }

        public bool EnableSetExportOrderDefaultOn { get; set; }
        public bool FirstSyncOrderChangesDoneInSC { get; set; }


    }
}
