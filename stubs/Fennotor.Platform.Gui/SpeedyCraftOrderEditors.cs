// Stand-ins for SpeedyCraft's order-type and order-priority editors (SpeedyCraftOrderTypeGUI.MainGUI,
// SpeedyCraftOrderPriorityGUI.MainGUI): the caller sets the connection fields and Setup opens the
// editor, which edits SpeedyCraft's own tables. Called members only; the editors are not rebuilt,
// so Setup opens nothing. Not the vendor's code.
namespace SpeedyCraftOrderTypeGUI
{
    public class MainGUI
    {
        public string varSpeedyCraftDataBaseIP;
        public string varSpeedyCraftDataBasePort;
        public string varSpeedyCraftDataBaseEngine;
        public string varSpeedyCraftImpExpLib;
        public string varSpeedyCraftServerName;

        public void Setup()
        {
        }
    }
}

namespace SpeedyCraftOrderPriorityGUI
{
    /// <summary>The priority editor takes the same connection fields.</summary>
    public class MainGUI : SpeedyCraftOrderTypeGUI.MainGUI
    {
    }
}
