/*
 * Declares two data types: an enum of sync operation codes with explicit integer values, mostly
 * spaced ten apart from 50010 upward, and a value struct holding four address strings. Enum
 * members are grouped by registry, usually an upload code followed by its delete code ten higher.
 */
namespace Fennotor.Sync.SpeedyCraft
{
  /// <summary>
  /// Every member has an explicit value, so declaration order does not change any number; a new
  /// member needs an unused value, because C# accepts a repeated value as a second name for the
  /// same number.
  /// </summary>
  public enum RegistryTypes
  {
    InitializeSync = 50,

    UploadHourTypeRegistriesSync  = 50010,
    DeleteHourTypeRegistriesSync  = 50020,

    /// <summary>
    /// These two codes are declared here, but their values come after the order-note block ending
    /// at 50600, so declared order and numeric order differ.
    /// </summary>
    UploadDepartmentRegistriesSync = 50610,
    UploadDimensjonsRegistriesSync = 50640,

    UploadEmployeeRegistriesSync  = 50030,
    DeleteEmployeeRegistriesSync  = 50040,

    UploadCustomerRegistriesSync  = 50050,
    DeleteCustomerRegistriesSync  = 50060,

    DownloadCustomerRegistriesSync      = 50070,
    DownloadDeleteCustomerRegistriesSync = 50080,

    UploadSupplierRegistriesSync  = 50090,
    DeleteSupplierRegistriesSync  = 50100,

    UploadProductGroupRegistriesSync  = 50110,
    DeleteProductGroupRegistriesSync  = 50120,

    UploadStorageRegistriesSync       = 50130,
    DeleteStorageRegistriesSync       = 50140,

    UploadProductRegistriesSync = 50150,
    DeleteProductRegistriesSync = 50160,

    UploadProductSupplierRegistriesSync = 50170,
    DeleteProductSupplierRegistriesSync = 50180,

    UploadOrderRegistriesSync             = 50190,
    UploadOrderParticipantRegistriesSync  = 50210,
    DeleteOrderParticipantRegistriesSync  = 50220,
    UploadOrderProductRegistriesSync  = 50230,
    DeleteOrderProductRegistriesSync  = 50240,
    /// <summary>
    /// 50245 falls between the order-product delete code (50240) and the hour upload code (50250),
    /// and is a separate value from ConfirmHourDownloadSync at 50347.
    /// </summary>
    ConfirmHourDownloadSync2          = 50245,
    UploadHourRegistriesSync          = 50250,
    DeleteHourRegistriesSync          = 50260,

    DownloadOrderRegistriesSync            = 50270,
    DownloadOrderParticipantRegistriesSync = 50290,
    DownloadOrderProductRegistriesSync     = 50310,
    DownloadHourRegistriesSync             = 50330,
    ImportMessageSync                      = 50341,
    ImportTransmainSync                    = 50343,
    ConfirmHourDownloadSync                = 50347,

    DownloadQualityDocumentRegistriesSync  = 50350,

    DownloadAttachmentRegistriesSync = 50370,
    /// <summary>
    /// These two codes use the 59000 range, apart from the 50xxx values around them.
    /// </summary>
    AutoDownloadSCSchemaRegistriesSync = 59373,
    AutoDownloadSCAttachmentRegistriesSync = 59374,
    UploadAttachmentRegistriesSync = 50380,

    RebuildProductWithSupplierListSync = 50390,

    UploadStockRegistriesSync = 50410,
    DeleteStockRegistriesSync = 50420,

    ImportOrderSync        = 50510,
    ImportOrderProductSync = 50520,
    ImportCustomerSync     = 50530,
    ExportUniDocumentSync  = 50540,
    LocalFileUploadToSCSync = 50541,

    ImportSCSchemaSync      = 50543,
    ImportSCAttachmentSync  = 50544,

    ConfirmSynchronization = 50550,

    UploadOrderNoteRegistriesSync = 50560,
    DownloadOrderNoteRegistriesSync = 50570,
    ImportOrderNoteRegistriesSync = 50580,

    DeleteLocalOrderNoteRegistriesSync = 50590,
    DeleteRemoteOrderNoteRegistriesSync = 50600
  }

  /// <summary>
  /// Being a struct, a default instance has all four strings null, and assigning it copies the
  /// fields.
  /// </summary>
  public struct StructAddress
  {
    public string SiteName;
    public string SiteAddress;
    public string SitePostalNumber;
    public string SitePostalPlace;
  }

}
