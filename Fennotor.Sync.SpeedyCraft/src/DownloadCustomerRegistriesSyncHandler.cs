/*
 * Copies flagged SpeedyCraft customers into Uni's import data as one CustomerModel each, when the
 * connection settings enable it. DoSync opens every customer with UpdateInfoExt 1 or 2 and maps
 * name, organisation number, notes, e-mail, address, phones and contact into the model. For each
 * part it first looks up the matching existing Uni row by account number, so that row's id travels
 * with the new values. A single ImportDataItem stores each model; only when that succeeds is the
 * customer's flag reset to 0 and saved, so rejected customers match the filter again on a later
 * run. The customer object is closed in a finally block. An exception marks the run AbortedByError
 * and sets the manager's DisableAllHandlersinThisSession.
 */
using Fennotor.Import.SpeedyCraft;
using Fennotor.Import.SpeedyCraft.Model;
using Fennotor.Interop.UniV3.UserConnections;
using SCImpExpNET;
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Import.Data.Model;



namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Marker interface with no members of its own; it only ties the customer download handler to
    /// the ISyncHandler contract.
    /// </summary>
    interface IDownloadCustomerRegistriesSyncHandler : ISyncHandler
    {
    }

    class DownloadCustomerRegistriesSyncHandler : SyncHandler, IDownloadCustomerRegistriesSyncHandler
    {
        /// <summary>
        /// Hides the base class's MyType; Type returns 50070 for this handler.
        /// </summary>
        public new const int MyType = 50070;
        public override int Type => MyType;
        /// <summary>
        /// Passes the manager to the base constructor; DoSync reads it back through SyncManager as
        /// a SpeedyCraftSyncManager.
        /// </summary>
        public DownloadCustomerRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            this.Name = "DownloadCustomerRegistriesSync";
            this.DisplayName = "Kunder - Nedlasting";
            this.Description = "Kunder - Nedlasting";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager sm = this.SyncManager as SpeedyCraftSyncManager;
            var recordResults = new List<SyncRecordResult>();
            string resultMessages = "";
            SyncHandlerStatus result = SyncHandlerStatus.Success;
            System.DateTime lastChange = DateTime.Now;
            // Declared outside the try so the finally block can close it. It stays null when
            // creation throws, and the finally block checks for that.
            CSCCustomer oSCImpExpCustomer = null;
            // When the setting is off, the run reports Success without touching SpeedyCraft. It
            // returns the incoming args.LastChange instead of the current time, so the last-change
            // value passed in is handed back unchanged.
            if (!sm.SyncConnectionInfo.EnableImportNewOrUpdateCustomerFromSCToUni)
            {
                OnMessage("Handler ikke aktivert!");
                return new SyncRegisterResult()
                {
                    Status = result,
                    StatusDescription = "",
                    RecordResults = recordResults,
                    LastChange = args.LastChange
                };
            }
            try
            {
                oSCImpExpCustomer = sm.objSCImpExp.CreateCustomerObject();

                // Selects customers flagged 1 or 2. A failed open is only logged, and the status
                // stays Success.
                bool opened = oSCImpExpCustomer.Open($"UpdateInfoExt='1' or UpdateInfoExt='2'", "");
                if (!opened)
                {
                    OnMessage("Error on open customer table!");
                    sm.log.Error($"Error on open customer table!");

                }
                if (opened && ((CSCBase)oSCImpExpCustomer).Count > 0)
                {
                    OnMessage("Nedlasting kunde registre startet.");

                    // One ImportDataItem serves every customer. Connection, source, agent and
                    // handler reference are set once here, while Description and ExternalID are
                    // overwritten for each record before AddToImportData.
                    ImportDataItem dataItem = new ImportDataItem();
                    dataItem.Connection = sm.Connection;
                    dataItem.Import_SourceRef = sm.ImportSourceRef;
                    dataItem.ImportAgentRef = sm.SyncConnectionInfo.SpeedyCraftIntegrationImportAgent;
                    dataItem.Import_HandlerRef = 3;

                    int iRecordNumber = 0;
                    int iTotalRecordCount = ((CSCBase)oSCImpExpCustomer).Count;
                    if (((CSCBase)oSCImpExpCustomer).MoveFirst())
                    {

                        do
                        {
                            iRecordNumber++;
                            string exKode = "";
                            int exKontonr;
                            string exFejlAdgang = "";

                            #region Importer customer
                            string customerIDExt = oSCImpExpCustomer.CustomerIDExt;
                            // exKode is the SpeedyCraft CustomerID; it becomes the item's
                            // ExternalID and the id shown in every message for this record.
                            exKode = oSCImpExpCustomer.CustomerID.ToString();
                            CustomerModel itemData = new CustomerModel();
                            // Kontonr is set only when CustomerIDExt parses as an int. Otherwise
                            // it has no value, every lookup below is skipped, and the nested
                            // models go in with null ids. For example, CustomerIDExt "20015" gives
                            // Kontonr 20015, while "" leaves it empty.
                            if (int.TryParse(customerIDExt, out exKontonr))
                            {
                                itemData.Kontonr = exKontonr;
                            }
                            itemData.Name = oSCImpExpCustomer.CompanyLastname;
                            // Empty organisation number, notes, e-mail, phone, mobile and fax are
                            // left unset on the model instead of being sent as empty strings.
                            // Notes also require SynchronizeCustomerNotes.
                            if (oSCImpExpCustomer.OrganizationNumber != "")
                            {
                                itemData.MVANr = oSCImpExpCustomer.OrganizationNumber;
                            }
                            if (sm.SyncConnectionInfo.SynchronizeCustomerNotes && oSCImpExpCustomer.Notes != "")
                            {
                                itemData.Kommentar = oSCImpExpCustomer.Notes;
                            }
                            if (oSCImpExpCustomer.Email != "")
                            {
                                // Fetches the id of this account's standard e-mail row (standard
                                // <> 0) in Uni. The new address is sent with that id, or with null
                                // when there is no such row or no account number.
                                var emailID = itemData.Kontonr.HasValue ? sm.Connection.GetSQL<int?>($@"Select top 1 em.id from c..c_email em inner join c..DEBITOR d on d.nameid = em.namelink where standard <> 0 and d.Kontonr = {itemData.Kontonr}") : null;
                                itemData.Email = new EmailModel();
                                itemData.Email.id = emailID;
                                itemData.Email.mailadr = oSCImpExpCustomer.Email;
                                itemData.Email.standard = 1;
                            }
                            // The address block is built when any one of the four address fields
                            // is non-empty.
                            if (!String.IsNullOrEmpty(oSCImpExpCustomer.Address) || !String.IsNullOrEmpty(oSCImpExpCustomer.Address2) || !String.IsNullOrEmpty(oSCImpExpCustomer.PostalNumber) || !String.IsNullOrEmpty(oSCImpExpCustomer.PostalPlace))
                            {
                                var deliveryAdrID = itemData.Kontonr.HasValue ? sm.Connection.GetSQL<int?>($@"Select top 1 adr.id from c..c_Address adr inner join c..DEBITOR d on d.nameid = adr.namelink where adr.delivery <> 0 and d.Kontonr = {itemData.Kontonr}") : null;
                                var mailAdrID = itemData.Kontonr.HasValue ? sm.Connection.GetSQL<int?>($@"Select top 1 adr.id from c..c_Address adr inner join c..DEBITOR d on d.nameid = adr.namelink where adr.mail <> 0 and d.Kontonr = {itemData.Kontonr}") : null;
                                // An existing delivery address is overwritten only when
                                // EnableUpdateCustomerVisitAddressSCToUNI is on; without a
                                // delivery address one is always created. With the setting off and
                                // a delivery id found, no AddressObject is sent. With none found,
                                // a new address gets delivery = 1, plus mail = 1 when no mail
                                // address exists either.
                                if (sm.SyncConnectionInfo.EnableUpdateCustomerVisitAddressSCToUNI || !deliveryAdrID.HasValue)
                                {
                                    itemData.AddressObject = new AddressModel();
                                    itemData.AddressObject.ID = deliveryAdrID;
                                    itemData.AddressObject.Address = oSCImpExpCustomer.Address;
                                    itemData.AddressObject.Address2 = oSCImpExpCustomer.Address2;
                                    itemData.AddressObject.Postal_code = oSCImpExpCustomer.PostalNumber;
                                    itemData.AddressObject.City = oSCImpExpCustomer.PostalPlace;
                                    if (!deliveryAdrID.HasValue) itemData.AddressObject.delivery = 1;
                                    if (!mailAdrID.HasValue) itemData.AddressObject.mail = 1;
                                }
                            }
                            if (oSCImpExpCustomer.Phone != "")
                            {
                                // Phone, mobile and fax follow one pattern: the phonetype code
                                // used in the lookup is the same code written to the new model, so
                                // each kind only matches an existing standard number of its own
                                // type.
                                var Standard_phoneID = itemData.Kontonr.HasValue ? sm.Connection.GetSQL<int?>($@"Select top 1 ph.id from c..c_phone ph inner join c..DEBITOR d on d.nameid = ph.namelink where ph.standard <> 0 and ph.phonetype = 150101 and d.Kontonr = {itemData.Kontonr}") : null;
                                itemData.PhoneObject = new PhoneModel();
                                itemData.PhoneObject.id = Standard_phoneID;
                                itemData.PhoneObject.Phone = oSCImpExpCustomer.Phone;
                                itemData.PhoneObject.phonetype = 150101;
                                itemData.PhoneObject.standard = 1;
                            }

                            if (oSCImpExpCustomer.Mobile != "")
                            {
                                var Standard_phoneID = itemData.Kontonr.HasValue ? sm.Connection.GetSQL<int?>($@"Select top 1 ph.id from c..c_phone ph inner join c..DEBITOR d on d.nameid = ph.namelink where ph.standard <> 0 and ph.phonetype = 150102 and d.Kontonr = {itemData.Kontonr}") : null;
                                itemData.MobileObject = new PhoneModel();
                                itemData.MobileObject.id = Standard_phoneID;
                                itemData.MobileObject.Phone = oSCImpExpCustomer.Mobile;
                                itemData.MobileObject.phonetype = 150102;
                                itemData.MobileObject.standard = 1;
                            }

                            if (oSCImpExpCustomer.Fax != "")
                            {
                                var fax_id = itemData.Kontonr.HasValue ? sm.Connection.GetSQL<int?>($@"Select top 1 ph.id from c..c_phone ph inner join c..DEBITOR d on d.nameid = ph.namelink where ph.standard <> 0 and ph.phonetype = 150103 and d.Kontonr = {itemData.Kontonr}") : null;
                                itemData.FaxObject = new PhoneModel();
                                itemData.FaxObject.id = fax_id;
                                itemData.FaxObject.Phone = oSCImpExpCustomer.Fax;
                                itemData.FaxObject.phonetype = 150103;
                                itemData.FaxObject.standard = 1;
                            }

                            if (oSCImpExpCustomer.ContactFirstname != "")
                            {
                                // Matches standard contacts whose FK_Type is 0 or null and whose
                                // FK_ID equals the account number; the first such row's ID is
                                // taken.
                                var cuconid = itemData.Kontonr.HasValue ? sm.Connection.GetSQL<int?>($@"SELECT TOP 1 ID
                                                            FROM c..c_Contacts
                                                            WHERE ISNULL(FK_Type,0) = 0 AND FK_ID = {itemData.Kontonr} AND standard <> 0") : null;
                                itemData.ContactObject = new ContactModel();
                                itemData.ContactObject.ID = cuconid;
                                itemData.ContactObject.Name = oSCImpExpCustomer.ContactFirstname;
                                itemData.ContactObject.standard = -1;
                                // Phone, mobile and e-mail are copied onto the contact only when
                                // no standard contact exists yet. An existing contact gets only
                                // its name from SpeedyCraft.
                                if (oSCImpExpCustomer.Phone != "" && !cuconid.HasValue)
                                    itemData.ContactObject.Phone = oSCImpExpCustomer.Phone;
                                if (oSCImpExpCustomer.Mobile != "" && !cuconid.HasValue)
                                    itemData.ContactObject.PhoneMobil = oSCImpExpCustomer.Mobile;
                                if (oSCImpExpCustomer.Email != "" && !cuconid.HasValue)
                                    itemData.ContactObject.Email = oSCImpExpCustomer.Email;
                            }

                            // These two overwrite the shared item's values for this record before
                            // it is stored.
                            dataItem.Description = "Speedycraft -> Uni customer import.";
                            dataItem.ExternalID = exKode;

                            // On success the flag is reset and the customer saved in SpeedyCraft.
                            // If that Save fails, the data is already queued for Uni while the
                            // customer stays flagged and is queued again next run. On failure the
                            // item's m_error text becomes the message, and the flag is kept.
                            if (dataItem.AddToImportData(itemData))
                            {
                                oSCImpExpCustomer.UpdateInfoExt = 0;
                                opened = oSCImpExpCustomer.Save();
                                if (!opened)
                                    exFejlAdgang = " Failed save customer " + exKode + " in speedycraft!";
                            }
                            else
                            {
                                opened = false;
                                exFejlAdgang = dataItem.m_error;
                            }
                            #endregion
                            #region Status
                            if (!opened)
                            {
                                OnMessage("Error download customer " + exKode + " " + exFejlAdgang);
                                sm.log.Error($"Error download customer  " + exKode + " " + exFejlAdgang);
                            }
                            else
                            {
                                OnMessage("Kunde " + exKode + " nedlastet for import ok");
                                sm.log.Debug($"Kunde " + exKode + " nedlastet for import ok");
                            }
                            // Reports progress after every record that reaches the end of the loop
                            // body, successful or not.
                            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, iRecordNumber, iTotalRecordCount, "Kunde")));
                        } while (((CSCBase)oSCImpExpCustomer).MoveNext());
                    }
                    OnMessage("Nedlasting kunde registre ferdig.");
                }
            }
            catch (System.Exception ex)
            {
                // An exception ends the loop: status AbortedByError with the message, and
                // DisableAllHandlersinThisSession is set on the manager.
                result = SyncHandlerStatus.AbortedByError;
                resultMessages = ex.Message;
                OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());
                sm.DisableAllHandlersinThisSession = true;
            }
            finally
            {
                // Closed after the loop or after an exception alike.
                if (oSCImpExpCustomer != null) ((CSCBase)oSCImpExpCustomer).Close();
            }
            #endregion

            // recordResults stays empty here; lastChange is the time taken at the start of this
            // run.
            return new SyncRegisterResult()
            {
                Status = result,
                StatusDescription = resultMessages,
                RecordResults = recordResults,
                LastChange = lastChange
            };
        }
    }
}
