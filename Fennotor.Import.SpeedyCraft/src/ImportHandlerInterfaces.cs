namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// One marker per import handler; each is an IImportHandler, so the platform can run every
    /// handler through its handler table.
    /// </summary>
    public interface IImportCustomerHndler : IImportHandler { }
    public interface IImportOrderHandler : IImportHandler { }
    public interface IImportOrderProductHandler : IImportHandler { }
    public interface IImportOrderNoteHandler : IImportHandler { }
    public interface IDownloadSCAttachmentHandler : IImportHandler { }
    public interface IDownloadSCSchemaHandler : IImportHandler { }
    public interface IExportUniDocumentHandler : IImportHandler { }
    public interface ILocalFileUploadToSCHandler : IImportHandler { }
    public interface IImportOrderObject : IImportHandler { }
}
