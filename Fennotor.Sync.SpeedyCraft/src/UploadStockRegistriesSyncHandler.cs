/*
 * Uploads stock quantities from c..varelager into SpeedyCraft through the SCImpExpNET stock,
 * product and storage objects, one row at a time. DoSync selects stock rows whose item is already
 * recorded in registry history as an uploaded Product. On later runs these rows are limited to
 * those edited after the last cut-off, plus earlier failed IDs. For each row it turns the external
 * product and storage IDs into SpeedyCraft IDs, finds, creates or re-links the stock record, then
 * sets and saves the quantity. Successes go to registry history as Stock, and the returned
 * LastChange moves up to the newest LastEdit read.
 */
namespace Fennotor.Sync.SpeedyCraft
{
    using Fennotor.Interop.UniV3.UserConnections;
    using Fennotor.Import.SpeedyCraft;
    using Fennotor.Sync.SpeedyCraft.History;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Text;

    interface IUploadStockRegistriesSyncHandler : ISyncHandler
    {
    }

    /// <summary>
    /// Upload Stock
    /// </summary>
    internal class UploadStockRegistriesSyncHandler : SyncHandler, IUploadStockRegistriesSyncHandler
    {
        public UploadStockRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            this.Name = "UploadStockRegistriesSync";
            this.DisplayName = "Varelager - Opplasting";
            this.Description = "Varelager - Opplasting";
        }

