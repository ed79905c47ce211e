/*
 * Runs the SpeedyCraft side of a sync framework: it lists the handler types it supports, builds a
 * handler for a given type, and owns the state those handlers share. SyncStarting parses the
 * connection XML into SyncConnectionInfo and creates RowVersionService. CreateSCImpExpLib reads
 * those settings to build the SpeedyCraft import/export object once, keeping it in objSCImpExp.
 * Each handler is built with this manager and reaches Connection, objSCImpExp and the log through
 * it. InitLogObject must run before LogToMSLog is used.
 */
using System;
using System.Reflection;
using System.IO;
using Fennotor.Sync.SpeedyCraft.Services;
using NSSCImpExpLibBuilder;
using Fennotor.Interop.UniV3.Tables;
using Fennotor.Sync.SpeedyCraft.History;
using log4net;
using log4net.Core;
using Fennotor.Common.Utils;

namespace Fennotor.Sync.SpeedyCraft
{
    public class SpeedyCraftSyncManager : SyncManager
    {
        /// <summary>
        /// The logger is named after SpeedyCraftSyncManager, which reflection finds as the
        /// declaring type of the initializer's enclosing member. It is public so handlers can write
        /// to it through the manager, as the attachment upload does with log.Fatal.
        /// </summary>
        public readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Null until InitLogObject runs.
        /// </summary>
        public Fennotor.Common.Utils.MSLog.MSLog objMSLog;

        /// <summary>
        /// Gets the Uni ERP connection info
        /// </summary>
        public Connections.Uni.IUniConnectionInfo UniConnectionInfo
        {
            // Builds a new wrapper around Connection.US on every read, so each caller gets its own
            // instance.
            get
            {
                return new Connections.USInterop.USUniConnectionInfo(Connection.US);
            }
        }
        
        /// <summary>
        /// CreateSCImpExpLib clears this at the start of each call and fills it with the builder's
        /// ERROR text when creation fails.
        /// </summary>
        public string m_error { get; protected set; }
        /// <summary>
        /// Null until SyncStarting has parsed ConnectionInfo.
        /// </summary>
        public SpeedyCraftSyncConnectionInfo SyncConnectionInfo { get; protected set; }
        /// <summary>
        /// Created in SyncStarting from the ERP connection info; null before that.
        /// </summary>
        public Fennotor.Sync.SpeedyCraft.Services.SpeedyCraftRowVersionService RowVersionService { get; private set; }
        /// <summary>
        /// CreateSCImpExpLib creates this on demand, and later calls reuse it.
        /// </summary>
        public SCImpExpNET.CSCImpExpNET objSCImpExp { get; protected set; }

        public string Log4NetConfiguration
        {
            get
            {
                // A fixed file under the 32-bit Program Files folder; InitLogObject loads the
                // log4net settings from it.
                return System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\UniMicro\\NET\\log4net_Fennotor.Sync.SpeedyCraft.xml";
            }
        }

        public SpeedyCraftSyncManager() : base() { }
        public SpeedyCraftSyncManager(ISyncSettingProvider syncSettingProvider, Interop.UniV3.UserConnections.IUniClientConnection connection, string connectionInfo) : base(syncSettingProvider, connection, connectionInfo)
        {
            // Both values are passed to the base constructor and also assigned here, so after
            // construction they hold the arguments.
            this.Connection = connection;
            this.ConnectionInfo = connectionInfo;
        }

