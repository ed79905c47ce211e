/*
 * Manager for this integration: it lists the two handler types it supports and builds each handler
 * on request. When a sync starts it parses the XML connection info, and it creates the ImpExp
 * library object once for the session. SyncStarting must run before CreateSCImpExpLib, which reads
 * SyncConnectionInfo and throws while that is null. InitializeSyncHandler calls CreateSCImpExpLib,
 * and CreateOrderSchedulerItemsSyncHandler then uses objSCImpExp and Connection.
 */
using Fennotor.Common.Utils;
using Fennotor.Interop.UniV3.UserConnections;
using NSSCImpExpLibBuilder;

namespace Fennotor.Sync.ValbeLix
{
    public class TransportoppdragSyncManager : SyncManager
    {
        #region props

        /// <summary>
        /// Cleared on every CreateSCImpExpLib call; it holds the builder's ERROR text only after a
        /// failed creation.
        /// </summary>
        public string m_error { get; protected set; }
        public TransportoppdragSyncConnectionInfo SyncConnectionInfo { get; protected set; }

        public SCImpExpNET.CSCImpExpNET objSCImpExp { get; protected set; }

        #endregion

        public TransportoppdragSyncManager() : base()
        {
        }

        public TransportoppdragSyncManager(ISyncSettingProvider syncSettingProvider, IUniClientConnection connection, string connectionInfo) : base(syncSettingProvider, connection, connectionInfo)
        {
            Connection = connection;
            ConnectionInfo = connectionInfo;
        }

        public override int[] GetSupportedSyncHandlerTypes()
        {
            return new int[] {
                (int)RegistryTypes.InitializeSync,
                (int)RegistryTypes.CreateOrderSchedulerItems
            };
        }

        /// <summary>
        /// Each call returns a new handler bound to this manager; an unknown type throws
        /// SyncHandlerTypeNotSupportedException.
        /// </summary>
        public override ISyncHandler GetSyncRegisterHandler(int type)
        {
            switch (type)
            {
                case (int)RegistryTypes.InitializeSync:
                    return new InitializeSyncHandler(this);
                case (int)RegistryTypes.CreateOrderSchedulerItems:
                    return new CreateOrderSchedulerItemsSyncHandler(this);
                default:
                    throw new SyncHandlerTypeNotSupportedException();
            }
        }

        protected override bool SyncStarting()
        {
            // Deserializes the ConnectionInfo string given to the constructor; the start always
            // reports success.
            SyncConnectionInfo = SerializeUtils.FromXmlString<TransportoppdragSyncConnectionInfo>(ConnectionInfo);
            return true;
        }

        public bool CreateSCImpExpLib()
        {
            m_error = "";

            // Builds the object only once; later calls find it set and return true. A null server
            // name is passed as empty text, and the other three values are passed as given.
            if (this.objSCImpExp == null)
            {
                SCImpExpLibBuilder libBuilder = new SCImpExpLibBuilder();
                objSCImpExp = libBuilder.CreateSCImpExpObject(
                    SyncConnectionInfo.SpeedyCraftDataBaseIP,
                    SyncConnectionInfo.SpeedyCraftDataBasePort,
                    SyncConnectionInfo.SpeedyCraftDataBaseEngine,
                    SyncConnectionInfo.SpeedyCraftServerName ?? ""
                    );
                if (objSCImpExp == null)
                {
                    m_error = libBuilder.ERROR;
                    return false;
                }
            }
            return true;
        }
    }
}
