/*
 * Settings entry the sync GUI uses for this connection type. It holds one view model and one
 * control built around it. Text set through ConnectionInfo appears in the control, and edits made
 * in the control come back out of ConnectionInfo.
 */
using System.Windows.Controls;
using Fennotor.Sync.GUI.Interfaces;

namespace Fennotor.Sync.SpeedyCraft.Settings
{
    public class SpeedyCraftSyncConnectionSettings : IFennotorSyncConnectionSettings
    {
        private SpeedyCraftSyncConnectionInfoViewModel ViewModel;

        UserControl _Control;
        public UserControl Control
        {
            get => _Control;
            private set { _Control = value; }
        }

        public string ConnectionInfo
        {
            get => ViewModel.ConnectionInfo;
            set
            {
                ViewModel.ConnectionInfo = value;
            }
        }

        public SpeedyCraftSyncConnectionSettings()
        {
            ViewModel = new SpeedyCraftSyncConnectionInfoViewModel();
            // The control gets the same view model instance, so panel edits and ConnectionInfo
            // share one object.
            _Control = new SpeedyCraftSyncConnectionInfoControl(ViewModel);
        }
    }

}
