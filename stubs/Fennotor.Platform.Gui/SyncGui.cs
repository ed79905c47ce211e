// Stand-in for the Fennotor sync GUI interfaces (Fennotor.Sync.GUI.Interfaces): what a sync plug-in's
// settings class implements so the platform's settings dialog can show and save it. Called members
// only. Not the maker's code.
using System.Windows.Controls;

namespace Fennotor.Sync.GUI.Interfaces
{
    public interface IFennotorSyncConnectionSettings
    {
        /// <summary>The panel the settings dialog shows.</summary>
        UserControl Control { get; }

        /// <summary>The settings as the XML kept in t..SyncSettings.ConnectionInfo.</summary>
        string ConnectionInfo { get; set; }
    }
}
