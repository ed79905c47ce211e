/*
 * Uploads hour types from the local Activities table to SpeedyCraft as service records. DoSync
 * reads activities edited since the stored LastChange plus any retry IDs, then per row opens or
 * adds the service whose ServiceIDExt is the activity ID, sets its description and visibility from
 * the NotActive flag, and saves it. Each row gives one SyncRecordResult, and saved ones are
 * written to the hour-type history. The returned LastChange rises to the newest LastEdit read,
 * while an exception fails the run and sets DisableAllHandlersinThisSession.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Fennotor.Sync;
using Fennotor.Sync.SpeedyCraft;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Adds no members to ISyncHandler; it only gives this handler an interface type of its own.
    /// </summary>
    interface IUploadHourTypeRegistriesSyncHandler : ISyncHandler
    {
    }

    internal class UploadHourTypeRegistriesSyncHandler : SyncHandler, IUploadHourTypeRegistriesSyncHandler
    {

        public UploadHourTypeRegistriesSyncHandler(ISyncManager syncManager): base(syncManager)
        {
            Name = "UploadHourTypeRegistriesSync";
            DisplayName = "Timearter - Opplasting";
            Description = "Timearter - Opplasting";
        }
      
        #region SpeedyCraftSyncHandler Members

        /// <summary>
        /// The new modifier hides the inherited MyType; Type returns 50010 for this handler.
        /// </summary>
        public new const int MyType = 50010;
        public override int Type
        {
            get { return MyType; }
        }


        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // Requires a SpeedyCraftSyncManager: the as cast gives null for any other manager, and
            // the first use of syncManager then throws.
            var syncManager = SyncManager as SpeedyCraftSyncManager;

            var results = new List<SyncRecordResult>();
            var status = SyncHandlerStatus.Completed;
            var statusDescription = "";

            DateTime newLastSyncDate = DateTime.Now;
            DateTime MinSyncDate = new DateTime(1999, 1, 1, 0, 0, 0, 0);

            //get last changed date
            DateTime SyncDate = args.LastChange != null ? args.LastChange.GetValueOrDefault() : DateTime.MinValue;

            bool UseSyncDate = true;


            //set minimum last sync date. (Some systems has no last sync date..?) ...
            if (SyncDate < MinSyncDate)
            {
                // A missing LastChange becomes DateTime.MinValue and lands here, so every activity
                // is read without a LastEdit condition.
                UseSyncDate = false;
                SyncDate = MinSyncDate;
            }

            // The returned LastChange starts at the input date or the floor, so a run that reads
            // nothing or throws gives that date back.
            newLastSyncDate = SyncDate;



            string sql = "";
            sql += "set dateformat dmy; ";
            // ISNULL and ABS turn a null NotActive into 0 and a stored -1 into 1, which the string
            // test below relies on.
            sql += "select ActivityID,ActivityName,ABS(ISNULL(NotActive,0)) NotActive,LastEdit from t..Activities where 1=1 ";
            if (UseSyncDate)
                sql +=@" and (convert(datetime,LastEdit,121)>convert(datetime,'"+HelpFunctions.DateTime2CustomStringFormat(SyncDate)+"',121)) ";

            // Builds a retry list from IDs that parse as long, e.g. "3", "a", "8" gives "3,8".
            // Appended after the date condition, so AND-before-OR precedence returns these
            // activities whatever their LastEdit.
            if (args.IncludeIDs.Count > 0)
            {
                var includedIdString = "";
                foreach(SyncFailedRecord rec in args.IncludeIDs)
                {
                    long id;
                    if (!long.TryParse(rec.ID.ToString(), out id)) continue;
                    if (includedIdString !="") includedIdString +=",";
                    includedIdString += id.ToString();
                }
                if (includedIdString != "")
                    sql +=@" OR ActivityID in ("+ includedIdString +") ";
            }

            try
            {
                //loop all unsynchronized hour types
                var tb = syncManager.Connection.ExecuteDataTable(sql);

                // With no rows nothing is reported, results stay empty and LastChange is the input
                // date.
                if (tb != null && tb.Rows.Count > 0)
                {
                    OnMessage("Opplasting av Timearter startet.");
                    // One service object is reused for all rows, opened per row and cleared after
                    // each result.
                    var objService = syncManager.objSCImpExp.CreateServiceObject();
                    var syncHistoryHelpLib = new History.RegistryHistoryHelpLib(syncManager.Connection);

                    var iSyncIndex = 0;
                    var iTotalCount = tb.Rows.Count;

                    foreach (DataRow dr in tb.Rows)
                    {
                        iSyncIndex = iSyncIndex + 1;
                        string sError = "";
                        string sServiceID = dr["ActivityID"].ToString();
                        string sServiceName = dr["ActivityName"].ToString();
                        string sNotActive = dr["NotActive"].ToString();

                        //create a new result object
                        var result = new SyncRecordResult();
                        result.PK = sServiceID;
                        result.Status = SyncHandlerStatus.Failed;///antar feil. Altså ikke nullstilt opp med kommentarobjektet.

                        //Update services ...
                        bool success = objService.Open("ServiceIDExt='" + sServiceID + "'");
                        // A failed Open skips add and save, and the row fails with the open
                        // message.
                        if (success)
                        {
                            //finnes den allerede?
                            if (objService.Count == 0)
                            {
                                //if doesnt exist add.
                                success = objService.Add(sServiceID);
                            }

                            //if exists or are added
                            if (success)
                            {
                                // Every saved service, new or existing, gets ServiceType 0.
                                objService.ServiceType = 0; 
                                objService.ServiceDescription = sServiceName;
                                // Only a NotActive value reading "1" hides the service; 0,
                                // including a null flag, shows it.
                                if ("1" == sNotActive)
                                    objService.ShowRecord = false;
                                else
                                    objService.ShowRecord = true;

                                // Save writes description, type and visibility; a failed save
                                // leaves the row Failed.
                                success = objService.Save();
                                if (!success)
                                {
                                    sError = "Failed save service!";
                                }
                            }
                            else
                            {
                                // Reached only when the service was missing and Add failed.
                                sError = "Failed add service!";
                            }
                        }
                        else
                        {
                            sError = "Failed open tblService table!";
                        }

                        // The result keeps Failed with a fixed description; the detailed sError
                        // goes only to the message and the log.
                        if (!success)
                        {
                            result.StatusDescription = "Failed!";
                            OnMessage("Error syncronizing service " + sServiceID + " " + sError);
                            syncManager.log.Error("Error syncronizing service " + sServiceID + " " + sError);
                        }

                        // Only a saved service is marked Completed and written to history; a failed
                        // one stays Failed and is retried through IncludeIDs.
                        if (success)
                        {
                        result.Status = SyncHandlerStatus.Completed;
                        OnMessage("Timeart " + sServiceID + " lastet opp ok");

                        //Write Item History
                        syncHistoryHelpLib.UpdateOrInsertRegistryHistoryItem(sServiceID, (int)RegistryHistoryTypes.HourType, "1", "", History.UpdateRegistryHistoryOptions.AddUpdateSpeedyOrderNr);
                        }

                        // Every row adds exactly one result, whether it succeeded or failed.
                        results.Add(result);

                        //delet all properties on current activity service row!
                        objService.Clear();

                        //****************************************************
                        //Current Progress 
                        //****************************************************

                        //add to the progress
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, iSyncIndex, iTotalCount, "Timeart")));

                    }

                    //close table
                    objService.Close();
                    // The finish message comes before the LastChange step, so a failure there is
                    // reported after it.
                    OnMessage("Opplasting av Timeart ferdig.");

                    string sMaxLastEdit = "";
                    try
                    {
                        // Moves LastChange up to the newest LastEdit among the rows read, so the
                        // next run reads later edits, also those made while this run was working.
                        sMaxLastEdit = HelpFunctions.NewestDateString(tb, "LastEdit");
                    }
                    catch (Exception e)
                    {
                        // Only logged; LastChange then stays at the input date, so the same
                        // activities are read again on the next run.
                        sMaxLastEdit = "";
                        OnMessage("LastEditDateAndTime feilet: " + e.Message.ToString());
                        syncManager.log.Fatal("LastEditDateAndTime feilet: " + e.Message.ToString());
                    }
                    if (sMaxLastEdit != null && sMaxLastEdit != "")
                    {
                        //Use maxlastedit from feedingtable then the other maxlastedit will be overrided
                        //only if maxlastedit is greaterthan current
                        var maxLastEdit = HelpFunctions.DTString2DateTime2(sMaxLastEdit);
                        // LastChange only moves forward, e.g. input 08:00 and newest LastEdit
                        // 09:30 returns 09:30; older retry rows cannot lower it.
                        if (newLastSyncDate < maxLastEdit)
                        { newLastSyncDate = maxLastEdit; }
                    }
                }
            }

            catch (Exception ex) { status = SyncHandlerStatus.Failed; statusDescription = ex.Message; OnMessage(ex.ToString()); syncManager.log.Fatal(ex.ToString()); syncManager.DisableAllHandlersinThisSession = true; }


            // After an exception Status is Failed with the message, results hold the rows finished
            // before it, and LastChange is still the input date.
            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = results,
                LastChange = newLastSyncDate
            };


        }
        #endregion
    }
}
