/*
 * Holds the settings of one SpeedyCraft sync connection, which SpeedyCraftSyncManager.SyncStarting
 * reads from an XML string. The server name, database IP, port and engine go to the import/export
 * library builder to open the remote side, and the bool switches turn single import and export
 * behaviours on or off. Each member is an XML element named after itself. An element missing from
 * the XML keeps the default set here: false for bools, null for strings, and the initializer value
 * where one is given.
 */
using System;
using System.Xml.Serialization;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// The XmlType name makes the serializer treat this class as the ConnectionInfo type.
    /// </summary>
    [XmlType("ConnectionInfo")]
    public class SpeedyCraftSyncConnectionInfo
    {
        /// <summary>
        /// This is a public field rather than a property, but XmlSerializer reads and writes public
        /// fields the same way, so it is still part of the XML.
        /// </summary>
        [XmlElement]
        public  bool SetSCOrderCaseWorkerFromUniProject;

        /// <summary>
        /// CreateSCImpExpObject takes this as its fourth argument, after the IP, port and engine
        /// below.
        /// </summary>
        [XmlElement]
        public string SpeedyCraftServerName { get; set; }

        [XmlElement]
        public string SpeedyCraftDataBaseIP { get; set; }
        /// <summary>
        /// The port is kept as text and is handed to the builder as a string, with no parsing here.
        /// </summary>
        [XmlElement]
        public string SpeedyCraftDataBasePort { get; set; }
        [XmlElement]
        public string SpeedyCraftDataBaseEngine { get; set; }
        [XmlElement]
        public string SpeedyCraftImpExpLib { get; set; }

        [XmlElement]
        public bool ClientNotUseContractingModule { get; set; }
        [XmlElement]
        public bool ImportOrderProductAsNotDelivered { get; set; }
        [XmlElement]
        public bool FirstSyncOrderChangesDoneInSC { get; set; }
        [XmlElement]
        public bool UpdateOrdreBeskrivelseInfoInSC { get; set; }
        [XmlElement]
        public bool UpdateOrdreStedKontaktInfoInSC { get; set; }
        [XmlElement]
        public bool UpdateOrdreAnnetInfoInSC { get; set; }
        [XmlElement]
        public bool SyncOrderNotes { get; set; }

        [XmlElement]
        public bool ExportProductsThatAreRegisteredInOrderProducts { get; set; }
        
        [XmlElement]
        public bool ExportAllProducts { get; set; }

        [XmlElement]
        public bool ExportOrderProductsToSC { get; set; }
        [XmlElement]
        public bool ExportAutofaktOrderProductsToSC { get; set; }

        [XmlElement]
        public bool ExportOrderProductsWithZeroAmount { get; set; }

        [XmlElement]
        public string DefaultExportedOrderProductsStorage { get; set; }

        [XmlElement]
        public bool ExportHoursToSC { get; set; }

        [XmlElement]
        public bool ImportPurchaseOrderProducts { get; set; }

        /// <summary>
        /// Stored as text, so its date format is not checked when the settings are read.
        /// </summary>
        [XmlElement]
        public string ImportPurchaseOrderProductFromDate { get; set; }

        [XmlElement]
        public string TemporaryImportFileFolder { get; set; }

        [XmlElement]
        public bool LinkImportedFileToCustomer { get; set; }
        [XmlElement]
        public bool LinkImportedOrderProductToFirstItem { get; set; }

        [XmlElement]
        public bool SynchronizeFritekstWithFakturakommentar { get; set; }

        [XmlElement]
        public bool SyncProjectToSCDimension { get; set; }
        [XmlElement]
        public bool BlockOrderExportMissingProject { get; set; }

        [XmlElement]
        public bool AutomaticDownloadSpeedyCraftAttachment { get; set; }
        [XmlElement]
        public bool AutomaticDownloadSpeedyCraftSchema { get; set; }

        [XmlElement]
        public bool EnableCloseOrderInSCwhenUNIOrderIsClosedDeleted { get; set; }


        [XmlElement]
        public bool EnableAddDateToSchemaFileNameOnImportsFromSCToUNI { get; set; }

        [XmlElement]
        public bool EnableOnImportSchemaSetDescriptionAsDocumentName { get; set; }
        [XmlElement]
        public bool EnableOnImportSetOrderProductDeliveryDate { get; set; }
        [XmlElement]
        public bool EnableSetProjectCloseDateFromOrderCloseDateInSpeedycraft { get; set; }

        [XmlElement]
        public bool EnableSet100PercentDisccountOnImportOrderProductItem { get; set; }
        [XmlElement]
        public bool EnableOnImportSchemaAddFileExtensionToDocumentName { get; set; }

        [XmlElement]
        public bool EnableAddDateToAttachmentFileNameOnImportsFromSCToUNI { get; set; }
        [XmlElement]
        public bool EnableSetExportOrderProductsDefaultOn { get; set; }

        [XmlElement]
        public bool EnableMSLogDebuging { get; set; }

        [XmlElement]
        public bool EnableUpdateCustomerVisitAddressSCToUNI { get; set; }

        [XmlElement]
        public bool EnableSetExportOrderDefaultOn { get; set; }


        [XmlElement]
        public string CustomerNumberSerie { get; set; }

        [XmlElement]
        public bool EnableSetSCOrderStartDateFromUniOrderOrderDate { get; set; }
        [XmlElement]
        public bool EnableImportNewOrUpdateCustomerFromSCToUni { get; set; } 
        [XmlElement]
        public bool ExportVarietyProductImportModifiedPriceIn { get; set; }
        [XmlElement]
        public bool SynchronizeDepartments { get; set; }
        /// <summary>
        /// Defaults to true, so XML that lacks this element leaves it switched on. The same holds
        /// for the other members below that have a true initializer.
        /// </summary>
        [XmlElement]
        public bool SynchronizeCustomerNotes { get; set; } = true;

        /// <summary>
        /// When the element is absent, the enum keeps its zero value.
        /// </summary>
        [XmlElement]
        public Sync.SpeedyCraft.Enum.OrderTypeToDimensionEnum OrderTypeToDimension { get; set; }
        [XmlElement]
        public bool ImportOrderFakturakommentarToFritekst { get; set; } = true;
        [XmlElement]
        public bool ImportOrderJobbeskrivelse { get; set; } = true;
        [XmlElement]
        public bool ImportRequisitionFromOrderDescription { get; set; } = false;
        [XmlElement]
        public bool UpdateDimensionOnProjectFromMainOrder { get; set; }
        [XmlElement]
        public bool UpdateProjectResponsibleFromMainOrder { get; set; }
        [XmlElement]
        public bool UpdateProjectStartEndDateOnImport { get; set; }
        [XmlElement]
        public bool OrderDepartmentPrioritizedFromSpeedy { get; set; }
        [XmlElement]
        public bool AllowImportSubOrderWithoutProject { get; set; } = false;
        [XmlElement]
        public bool DefineProjectNumberBeforeTransaction { get; set; } = false;
        /// <summary>
        /// A public field with an initial value of 800, which an element in the XML replaces.
        /// </summary>
        [XmlElement]
        public int SpeedyCraftIntegrationImportAgent = 800;

    }
}
