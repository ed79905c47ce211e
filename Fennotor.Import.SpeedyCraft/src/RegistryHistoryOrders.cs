using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.SpeedyCraft.History;

namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Web-store orders already created in Uni, kept in the registry history under the shop order
    /// id (IDRef) with the Uni transaction number in IDRef2. TypeRef 4 is the one ImportOrderObject
    /// writes its history entry under, so both land on the same row.
    /// </summary>
    public class RegistryHistoryOrders
    {
        private const int WebStoreOrderTypeRef = 4;
        private readonly IUniClientConnection Connection;

        public RegistryHistoryOrders(IUniClientConnection connection)
        {
            Connection = connection;
        }

        /// <summary>True with the Uni transaction number when the shop order is already in Uni.</summary>
        public bool IsInserted(string externalId, out string uniOrderNr)
        {
            uniOrderNr = Connection.GetSQLDefault<string>("SELECT TOP 1 IDRef2 AS it FROM t..SpeedyCraftRegistryHistory WHERE IDRef = @1 AND TypeRef = @2", null, externalId, WebStoreOrderTypeRef);
            return !string.IsNullOrWhiteSpace(uniOrderNr);
        }

        public void RemoveInsertedFromRegistryHistoryItemByOrderNr(string externalId)
        {
            new RegistryHistoryHelpLib(Connection).DeleteRegistryHistoryItem(externalId, WebStoreOrderTypeRef);
        }

        public void InsertOrUpdateInserted(string externalId, string transactionNo)
        {
            new RegistryHistoryHelpLib(Connection).UpdateOrInsertRegistryHistoryItem2(externalId, transactionNo, WebStoreOrderTypeRef, "1", "", UpdateRegistryHistoryOptions.None);
        }
    }
}
