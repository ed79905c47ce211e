/*
 * Settings record that SpeedycraftSyncSettings deserializes from the ConnectionInfo column of a
 * SyncSettings row. The four SpeedyCraft connection strings are what LocalFileUploadToSCHandler
 * passes to CreateSCImpExpObject to reach the SpeedyCraft database. The other members are options
 * for how orders, products, hours, attachments, schemas, customers and projects are synchronized.
 */
using System;

namespace Fennotor.Import.SpeedyCraft.Model
{
    [Serializable]
    public class ConnectionInfo
    {
        public string SpeedyCraftServerName { get; set; }
        public string SpeedyCraftDataBaseIP { get; set; }
        /// <summary>
        /// Kept as text and handed on unchanged; nothing here checks that it is numeric.
        /// </summary>
        public string SpeedyCraftDataBasePort { get; set; }
        public string SpeedyCraftDataBaseEngine { get; set; }

        public bool ClientNotUseContractingModule { get; set; }
        public bool ImportOrderProductAsNotDelivered { get; set; }
        public bool FirstSyncOrderChangesDoneInSC { get; set; }
        public bool UpdateOrdreBeskrivelseInfoInSC { get; set; }
        public bool UpdateOrdreStedKontaktInfoInSC { get; set; }
        public bool UpdateOrdreAnnetInfoInSC { get; set; }
        public bool ExportProductsThatAreRegisteredInOrderProducts { get; set; }
        public bool ExportAllProducts { get; set; }
        public bool ExportOrderProductsToSC { get; set; }
        public bool ExportAutofaktOrderProductsToSC { get; set; }
        public bool ExportOrderProductsWithZeroAmount { get; set; }
        /// <summary>
        /// Storage name as free text; an empty value is not replaced here.
        /// </summary>
        public string DefaultExportedOrderProductsStorage { get; set; }
        public bool ExportHoursToSC { get; set; }
        public bool ImportPurchaseOrderProducts { get; set; }
        /// <summary>
        /// The date is kept as a string and is not parsed or checked in this class.
        /// </summary>
        public string ImportPurchaseOrderProductFromDate { get; set; }
        /// <summary>
        /// Folder path as plain text; nothing here checks that it exists.
        /// </summary>
        public string TemporaryImportFileFolder { get; set; }
        public bool LinkImportedFileToCustomer { get; set; }
        public bool LinkImportedOrderProductToFirstItem { get; set; }
        public bool SynchronizeFritekstWithFakturakommentar { get; set; }
        public bool AutomaticDownloadSpeedyCraftAttachment { get; set; }
        public bool AutomaticDownloadSpeedyCraftSchema { get; set; }
        public bool EnableCloseOrderInSCwhenUNIOrderIsClosedDeleted { get; set; }
        public bool EnableAddDateToSchemaFileNameOnImportsFromSCToUNI { get; set; }
        public bool EnableOnImportSchemaSetDescriptionAsDocumentName { get; set; }
        public bool EnableSetProjectCloseDateFromOrderCloseDateInSpeedycraft { get; set; }
        public bool EnableOnImportSchemaAddFileExtensionToDocumentName { get; set; }
        public bool EnableAddDateToAttachmentFileNameOnImportsFromSCToUNI { get; set; }

        /// <summary>
        /// Unlike its neighbours this is a public field, and a new instance starts with 800.
        /// </summary>
        public int SpeedyCraftIntegrationImportAgent = 800;

        public bool EnableUpdateCustomerVisitAddressSCToUNI { get; set; }

        /// <summary>
        /// Free text that is not parsed or checked here.
        /// </summary>
        public string CustomerNumberSerie{ get; set; }

        public bool UpdateDimensionOnProjectFromMainOrder { get; set; }

        public bool UpdateProjectResponsibleFromMainOrder { get; set; }
        public bool UpdateProjectStartEndDateOnImport { get; set; }

        public bool DefineProjectNumberBeforeTransaction { get; set; }

        public bool OnlyExistingCustomers { get; set; }
    }
}
