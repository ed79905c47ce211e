/*
 * Takes one serialized CustomerModel from a SpeedyCraft import, writes it into Uni as a customer
 * with its address, phone, mobile, fax, mail and contact, then stamps the resulting Uni account
 * number onto the matching SpeedyCraft customer. A caller sets Connection, Data and ExternalID and
 * calls DoImport, which runs Validate itself before any transaction is opened; ShowDetails only
 * displays Data. Validate and DoImport each deserialize Data on their own and report failures
 * through the shared Error property and a false return. On success InternalID holds the Uni number
 * and a registry history entry is written for it. ImportOrderObject also uses this class to create
 * a missing customer from order fields.
 */
using Fennotor.Import.Data;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.SpeedyCraft.History;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Instances are configured only through the settable properties below, since the parameterless
    /// constructor sets nothing, so Connection and Data must be assigned before Validate or
    /// DoImport is called.
    /// </summary>
    public class ImportCustomerHandler : IImportCustomerHndler, IImportHandler
    {
        #region Properties
        /// <summary>
        /// Used for the DEBITOR lookup, the UniCustomer saves, the transaction and the settings
        /// load; Validate dereferences it without a null check, so it must be set first.
        /// </summary>
        public IUniClientConnection Connection { get; set; }
        public DataTable ImportData { get; set; }
        /// <summary>
        /// Receives the Uni account number returned by UniCustomer.Save as a string; it is written
        /// to the SpeedyCraft customer and used as the registry history key.
        /// </summary>
        public string InternalID { get; set; }
        /// <summary>
        /// SpeedyCraft customer ID; DoImport opens that customer with the filter CustomerID=
        /// followed by this value, so ExternalID 42 gives CustomerID=42.
        /// </summary>
        public string ExternalID { get; set; }
        /// <summary>
        /// Serialized CustomerModel; a null result from deserialization counts as a failed load in
        /// both Validate and DoImport.
        /// </summary>
        public string Data { get; set; }
        /// <summary>
        /// Last failure message; Validate replaces it on every call and DoImport clears it once
        /// validation has passed.
        /// </summary>
        public string Error { get; set; }
        /// <summary>
        /// Appears only in the error text when DoImport cannot load Data.
        /// </summary>
        public int DataID { get; set; }
        public int Import_HandlerRef { get; set; }
        public int Import_SourceRef { get; set; }

        #endregion
        public ImportCustomerHandler()
        {

        }
        /// <summary>
        /// Returns true when Data deserializes and, if a Kontonr is given, Uni has a DEBITOR row
        /// with that number; a model without Kontonr passes with no database check. Messages
        /// collect in SB and become Error, which is empty on success; any exception, from
        /// deserialization or the query, returns false with just the exception message.
        /// </summary>
        public bool Validate()
        {
            StringBuilder SB = new StringBuilder();
            bool OK = true;
            try
            {
                var _Data = StringsSerializationMethods.DeserializeFromString<Model.CustomerModel>(Data);
                if (_Data != null)
                {
                    // Kontrollen om alt er OK

                    if (_Data.Kontonr != null)
                    {
                        // The count is compared with zero, so Kontonr 1001 passes when one or more
                        // DEBITOR rows carry that number and fails with the message below when
                        // none do.
                        if (Connection.GetSQL<int>($"select count(0) from c..DEBITOR where Kontonr = {_Data.Kontonr};") == 0)
                        {
                            SB.AppendLine($"Customer with ID: {_Data.Kontonr} not exist in Uni!");
                            OK = false;
                        }


                    }

                }
                else
                {
                    OK = false;
                    SB.AppendLine("Could not load XML to object!");
                }
            }
            catch(Exception ex)
            {
                Error = ex.Message;
                return false;
            }
            Error = SB.ToString();
            return OK;


        }
        /// <summary>
        /// Opens a modal details window over the raw Data string; ShowDialog blocks the caller
        /// until the window closes, and nothing is validated or saved.
        /// </summary>
        public void ShowDetails()
        {
            var detailsWindow = new ImportCustomerDetailsWindow { Data = Data };
            detailsWindow.ShowDialog();
        }
        /// <summary>
        /// Order of work: validate, save the customer header inside a transaction, then save
        /// address, phones, mail and contact, write the account number back to the shop customer,
        /// and commit. Returns false with Error set on any failure, and nothing is kept in Uni.
        /// </summary>
        public bool DoImport()
        {

            // Validation runs before the transaction exists, so a failure here needs no rollback
            // and leaves Error as Validate set it.
            if (!Validate()) return false;

            // Created outside the try so the outer catch can roll back; the transaction itself
            // starts only once the settings and the SpeedyCraft object are ready.
            ManageUSTransaction TransActionConnection = new ManageUSTransaction(Connection);
            Error = "";
            try
            {
                // Data is deserialized a second time because Validate keeps no copy of the model.
                var _Data = StringsSerializationMethods.DeserializeFromString<Model.CustomerModel>(Data);
                if (_Data != null)
                {
                    SpeedycraftSyncSettings SpeedyCraftSettings = new SpeedycraftSyncSettings(Connection);


                    // Settings failures return before beginTransaction, which is why neither this
                    // path nor the SCImpExpObject check below calls rollback.
                    if (SpeedyCraftSettings.Setting == null)
                    {
                        Error = SpeedyCraftSettings.Error;
                        return false;
                    }

                    var SCImpExpLibBuilder = new NSSCImpExpLibBuilder.SCImpExpLibBuilder();
                    // Builds the SpeedyCraft access object from the address, port, engine and
                    // server name in the settings; a null result is treated as failure and the
                    // builder's ERROR text becomes Error.
                    var SCImpExpObject = SCImpExpLibBuilder.CreateSCImpExpObject(SpeedyCraftSettings.Setting.SpeedyCraftDataBaseIP, SpeedyCraftSettings.Setting.SpeedyCraftDataBasePort, SpeedyCraftSettings.Setting.SpeedyCraftDataBaseEngine, SpeedyCraftSettings.Setting.SpeedyCraftServerName);
                    if (SCImpExpObject is null)
                    {
                        Error = SCImpExpLibBuilder.ERROR;
                        return false;
                    }



                    // The transaction covers the header and detail saves; it is committed only
                    // after the account number is written back to the shop.
                    TransActionConnection.beginTransaction();
                    var UniCustomer = new Data.UniV3.Customers.UniCustomer(Connection);

                    // NumberSerie is overridden only by a non-empty setting; with a null or empty
                    // setting UniCustomer keeps whatever value it already had.
                    if (SpeedyCraftSettings.Setting.CustomerNumberSerie != null && SpeedyCraftSettings.Setting.CustomerNumberSerie != "")
                    {
                        UniCustomer.NumberSerie = SpeedyCraftSettings.Setting.CustomerNumberSerie;
                    }



                    try
                    {
                        // Header fields are written only when the model has a value, so absent
                        // fields stay out of the header dictionary instead of being set to null or
                        // empty; Name is cut to 50 characters.
                        if (_Data.Kontonr != null)
                        {
                            ((IDictionary<string, object>)UniCustomer.Header)["kontonr"] = _Data.Kontonr.Value;
                        }
                        if (!string.IsNullOrWhiteSpace(_Data.Name))
                        {
                            ((IDictionary<string, object>)UniCustomer.Header)["Name"] = HelpMethods.TruncateString(_Data.Name, 50);
                        }
                        if (!string.IsNullOrWhiteSpace(_Data.MVANr))
                        {
                            ((IDictionary<string, object>)UniCustomer.Header)["mvanr"] = _Data.MVANr;
                        }

                        if (!string.IsNullOrWhiteSpace(_Data.Kommentar))
                        {
                            ((IDictionary<string, object>)UniCustomer.Header)["kommentar"] = _Data.Kommentar;
                        }

                        // Save returns the Uni account number. Zero or a negative value is treated
                        // as failure and rolls back; otherwise, for example, 10234 becomes
                        // InternalID "10234", which the SpeedyCraft write-back and the history
                        // entry use.
                        var InternalNr = UniCustomer.Save();
                        if (InternalNr <= 0)
                        {
                            Error = $"Failed create/update customer. KontoNr after save {InternalNr}!";
                            TransActionConnection.rollbackTransaction();
                            return false;
                        }


                        InternalID = InternalNr.ToString();


                    }
                    catch (Data.UniV3.Customers.UniCustomerException Ex)
                    {
                        // Only UniCustomerException is caught here; any other exception from the
                        // header save falls through to the outer catch.
                        Error = Ex.Message;
                        TransActionConnection.rollbackTransaction();
                        return false;
                    }


                    try
                    {

                        // The address is saved only when the model has an AddressObject, and only
                        // the fields it carries are put into the Address dictionary before
                        // SaveAddress.
                        if (_Data.AddressObject != null)
                        {
                            if (_Data.AddressObject.ID != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Address)["id"] = _Data.AddressObject.ID;
                            }
                            if (!string.IsNullOrWhiteSpace(_Data.AddressObject.Address))
                            {
                                ((IDictionary<string, object>)UniCustomer.Address)["address"] = _Data.AddressObject.Address;
                            }
                            if (!string.IsNullOrWhiteSpace(_Data.AddressObject.Address2))
                            {
                                ((IDictionary<string, object>)UniCustomer.Address)["address2"] = _Data.AddressObject.Address2;
                            }
                            if (!string.IsNullOrWhiteSpace(_Data.AddressObject.Postal_code))
                            {
                                ((IDictionary<string, object>)UniCustomer.Address)["postal_code"] = _Data.AddressObject.Postal_code;
                            }
                            if (!string.IsNullOrWhiteSpace(_Data.AddressObject.City))
                            {
                                ((IDictionary<string, object>)UniCustomer.Address)["city"] = _Data.AddressObject.City;
                            }
                            if (_Data.AddressObject.delivery != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Address)["delivery"] = _Data.AddressObject.delivery;
                            }
                            if (_Data.AddressObject.mail != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Address)["mail"] = _Data.AddressObject.mail;
                            }
                            UniCustomer.SaveAddress();
                        }

                        // Phone, mobile and fax all go through the same UniCustomer.Phone
                        // dictionary, so it is cleared before each entry; without the Clear an id,
                        // phonetype or status from the phone entry would be saved again with the
                        // mobile or fax number. An entry whose Phone is exactly an empty string is
                        // skipped.
                        if ((_Data.PhoneObject != null) && (_Data.PhoneObject.Phone != ""))
                        {
                            ((IDictionary<string, object>)UniCustomer.Phone).Clear();
                            ((IDictionary<string, object>)UniCustomer.Phone)["phone"] = _Data.PhoneObject.Phone;
                            if (_Data.PhoneObject.id != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Phone)["id"] = _Data.PhoneObject.id;
                            }
                            if (_Data.PhoneObject.phonetype != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Phone)["phonetype"] = _Data.PhoneObject.phonetype;
                            }
                            if (_Data.PhoneObject.standard != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Phone)["standard"] = _Data.PhoneObject.standard;
                            }
                            if (_Data.PhoneObject.Status != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Phone)["status"] = _Data.PhoneObject.Status;
                            }
                            UniCustomer.SavePhone();
                        }
                        // Mobile follows the same clear, fill and SavePhone steps as the phone
                        // entry, as a separate save.
                        if ((_Data.MobileObject != null) && (_Data.MobileObject.Phone != ""))
                        {
                            ((IDictionary<string, object>)UniCustomer.Phone).Clear();
                            ((IDictionary<string, object>)UniCustomer.Phone)["phone"] = _Data.MobileObject.Phone;
                            if (_Data.MobileObject.id != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Phone)["id"] = _Data.MobileObject.id;
                            }
                            if (_Data.MobileObject.phonetype != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Phone)["phonetype"] = _Data.MobileObject.phonetype;
                            }
                            if (_Data.MobileObject.standard != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Phone)["standard"] = _Data.MobileObject.standard;
                            }
                            if (_Data.MobileObject.Status != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Phone)["status"] = _Data.MobileObject.Status;
                            }
                            UniCustomer.SavePhone();
                        }
                        // Fax repeats the same pattern with its own cleared dictionary and
                        // SavePhone call.
                        if ((_Data.FaxObject != null) && (_Data.FaxObject.Phone != ""))
                        {
                            ((IDictionary<string, object>)UniCustomer.Phone).Clear();
                            ((IDictionary<string, object>)UniCustomer.Phone)["phone"] = _Data.FaxObject.Phone;
                            if (_Data.FaxObject.id != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Phone)["id"] = _Data.FaxObject.id;
                            }
                            if (_Data.FaxObject.phonetype != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Phone)["phonetype"] = _Data.FaxObject.phonetype;
                            }
                            if (_Data.FaxObject.standard != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Phone)["standard"] = _Data.FaxObject.standard;
                            }
                            if (_Data.FaxObject.Status != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Phone)["status"] = _Data.FaxObject.Status;
                            }
                            UniCustomer.SavePhone();
                        }



                        // Mail is saved only when mailadr has non-blank text; unlike Phone, the
                        // Mail dictionary is not cleared first, and standard is written as its
                        // unwrapped value.
                        if ((_Data.Email != null) && (!string.IsNullOrWhiteSpace(_Data.Email.mailadr)))
                        {
                            ((IDictionary<string, object>)UniCustomer.Mail)["mailadr"] = _Data.Email.mailadr;
                            if (_Data.Email.id != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Mail)["id"] = _Data.Email.id;
                            }
                            if (_Data.Email.standard != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Mail)["standard"] = _Data.Email.standard.Value;
                            }


                            UniCustomer.SaveMail();
                        }


                        // A contact needs a non-blank Name; its other fields are added only when
                        // present.
                        if ((_Data.ContactObject != null) && (!string.IsNullOrWhiteSpace(_Data.ContactObject.Name)))
                        {
                            ((IDictionary<string, object>)UniCustomer.Contact)["name"] = _Data.ContactObject.Name;
                            if (_Data.ContactObject.ID != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Contact)["id"] = _Data.ContactObject.ID;
                            }
                            if (_Data.ContactObject.standard != null)
                            {
                                ((IDictionary<string, object>)UniCustomer.Contact)["standard"] = _Data.ContactObject.standard;
                            }
                            if (!string.IsNullOrWhiteSpace(_Data.ContactObject.Phone))
                            {
                                ((IDictionary<string, object>)UniCustomer.Contact)["phone"] = _Data.ContactObject.Phone;
                            }
                            if (!string.IsNullOrWhiteSpace(_Data.ContactObject.PhoneMobil))
                            {
                                ((IDictionary<string, object>)UniCustomer.Contact)["phonemobil"] = _Data.ContactObject.PhoneMobil;
                            }
                            if (!string.IsNullOrWhiteSpace(_Data.ContactObject.Email))
                            {
                                ((IDictionary<string, object>)UniCustomer.Contact)["email"] = _Data.ContactObject.Email;
                            }
                            UniCustomer.SaveContact();
                        }

                    }


                    catch (Data.UniV3.Customers.UniCustomerException Ex)
                    {
                        // A failed detail save returns here before SpeedyCraft is touched, so no
                        // customer link is written to the shop.
                        Error = Ex.Message;
                        TransActionConnection.rollbackTransaction();
                        return false;
                    }



                    // The SpeedyCraft customer is looked up by ExternalID; a failed Open or an
                    // empty result rolls back the Uni customer and returns false.
                    var Customer = SCImpExpObject.CreateCustomerObject();

                    if (Customer.Open("CustomerID=" + ExternalID, ""))
                    {
                        if (Customer.Count > 0)
                        {
                            if (Customer.MoveFirst())
                            {

                             

                                // CustomerIDExt and CustomerIDText are set only when the current
                                // CustomerIDExt does not parse as an int: a blank or text value is
                                // replaced by InternalID, while an existing numeric link such as
                                // "10234" is kept. The customer is saved in both cases.
                                if (!int.TryParse(Customer.CustomerIDExt, out _))
                                {
                                    if (!Customer.SetCustomerIDExt(InternalID))
                                    {
                                        Error = "Failed set CustomerIDExt: " + InternalID + " on CustomerID: " + ExternalID;
                                        TransActionConnection.rollbackTransaction();
                                        return false;
                                    }

                                    Customer.CustomerIDText = InternalID;
                                }


                                if (!Customer.Save())
                                {
                                    Error = "Failed save Customer in speedycraft: " + ExternalID;
                                    TransActionConnection.rollbackTransaction();
                                    return false;
                                }

                            }
                            
                            
                        }
                        else
                        {
                            
                            Error = "Failed to open speedycraft customer: " + ExternalID;
                            TransActionConnection.rollbackTransaction();
                            return false;
                        }

                    }
                    else
                    {

                        Error = "Failed to open speedycraft customer: " + ExternalID;
                        TransActionConnection.rollbackTransaction();
                        return false;
                    }

                    // Committed last, so a failed detail save or write-back leaves no customer
                    // behind in Uni for a retry to duplicate.
                    TransActionConnection.commitTransaction();
                }
                else
                {

                    Error = "Failed load XML to CustomerModel: Import_Data.ID " + DataID.ToString();
                    TransActionConnection.rollbackTransaction();
                    return false;
                }

            }
            catch (Exception ex)
            {
                // Unlike the other failure paths, this stores ex.ToString(), so Error carries the
                // exception type and stack trace as well as the message.
                Error = ex.ToString();
                TransActionConnection.rollbackTransaction();
                return false;
            }

            // History is written after the commit and outside the try, so it is recorded only for
            // a committed import, and an exception thrown here reaches the caller instead of being
            // turned into Error.
            RegistryHistoryHelpLib RegistryHistoryHelpLib = new RegistryHistoryHelpLib(Connection);
            RegistryHistoryHelpLib.UpdateOrInsertRegistryHistoryItem(InternalID, 12, $"1", $"", UpdateRegistryHistoryOptions.ProcessedOKReferenceReplaced);

            return true;
        }
    }
}
