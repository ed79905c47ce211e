/*
 * Declares an internal class in this namespace that has no members.
 */
using Fennotor.Interop.UniV3.UserConnections;
using SCImpExpNET;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Sync.SpeedyCraft.History;

namespace Fennotor.Sync.SpeedyCraft
{
    class DeleteAttachmentRegistriesSyncHandler
    {
    }
}