        /// <summary>
        /// Lists the handler type ids this manager offers. Each id here also needs a case in
        /// GetSyncRegisterHandler, or asking for it throws. That switch also accepts three ids that
        /// are not listed here: DownloadQualityDocumentRegistriesSyncHandler,
        /// DownloadAttachmentRegistriesSyncHandler and UploadAttachmentRegistriesSyncHandler.
        /// </summary>
        public override int[] GetSupportedSyncHandlerTypes()
        {
            return new int[] {
                InitializeSyncHandler.MyType,
                UploadHourTypeRegistriesSyncHandler.MyType,
                DeleteHourTypeRegistriesSyncHandler.MyType,
                UploadDimensionRegistriesSyncHandler.MyType,
                UploadDepartmentRegistriesSyncHandler.MyType,
                UploadEmployeeRegistriesSyncHandler.MyType,
                DeleteEmployeeRegistriesSyncHandler.MyType,
                UploadCustomerRegistriesSyncHandler.MyType,
                DeleteCustomerRegistriesSyncHandler.MyType,
                DownloadCustomerRegistriesSyncHandler.MyType,
                ImportCustomerSyncHandler.MyType,
                UploadSupplierRegistriesSyncHandler.MyType,
                DeleteSupplierRegistriesSyncHandler.MyType,
                UploadProductGroupRegistriesSyncHandler.MyType,
                DeleteProductGroupRegistriesSyncHandler.MyType,
                UploadStorageRegistriesSyncHandler.MyType,
                DeleteStorageRegistriesSyncHandler.MyType,
                UploadProductRegistriesSyncHandler.MyType,
                DeleteProductRegistriesSyncHandler.MyType,
                UploadProductSupplierRegistriesSyncHandler.MyType,
                DeleteProductSupplierRegistriesSyncHandler.MyType,
                UploadOrderRegistriesSyncHandler.MyType,
                UploadOrderParticipantRegistriesSyncHandler.MyType,
                DeleteOrderParticipantRegistriesSyncHandler.MyType,
                UploadOrderNoteRegistriesSyncHandler.MyType,
                DeleteLocalOrderNoteRegistriesSyncHandler.MyType,
                UploadOrderProductRegistriesSyncHandler.MyType,
                DeleteOrderProductRegistriesSyncHandler.MyType,
                DownloadOrderRegistriesSyncHandler.MyType,
                DownloadOrderParticipantRegistriesSyncHandler.MyType,
                ImportOrderSyncHandler.MyType,
                DownloadOrderNoteRegistriesSyncHandler.MyType,
                ImportOrderNoteSyncHandler.MyType,
                DeleteRemoteOrderNoteRegistriesSyncHandler.MyType,
                ConfirmHourDownloadSyncHandler2.MyType,
                UploadHourRegistriesSyncHandler.MyType,
                DeleteHourRegistriesSyncHandler.MyType,
                DownloadHourRegistriesSyncHandler.MyType,
                ImportTransmainSyncHandler.MyType,
                ConfirmHourDownloadSyncHandler.MyType,
                DownloadOrderProductRegistriesSyncHandler.MyType,
                ImportOrderProductSyncHandler.MyType,
                AutoDownloadSCSchemaRegistriesSyncHandler.MyType,
                AutoDownloadSCAttachmentRegistriesSyncHandler.MyType,
                UploadStockRegistriesSyncHandler.MyType,
                DeleteStockRegistriesSyncHandler.MyType,
                ExportUniDocumentSyncHandler.MyType,
                LocalFileUploadToSCSyncHandler.MyType,
                ImportSCSchemaSyncHandler.MyType,
                ImportSCAttachmentSyncHandler.MyType,
                ConfirmSynchronizationSyncHandler.MyType,
                };
        }

