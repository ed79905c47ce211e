/*
 * Uploads product-supplier links from VareKreditor to SpeedyCraft through the SCImpExp product
 * supplier object. It reads only links whose product has a Product registry history entry and
 * whose Kreditor is a positive number. When a date watermark applies, it also requires
 * oppdatert_dato to be newer than that watermark. Each link is opened by its VareKreditor ID,
 * created if missing, given its two prices, and tied to product and supplier by their external
 * IDs. When SpeedyCraft lacks the product or the supplier, the handler stamps that Varer or
 * Kreditor row with the current time and leaves the link Failed. A link that already exists is
 * reported as skipped. The watermark follows the newest oppdatert_dato.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.SpeedyCraft.History;
using SCImpExpNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Declares no members of its own; it only extends ISyncHandler under a name specific to this
    /// handler.
    /// </summary>
    interface IUploadProductSupplierRegistriesSyncHandler : ISyncHandler
    {
    }

    class UploadProductSupplierRegistriesSyncHandler : SyncHandler, IUploadProductSupplierRegistriesSyncHandler
    {
        /// <summary>
        /// Hides the base class's MyType constant; the Type override returns this value.
        /// </summary>
        public new const int MyType = 50170;
        public override int Type
        {
            get
            {
                return MyType;
            }
        }

        public UploadProductSupplierRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "UploadProductSupplierRegistriesSync";
            DisplayName = "Varekreditor - Opplasting";
            Description = "Varekreditor - Opplasting";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager speedyCraftManager = SyncManager as SpeedyCraftSyncManager;

            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            string statusDescription = "";
            SyncHandlerStatus status = SyncHandlerStatus.Success;
            DateTime retLastchange = DateTime.Now;

            DateTime date_from_top = new DateTime(1999, 1, 1);
            // A missing LastChange or one before 1999-01-01 turns off the oppdatert_dato filter,
            // so every qualifying link is read.
            DateTime date_from = args.LastChange.HasValue ? args.LastChange.GetValueOrDefault() : DateTime.MinValue;
            bool useDateSearch = true;

            if (date_from < date_from_top)
            {
                useDateSearch = false;
                date_from = date_from_top;
            }

            retLastchange = date_from;

            string sqlStatement = "";
            sqlStatement += "set dateformat dmy; ";

            sqlStatement += " select vk.ID as ProductSupplierID, ";
            sqlStatement += " vk.Vareident as ProductID, ";
            // A numeric Kreditor is cast to integer and back to text, so '00042' becomes '42'. Any
            // other value is passed through unchanged.
            sqlStatement += " case when isnumeric(isnull(vk.Kreditor,0))=1 then cast(cast(vk.Kreditor as integer) as varchar) else vk.Kreditor end as SupplierID, ";
            sqlStatement += " isnull(vk.Innpris,0.0) as PriceInNet, isnull(vk.listepris,0.0) as PriceIn, vk.oppdatert_dato from c..VareKreditor vk ";
            // Because the WHERE clause below requires srh.TypeRef, this LEFT JOIN acts like an
            // inner join. Only links whose Vareident has a Product history row are read.
            sqlStatement += " left join t..SpeedycraftRegistryHistory srh on srh.IDRef Collate Database_Default = vk.Vareident Collate Database_Default ";
            // The CASE expression yields 1 only for a numeric Kreditor above zero, so values such
            // as '0' or 'ABC' are left out.
            sqlStatement += " where srh.TypeRef=" + (int)RegistryHistoryTypes.Product + " and vk.Vareident is not null and vk.Kreditor is not null and (CASE WHEN isnumeric(isnull(vk.Kreditor,0))=1 THEN CASE WHEN isnull(vk.Kreditor,0) > 0 THEN 1 ELSE 0 END ELSE 0 END) = 1";


            if (useDateSearch)
            {
                // The product handler raises oppdatert_dato to the product's LastEdit, so editing
                // a product also brings its links past this filter.
                sqlStatement += " and (convert(datetime,vk.oppdatert_dato,121)>convert(datetime,'" + HelpFunctions.DateTime2CustomStringFormat(date_from) + "',121)) ";
            }

            List<object> idParameters = new List<object>();
            if (args.IncludeIDs.Count > 0)
            {
                String idList = "";
                foreach (SyncFailedRecord item in args.IncludeIDs)
                {
                    if (idList != "")
                    {
                        idList += ",";
                    }
                    idParameters.Add((item.ID).ToString());
                    idList += "@" + idParameters.Count;
                }
                // IncludeIDs are matched by vk.ID. Since AND binds tighter than OR, listed IDs are
                // read even when they fail the other conditions.
                sqlStatement += " OR vk.ID in (" + idList + ") ";
            }

            try
            {
                DataTable dtExport = speedyCraftManager.Connection.ExecuteDataTable(sqlStatement, idParameters.ToArray());
                if (dtExport != null)
                {
                    if (dtExport.Rows.Count > 0)
                    {
                        this.OnMessage("Opplasting av VareKreditor startet.");

                        CSCProductSupplier objProductSupplier = speedyCraftManager.objSCImpExp.CreateProductSupplierObject();
                        RegistryHistoryHelpLib registryHistoryHelpLib = new RegistryHistoryHelpLib(speedyCraftManager.Connection);

                        bool returnValue = false;
                        bool failAlreadyExists = false;
                        String errormessage;

                        int currentCount = 0;
                        int totalCount = dtExport.Rows.Count;
                        foreach (DataRow row in dtExport.Rows)
                        {
                            currentCount++;

                            if (currentCount % 100 == 0)
                            {
                                try
                                {
                                    // Every 100th row calls SettingProvider.GetLock. A failure
                                    // there is only reported.
                                    speedyCraftManager.SettingProvider.GetLock();
                                }
                                catch (Exception ex)
                                {
                                    OnMessage(ex.Message);
                                }
                            }

                            errormessage = "";
                            // Both flags are reset for each row so that a previous row's outcome
                            // cannot carry over.
                            returnValue = false;
                            failAlreadyExists = false;

                            String productSupplierID = row["ProductSupplierID"].ToString();
                            String productID = row["ProductID"].ToString();
                            String supplierID = row["SupplierID"].ToString();
                            String priceInNet = row["PriceInNet"].ToString();
                            String priceIn = row["PriceIn"].ToString();

                            SyncRecordResult syncRecordResult = new SyncRecordResult();
                            syncRecordResult.PK = productSupplierID;
                            syncRecordResult.Status = SyncHandlerStatus.Failed;

                            // The VareKreditor ID serves as the external ID, with single quotes
                            // doubled for the filter.
                            returnValue = objProductSupplier.Open("ProductSupplierIDExt='" + productSupplierID.Replace("'", "''") + "'");
                            if (!returnValue)
                            {
                                errormessage = "Failed open tblProductSupplier table!";
                            }

                            if (returnValue)
                            {
                                if (objProductSupplier.Count == 0)
                                {
                                    returnValue = objProductSupplier.Add(productSupplierID);
                                    if (returnValue == false)
                                    {
                                        errormessage = "Failed add product supplier!";
                                    }
                                }
                            }

                            if (returnValue)
                            {
                                // The prices are set before the product and supplier are linked,
                                // but they are saved only if the link call returns 0.
                                objProductSupplier.PriceInNet = (float)HelpFunctions.StringToFloat(priceInNet);
                                objProductSupplier.PriceIn = (float)HelpFunctions.StringToFloat(priceIn);
                                // Return codes: 0 means the link was set; -1 means the product is
                                // missing; -2 means the supplier is missing; -3 means the link
                                // already exists; any other value is treated as an unhandled
                                // error.
                                int retVal = objProductSupplier.SetProductAndSupplierIDExt(productID, supplierID);
                                switch (retVal)
                                {
                                    case 0:
                                        returnValue = true;
                                        break;
                                    // Setting Varer.LastEdit to now makes the product handler's
                                    // LastEdit filter select this product on its next run. This
                                    // link stays Failed.
                                    case -1:
                                        errormessage = "FEIL: Varenr " + productID + " finnes ikke SpeedyCraft men har blitt merket til oppdatering for neste synkronisering. Vennligst prøv å kjør synken på nytt.";
                                        string executeUpdateVaremaster = @"
UPDATE c..VARER
SET LastEdit = GETDATE()
WHERE Varenr = @1
";
                                        speedyCraftManager.Connection.Execute(executeUpdateVaremaster, new object[] { productID });
                                        returnValue = false;
                                        break;
                                    // Stamps the supplier's Kreditor row with the current time as
                                    // Sist_oppdatert, and this link stays Failed.
                                    case -2:
                                        errormessage = "FEIL: Leverandøren " + supplierID + " finnes ikke SpeedyCraft men har blitt merket til oppdatering for neste synkronisering. Vennligst prøv å kjør synken på nytt.";
                                        string executeUpdateSupplier = @"
UPDATE c..KREDITOR
SET Sist_oppdatert = GETDATE()
WHERE Kontonr = @1
";
                                        speedyCraftManager.Connection.Execute(executeUpdateSupplier, new object[] { supplierID });
                                        returnValue = false;
                                        break;
                                    // An existing link is not saved. Below, it is counted as a
                                    // Success marked "Skipped!", with no history entry.
                                    case -3:
                                        errormessage = "Failed set. ProductSupplier already exist.";
                                        returnValue = false;
                                        failAlreadyExists = true;
                                        break;
                                    default:
                                        errormessage = "Failed set. Unhandled exception!";
                                        returnValue = false;
                                        break;
                                }

                                if (returnValue)
                                {
                                    // Save runs only after the link call returned 0.
                                    returnValue = objProductSupplier.Save();
                                    if (!returnValue)
                                    {
                                        errormessage = "Failed save product supplier!";
                                    }
                                }
                            }

                            if (!returnValue)
                            {
                                // The already-exists case is the only failure that is reported as
                                // a success.
                                if (!failAlreadyExists)
                                {
                                    syncRecordResult.StatusDescription = "Failed!";
                                    speedyCraftManager.log.Error("Error syncronizing ProductSupplier ID:" + productSupplierID + " Product ID:" + productID + " Supplier ID:" + supplierID + " " + errormessage);
                                    OnMessage("Error syncronizing ProductSupplier ID:" + productSupplierID + " Product ID:" + productID + " Supplier ID:" + supplierID + " " + errormessage);
                                }
                                else
                                {
                                    syncRecordResult.Status = SyncHandlerStatus.Success;
                                    syncRecordResult.StatusDescription = "Skipped!";
                                    OnMessage("VareKreditor " + productSupplierID + " skipped! ");
                                }

                            }
                            else
                            {
                                syncRecordResult.Status = SyncHandlerStatus.Success;
                                OnMessage("VareKreditor " + productSupplierID + " lastet opp ok. ");
                                // The history entry uses the ProductSupplier type and the
                                // VareKreditor ID, which is separate from the Product entries this
                                // query joins on.
                                registryHistoryHelpLib.UpdateOrInsertRegistryHistoryItem(productSupplierID, (int)RegistryHistoryTypes.ProductSupplier, "1");
                            }

                            recordResults.Add(syncRecordResult);

                            // Progress is reported for every row, whether it succeeded, was
                            // skipped or failed.
                            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, currentCount, totalCount, "VareKreditor")));
                        }
                        objProductSupplier.Close();

                        String lastdatetime = "";
                        try
                        {
                            // The watermark is the newest oppdatert_dato among the links read
                            // above, so a link edited during the run is selected again. A
                            // failure keeps the search start, so the same links are sent again
                            // next run.
                            lastdatetime = HelpFunctions.NewestDateString(dtExport, "oppdatert_dato");
                        }
                        catch (Exception ex)
                        {
                            lastdatetime = "";
                            OnMessage("LastEditDateAndTime feilet: " + ex.Message);
                            speedyCraftManager.log.Fatal("LastEditDateAndTime feilet: " + ex.Message);
                        }
                        // An empty, null or older newest oppdatert_dato leaves retLastchange at
                        // date_from. Only a later value moves it forward.
                        if (lastdatetime != null)
                        {
                            if (lastdatetime != "")
                            {
                                DateTime dtLastEdit = HelpFunctions.DTString2DateTime2(lastdatetime);
                                if (retLastchange < dtLastEdit)
                                {
                                    retLastchange = dtLastEdit;
                                }
                            }
                        }
                        this.OnMessage("Opplasting av VareKreditor ferdig.");
                    }
                }
            }
            catch (Exception syncException)
            {
                status = SyncHandlerStatus.Failed;
                statusDescription = syncException.Message;
                OnMessage(syncException.ToString());
                speedyCraftManager.log.Fatal(syncException.ToString());

                // This flag is set on the shared manager, so it reaches past this handler to the
                // whole session.
                speedyCraftManager.DisableAllHandlersinThisSession = true;
            }

            return new SyncRegisterResult { Status = status, StatusDescription = statusDescription, RecordResults = recordResults, LastChange = retLastchange };
        }
    }
}