        /// <summary>
        /// The handler type number returned by Type; the new modifier hides a MyType declared on
        /// the base class.
        /// </summary>
        public new const int MyType = 50410;
        public override int Type
        {
            get { return MyType; }
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager syncManager = this.SyncManager as SpeedyCraftSyncManager;
            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            string statusDescription = "";
            SyncHandlerStatus status = SyncHandlerStatus.Success;

            // DateTime.Now is only a starting value; it is replaced by lastDate before anything
            // reads it.
            DateTime registerResultLastChange = DateTime.Now;
            DateTime firstDate = new DateTime(1999, 1, 1, 0, 0, 0, 0);
            DateTime lastDate = args.LastChange ?? DateTime.MinValue;
            bool exactMatch = true;

            // A missing LastChange (read as MinValue) or any date before 1999-01-01 marks a first
            // run. For example, LastChange null gives lastDate 1999-01-01 and exactMatch false, so
            // the query gets no date filter and no ID list.
            if (lastDate < firstDate)
            {
                exactMatch = false; // Første gang det lastes opp exportere alt som finnes
                lastDate = firstDate;
            }

            // This becomes the returned cut-off if no newer LastEdit is read. A first run that
            // finds nothing therefore returns 1999-01-01, which is not below firstDate, so the
            // next run uses the date filter.
            registerResultLastChange = lastDate;

            string sql;
            sql = "";
            sql += "set dateformat dmy; ";
            // Quantity is summed per ID, item, storage and LastEdit, with NULL counted as 0. For
            // example, inn 10, ut 3 and reservert 2 give Quantity 5. Rows with a negative storage
            // or an empty item ID are left out.
            sql += " select VL.ID as StockID, VL.lager as StorageID, VL.Vareident as Product, VL.cnt as Quantity, VL.LastEdit ";
            sql += " FROM (SELECT ID,Vareident,lager, sum(ISNULL(inn,0) - ISNULL(ut,0) - ISNULL(reservert,0)) as cnt, LastEdit ";
            sql += " FROM c..varelager WHERE lager >= 0 and isnull(vareident,'') <> '' GROUP BY ID,vareident, lager, LastEdit ";
            sql += " ) as VL ";
            sql += " where ";
            // Only items recorded in registry history with TypeRef Product are selected, so a
            // stock row waits until its product has been uploaded. Both sides are cast to the
            // database default collation so the two text columns can be compared.
            sql += " VL.Vareident Collate Database_Default in (select IDRef Collate Database_Default from t..SpeedycraftRegistryHistory srh where srh.TypeRef=" + ((int)RegistryHistoryTypes.Product).ToString() + " ) ";

            if (exactMatch)
                sql += " and ((convert(datetime,VL.LastEdit,121)>convert(datetime,'" + HelpFunctions.DateTime2CustomStringFormat(lastDate) + "',121)) "; //Bruk denne for å jobbe mot UniADO som er norsk eller har custom date format

            // Earlier failed record IDs are appended as an OR on the stock ID inside the
            // parentheses of the date filter, so they keep the product check. For example, IDs
            // 12, 15 and 40 become "OR VL.ID in (12,15,40)". A first run has no date filter and
            // sends every such row anyway.
            if (args.IncludeIDs.Count > 0 && exactMatch)
            {
                string strInclIDs = "";
                foreach (SyncFailedRecord row in args.IncludeIDs)
                {
                    if (strInclIDs != "")
                        strInclIDs += ",";

                    strInclIDs += row.ID.ToString();
                }

                sql += " OR VL.ID in (" + strInclIDs + ") ";
            }
            // This closes the parenthesis opened by the date filter. It must come after the ID
            // list and is added only when that filter was added.
            if (exactMatch)
                sql += ") ";

            try
            {
                // An exception from the query or from any row below leaves the loop and goes to
                // the outer catch.
                DataTable dt = syncManager.Connection.ExecuteDataTable(sql);

                if (dt != null && dt.Rows.Count > 0)
                {
                    OnMessage("Opplasting av VareLager startet.");
                    // Bruker 2 objekter slik at vi kan ha åpen stock og product i samtidig i neste for-løkken
                    SCImpExpNET.CSCStock objInsert = syncManager.objSCImpExp.CreateStockObject();
                    SCImpExpNET.CSCProduct objProductInsert = syncManager.objSCImpExp.CreateProductObject();
                    // Product and storage each get their own object, separate from objInsert. This
                    // lets each row reopen them for lookups while the stock record stays open in
                    // objInsert.
                    SCImpExpNET.CSCStorage objStorageInsert = syncManager.objSCImpExp.CreateStorageObject();
                    RegistryHistoryHelpLib objRegHistHelpUni = new RegistryHistoryHelpLib(syncManager.Connection);
                    int cc = 0; int maxCount = dt.Rows.Count;
                    foreach (DataRow row in dt.Rows)
                    {
                        cc++;
                        // Every 100th row (100, 200, ...) calls GetLock. An exception there is
                        // only reported, and the row is still processed.
                        if (cc % 100 == 0)
                        {
                            try
                            {
                                syncManager.SettingProvider.GetLock();
                            }
                            catch (Exception ex)
                            {
                                OnMessage(ex.Message);
                            }
                        }

                        string statusMessage = "";
                        bool skipped = false;
                        int productID = 0;
                        int storageID = 0;
                        string stockId = row["StockID"].ToString();
                        string storageIdCol = row["StorageID"].ToString();
                        string productIdCol = row["Product"].ToString();
                        string quantity = row["Quantity"].ToString();
                        SyncRecordResult RecordResult = new SyncRecordResult();
                        RecordResult.PK = stockId;
                        // Each record starts as Failed. Only the success branch at the end sets
                        // Success, so a skipped row is reported as Failed with the description
                        // "Skipped!".
                        RecordResult.Status = SyncHandlerStatus.Failed;
                        // Looks up the SpeedyCraft product whose ProductIDExt is the Uni item
                        // number. productID stays 0 if the open fails or finds nothing, and later
                        // steps check for 0.
                        if (objProductInsert.Open("ProductIDExt='" + productIdCol + "'", ""))
                        {
                            if (objProductInsert.Count > 0)
                            {
                                productID = objProductInsert.ProductID;
                            }
                        }
                        // Same lookup for the storage, but the external ID is not quoted in this
                        // filter. storageID stays 0 when nothing is found.
                        if (objStorageInsert.Open("StorageIDExt=" + storageIdCol.ToString(), ""))
                        {
                            if (objStorageInsert.Count > 0)
                            {
                                storageID = objStorageInsert.StorageID;
                            }
                        }
                        // Looks up the stock by its external ID. Count 0 means SpeedyCraft has no
                        // stock linked to this row yet, so the row goes to Add; otherwise the
                        // linked stock is checked against the looked-up IDs.
                        bool saveResult = objInsert.Open("StockIDExt='" + stockId + "'", "");
                        if (!saveResult)
                            statusMessage = "Failed open tblStock table!";
                        else if (objInsert.Count == 0)
                        {
                            // Add takes the external stock, storage and product IDs as read from
                            // Uni, and its return code chooses the branch below.
                            int retVal = objInsert.Add(stockId, storageIdCol, productIdCol);
                            switch (retVal)
                            {
                                case 0:
                                    saveResult = true;
                                    break;
                                // The item's LastEdit is set to now so a LastEdit-based product
                                // upload picks it up again, as the message tells the user. This
                                // row stays failed until a later run.
                                case -1:
                                    //Ikke SC SP som produktID -> Det kan være fordi at produktet ikke eksisterer i SC
                                    statusMessage = "FEIL: Varenr " + productIdCol + " finnes ikke SpeedyCraft men har blitt merket til oppdatering for neste synkronisering. Vennligst prøv å kjør synken på nytt.";

                                    StringBuilder touchProductSQL = new StringBuilder();
                                    touchProductSQL.Append("\r\n");
                                    touchProductSQL.Append("UPDATE c..VARER\r\n");
                                    touchProductSQL.Append("SET LastEdit = GETDATE()\r\n");
                                    touchProductSQL.Append("WHERE Varenr = @1\r\n");
                                    syncManager.Connection.Execute(touchProductSQL.ToString(), productIdCol);

                                    saveResult = false;
                                    break;
                                // The storage's LastEdit is set to now.
                                // UploadStorageRegistriesSyncHandler selects c..Lager rows by
                                // LastEdit, so its next run sends this storage again.
                                case -2:
                                    //Ikke SC SP som StorageID -> Det kan være fordi at lageret ikke eksisterer i SC
                                    statusMessage = "FEIL: Lagernr " + storageIdCol + " finnes ikke SpeedyCraft men har blitt merket til oppdatering for neste synkronisering. Vennligst prøv å kjør synken på nytt.";

                                    StringBuilder touchStorageSQL = new StringBuilder();
                                    touchStorageSQL.Append("\r\n");
                                    touchStorageSQL.Append("UPDATE c..Lager\r\n");
                                    touchStorageSQL.Append("SET LastEdit = GETDATE()\r\n");
                                    touchStorageSQL.Append("WHERE ID = @1\r\n");
                                    syncManager.Connection.Execute(touchStorageSQL.ToString(), storageIdCol);

                                    saveResult = false;
                                    break;
                                case -3:
                                    statusMessage = "Failed add. This stock already exist.";
                                    saveResult = false;
                                    break;
                                case -9:
                                    statusMessage = "Failed add. Some other error.";
                                    saveResult = false;
                                    break;
                                default:
                                    statusMessage = "Failed add. Unhandled exception!";
                                    saveResult = false;
                                    break;
                            }
                            // -3 means a stock for this product and storage already exists under
                            // another external ID. That record is found by SpeedyCraft's internal
                            // IDs and re-linked by setting StockIDExt to this row's ID. The
                            // quantity is then set and saved further down.
                            if (retVal == -3) // Allready exits. Change it from changed! Altså Hvis Vare eller Lager eksisterer må vi forsså og lagerId finnes!
                            {
                                saveResult = true; // Changed back
                                objInsert.Clear();

                                // Both checks run even when the first fails, so the message can
                                // name both a missing product and a missing storage.
                                if (productID == 0)
                                {
                                    statusMessage += " Failed get Product from speedycraft!";
                                    saveResult = false;
                                }

                                if (storageID == 0)
                                {
                                    statusMessage += " Failed get Storage from speedycraft!";
                                    saveResult = false;
                                }

                                if (saveResult)
                                {
                                    // The filter uses internal IDs rather than StockIDExt, because
                                    // the existing stock carries a different external ID.
                                    saveResult = objInsert.Open("StorageID=" + storageID.ToString() + " AND ProductID =" + productID.ToString(), "");
                                    if (!saveResult)
                                        statusMessage += " Failed get Stock by product and storage!";
                                    else if (objInsert.Count > 0)
                                    {
                                        saveResult = objInsert.SetStockIDExt(stockId);

                                        if (!saveResult)
                                            statusMessage += " Failed set uni stock id!";
                                        else
                                        {
                                            saveResult = objInsert.Save();
                                            if (!saveResult)
                                                statusMessage += " Failed save uni stock id!";
                                        }
                                    }
                                    else
                                    {
                                        statusMessage += " Failed get Stock by product and storage!";
                                        saveResult = false;
                                    }
                                }
                            }
                        }
                        else // Allerede Existing check if productID og storageId is the same Change it? is the same Change quantity
                        {
                            // The stock is already linked, so both lookups must have found an ID.
                            // If either is 0, saveResult is false and no quantity is written.
                            if (productID == 0)
                            {
                                statusMessage = "Failed get Product from speedycraft!";
                                saveResult = false;
                            }

                            if (storageID == 0)
                            {
                                statusMessage += " Failed get Storage from speedycraft!";
                                saveResult = false;
                            }

                            if (saveResult)
                            {
                                // If the linked stock points at a different product or storage
                                // than the Uni row, it is deleted instead of changed. The row is
                                // then marked skipped, so no quantity is saved and no history is
                                // written. If Delete returned 0 and the ID is run again, the stock
                                // lookup finds nothing and the Add path creates it with the
                                // current links.
                                if (storageID != objInsert.StorageID || productID != objInsert.ProductID)
                                {
                                    int tmpResult = objInsert.Delete();
                                    switch (tmpResult)
                                    {
                                        case 0:
                                            saveResult = true;
                                            break;
                                        case -1:
                                            statusMessage = "The Stock is on a device. SpeedyCraft will try to delete the Stock from all devices first.";
                                            saveResult = false;
                                            break;
                                        case -9:
                                            statusMessage = "Unknown error occurred.";
                                            saveResult = false;
                                            break;
                                        default:
                                            statusMessage = "Unhandled exception!";
                                            saveResult = false;
                                            break;
                                    }
                                    OnMessage("Stock ID:" + stockId + " is changed towards Product ID:" + productIdCol + " Storage ID:" + storageIdCol + " " + statusMessage);
                                    RecordResult.StatusDescription = "Skipped!";
                                    skipped = true;
                                }
                            }
                        }

                        if (!skipped)
                        {
                            // Reached with saveResult true after a successful Add, a re-linked -3
                            // stock, or a linked stock whose product and storage match. The
                            // quantity string is converted and cast to float before the save.
                            if (saveResult)
                            {
                                /*Added safe float here*/
                                objInsert.Quantity = (float)HelpFunctions.StringToFloat(quantity).Value;
                                saveResult = objInsert.Save();
                                if (!saveResult)
                                    statusMessage = "Failed save Stock!";

                            }

                            if (!saveResult)
                            {
                                RecordResult.StatusDescription = "Failed!";
                                syncManager.log.Error("Error syncronizing Stock ID:" + stockId + " Product ID:" + productIdCol + " Storage ID:" + storageIdCol + " " + statusMessage);
                                OnMessage("Error syncronizing Stock ID:" + stockId + " Product ID:" + productIdCol + " Storage ID:" + storageIdCol + " " + statusMessage);
                            }
                            else
                            {
                                RecordResult.Status = SyncHandlerStatus.Success;
                                OnMessage("VareLager " + stockId + " lastet opp ok");
                                // The stock ID is written to registry history as Stock only after
                                // the quantity save succeeds.
                                objRegHistHelpUni.UpdateOrInsertRegistryHistoryItem(stockId, (int)RegistryHistoryTypes.Stock, "1", "", Fennotor.Sync.SpeedyCraft.History.UpdateRegistryHistoryOptions.All);
                            }
                        }

                        // Every row, whether saved, failed or skipped, adds one result and one
                        // progress step, cc of maxCount.
                        recordResults.Add(RecordResult);
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, cc, maxCount, "VareLager")));
                    }