        /// <summary>
        /// Creates a new handler on each call and passes it this manager, through which it reaches
        /// the connection, settings and SpeedyCraft object. The MyType values are case labels, so
        /// they must be compile-time constants, and two handlers sharing a value would not compile.
        /// </summary>
        public override ISyncHandler GetSyncRegisterHandler(int type)
        {
            switch (type)
            {
                case InitializeSyncHandler.MyType:
                    return new InitializeSyncHandler(this);

                case UploadHourTypeRegistriesSyncHandler.MyType:
                    return new UploadHourTypeRegistriesSyncHandler(this);

                case DeleteHourTypeRegistriesSyncHandler.MyType:
                    return new DeleteHourTypeRegistriesSyncHandler(this);

                case UploadDimensionRegistriesSyncHandler.MyType:
                    return new UploadDimensionRegistriesSyncHandler(this);

                case UploadDepartmentRegistriesSyncHandler.MyType:
                    return new UploadDepartmentRegistriesSyncHandler(this);

                case UploadEmployeeRegistriesSyncHandler.MyType:
                    return new UploadEmployeeRegistriesSyncHandler(this);

                case DeleteEmployeeRegistriesSyncHandler.MyType:
                    return new DeleteEmployeeRegistriesSyncHandler(this);

                case UploadCustomerRegistriesSyncHandler.MyType:
                    return new UploadCustomerRegistriesSyncHandler(this);

                case DeleteCustomerRegistriesSyncHandler.MyType:
                    return new DeleteCustomerRegistriesSyncHandler(this);

                case DownloadCustomerRegistriesSyncHandler.MyType:
                    return new DownloadCustomerRegistriesSyncHandler(this);

                case ImportCustomerSyncHandler.MyType:
                    return new ImportCustomerSyncHandler(this);
                
                case UploadSupplierRegistriesSyncHandler.MyType:
                    return new UploadSupplierRegistriesSyncHandler(this);

                case DeleteSupplierRegistriesSyncHandler.MyType:
                    return new DeleteSupplierRegistriesSyncHandler(this);

                case UploadProductGroupRegistriesSyncHandler.MyType:
                    return new UploadProductGroupRegistriesSyncHandler(this);

                case DeleteProductGroupRegistriesSyncHandler.MyType:
                    return new DeleteProductGroupRegistriesSyncHandler(this);

                case UploadStorageRegistriesSyncHandler.MyType:
                    return new UploadStorageRegistriesSyncHandler(this);

                case DeleteStorageRegistriesSyncHandler.MyType:
                    return new DeleteStorageRegistriesSyncHandler(this);

                case UploadProductRegistriesSyncHandler.MyType:
                    return new UploadProductRegistriesSyncHandler(this);

                case DeleteProductRegistriesSyncHandler.MyType:
                    return new DeleteProductRegistriesSyncHandler(this);
                case UploadProductSupplierRegistriesSyncHandler.MyType:
                    return new UploadProductSupplierRegistriesSyncHandler(this);

                case DeleteProductSupplierRegistriesSyncHandler.MyType:
                    return new DeleteProductSupplierRegistriesSyncHandler(this);

                case UploadOrderRegistriesSyncHandler.MyType:
                    return new UploadOrderRegistriesSyncHandler(this);

                case UploadOrderParticipantRegistriesSyncHandler.MyType:
                    return new UploadOrderParticipantRegistriesSyncHandler(this);

                case DeleteOrderParticipantRegistriesSyncHandler.MyType:
                    return new DeleteOrderParticipantRegistriesSyncHandler(this);

                case UploadOrderNoteRegistriesSyncHandler.MyType:
                    return new UploadOrderNoteRegistriesSyncHandler(this);

                case DeleteLocalOrderNoteRegistriesSyncHandler.MyType:
                    return new DeleteLocalOrderNoteRegistriesSyncHandler(this); 

                case UploadOrderProductRegistriesSyncHandler.MyType:
                    return new UploadOrderProductRegistriesSyncHandler(this);

                case DeleteOrderProductRegistriesSyncHandler.MyType:
                    return new DeleteOrderProductRegistriesSyncHandler(this);

                case DownloadOrderRegistriesSyncHandler.MyType:
                    return new DownloadOrderRegistriesSyncHandler(this);

                case DownloadOrderParticipantRegistriesSyncHandler.MyType:
                    return new DownloadOrderParticipantRegistriesSyncHandler(this);

                case ImportOrderSyncHandler.MyType:
                    return new ImportOrderSyncHandler(this);

                case DownloadOrderNoteRegistriesSyncHandler.MyType:
                    return new DownloadOrderNoteRegistriesSyncHandler(this);

                case ImportOrderNoteSyncHandler.MyType:
                    return new ImportOrderNoteSyncHandler(this);

                case DeleteRemoteOrderNoteRegistriesSyncHandler.MyType:
                    return new DeleteRemoteOrderNoteRegistriesSyncHandler(this);

                case DownloadOrderProductRegistriesSyncHandler.MyType:
                    return new DownloadOrderProductRegistriesSyncHandler(this);

                case DownloadQualityDocumentRegistriesSyncHandler.MyType:
                    return new DownloadQualityDocumentRegistriesSyncHandler(this);

                case DownloadAttachmentRegistriesSyncHandler.MyType:
                    return new DownloadAttachmentRegistriesSyncHandler(this);

                case AutoDownloadSCSchemaRegistriesSyncHandler.MyType:
                    return new AutoDownloadSCSchemaRegistriesSyncHandler(this);

                case AutoDownloadSCAttachmentRegistriesSyncHandler.MyType:
                    return new AutoDownloadSCAttachmentRegistriesSyncHandler(this);

                case UploadAttachmentRegistriesSyncHandler.MyType:
                    return new UploadAttachmentRegistriesSyncHandler(this);

                case UploadHourRegistriesSyncHandler.MyType:
                    return new UploadHourRegistriesSyncHandler(this);

                case DeleteHourRegistriesSyncHandler.MyType:
                    return new DeleteHourRegistriesSyncHandler(this);

                case DownloadHourRegistriesSyncHandler.MyType:
                    return new DownloadHourRegistriesSyncHandler(this);

                case ImportTransmainSyncHandler.MyType:
                    return new ImportTransmainSyncHandler(this);
                
                case ImportOrderProductSyncHandler.MyType:
                    return new ImportOrderProductSyncHandler(this);

                case ConfirmHourDownloadSyncHandler.MyType:
                    return new ConfirmHourDownloadSyncHandler(this);
                
                case ConfirmHourDownloadSyncHandler2.MyType:
                    return new ConfirmHourDownloadSyncHandler2(this);

                case UploadStockRegistriesSyncHandler.MyType:
                    return new UploadStockRegistriesSyncHandler(this);

                case DeleteStockRegistriesSyncHandler.MyType:
                    return new DeleteStockRegistriesSyncHandler(this);

                case ExportUniDocumentSyncHandler.MyType:
                    return new ExportUniDocumentSyncHandler(this);

                case LocalFileUploadToSCSyncHandler.MyType:
                    return new LocalFileUploadToSCSyncHandler(this);

                case ImportSCSchemaSyncHandler.MyType:
                    return new ImportSCSchemaSyncHandler(this);

                case ImportSCAttachmentSyncHandler.MyType:
                    return new ImportSCAttachmentSyncHandler(this);

                case ConfirmSynchronizationSyncHandler.MyType:
                    return new ConfirmSynchronizationSyncHandler(this);
                
                // Any id without a case ends here with an exception rather than a null handler.
                default:
                    throw new SyncHandlerTypeNotSupportedException();
            }
        }

