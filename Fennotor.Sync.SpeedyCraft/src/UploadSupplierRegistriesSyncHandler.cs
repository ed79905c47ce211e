/*
 * Uploads suppliers from c..KREDITOR to SpeedyCraft as supplier records keyed by SupplierIDExt.
 * Only accounts named as a numeric Kreditor in at least one c..VareKreditor row are selected, with
 * names taken from c..c_name. DoSync limits them to accounts whose sist_oppdatert is after the
 * last cut-off, plus earlier failed IDs. For each account it opens the supplier, adds it if
 * missing, sets the description and ShowRecord, and saves. Successes are recorded in registry
 * history as Supplier, and the returned LastChange moves up to the newest sist_oppdatert read.
 */
namespace Fennotor.Sync.SpeedyCraft
{
    using Fennotor.Interop.UniV3.UserConnections;
    using Fennotor.Import.SpeedyCraft;
    using Fennotor.Sync.SpeedyCraft.History;
    using System;
    using System.Collections.Generic;
    using System.Data;

    interface IUploadSupplierRegistriesSyncHandler : ISyncHandler
    {
    }

    /// <summary>
    /// Upload LeverandorReg
    /// </summary>
    internal class UploadSupplierRegistriesSyncHandler : SyncHandler, IUploadSupplierRegistriesSyncHandler
    {
        public UploadSupplierRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            this.Name = "UploadSupplierRegistriesSync";
            this.DisplayName = "Leverandør - Opplasting";
            this.Description = "Leverandør - Opplasting";
        }

        /// <summary>
        /// The handler type number returned by Type; new hides the base class's MyType.
        /// </summary>
        public new const int MyType = 50090;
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

            DateTime registerResultLastChange = DateTime.Now;
            DateTime firstDate = new DateTime(1999, 1, 1, 0, 0, 0, 0);
            DateTime lastDate = args.LastChange ?? DateTime.MinValue;
            bool exactMatch = true;

            // A missing or pre-1999 LastChange marks a first run: no date filter is added, and the
            // cut-off starts at 1999-01-01.
            if (lastDate < firstDate)
            {
                exactMatch = false; // Første gang det lastes opp exportere alt som finnes
                lastDate = firstDate;
            }

            registerResultLastChange = lastDate;

            string sqlsupp;
            sqlsupp = "";
            sqlsupp += " set dateformat dmy; ";
            sqlsupp += " select kr.Kontonr, ISNULL(cn.Name,'') Name, kr.sist_oppdatert from c..KREDITOR kr ";
            // The distinct list of numeric Kreditor values keeps each account once, even when many
            // items name it. Accounts that no item names are never uploaded.
            sqlsupp += " inner join (select distinct Kreditor from c..VareKreditor where isnumeric(Kreditor) > 0) vk on kr.Kontonr = vk.Kreditor  ";
            // The left join keeps suppliers that have no name row, and ISNULL gives them an empty
            // Name.
            sqlsupp += " left join c..c_name cn on kr.NameID = cn.ID ";
            // 1 = 1 gives the optional date filter a condition to follow with " and".
            sqlsupp += " where 1 = 1 ";

            if (exactMatch)
                sqlsupp += " and (convert(datetime,kr.sist_oppdatert,121)>convert(datetime,'" + HelpFunctions.DateTime2CustomStringFormat(lastDate) + "',121)) "; //Bruk denne for å jobbe mot UniADO som er norsk eller har custom date format

            // Unlike the stock and storage handlers, failed IDs are appended on a first run too,
            // where they change nothing because 1 = 1 already selects every row. With a date
            // filter, AND binds first: IDs 101 and 205 give "(1 = 1 and date) OR kr.Kontonr in
            // (101,205)", still limited to accounts that pass the join.
            if (args.IncludeIDs.Count > 0)
            {
                string strInclIDs = "";
                foreach (SyncFailedRecord row in args.IncludeIDs)
                {
                    if (strInclIDs != "")
                        strInclIDs += ",";

                    strInclIDs += row.ID.ToString();
                }

                sqlsupp += " OR kr.Kontonr in (" + strInclIDs + ") ";
            }