                    objInsert.Close();
                    objStorageInsert.Close();
                    objProductInsert.Close();

                    #region Save last change to register result to be able to save it to rowversion in db
                    string dtMaxStock = "";
                    try
                    {
                        // The new cut-off is the newest LastEdit among the rows read above, so a
                        // row edited during the run is selected again. It is taken as a
                        // 23-character style-121 string, "yyyy-mm-dd hh:mi:ss.mmm".
                        dtMaxStock = HelpFunctions.NewestDateString(dt, "LastEdit");
                    }
                    catch (Exception ex)
                    {
                        dtMaxStock = "";
                        OnMessage("LastEditDateAndTime feilet: " + ex.Message);
                        syncManager.log.Fatal("LastEditDateAndTime feilet: " + ex.Message);
                    }

                    // An empty string means the newest date could not be read, so the cut-off
                    // stays at lastDate. The cut-off only moves forward: a newest date older than
                    // lastDate is ignored.
                    if (dtMaxStock != null && dtMaxStock != "")
                    {
                        DateTime dtMax = HelpFunctions.DTString2DateTime2(dtMaxStock);
                        if (registerResultLastChange < dtMax) registerResultLastChange = dtMax;
                    }
                    #endregion

                    OnMessage("Opplasting av VareLager ferdig.");
                }
            }
            catch (Exception ex)
            {
                // A failure of the query or of any row ends the whole run with status Failed. The
                // results gathered so far are still returned, and the manager's
                // DisableAllHandlersinThisSession flag is set.
                status = SyncHandlerStatus.Failed;
                statusDescription = ex.Message;
                OnMessage(ex.ToString());
                syncManager.log.Fatal(ex.ToString());
                syncManager.DisableAllHandlersinThisSession = true;
            }

            return new SyncRegisterResult { Status = status, StatusDescription = statusDescription, RecordResults = recordResults, LastChange = registerResultLastChange };
        }
    }
}
