/*
 * Exposes one TransportoppdragSyncConnectionInfo object to WPF bindings in two forms: as separate
 * string fields and as a single XML string. The field properties read and write the wrapped object
 * directly. ConnectionInfo serializes that object on every read and, on write, replaces it through
 * the object setter, which raises change events for every field so all bindings refresh. Each
 * setter first compares ordinally and returns early on an equal value, so assigning the current
 * value raises no event.
 */
using System;
using System.ComponentModel;
using Fennotor.Common.Utils;

namespace Fennotor.Sync.ValbeLix.Settings
{
    public class TransportoppdragSyncConnectionInfoViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as a new empty object, so the field getters have something to read before any
        /// ConnectionInfo is assigned.
        /// </summary>
        private TransportoppdragSyncConnectionInfo _TransportoppdragSyncConnectionInfo = new TransportoppdragSyncConnectionInfo();
        public TransportoppdragSyncConnectionInfo TransportoppdragSyncConnectionInfo
        {
            get => _TransportoppdragSyncConnectionInfo;
            set
            {
                // Uses the info type's own Equals, and an equal value raises nothing. On
                // replacement, every field name is raised because each field getter now reads from
                // the new object.
                if (Equals(_TransportoppdragSyncConnectionInfo, value)) return;
                _TransportoppdragSyncConnectionInfo = value;
                this.OnPropertyChanged(PropertyChangeArgs.ConnectionInfo);
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftServerName);
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftDataBaseIP);
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftDataBasePort);
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftDataBaseEngine);
                this.OnPropertyChanged(PropertyChangeArgs.TransportoppdragSyncConnectionInfo);
            }
        }

        public string ConnectionInfo
        {
            // Computed on each read, never cached, so editing a single field also changes this
            // string, even though only that field's own event is raised.
            get => SerializeUtils.ToXmlString<TransportoppdragSyncConnectionInfo>(TransportoppdragSyncConnectionInfo);
            set
            {
                // Compares against freshly serialized XML, so writing back the string just read
                // does nothing. A null value resets to a new empty object instead of being
                // deserialized.
                if (String.Equals(this.ConnectionInfo, value, StringComparison.Ordinal)) return;
                if (value == null)
                {
                    this.TransportoppdragSyncConnectionInfo = new TransportoppdragSyncConnectionInfo(); 
                }
                else
                {
                    this.TransportoppdragSyncConnectionInfo = SerializeUtils.FromXmlString<TransportoppdragSyncConnectionInfo>(value);
                }
                this.OnPropertyChanged(PropertyChangeArgs.ConnectionInfo);
            }
        }

        /// <summary>
        /// Every field property follows the same pattern: read through to the wrapped object, skip
        /// equal values, write through, and raise only its own name.
        /// </summary>
        public string SpeedyCraftServerName
        {
            get => TransportoppdragSyncConnectionInfo.SpeedyCraftServerName;
            set
            {
                if (String.Equals(this.SpeedyCraftServerName, value, StringComparison.Ordinal)) return;
                TransportoppdragSyncConnectionInfo.SpeedyCraftServerName = value;
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftServerName);
            }
        }

        public string SpeedyCraftDataBaseIP
        {
            get => TransportoppdragSyncConnectionInfo.SpeedyCraftDataBaseIP;
            set
            {
                if (String.Equals(this.SpeedyCraftDataBaseIP, value, StringComparison.Ordinal)) return;
                TransportoppdragSyncConnectionInfo.SpeedyCraftDataBaseIP = value;
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftDataBaseIP);
            }
        }

        public string SpeedyCraftDataBasePort
        {
            get => TransportoppdragSyncConnectionInfo.SpeedyCraftDataBasePort;
            set
            {
                if (String.Equals(this.SpeedyCraftDataBasePort, value, StringComparison.Ordinal)) return;
                TransportoppdragSyncConnectionInfo.SpeedyCraftDataBasePort = value;
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftDataBasePort);
            }
        }

        public string SpeedyCraftDataBaseEngine
        {
            get => TransportoppdragSyncConnectionInfo.SpeedyCraftDataBaseEngine;
            set
            {
                if (String.Equals(this.SpeedyCraftDataBaseEngine, value, StringComparison.Ordinal)) return;
                TransportoppdragSyncConnectionInfo.SpeedyCraftDataBaseEngine = value;
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftDataBaseEngine);
            }
        }
        /// <summary>
        /// The field: target applies NonSerialized to the event's backing delegate field, so
        /// subscribed handlers are left out of binary serialization of the view model.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // The handler is copied to a local first, so a handler removed between the null check
            // and the call cannot lead to invoking null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, eventArgs);
            }
        }
    }
}