            try
            {
                DataTable dt = syncManager.Connection.ExecuteDataTable(sqlsupp);

                if (dt != null && dt.Rows.Count > 0)
                {
                    OnMessage("Opplasting av Leverandør startet.");
                    SCImpExpNET.CSCSupplier objInsert = syncManager.objSCImpExp.CreateSupplierObject();
                    RegistryHistoryHelpLib objRegHistHelpUni = new RegistryHistoryHelpLib(syncManager.Connection);
                    int cc = 0; int maxCount = dt.Rows.Count;
                    foreach (DataRow row in dt.Rows)
                    {
                        cc++;
                        string statusMessage = "";
                        string supplierID = row["Kontonr"].ToString();
                        string supplierDesc = row["Name"].ToString();
                        SyncRecordResult RecordResult = new SyncRecordResult();
                        RecordResult.PK = supplierID;
                        RecordResult.Status = SyncHandlerStatus.Failed;
                        bool saveResult = objInsert.Open("SupplierIDExt='" + supplierID + "'", "");
                        if (saveResult)
                        {
                            // Count 0 means SpeedyCraft has no supplier with this external ID, so
                            // Add creates one. An existing supplier goes straight to the update
                            // below.
                            if (objInsert.Count == 0)
                                saveResult = objInsert.Add(supplierID);
                            if (saveResult)
                            {
                                objInsert.SupplierDescription = supplierDesc;
                                objInsert.ShowRecord = true;
                                // New and existing suppliers are both saved, so the SpeedyCraft
                                // description follows the Uni name on every upload.
                                saveResult = objInsert.Save();

                                if (!saveResult)
                                    statusMessage = "Failed save supplier!";
                            }
                            else
                            {
                                statusMessage = "Failed add supplier!";
                            }
                        }
                        else
                            statusMessage = "Failed open tblSupplier table!";

                        // The record keeps its initial Failed status, and the message says whether
                        // the open, the add or the save failed.
                        if (!saveResult)
                        {
                            OnMessage("Error syncronizing supplier ID: " + supplierID + " " + statusMessage);
                            syncManager.log.Error("Error syncronizing supplier ID: " + supplierID + " " + statusMessage);
                            RecordResult.StatusDescription = "Failed!";
                        }
                        else
                        {
                            RecordResult.Status = SyncHandlerStatus.Success;
                            OnMessage("Leverandør " + supplierID + " lastet opp ok");
                            // Only a supplier that saved without error is recorded in registry
                            // history as Supplier.
                            objRegHistHelpUni.UpdateOrInsertRegistryHistoryItem(supplierID, (int)RegistryHistoryTypes.Supplier, "1","", Fennotor.Sync.SpeedyCraft.History.UpdateRegistryHistoryOptions.All);
                        }
                        recordResults.Add(RecordResult);
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, cc, maxCount, "Leverandør")));

                    }
                    objInsert.Close();

                    #region Save last change to register result to be able to save it to rowversion in db
                    string dtMaxSupplier = "";
                    try
                    {
                        // The maximum covers only the suppliers read above, so one edited while
                        // this run was working stays above it.
                        dtMaxSupplier = HelpFunctions.NewestDateString(dt, "sist_oppdatert");
                    }
                    catch (Exception ex)
                    {
                        dtMaxSupplier = "";
                        OnMessage("LastEditDateAndTime feilet: " + ex.Message);
                        syncManager.log.Fatal("LastEditDateAndTime feilet: " + ex.Message);
                    }

                    // The cut-off only moves forward, and it stays at lastDate when sist_oppdatert
                    // could not be read.
                    if (dtMaxSupplier != null && dtMaxSupplier != "")
                    {
                        DateTime dtMax = HelpFunctions.DTString2DateTime2(dtMaxSupplier);
                        if (registerResultLastChange < dtMax) registerResultLastChange = dtMax;
                    }
                    #endregion

                    OnMessage("Opplasting av Leverandør ferdig.");
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the run as Failed, returns the results gathered so far, and
                // sets the manager's DisableAllHandlersinThisSession flag.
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