        /// <summary>
        /// Parses the connection XML into SyncConnectionInfo, which CreateSCImpExpLib reads, so
        /// that method throws a NullReferenceException if it is called before this one. An
        /// exception from the parse is not caught here; it propagates and leaves SyncConnectionInfo
        /// as it was. Otherwise the method always reports success.
        /// </summary>
        protected override bool SyncStarting()
        {
            SyncConnectionInfo = ConnectionInfo.FromXmlString<SpeedyCraftSyncConnectionInfo>();
            // Uses a fresh UniConnectionInfo wrapper over the current connection.
            RowVersionService = new SpeedyCraftRowVersionService(UniConnectionInfo);
            return true;
        }
        
        /// <summary>
        /// Returns true at once when objSCImpExp already exists, so the builder runs only until one
        /// object has been created. If creation fails, objSCImpExp stays null, m_error carries the
        /// builder's ERROR text, and the next call tries again.
        /// </summary>
        public bool CreateSCImpExpLib()
        {
            m_error = "";
            if (objSCImpExp == null)
            {
                NSSCImpExpLibBuilder.SCImpExpLibBuilder SCImpExpLibBuilder = new SCImpExpLibBuilder();
                // The builder takes the IP, port, engine and server name in that order, all as
                // strings from the settings.
                objSCImpExp = SCImpExpLibBuilder.CreateSCImpExpObject(SyncConnectionInfo.SpeedyCraftDataBaseIP, SyncConnectionInfo.SpeedyCraftDataBasePort, SyncConnectionInfo.SpeedyCraftDataBaseEngine, SyncConnectionInfo.SpeedyCraftServerName);
                // A null result is the only failure signal checked here.
                if (objSCImpExp == null)
                {
                    m_error = SCImpExpLibBuilder.ERROR;
                    return false;
                }
            }
            return true;
        }

        public void InitLogObject()
        { 
            // Configures log4net from Log4NetConfiguration before the MSLog writer is created.
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Log4NetConfiguration));
            objMSLog = new Common.Utils.MSLog.MSLog(Connection, 800, "1.0"); 
        }

        public void LogToMSLog(Common.Utils.MSLog.MSLogType logType, int registerType, string message, Common.Utils.MSLog.MSLogEntry item)
        {
            // Forwards to the MSLog writer with the fixed extra arguments 3 and false. objMSLog is
            // null until InitLogObject runs, so calling this first throws a
            // NullReferenceException.
            objMSLog.Write(logType, registerType, 3, message, item, false);
        }
    }
}
