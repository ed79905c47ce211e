/*
 * Uploads storages from c..Lager to SpeedyCraft as storage records keyed by StorageIDExt. DoSync
 * selects every row on a first run; later runs take rows edited after the last cut-off plus
 * earlier failed IDs. For each row it opens the storage by external ID, adds it if missing, writes
 * the name and ShowRecord, and saves. Successes are recorded in registry history as Storage, each
 * row gives one SyncRecordResult, and the returned LastChange moves up to the newest LastEdit
 * read.
 */
namespace Fennotor.Sync.SpeedyCraft
{
    using Fennotor.Interop.UniV3.UserConnections;
    using Fennotor.Import.SpeedyCraft;
    using Fennotor.Sync.SpeedyCraft.History;
    using System;
    using System.Collections.Generic;
    using System.Data;

    interface IUploadStorageRegistriesSyncHandler : ISyncHandler
    {
    }

    /// <summary>
    /// Upload Storage
    /// </summary>
    internal class UploadStorageRegistriesSyncHandler : SyncHandler, IUploadStorageRegistriesSyncHandler
    {
        public UploadStorageRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            this.Name = "UploadStorageRegistriesSync";
            this.DisplayName = "Lager - Opplasting";
            this.Description = "Lager - Opplasting";
        }

        /// <summary>
        /// The handler type number returned by Type; new hides the base class's MyType.
        /// </summary>
        public new const int MyType = 50130;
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

            // First-run rule as in the other upload handlers: a missing or pre-1999 LastChange
            // turns off the date filter and starts the cut-off at 1999-01-01.
            if (lastDate < firstDate)
            {
                exactMatch = false; // Første gang det lastes opp exportere alt som finnes
                lastDate = firstDate;
            }

            registerResultLastChange = lastDate;

            string sql;
            sql = "";
            sql += "set dateformat dmy; ";
            // On a first run a UNION adds an extra row with ID 0 and a fixed name. A storage with
            // external ID 0 is therefore created or updated along with the real ones.
            sql += (!exactMatch) ? " select 0 as ID, 'Uspesifisert lager' as Navn, NULL as LastEdit union " : ""; // Første gang det lastes opp slettes koblingen manuelt
            sql += "select ID,Navn,LastEdit from c..Lager ";

            if (exactMatch)
                sql += " where (convert(datetime,LastEdit,121)>convert(datetime,'" + HelpFunctions.DateTime2CustomStringFormat(lastDate) + "',121)) "; //Bruk denne for å jobbe mot UniADO som er norsk eller har custom date format

            // Earlier failed storage IDs are appended as an OR on ID, as a comma-separated list.
            // A first run has no WHERE to append to and sends every storage anyway.
            if (args.IncludeIDs.Count > 0 && exactMatch)
            {
                string strInclIDs = "";
                foreach (SyncFailedRecord row in args.IncludeIDs)
                {
                    if (strInclIDs != "")
                        strInclIDs += ",";

                    strInclIDs += row.ID.ToString();
                }

                sql += " OR ID in (" + strInclIDs + ") ";

            }

            try
            {
                // An exception from the query or from any row goes to the outer catch and ends the
                // run.
                DataTable dt = syncManager.Connection.ExecuteDataTable(sql);

                if (dt != null && dt.Rows.Count > 0)
                {
                    OnMessage("Opplasting av Lager startet.");
                    SCImpExpNET.CSCStorage objInsert = syncManager.objSCImpExp.CreateStorageObject();
                    RegistryHistoryHelpLib objRegHistHelpUni = new RegistryHistoryHelpLib(syncManager.Connection);
                    int cc = 0; int maxCount = dt.Rows.Count;
                    foreach (DataRow row in dt.Rows)
                    {
                        cc++;
                        string statusMessage = "";
                        string storageID = row["ID"].ToString();
                        string storageDesc = row["Navn"].ToString();
                        SyncRecordResult RecordResult = new SyncRecordResult();
                        RecordResult.PK = storageID;
                        RecordResult.Status = SyncHandlerStatus.Failed;
                        // A failed open leaves saveResult false, so neither Add nor Save runs for
                        // this row.
                        bool saveResult = objInsert.Open("StorageIDExt='" + storageID + "'", "");
                        if (!saveResult)
                            statusMessage = "Failed open tblstorage table!";
                        // Count 0 means SpeedyCraft has no storage with this external ID. Add
                        // creates one with the Uni ID, and the same object is then filled and
                        // saved below.
                        if (saveResult && objInsert.Count == 0)
                        {
                            saveResult=objInsert.Add(storageID);
                            if (!saveResult)
                                statusMessage = "Failed add storage!";
                        }
                        if (saveResult)
                        {
                            // Existing storages are saved as well, so each run overwrites the
                            // SpeedyCraft description with the Uni name and sets ShowRecord to
                            // true.
                            objInsert.StorageDescription = storageDesc;
                            objInsert.ShowRecord = true;
                            saveResult = objInsert.Save();
                            if (!saveResult)
                                statusMessage = "Failed save storage!";
                        }
                        // The record keeps the Failed status it started with, and the reason is
                        // logged and reported.
                        if (!saveResult)
                        {
                            RecordResult.StatusDescription = "Failed!";
                            syncManager.log.Error("Error syncronizing storage ID:" + storageID + " " + statusMessage);
                            OnMessage("Error syncronizing storage ID:" + storageID + " " + statusMessage);
                        }
                        else
                        {
                            RecordResult.Status = SyncHandlerStatus.Success;
                            OnMessage("Lager " + storageID + " lastet opp ok");
                            // Only a storage that saved without error is recorded in registry
                            // history as Storage.
                            objRegHistHelpUni.UpdateOrInsertRegistryHistoryItem(storageID, (int)RegistryHistoryTypes.Storage, "1","", Fennotor.Sync.SpeedyCraft.History.UpdateRegistryHistoryOptions.All);
                        }
                        recordResults.Add(RecordResult);
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, cc, maxCount, "Lager")));

                    }
                    objInsert.Close();

                    #region Save last change to register result to be able to save it to rowversion in db
                    string dtMaxStorage = "";
                    try
                    {
                        // The new cut-off is the newest LastEdit among the storages read. If it is
                        // missing or fails to load, the old cut-off is kept.
                        dtMaxStorage = HelpFunctions.NewestDateString(dt, "LastEdit");
                    }
                    catch (Exception ex)
                    {
                        dtMaxStorage = "";
                        OnMessage("LastEditDateAndTime feilet: " + ex.Message.ToString());
                        syncManager.log.Fatal("LastEditDateAndTime feilet: " + ex.Message.ToString());
                    }

                    // If the newest LastEdit is missing or could not be read, the old cut-off is
                    // kept. A newest date below lastDate never lowers the cut-off.
                    if (dtMaxStorage != null && dtMaxStorage != "")
                    {
                        DateTime dtMax = HelpFunctions.DTString2DateTime2(dtMaxStorage);
                        if (registerResultLastChange < dtMax) registerResultLastChange = dtMax;
                    }
                    #endregion

                    OnMessage("Opplasting av Lager ferdig.");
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
