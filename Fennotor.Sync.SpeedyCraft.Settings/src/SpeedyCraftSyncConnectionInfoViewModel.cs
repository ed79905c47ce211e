/*
 * Wraps one SpeedyCraftSyncConnectionInfo for the settings panel. ConnectionInfo turns it to and
 * from XML, and the field properties read and write it in place. Replacing the whole object raises
 * every notification so all bound controls reload. Editing one field raises only that field's
 * event. Each setter compares first and returns when the value is unchanged, so assigning the same
 * value raises nothing.
 */
using System;
using System.ComponentModel;
using Fennotor.Common.Utils;
using Fennotor.Sync.SpeedyCraft.Enum;

namespace Fennotor.Sync.SpeedyCraft.Settings
{
    /// <summary>
    /// Each SpeedyCraft* property reads and writes the current SpeedyCraftSyncConnectionInfo in
    /// place. ConnectionInfo is that same object serialized to XML, so settings without a field in
    /// the panel are kept as they came in.
    /// </summary>
    public class SpeedyCraftSyncConnectionInfoViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as a fresh default object, so the getters below have something to read before any
        /// XML is loaded.
        /// </summary>
        private SpeedyCraftSyncConnectionInfo _SpeedyCraftSyncConnectionInfo = new SpeedyCraftSyncConnectionInfo();
        public SpeedyCraftSyncConnectionInfo SpeedyCraftSyncConnectionInfo
        {
            get => _SpeedyCraftSyncConnectionInfo;
            set
            {
                // Equals here uses the type's own equality, or reference equality if it defines
                // none; assigning the same object is ignored.
                if (Equals(_SpeedyCraftSyncConnectionInfo, value)) return;
                _SpeedyCraftSyncConnectionInfo = value;
                this.OnPropertyChanged(PropertyChangeArgs.ConnectionInfo);
                // Every field property reads through this object, so all of them have changed and
                // each bound control must be told to reload.
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftServerName);
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftDataBaseIP);
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftDataBasePort);
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftDataBaseEngine);
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftImpExpLib);
                this.OnPropertyChanged(PropertyChangeArgs.CustomerNumberSerie);
                this.OnPropertyChanged(PropertyChangeArgs.OrderTypeToDimension);
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftSyncConnectionInfo);
            }
        }

        public string ConnectionInfo
        {
            // Serialized anew on every read, so the text always shows the current in-place edits,
            // including the flag flipped by ClickSecretRequisitionRectangle.
            get => SerializeUtils.ToXmlString<SpeedyCraftSyncConnectionInfo>(SpeedyCraftSyncConnectionInfo);
            set
            {
                // Assigning back the same XML does nothing and raises no events.
                if (String.Equals(this.ConnectionInfo, value, StringComparison.Ordinal)) return;
                // Null resets to a default object instead of trying to deserialize null.
                if (value == null)
                {
                    this.SpeedyCraftSyncConnectionInfo = new SpeedyCraftSyncConnectionInfo();
                }
                else
                {
                    // Goes through the object setter, which already raises the notification for
                    // every field.
                    this.SpeedyCraftSyncConnectionInfo = SerializeUtils.FromXmlString<SpeedyCraftSyncConnectionInfo>(value);
                }
                this.OnPropertyChanged(PropertyChangeArgs.ConnectionInfo);
            }
        }

        public string SpeedyCraftServerName
        {
            get => SpeedyCraftSyncConnectionInfo.SpeedyCraftServerName;
            set
            {
                // Ordinal comparison: values that differ only in case count as a change and are
                // stored.
                if (String.Equals(this.SpeedyCraftServerName, value, StringComparison.Ordinal)) return;
                // The object is changed in place, so only this property's notification is raised.
                SpeedyCraftSyncConnectionInfo.SpeedyCraftServerName = value;
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftServerName);
            }
        }

        public string SpeedyCraftDataBaseIP
        {
            get => SpeedyCraftSyncConnectionInfo.SpeedyCraftDataBaseIP;
            set
            {
                if (String.Equals(this.SpeedyCraftDataBaseIP, value, StringComparison.Ordinal)) return;
                SpeedyCraftSyncConnectionInfo.SpeedyCraftDataBaseIP = value;
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftDataBaseIP);
            }
        }

        public string SpeedyCraftDataBasePort
        {
            get => SpeedyCraftSyncConnectionInfo.SpeedyCraftDataBasePort;
            set
            {
                if (String.Equals(this.SpeedyCraftDataBasePort, value, StringComparison.Ordinal)) return;
                SpeedyCraftSyncConnectionInfo.SpeedyCraftDataBasePort = value;
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftDataBasePort);
            }
        }

        public string SpeedyCraftDataBaseEngine
        {
            get => SpeedyCraftSyncConnectionInfo.SpeedyCraftDataBaseEngine;
            set
            {
                if (String.Equals(this.SpeedyCraftDataBaseEngine, value, StringComparison.Ordinal)) return;
                SpeedyCraftSyncConnectionInfo.SpeedyCraftDataBaseEngine = value;
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftDataBaseEngine);
            }
        }

        public string SpeedyCraftImpExpLib
        {
            get => SpeedyCraftSyncConnectionInfo.SpeedyCraftImpExpLib;
            set
            {
                if (String.Equals(this.SpeedyCraftImpExpLib, value, StringComparison.Ordinal)) return;
                SpeedyCraftSyncConnectionInfo.SpeedyCraftImpExpLib = value;
                this.OnPropertyChanged(PropertyChangeArgs.SpeedyCraftImpExpLib);
            }
        }

        /// <summary>
        /// The name (not the ID) of the Uni customer number series chosen in CustomerSerieWindow.
        /// </summary>
        public string CustomerNumberSerie
        {
            // The panel stores the series name; any lookup of its ID happens elsewhere.
            get => SpeedyCraftSyncConnectionInfo.CustomerNumberSerie;
            set
            {
                if (String.Equals(this.CustomerNumberSerie, value, StringComparison.Ordinal)) return;
                SpeedyCraftSyncConnectionInfo.CustomerNumberSerie = value;
                this.OnPropertyChanged(PropertyChangeArgs.CustomerNumberSerie);
            }
        }

        /// <summary>
        /// The Uni dimension that holds the SpeedyCraft order type; bound to the order-type combo.
        /// </summary>
        public OrderTypeToDimensionEnum OrderTypeToDimension
        {
            get => SpeedyCraftSyncConnectionInfo.OrderTypeToDimension;
            set
            {
                // Enum values are compared directly; the same value raises nothing.
                if (this.OrderTypeToDimension == value) return;
                SpeedyCraftSyncConnectionInfo.OrderTypeToDimension = value;
                this.OnPropertyChanged(PropertyChangeArgs.OrderTypeToDimension);
            }
        }

        /// <summary>
        /// The hidden rectangle turns import of the requisition from the order description on or
        /// off; each click flips it.
        /// </summary>
        public void ClickSecretRequisitionRectangle()
        {
            // Flips the flag in place and raises no event; the new value shows up only through the
            // ConnectionInfo XML.
            SpeedyCraftSyncConnectionInfo.ImportRequisitionFromOrderDescription = !SpeedyCraftSyncConnectionInfo.ImportRequisitionFromOrderDescription;
        }

        /// <summary>
        /// Keeps subscribers out of any serialization of this object's fields.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // Copied to a local first, so a handler unsubscribing between the null check and the
            // call can't leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, eventArgs);
            }
        }
    }
}
