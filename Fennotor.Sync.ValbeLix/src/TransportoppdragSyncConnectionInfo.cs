/*
 * The XML layout of the connection info the manager parses when a sync starts: a root named
 * ConnectionInfo with one element per property, all read as text, including the port.
 */
using System.Xml.Serialization;

namespace Fennotor.Sync.ValbeLix
{
    [XmlType("ConnectionInfo")]
    public class TransportoppdragSyncConnectionInfo
    {
        
        [XmlElement]
        public string SpeedyCraftServerName { get; set; }
        [XmlElement]
        public string SpeedyCraftDataBaseIP { get; set; }
        [XmlElement]
        public string SpeedyCraftDataBasePort { get; set; }
        [XmlElement]
        public string SpeedyCraftDataBaseEngine { get; set; }
    }
}
