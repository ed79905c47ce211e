/*
 * Reports this library's version as the fixed string 2.6.0.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.SpeedyCraft.Services;

namespace Fennotor.Sync.SpeedyCraft
{
    public class SystemInformation
    {
        public string LibraryVersion()
        {
            return "2.6.0";
        }

    }
}
