using System;
using Fennotor.Interop.UniV3.UserConnections;
using System.Data;
using SCImpExpNET;
using Fennotor.Sync.SpeedyCraft.History;
using System.Collections.Generic;
using Dapper;
using System.Data.Common;
using Fennotor.Sync.SpeedyCraft.Utils;
using System.Linq;
using Fennotor.Connections.Uni.Extensions;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IUploadCustomerRegistriesSyncHandler : ISyncHandler
    {
    }

    class UploadCustomerRegistriesSyncHandler : SyncHandler, IUploadCustomerRegistriesSyncHandler
    {
        /// <summary>
        /// Gets this sync handler's type.
        /// </summary>
        public new const int MyType = 50050;
        public override int Type => MyType;

        #region Constructors

        public UploadCustomerRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            // Must be the same as in ImportHandler/
            Name = "UploadCustomerRegistriesSync";
            DisplayName = "Kunder - Opplasting";
            Description = "Kunder - Opplasting";
        }

        #endregion

        #region protected methods -------------------------------------------------
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var syncManager = SyncManager as SpeedyCraftSyncManager;
            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            string statusDescription = "";
            SyncHandlerStatus handlerStatus = SyncHandlerStatus.SUCCESS;
            DateTime maxLastChange = DateTime.Now;


            DateTime minDate = new DateTime(1999, 1, 1, 0, 0, 0, 0);
            DateTime lastChange = args.LastChange ?? DateTime.MinValue;
            bool useLastChange = true;
            if (lastChange < minDate)
            {
                useLastChange = false;
                lastChange = minDate;
            }

            maxLastChange = lastChange;

            //Select changed registries from unicontroll applies
            var sqlString = "";
            sqlString += "set dateformat dmy; ";
            sqlString += "select ";
            sqlString += " Kontonr CustomerID,Name CompanyLastname,MVANr OrganizationNumber,Address,Address2, ";
            sqlString += " Postal_code PostalNumber,City PostalPlace,phone Phone,mobil Mobile, fax Fax, mailadr Email,contactName ContactFirstname, ";
            sqlString += " Sist_oppdatert,Kommentar,abs(isnull(Ikke_Aktiv,0)) Ikke_Aktiv, ";
            sqlString += " rh.downloadedAt AS DownloadedAt ";
            sqlString += " from ( ";
            sqlString += " select * from ( ";
            sqlString += " select Kontonr, Name, MVANr, NameID, Sist_oppdatert,Kommentar,Ikke_Aktiv from c..DEBITOR, c..c_name where NameID = c..c_name.ID) as mainInfo ";
            sqlString += " Left Join (select Address, Address2, postal_code, city, namelink from c..c_address addr where abs(isnull(delivery,0)) = case when (select count(0) from c..c_address tmpaddr where tmpaddr.NameLink = addr.NameLink and abs(isnull(tmpaddr.delivery,0)) = 1) > 0 then 1 else 0 end) as adr on NameID = adr.namelink) as maininfo ";
            sqlString += " Left Join (Select phone as phone, namelink from c..c_Phone where phonetype = '150101' and standard = '1') as ph on maininfo.NameID = ph.namelink ";
            sqlString += " Left Join (Select phone as mobil, namelink from c..c_Phone where phonetype = '150102' and standard = '1') as mb on maininfo.NameID = mb.namelink ";
            sqlString += " Left Join (Select phone as fax, namelink from c..c_Phone where phonetype = '150103' and standard = '1') as fx on maininfo.NameID = fx.namelink ";
            sqlString += " Left Join (Select mailadr, namelink from c..c_email where abs(standard) = 1) as mail on maininfo.NameID = mail.namelink ";
            sqlString += " left join (Select c..c_name.name as contactName, c..c_contacts.namelink, FK_ID from c..c_name, c..c_contacts where (standard = '1' or standard = '-1') and c..c_name.id = c..c_contacts.namelink) as contacts on maininfo.Kontonr = contacts.FK_ID ";
            sqlString += $" left join t..SpeedyCraftRegistryHistory AS rh ON rh.IDRef = Kontonr AND rh.TypeRef = {(int)RegistryHistoryTypes.Customer}";
            sqlString += " where 1=1 ";
            if (useLastChange)
                sqlString += " and (convert(datetime,Sist_oppdatert,121)>convert(datetime,'" + HelpFunctions.DateTime2CustomStringFormat(lastChange) + "',121)) ";

            //Add records that failed in previous session and force resync for those
            if (args.IncludeIDs.Count > 0)
            {
                var failedIds = "";
                foreach (SyncFailedRecord r in args.IncludeIDs)
                {
                    if (failedIds != "")
                        failedIds += ",";
                    failedIds += r.ID.ToString();
                }
                sqlString += " OR Kontonr in (" + failedIds + ") ";
            }
#if DEBUG
            OnMessage(sqlString);
