/*
 * Cached PropertyChangedEventArgs, one per bindable property of
 * SpeedyCraftSyncConnectionInfoViewModel, so raising a notification reuses a single instance
 * instead of allocating a new one. WPF bindings match these strings by name, so each must equal
 * the view-model property it announces; a misspelled string compiles but leaves bound controls
 * stale.
 */
using System.ComponentModel;

namespace Fennotor.Sync.SpeedyCraft.Settings
{
    internal static class PropertyChangeArgs
    {
        /// <summary>
        /// Raised both when a single field changes and when the whole settings object is replaced.
        /// </summary>
        internal static readonly PropertyChangedEventArgs ConnectionInfo = new PropertyChangedEventArgs("ConnectionInfo");
        internal static readonly PropertyChangedEventArgs CustomerNumberSerie = new PropertyChangedEventArgs("CustomerNumberSerie");
        internal static readonly PropertyChangedEventArgs OrderTypeToDimension = new PropertyChangedEventArgs("OrderTypeToDimension");
        internal static readonly PropertyChangedEventArgs SpeedyCraftDataBaseEngine = new PropertyChangedEventArgs("SpeedyCraftDataBaseEngine");
        internal static readonly PropertyChangedEventArgs SpeedyCraftDataBaseIP = new PropertyChangedEventArgs("SpeedyCraftDataBaseIP");
        internal static readonly PropertyChangedEventArgs SpeedyCraftDataBasePort = new PropertyChangedEventArgs("SpeedyCraftDataBasePort");
        internal static readonly PropertyChangedEventArgs SpeedyCraftImpExpLib = new PropertyChangedEventArgs("SpeedyCraftImpExpLib");
        internal static readonly PropertyChangedEventArgs SpeedyCraftServerName = new PropertyChangedEventArgs("SpeedyCraftServerName");
        internal static readonly PropertyChangedEventArgs SpeedyCraftSyncConnectionInfo = new PropertyChangedEventArgs("SpeedyCraftSyncConnectionInfo");
    }
}
