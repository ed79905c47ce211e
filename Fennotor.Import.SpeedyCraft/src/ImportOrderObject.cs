/*
 * Imports one serialized webshop order from SpeedyCraft into Uni as a sales order and hands the
 * resulting lines back to SpeedyCraft. DoImport validates Data. It refuses an order already
 * recorded in registry history unless that Uni order still exists and is undelivered. It then
 * resolves the customer through getCustomerInternalNr, writes the order header once, makes three
 * passes over the lines, exports them and links the webshop order to the Uni transaction number.
 * getCustomerInternalNr can run ImportCustomerHandler to create a missing customer from the
 * order's own fields. Each failure return after beginTransaction rolls back, and the success
 * history entry is written only after commit.
 */
using Fennotor.Connections.USInterop;
using Fennotor.Import.Data;
using Fennotor.Import.Data.UniV3.Customers;
using Fennotor.Import.Data.UniV3.Orders;
using Fennotor.Import.Data.UniV3.Products;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.SpeedyCraft.History;
using System;
using System.Collections.Generic;
using System.Data;
using static Fennotor.Import.SpeedyCraft.WebStoreModel;

namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Configured only through its properties; Connection, Data and ExternalID must be set before
    /// DoImport.
    /// </summary>
    public class ImportOrderObject : IImportOrderObject
    {
        #region Properties
        public IUniClientConnection Connection { get; set; }
        public string Error { get; set; }
        public int DataID { get; set; }
        /// <summary>
        /// Serialized OrderModel; Validate, DoImport and getCustomerInternalNr each deserialize it
        /// separately.
        /// </summary>
        public string Data { get; set; }
        public DataTable ImportData { get; set; }
        public string InternalID { get; set; }
        /// <summary>
        /// Webshop order ID: it keys the registry history, becomes the Uni debitor_reference and
        /// selects the EAWebStoreOrder through OrderID=.
        /// </summary>
        public string ExternalID { get; set; }
        public int Import_HandlerRef { get; set; }
        public int Import_SourceRef { get; set; }

        Dictionary<string, object> Header { get; set; }

        Dictionary<string, object> Contact { get; set; }
        List<Dictionary<string, object>> Lines { get; set; }
        #endregion
       

        #region Implementation
        public ImportOrderObject()
        {
        }
        /// <summary>
        /// Checks only that Data deserializes to a non-null OrderModel; no field is inspected, and
        /// on success Error is cleared.
        /// </summary>
        public bool Validate()
        {


            try
            {
                var _Data = StringsSerializationMethods.DeserializeFromString<WebStoreModel.OrderModel>(Data);
                if (_Data != null)
                {

                }
                else
                {
                    
                    Error = "Could not load XML to object!";
                    return false;
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return false;
            }
            Error = "";
            return true;
        }
        /// <summary>
        /// Shows Data in a modal window that blocks until closed; nothing is saved.
        /// </summary>
        public void ShowDetails()
        {
            var ImportOrderDetailsWindow = new ImportOrderDetailsWindow { Data = Data };
            ImportOrderDetailsWindow.ShowDialog();
        }
        public bool DoImport()
        {
            // Created before validation, but the early returns for validation, settings and an
            // existing order all happen before beginTransaction and need no rollback.
            ManageUSTransaction TransActionConnection = new ManageUSTransaction(Connection);

            if (!Validate()) return false;

            SpeedycraftSyncSettings SyncSettings = new SpeedycraftSyncSettings(Connection);

            if (SyncSettings.Setting == null)
            {
                Error = SyncSettings.Error;
                return false;
            }

            RegistryHistoryOrders RegistryHistoryOrders = new RegistryHistoryOrders(Connection);

            IUniOrder UniOrder = null;

            // A recorded insert means an earlier run already saved an order header. That order is
            // reused only if Find locates it and its delivered_date does not parse as a date. An
            // empty delivered_date keeps the order; a missing order or a parsable date removes the
            // history entry and fails.
            if (RegistryHistoryOrders.IsInserted(ExternalID, out string uniordernr))
            {
                UniOrder = Connection.CreateCOM<IUniOrder>();
                UniOrder.TransactionNo = uniordernr;
                if (!UniOrder.Find() || DateTime.TryParse(UniOrder.Field<string>("delivered_date"), out _))
                {
                    RegistryHistoryOrders.RemoveInsertedFromRegistryHistoryItemByOrderNr(ExternalID);
                    Error = "This order allready exist from Speedycraft webshop.";
                    return false;
                }
            }
            else
            {
                // A new order object; its TransactionNo is tested for null later to decide whether
                // the header must be written.
                UniOrder = Connection.CreateCOM<IUniOrder>();
            
            }

          


            // An exception on any line (a quantity that does not parse, an item missing from
            // ACCITEM, a failed export call) rolls back the transaction begun below.
            try
            {
                var _Data = StringsSerializationMethods.DeserializeFromString<WebStoreModel.OrderModel>(Data);
                if (_Data != null)
                {

                    TransActionConnection.beginTransaction();

                    // Opdateret 21-09-2020: Tilføjet ny parameter. Kunden vil ikke ha oprettet debitor.
                    // Hvis ingen kontonr eller nul sættes i getCustomerInternalNr til false.
                
                    bool createcustomer = true;
                
                    // createcustomer is false when Kontonr is null or 0, and a null is passed on
                    // as 0. Traced: Kontonr null calls getCustomerInternalNr(0, false), which
                    // returns 0 only if a DEBITOR with Kontonr 0 exists and otherwise null,
                    // failing the import in the else branch below.
                    if(_Data.Kontonr == null)
                    {
                        createcustomer = false;
                    }
                    else
                    {
                        if(_Data.Kontonr.Value == 0)
                        {  
                            createcustomer = false;
                        }
                    }
                
                    var CustomerIntNr = getCustomerInternalNr(_Data.Kontonr ?? 0, createcustomer);

                    if (CustomerIntNr.HasValue)
                    {
                        // The header is written only for a new order; an order reused from
                        // registry history keeps its header, and only its lines are processed
                        // again.
                        if(UniOrder.TransactionNo == null)
                        {
                            UniOrder.accountno = CustomerIntNr.Value;

                            UniOrder.debitor_reference = ExternalID;


                            // The order's single address fills both the invoice and delivery
                            // fields, names are cut to 50 characters, and a missing order or
                            // shipping date falls back to the current time.
                            UniOrder.company_name = HelpMethods.TruncateString(_Data.Name ?? "", 50);
                            UniOrder.address = _Data.Address;
                            UniOrder.address2 = _Data.Address2;
                            UniOrder.postal_code = _Data.Postal_code;
                            UniOrder.city = _Data.City;
                            UniOrder.delivery_address = _Data.Address;
                            UniOrder.delivery_address2 = _Data.Address2;
                            UniOrder.delivery_postal_code = _Data.Postal_code;
                            UniOrder.delivery_name = HelpMethods.TruncateString(_Data.Name ?? "", 50);
                            UniOrder.delivery_city = _Data.City;
                            UniOrder.phone = _Data.MobilePhone; // ændres til mobilnr.
                            UniOrder.email = _Data.Email;
                            UniOrder.corderdate = _Data.OrderDate.HasValue ? _Data.OrderDate.Value : DateTime.Now;
                            UniOrder.cexportdate = _Data.OrderDate.HasValue ? _Data.OrderDate.Value : DateTime.Now;
                            UniOrder.ShippingDate = _Data.ShippingDate.HasValue ? _Data.ShippingDate.Value : DateTime.Now;
                            UniOrder.SalesMan = UniOrder.ProvideSalesmanRef("IMP");
                            UniOrder.UpdateDetRest = true;
                            UniOrder.UsePriceInclVAT = true;
                            UniOrder.Invoice = true;
                            UniOrder.goods_marking = _Data.MVANr;
                            UniOrder.Memo = _Data.Memo;
                            UniOrder.Save();

                            // Recording the transaction number right after Save lets a later run
                            // find and reuse this order through IsInserted.
                            RegistryHistoryOrders.InsertOrUpdateInserted(ExternalID, UniOrder.TransactionNo);
                    
                        }

                        // First pass: for each line whose LineNo is not 10000 and which has an
                        // item code and a non-zero quantity, spDeleteOrderline runs with the
                        // line's BelvodorUniOrderLine as serial. A null Quantity reads as 0.00 and
                        // is skipped, while malformed text throws and rolls back.
                        foreach (var OrderItem in _Data.Lines)  // Slet pakkelinjerne
                        {

                            UniOrderLine UniOrderLine = new UniOrderLine(Connection, UniOrder.TransactionNo);


                        
                            if (OrderItem.LineNo != 10000)
                            {
                                if (!string.IsNullOrWhiteSpace(OrderItem.ItemVariantCode) && decimal.Parse(OrderItem.Quantity ?? "0.00") != 0.00m)
                                {
                                    Connection.UpdateSQL("Exec spDeleteOrderline @Transactionno=@p1,@Serial=@p2", UniOrder.TransactionNo, OrderItem.BelvodorUniOrderLine);
                                }
                            }

                        }

                        // Second pass: only lines whose LineNo is not 10000 and whose quantity is
                        // positive are saved. Lines with an item code get the custom pricing
                        // string; lines without one become comment lines whose description is
                        // wrapped as SpeedyCraft [text].
                        foreach (var OrderItem in _Data.Lines)  // Lav din egen prisberegning
                        {
                            UniOrderLine UniOrderLine = new UniOrderLine(Connection, UniOrder.TransactionNo);

                        
                            if (OrderItem.LineNo != 10000)
                            {
                                // decimal.Parse throws on a null or malformed quantity; the catch
                                // below rolls the order back.
                                if(decimal.Parse(OrderItem.Quantity) > 0)
                                {

                                    if (!string.IsNullOrWhiteSpace(OrderItem.ItemVariantCode))
                                    {
                                        // Kald brugerdefineret procedure
                                        // Find varenr fra Speedycraft  som skal senere bruges til varegrupperabat.

                                        var Vareinfo = Connection.GetSQL("SELECT PRODGROUP,SALESGROUP,COSTPRICE FROM ACCITEM WHERE NUMM = @p1", OrderItem.ItemVariantCode);
                                        // A match in WA_UdgaedeVarenr swaps the item number in the
                                        // pricing string for its StandardVarenr and fills the
                                        // NyeVarenumre slot; without a match that slot stays
                                        // empty.
                                        var Udgåetvareinfo = Connection.GetSQL("SELECT StandardVarenr,NyeVarenumre FROM WA_UdgaedeVarenr WHERE UdgaedeVarenumre = @p1", OrderItem.ItemVariantCode);

                                        string VareNr = OrderItem.ItemVariantCode + "^";
                                        // Rows[0] assumes the item exists in ACCITEM; an unknown item
                                        // code throws here and the order is rolled back.
                                        string ItemGroup = Vareinfo.Rows[0].ItemArray[0].ToString();
                                        string SalesGroup = Vareinfo.Rows[0].ItemArray[1].ToString();
                                        string Kostpris = Vareinfo.Rows[0].ItemArray[2].ToString();
                                        string Antal = OrderItem.Quantity + "^";
                                        string Salgspriserundetop = "N^";
                                        string Salspris = "0^";
                                        string NyeVarenummer = "^";


                                        if (Udgåetvareinfo.Rows.Count > 0)
                                        {
                                            VareNr = Udgåetvareinfo.Rows[0].ItemArray[0].ToString() + "^";
                                            NyeVarenummer = Udgåetvareinfo.Rows[0].ItemArray[1].ToString() + "^";
                                        }


                                        // Fields are joined with ^ separators. Example: item A1,
                                        // quantity 2, customer 500, groups G and S, cost 10 and no
                                        // replacement item give USPSTANDARD
                                        // 'SPEEDYCRAFT','1',A1^2^500,N^0^G^S^^^^^10.
                                        var SqlPrisberegning = "USPSTANDARD 'SPEEDYCRAFT','1'," + VareNr + Antal + CustomerIntNr + "," + Salgspriserundetop + Salspris + ItemGroup + "^" + SalesGroup + "^" + NyeVarenummer + "^^^" + Kostpris;

                                        ((IDictionary<string, object>)UniOrderLine.Header)["Transactionno"] = UniOrder.TransactionNo;
                                        ((IDictionary<string, object>)UniOrderLine.Header)["ItemNo"] = OrderItem.ItemVariantCode;
                                        ((IDictionary<string, object>)UniOrderLine.Header)["Quantity"] = OrderItem.Quantity;
                                        ((IDictionary<string, object>)UniOrderLine.Header)["Description"] = HelpMethods.TruncateString(OrderItem.Description, 64);
                                        // A net price of 0.01 or less turns the pricing program
                                        // off for this line; a null or malformed NetwithoutVat
                                        // throws and rolls back the order.
                                        if (decimal.Parse(OrderItem.NetwithoutVat) <= 0.01m)
                                        {
                                            ((IDictionary<string, object>)UniOrderLine.Header)["use_pricing_program"] = false; // Overfører ikke usprisprogram da der er 0.00 i pris.
                                        }

                                        // The pricing string is only stored on the order line
                                        // here; this method never executes it itself.
                                        UniOrderLine.CustomPricingUSPS = SqlPrisberegning;

                                        UniOrderLine.Save();
                                    }
                                    else
                                    {  // Kommentar linje

                                        ((IDictionary<string, object>)UniOrderLine.Header)["Transactionno"] = UniOrder.TransactionNo;
                                        ((IDictionary<string, object>)UniOrderLine.Header)["Description"] = $"SpeedyCraft [{OrderItem.Description}]";


                                        UniOrderLine.Save();
                                    }
                                }
                        
                            }

                        }


                        int i = 0010;
                        // Third pass saves every line, including 10000, and each one uses its shop
                        // price. A failure on one line rolls the whole order back.
                        foreach (var OrderItem in _Data.Lines) // Gemmer ordre linje (oversigt)
                        {
                            try
                            {

                                UniOrderLine UniOrderLine = new UniOrderLine(Connection, UniOrder.TransactionNo);

                            

                                // Only the line with LineNo 10000 is saved with the pricing
                                // program on; every other line has it off.
                                if (OrderItem.LineNo == 10000)
                                {
                                    ((IDictionary<string, object>)UniOrderLine.Header)["use_pricing_program"] = true;
                                }
                                else
                                {
                                    ((IDictionary<string, object>)UniOrderLine.Header)["use_pricing_program"] = false;
                                }
                                ((IDictionary<string, object>)UniOrderLine.Header)["Transactionno"] = UniOrder.TransactionNo;
                                ((IDictionary<string, object>)UniOrderLine.Header)["Description"] = HelpMethods.TruncateString(OrderItem.Description ?? OrderItem.ItemVariantCode, 64);
                                ((IDictionary<string, object>)UniOrderLine.Header)["ItemNo"] = OrderItem.ItemVariantCode;
                                ((IDictionary<string, object>)UniOrderLine.Header)["Quantity"] = OrderItem.Quantity;
                                ((IDictionary<string, object>)UniOrderLine.Header)["price"] = OrderItem.Price?.Price ?? " "; //Hvis der sendes sættes -1 ind, times med antal giver negativt beløb
                                // A missing Price is sent as a single space. discount1 is set only
                                // when Percent parses to a non-zero decimal, so "10" gives 10,
                                // while "0", blank or non-numeric text leaves the line without a
                                // discount.
                                if (OrderItem.Discount != null)
                                {
                                    var dis = 0.0m;
                                    if (decimal.TryParse(OrderItem.Discount.Percent, out dis))
                                    {
                                        if (dis != 0.00m)
                                        {
                                            ((IDictionary<string, object>)UniOrderLine.Header)["discount1"] = dis;
                                        }
                                    }
                                }
                                UniOrderLine.Save();
                            }
                            catch (Exception ex)
                            {
                                // A failed line save rolls back here with the exception message,
                                // so the outer catch is not reached for line failures.
                                Error = ex.Message;
                                TransActionConnection.rollbackTransaction();
                                return false;
                            }
                            i = i + 10;
                        }

                        SpeedyCraftWebStoreLib.WebStoreLines WebStoreLines = new SpeedyCraftWebStoreLib.WebStoreLines();
                        // Export XML is built from the saved Uni lines of this transaction through
                        // the connection string; a SpeedyCraft object is then created from the
                        // settings to import it.
                        var xmlstring = WebStoreLines.getEAWebStoreLines(UniOrder.TransactionNo, Connection.ConnectionString, DateTime.Now);
                        var SCImpExpLibBuilder = new NSSCImpExpLibBuilder.SCImpExpLibBuilder();
                        var SCImpExpObject = SCImpExpLibBuilder.CreateSCImpExpObject(SyncSettings.Setting.SpeedyCraftDataBaseIP, SyncSettings.Setting.SpeedyCraftDataBasePort, SyncSettings.Setting.SpeedyCraftDataBaseEngine, SyncSettings.Setting.SpeedyCraftServerName);

                        // Unlike in the customer import, this check runs after the order lines are
                        // saved, so a null object here has to roll back.
                        if (SCImpExpObject is null)
                        {
                            Error = SCImpExpLibBuilder.ERROR;
                            TransActionConnection.rollbackTransaction();
                            return false;
                        }



                        // ImportXMLString loads the generated lines and DoImport applies them; a
                        // false result from either rolls back the whole Uni order.
                        if (!SCImpExpObject.ImportXMLString(xmlstring))
                        {
                            Error = "Failed to add orderlines from webstoreorder: Transactionno: " + UniOrder.TransactionNo;
                            TransActionConnection.rollbackTransaction();
                            return false;
                        }


                        if (!SCImpExpObject.DoImport())
                        {
                            Error = "Failed to import order lines in speedycraft: Transactionno: " + UniOrder.TransactionNo;
                            TransActionConnection.rollbackTransaction();
                            return false;
                        }




                        // The webshop order is found by ExternalID, SetSpostr stores the Uni
                        // transaction number on it and Save persists it; a failed Open, an empty
                        // result, SetSpostr or Save rolls back.
                        var EWSOrder = SCImpExpObject.CreateEAWebStooreOrderObject();

                        if (EWSOrder.Open("OrderID=" + ExternalID, ""))
                        {
                            if (EWSOrder.Count > 0)
                            {
                                if (EWSOrder.MoveFirst())
                                {



                                    if (!EWSOrder.SetSpostr(UniOrder.TransactionNo))
                                    {
                                        Error = "Failed set spostr: Transactionno: " + UniOrder.TransactionNo + " on WebstoreorderID: " + ExternalID;
                                        TransActionConnection.rollbackTransaction();
                                        return false;
                                    }



                                    if (!EWSOrder.Save())
                                    {
                                        Error = "Failed save EAWebStoreOrder in speedycraft: Transactionno: " + UniOrder.TransactionNo;
                                        TransActionConnection.rollbackTransaction();
                                        return false;
                                    }
                                }


                            }
                            else
                            {

                                Error = "Failed to open speedycraft EAWebStoreOrder: " + ExternalID;
                                TransActionConnection.rollbackTransaction();
                                return false;
                            }

                        }
                        else
                        {

                            Error = "Failed to open speedycraft EAWebStoreOrder: " + ExternalID;
                            TransActionConnection.rollbackTransaction();
                            return false;
                        }

                        // Commit happens only after SpeedyCraft has imported the lines and stored
                        // the link.
                        TransActionConnection.commitTransaction();
                    }
                    else
                    {
                        // Reached when getCustomerInternalNr returned null: the account is missing
                        // and either creation was off, the settings forbid it or the customer
                        // import failed.
                        Error = "Could not create/update customer in Uni!";
                        TransActionConnection.rollbackTransaction();
                        return false;
                    }



                }
                else
                {
                    Error = "Failed load XML to OrderModel: Import_Data.ID " + DataID.ToString();
                    TransActionConnection.rollbackTransaction();
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Stores only the exception message; a null Lines list also ends here, since
                // foreach over null throws.
                Error = ex.Message;
                TransActionConnection.rollbackTransaction();
                return false;
            }


            // Written after commit and outside the try, so an exception here reaches the caller;
            // the text records ExternalID and the Uni transaction number.
            new RegistryHistoryHelpLib(Connection).UpdateOrInsertRegistryHistoryItem(
            ExternalID,
                4, "1",
                $"WebStoreOrder [ExternalID : {ExternalID}] Transaction successful created Sales Order! [Transactionno : {UniOrder.TransactionNo}",
                    UpdateRegistryHistoryOptions.ProcessedOKReferenceReplaced);


            return true;
        }
        #endregion
        

        #region Helpers
        /// <summary>
        /// Returns kontonr when the account exists. For an unknown account it returns null when
        /// creation is off; otherwise OnlyExistingCustomers picks between returning null (the
        /// import fails) and importing a new customer through ImportCustomerHandler.
        /// </summary>
        int? getCustomerInternalNr(int kontonr, bool createcustomer)
        {
          
            // An account exists when one or more DEBITOR rows carry the number, and then kontonr
            // comes back unchanged, so 500 returns 500.
            if (Connection.GetSQL<int>($"select count(0) from c..DEBITOR where Kontonr = {kontonr};") == 0)
            {
                /// There is no debitor with the number: {kontonr} Do specific action from speedycraftsyncsetting.OnlyExistingCustomer
                /// true -> action 1, false action 0
                /// 1. throw error on import speedycraft person need to create customer
                /// 2. use lookup debitor with name exactly UNKNOWN
                /// 3. create customer from data made my Fennotor.Import.SpeedyCraft.ImportCustomerHandler

                // Ret er lavet 21-09-2020. 
                // Kunden har ikke bestilt denne funktion og vil anbefale dere kunde i stedet.
                // Dvs created = false.

                if (createcustomer)
                {

                    // Settings are loaded again here rather than passed in from DoImport.
                    SpeedycraftSyncSettings SyncSettings = new SpeedycraftSyncSettings(Connection);
                    // Only the values 1 and 2 are produced; 1 fails the import, so no order is
                    // created for an account Uni does not have.
                    int action = SyncSettings.Setting.OnlyExistingCustomers ? 1 : 2;

                    switch (action)
                    {
                        case 1:
                            return null;

                        case 2:

                            // There is no debitor with the number: {kontonr} so we call Fennotor.Import.SpeedyCraft.ImportCustomerHandler from a webstore import.
                            var order = StringsSerializationMethods.DeserializeFromString<WebStoreModel.OrderModel>(Data);
                            // The new customer is built from the order's name, VAT number, mobile
                            // phone, address and mail with no Kontonr, so its Validate skips the
                            // DEBITOR check. Because its ExternalID is kontonr, the handler's
                            // write-back opens the SpeedyCraft customer whose CustomerID equals
                            // kontonr and fails if none exists. InternalID "1" is replaced by the
                            // saved number on success.
                            ImportCustomerHandler customerHandler = new ImportCustomerHandler
                            {
                                Connection = Connection,
                                ImportData = null,
                                InternalID = "1",
                                ExternalID = kontonr.ToString(),
                                Data = StringsSerializationMethods.SerializeToString(new Model.CustomerModel { Name = order.Name, MVANr = order.MVANr, MobileObject = new Model.PhoneModel { Phone = order.MobilePhone },
                                    AddressObject = new Model.AddressModel { Address = order.Address, Address2 = order.Address2, Postal_code = order.Postal_code, City = order.City }, Email = new Model.EmailModel { mailadr = order.Email } }),
                                Error = "",
                                DataID = 0,
                                Import_HandlerRef = 12,
                                Import_SourceRef = ((int)SourceReffs.WebStore)
                                

                            };

                            // The customer handler gets the order's customer fields as a
                            // CustomerModel. It runs inside the transaction already begun here.
                            if (customerHandler.DoImport())
                            {
                                // InternalID now holds the number from UniCustomer.Save, which
                                // becomes the order's account.
                                return int.Parse(customerHandler.InternalID);
                            }
                            else
                            {
                                // The customer handler's failure text is appended to this object's
                                // Error.
                                Error += customerHandler.Error;
                                return null;
                            }


                        default:
                            return kontonr;

                    }


                }
                else
                {
                    // return null here so Internal nr is not set at order creation.
                    return null;

                }
               
            }
            else
            {
                return kontonr;
            }


        }
        #endregion
    }
}