#endif
            try
            {
                DataTable customers = syncManager.Connection.ExecuteDataTable(sqlString);
                if (customers != null)
                {
                    if (customers.Rows.Count > 0)
                    {
                        OnMessage("Opplasting av Kunde startet.");
                        CSCCustomer objSCCustomer = syncManager.objSCImpExp.CreateCustomerObject();
                        RegistryHistoryHelpLib helpLibHistory = new RegistryHistoryHelpLib(syncManager.Connection);
                        int counter = 0;
                        int totalCounter = customers.Rows.Count;
                        foreach (DataRow row in customers.Rows)
                        {
                            counter++;
                            //messaging and protection against 4 hours timeout
                            if (counter % 100 == 0)
                            {
                                try
                                {
                                    syncManager.SettingProvider.GetLock();
                                }
                                catch (Exception ee)
                                {
                                    OnMessage(ee.Message);
                                }
                            } //protection against 4 hours timeout

                            var downloadedAt = row.Field<DateTimeOffset?>("DownloadedAt");
                            var changeTime = row.Field<DateTime?>("Sist_oppdatert");
                            if (downloadedAt == null || changeTime == null || downloadedAt < changeTime)
                            {
                                string errorDescription = "";
                                string customerNo = row["CustomerID"].ToString();
                                string lastname = row["CompanyLastname"].ToString();
                                string organizationNumber = row["OrganizationNumber"].ToString();
                                string address = row["Address"].ToString();
                                string address2 = row["Address2"].ToString();
                                string postalNumber = row["PostalNumber"].ToString();
                                string postalPlace = row["PostalPlace"].ToString();
                                string phone = row["Phone"].ToString();
                                string mobile = row["Mobile"].ToString();
                                string fax = row["Fax"].ToString();
                                string email = row["Email"].ToString();
                                string contactName = row["ContactFirstname"].ToString();
                                int considerAsInactive = row.Field<int>("Ikke_Aktiv");
                                int showRecord = (considerAsInactive > 0) ? 0 : 1;

                                //Create sync record result object
                                var result = new SyncRecordResult();
                                result.PK = customerNo;
                                result.Status = SyncHandlerStatus.FAILED;

                                //Open customer database table
                                bool retval = objSCCustomer.Open("CustomerIDExt='" + customerNo.Replace("'", "''") + "'", "");
                                if (!retval)
                                    errorDescription = "Failed open tblCustomer table!";

                                //Check if customer exist in database, otherwise create new one
                                if ((retval) && (objSCCustomer.Count == 0))
                                {
                                    retval = objSCCustomer.Add(customerNo);
                                    if (!retval)
                                        errorDescription = "Failed add customer!";
                                }

                                //Set new info on customer
                                if (retval)
                                {
                                    objSCCustomer.CompanyLastname = lastname;
                                    objSCCustomer.OrganizationNumber = organizationNumber;
                                    objSCCustomer.Phone = phone;
                                    objSCCustomer.Mobile = mobile;
                                    objSCCustomer.Fax = fax;
                                    objSCCustomer.Email = email;
                                    objSCCustomer.Address = address;
                                    objSCCustomer.Address2 = address2;
                                    objSCCustomer.PostalNumber = postalNumber;
                                    objSCCustomer.PostalPlace = postalPlace;
                                    objSCCustomer.ContactFirstname = contactName;
                                    if (syncManager.SyncConnectionInfo.SynchronizeCustomerNotes)
                                        objSCCustomer.Notes = row["Kommentar"].ToString();
                                    objSCCustomer.ShowRecord = (showRecord == 1); //eg. Ikke aktiv
                                    retval = objSCCustomer.Save();
                                    if (!retval)
                                        errorDescription = "Failed save customer!";
                                }

                                if (!retval)
                                {
                                    //Handle error
                                    result.StatusDescription = "Failed!";
                                    syncManager.log.Error("Error syncronizing customer ID:" + customerNo + " " + errorDescription);
                                    OnMessage("Error syncronizing customer ID:" + customerNo + " " + errorDescription);
                                }
                                else
                                {
                                    result.Status = SyncHandlerStatus.SUCCESS;
                                    OnMessage("Kunde " + customerNo + " lastet opp ok");

                                    //Update downloadedAt - change for row
                                    helpLibHistory.UpdateOrInsertRegistryHistoryItem(customerNo,
                                        (int)RegistryHistoryTypes.Customer,
                                        "1",
                                        "",
                                        UpdateRegistryHistoryOptions.SP_CustomerEditDateTime);
                                }

                                //Add result 
                                recordResults.Add(result);

                                OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, counter, totalCounter, "Kunde")));
                            } //!(DownloadedAt == null || ChangeTime == null || DownloadedAt < ChangeTime) 
                        } //foreach

                        objSCCustomer.Close();

                        //Get last edit time of the customers read in this run
                        string newDate = "";
                        try
                        {
                            newDate = HelpFunctions.NewestDateString(customers, "Sist_oppdatert");
                        }
                        catch (Exception ex)
                        {
                            newDate = "";
                            OnMessage("LastEditDateAndTime feilet: " + ex.Message.ToString());
                            syncManager.log.Fatal("LastEditDateAndTime feilet: " + ex.Message.ToString());
                        } //try catch
                        if ((newDate != null) && (newDate != ""))
                        {
                            DateTime newDateTime = HelpFunctions.DTString2DateTime2(newDate);
                            if (maxLastChange < newDateTime)
                            {
                                maxLastChange = newDateTime;
                            }
                        }

                        OnMessage("Opplasting av Kunde ferdig.");
                    } //if customer.Rows.Count > 0
                } //if customer != null

            }
            catch (Exception ex)
            {
                handlerStatus = SyncHandlerStatus.FAILED;
                statusDescription = ex.Message;
                OnMessage(ex.ToString());
                syncManager.log.Fatal(ex.ToString());
                syncManager.DisableAllHandlersinThisSession = true;
            }

            return new SyncRegisterResult()
            {
                Status = handlerStatus,
                StatusDescription = statusDescription,
                RecordResults = recordResults,
                LastChange = maxLastChange
            };
        }

        #endregion
    }
}
