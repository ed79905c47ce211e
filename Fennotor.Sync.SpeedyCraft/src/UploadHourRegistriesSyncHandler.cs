/*
 * Uploads local hour registrations from TransMain to SpeedyCraft as assignment-service records
 * under their orders. DoSync returns early when hour export is off or the year-end check does not
 * answer OK. Otherwise it reads rows changed since the stored LastChange whose order is in the
 * order history, skips rows not edited since their recorded download, and per remaining row checks
 * the order exists in SpeedyCraft, opens or adds the hour, moves, restores or updates it, then
 * saves. Saved rows go to the hour history, and LastChange rises to the newest edit time read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Fennotor.Sync;
using Fennotor.Sync.SpeedyCraft;
using System.Linq;
using Fennotor.Import.Data;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Adds no members to ISyncHandler; it only gives this handler an interface type of its own.
    /// </summary>
    interface IUploadHourRegistriesSyncHandler : ISyncHandler
    {
    }

    internal class UploadHourRegistriesSyncHandler : SyncHandler, IUploadHourRegistriesSyncHandler
    {


        public UploadHourRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "UploadOHourRegistriesSync";
            DisplayName = "Timer - Opplasting";
            Description = "Timer - Opplasting";
        }

        #region ISyncHandler Members

        /// <summary>
        /// The new modifier hides the inherited MyType; Type returns 50250 for this handler.
        /// </summary>
        public new const int MyType = 50250;
        public override int Type
        {
            get
            {
                return MyType;
            }
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // Requires a SpeedyCraftSyncManager: the as cast gives null for any other manager, and
            // the first use of syncManager then throws.
            var syncManager = SyncManager as SpeedyCraftSyncManager;

            // Shared by the whole loop and reset at the top of each row, so messages never carry
            // over between rows.
            string sError = "";

            // When hour export is switched off the run reports Completed with no records and hands
            // LastChange back unchanged, null included, so enabling export later starts from the
            // old date.
            if (!syncManager.SyncConnectionInfo.ExportHoursToSC)
            {
                OnMessage("Opplasting av timer registre har stoppet! Grunnet: ikke aktivert");
                return new SyncRegisterResult() { Status = SyncHandlerStatus.Completed, StatusDescription = "Opplasting av timer registre har stoppet! Grunnet: ikke aktivert", RecordResults = new List<SyncRecordResult>(), LastChange = args.LastChange };
            }


            bool success = true;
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
                // A missing LastChange becomes DateTime.MinValue and lands here, so the
                // LastEditDateAndTime condition is left out and all qualifying hours are read.
                UseSyncDate = false;
                SyncDate = MinSyncDate;
            }

            // The returned LastChange starts at the input date or the floor, so a run that reads
            // nothing or throws gives that date back.
            newLastSyncDate = SyncDate;




            //check if the system can return normal timeregistrations ...
            var systemHelpLib = new SystemHelpLib(SyncManager.Connection);
            var checkResult = systemHelpLib.CheckYearEndingAndCompleting();
            // Any answer other than OK, after trimming, stops the handler as Failed with the check
            // text; unlike the disabled case, LastChange here is SyncDate, so a missing date comes
            // back as the 1999 floor.
            if (checkResult.Trim() != "OK")
            {
                OnMessage("Handler har stoppet! Grunnet: " + checkResult);
                var records = new List<SyncRecordResult>();
                return new SyncRegisterResult() { Status = SyncHandlerStatus.Failed, StatusDescription = checkResult, RecordResults = records, LastChange = SyncDate };
            }



            var sql = "";
            sql += " set dateformat dmy; ";
            // Reads the fields copied to SpeedyCraft, plus the history download time and the row's
            // last edit time used to skip unchanged hours.
            sql += @" Select tm.ID ";
            sql += " ,tm.ActivitiesRef ";
            sql += " ,isnull(tm.Amount,0) Amount ";
            sql += " ,tm.Date ";
            sql += " ,tm.OrderRef ";
            sql += " ,tm.Remarks ";
            sql += " ,tm.tl_EmployeeRef ";
            sql += " ,tm.ExternalID ";
            sql += " ,tm.FromTime ";
            sql += " ,tm.ToTime ";
            sql += ", rh.DownloadedAt AS DownloadedAt";
            sql += ", tm.LastEditDateAndTime AS LastEdit";
            sql += " from ty..TransMain tm ";
            // The inner joins drop hours whose order, employee or activity has no local row.
            sql += " inner join c..ORDRE o on o.Ordrenr = tm.OrderRef ";
            sql += " inner join c..tl_Employee em on em.EmployeeNumber = tm.tl_EmployeeRef ";
            sql += " inner join t..Activities ac on ac.ActivityID = tm.ActivitiesRef ";
            // Joins the Hour history on the TransMain ID; DownloadedAt is null for an hour with no
            // history row.
            sql += " LEFT JOIN t..SpeedyCraftRegistryHistory AS rh ON tm.ID = rh.IDRef AND TypeRef=" + (int)RegistryHistoryTypes.Hour;
            sql += " WHERE tm.Date IS NOT NULL";
            sql += " AND tm.ActivitiesRef IS NOT NULL";
            sql += " AND tm.tl_EmployeeRef IS NOT NULL";
            // Only hours whose OrderRef is recorded in the history as an Order are read.
            sql += " AND tm.OrderRef in (select IDRef from t..SpeedycraftRegistryHistory srh where srh.TypeRef=" + (int)RegistryHistoryTypes.Order + " ) ";

            // Only hours edited after SyncDate; both sides are converted with style 121, the
            // literal coming from DateTime2CustomStringFormat.
            if (UseSyncDate)
                sql +=@" and (convert(datetime,tm.LastEditDateAndTime,121)>convert(datetime,'"+HelpFunctions.DateTime2CustomStringFormat(SyncDate)+"',121)) ";

            // Builds a retry list from IDs that parse as long, e.g. "5", "abc", "9" gives "5,9".
            // Because AND binds before OR, these IDs are returned even when they fail the null,
            // order-history and date conditions; the inner joins still apply.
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
                    sql +=@" OR tm.ID in ("+ includedIdString +") ";
            }

            // Processing, progress and retry results follow ascending TransMain ID.
            sql +=@" order by tm.ID ";

            try
            {
                //loop all unsynchronized hour registrations
                var tb = syncManager.Connection.ExecuteDataTable(sql);
                // With no rows nothing is reported, results stay empty and LastChange is the input
                // date.
                if (tb != null && tb.Rows.Count > 0)
                {
                    OnMessage("Opplasting av timer registre startet.");
                    // The assignment object only checks that the order exists; the
                    // assignment-service object holds the hour record and is re-opened per row.
                    var objAssignmentService = syncManager.objSCImpExp.CreateAssignmentServiceObject();
                    var objAssignment = syncManager.objSCImpExp.CreateAssignmentObject();

                    var syncHistoryHelpLib = new History.RegistryHistoryHelpLib(syncManager.Connection);

                    var iSyncIndex = 0;
                    var iTotalCount = tb.Rows.Count;




                    foreach (DataRow dr in tb.Rows)
                    {

                        iSyncIndex = iSyncIndex + 1;
                        sError = "";

                        // Runs on rows 100, 200 and so on, skipped rows included; a failure is
                        // only reported as a message and the loop goes on.
                        if (iSyncIndex % 100 == 0)
                        {
                            try { syncManager.SettingProvider.GetLock(); } catch (Exception exc) { OnMessage(exc.Message); }
                        }

                        /*
                         * Så disse er lagt inn så slipper man å laste opp en timearter så mange ganger
                         * - f.eks man skal laste opp 1000 timer på 50 akk timearter så le du med meg 
                         * skal ikke vi laste opp de 50 timeartene flere gang bare fordi man vet at timen er 
                         * blitt endra! Bare hvis denne har blitt slettet eller endra så bør vi laste opp timearten
                         * på nytt. Slettet oppdager vi på lhistoryobjektet. Endret ... kanskje vi skal dra skikkelig sync 
                         * når man endre timearter uansett .....
                         */
                        DateTimeOffset? downLoadTime = dr.Field<DateTimeOffset?>("DownloadedAt");
                        // changeTime converts implicitly to DateTimeOffset with the local offset,
                        // so the two are compared as instants.
                        DateTime? changeTime = dr.Field<DateTime?>("LastEdit");
                        // Skips hours not edited since their recorded download, e.g. DownloadedAt
                        // 12:00 and LastEdit 11:00 skips, LastEdit 12:30 uploads. A skipped row
                        // adds no result, progress or history but still counts in iTotalCount and
                        // in the newest-edit search below.
                        if ((downLoadTime != null) && (changeTime != null) && (downLoadTime.Value >= changeTime.Value)) 
                            continue;

                        //create a new result object
                        var result = new SyncRecordResult();
                        result.PK = dr["ID"].ToString();
                        // The result defaults to Failed and becomes Completed only after a
                        // successful save further down.
                        result.Status = SyncHandlerStatus.Failed;///antar feil. Altså ikke nullstilt opp med kommentarobjektet.

                        // Looks up the order by AssignmentIDExt; a failed open or an empty result
                        // means SpeedyCraft has no such order yet.
                        success = objAssignment.Open("AssignmentIDExt='" + dr["OrderRef"].ToString() + "'");
                        if(!success || objAssignment.Count==0)
                        {
                            sError = $"FEIL: Ordrenr: {dr["OrderRef"]} finnes ikke SpeedyCraft men har blitt merket til oppdatering for neste synkronisering. Vennligst prøv å kjør synken på nytt.";
                            const string sqlUpdate = @"
UPDATE c..ORDRE
SET LastEdit = GETDATE()
WHERE Ordrenr = @1
;";

                            // Sets the local order's LastEdit to the current time so date-filtered
                            // reads of ORDRE see it as changed; this hour fails for this run.
                            syncManager.Connection.Execute(sqlUpdate, new object[] { dr["OrderRef"].ToString() });
                            success = false;
                        }

                        #region Update/Create timer
                        // From here every step runs only while success is true; sError collects the
                        // messages.
                        if (success) //-> update timer
                        {
                            //Open table with that timer id
                            success = objAssignmentService.Open("AssignmentServiceIDExt='" + dr["ID"].ToString() + "'");
                            // From here on, each failing step appends its text to sError and
                            // clears success, which stops the later steps.
                            if (!success)
                            {
                                sError += "Failed open tblAssignmentService table!";
                            }

                            if (success)
                            {
                                var sOrderNr = "";
                                //finnes denne timer linjen? hvis ikke opprettes den.
                                if (objAssignmentService.Count == 0)
                                {
                                    // A new hour is added under the TransMain ID and then linked
                                    // to its order; either failure stops the row.
                                    success = objAssignmentService.Add(dr["ID"].ToString());
                                    if (!success)
                                    {
                                        sError += "Failed add hours!";
                                    }
                                    if (success)
                                    {
                                        success = objAssignmentService.SetAssignmentIDExt(dr["OrderRef"].ToString());
                                        if (!success)
                                        {
                                            sError += "Failed set order " + dr["OrderRef"].ToString() + " !";
                                        }
                                    }


                                }
                                else
                                {
                                    // An existing hour reports the order it is currently stored
                                    // under, which is compared with the local OrderRef below.
                                    success = objAssignmentService.GetAssignmentIDExt(ref sOrderNr);
                                    if (!success)
                                    {
                                        sError += "Failed get order nr";
                                    }
                                    else
                                    //Om ordrenr er det samme -> da ok, hvis om den er forskjellig slettes timen og den legges til igjen.
                                    if (dr["OrderRef"].ToString() != sOrderNr)
                                    {
                                        // Every Delete result clears success, so an hour moved to
                                        // another order is never saved in this run; -1 and 0 get
                                        // their own messages, and -9 and any other value share the
                                        // unknown-error text.
                                        var iResult = objAssignmentService.Delete();
                                        switch (iResult)
                                        {
                                            case -9:
                                                {
                                                    sError += "Failed remove. Unknown error occurred!";
                                                    success = false;
                                                    break;
                                                }

                                            //-1 The record can not be removed. The record was not deleted locally as it has already been downloaded to a device.
                                            case -1:
                                                {
                                                    sError += "Hour record is set towards other order, it will be deleted and readed. The hour is on a device. SpeedyCraft will try to delete the AssignmentService from all devices first.";
                                                    success = false;
                                                    break;
                                                }
                                            case 0:
                                                {
                                                    sError += "Hour record is set towards other order, it will be readed on next synchronization.";
                                                    success = false;
                                                    break;
                                                }
                                            default:
                                                {
                                                    sError += "Failed remove. Unknown error occurred!";
                                                    success = false;
                                                    break;
                                                }
                                        }
                                        // Writes an audit entry whatever Delete returned, with
                                        // employee, order, amount and TransMain ID in ExValue1 to
                                        // ExValue4 and the remaining fields and sError in
                                        // Description.
                                        var logEntry = new Fennotor.Common.Utils.MSLog.MSLogEntry();
                                        // A value that is not an int makes Field<int> throw, which
                                        // ends the whole run through the outer catch.
                                        logEntry.ExValue1 = dr.Field<int>("tl_EmployeeRef");
                                        logEntry.ExValue2 = dr.Field<int>("OrderRef");
                                        logEntry.ExValue3 = HelpFunctions.StringToDecimal(dr["Amount"].ToString());
                                        logEntry.ExValue4 = dr["ID"].ToString();
                                        logEntry.Description = "ExValue1=EmployeeNr,ExValue2=OrderNr,ExValue3=Amount,ExValue4=TransMainID:" + "SpeedyOrderNr=" + sOrderNr.ToString() + ",ActivityID=" + dr["ActivitiesRef"].ToString() + ",Date=" + dr["Date"].ToString() + ",Comment=" + dr["Remarks"].ToString() + ",Error=" + sError;
                                        syncManager.objMSLog.Write(Common.Utils.MSLog.MSLogType.ErrorOrAuditTrail, (int)RegistryHistoryTypes.Hour, 3, "Hour deleted in SpeedyCraft", logEntry, false);

                                    }
                                    //den er bare satt til aktiv igjen! skulle jo ikke være slettet (sikkert angret modul som sletta den som ønska å ikke slettet den.)

                                    else
                                    {
                                        // Same order but hidden in SpeedyCraft: DeleteCancel
                                        // restores the record before the update below.
                                        if (!objAssignmentService.ShowRecord)
                                        {
                                            success = objAssignmentService.DeleteCancel();
                                            if (!success)
                                            {
                                                sError = "Failed cancel deletion of hour record!";
                                            }
                                            else
                                            {
                                                OnMessage("Timer registre ID:" + dr["ID"].ToString() + " cancel deletion success! ");
                                            }
                                        }
                                    }
                                }
                            }
                            //legg til endringene på timen her ...
                            if (success)
                            {
                                // Sets activity, employee and date in turn, each only when the one
                                // before succeeded, so sError names the first failing setter.
                                success = objAssignmentService.SetServiceIDExt(dr["ActivitiesRef"].ToString());
                                if (!success)
                                { sError = sError + "Failed set timeart " + dr["ActivitiesRef"].ToString() + " !"; }
                                else
                                {
                                    success = objAssignmentService.SetEmployeeIDExt(dr["tl_EmployeeRef"].ToString());
                                    if (!success)
                                    { sError = sError + "Failed set employee " + dr["tl_EmployeeRef"].ToString() + " !"; }
                                    else
                                    {
                                        DateTime dtDate;
                                        // If Date does not parse, the date setter is skipped and success
                                        // stays true, so the row is saved without a new date.
                                        if (DateTime.TryParse(dr["Date"].ToString(), out dtDate))
                                            success = objAssignmentService.SetServiceDateString(dtDate.ToString("dd.MM.yyyy HH:mm:ss"), "dd.MM.yyyy HH:mm:ss");
                                        if (!success)
                                        { sError = sError + "Failed set date " + dr["Date"].ToString() + " !"; }
                                        else
                                        {
                                            // Amount goes through StringToFloat and is narrowed to
                                            // float; a null Remarks is copied as an empty string.
                                            objAssignmentService.Quantity = (float)HelpFunctions.StringToFloat(dr["Amount"].ToString());
                                            objAssignmentService.ServiceComment = dr["Remarks"].ToString();
                                            //Set time
                                            if (dr.Field<DateTime?>("FromTime") != null)
                                                objAssignmentService.ServiceStartTime = dr.Field<DateTime?>("FromTime").Value.ToString("HH:mm");
                                            // Each time is written as 24-hour HH:mm, e.g. 07:30; a
                                            // null time leaves that property unassigned for this
                                            // row.
                                            if (dr.Field<DateTime?>("ToTime") != null)
                                                objAssignmentService.ServiceEndTime = dr.Field<DateTime?>("ToTime").Value.ToString("HH:mm");
                                            // A saved hour is always made visible, including one
                                            // restored by DeleteCancel above.
                                            objAssignmentService.ShowRecord = true;

                                            success = objAssignmentService.Save();
                                            if (!success)
                                            {
                                                sError += "Failed save hours!";
                                            }
                                        }

                                    }
                                }

                                
                            }
                        }

                        #endregion
                        if (!success)
                        {
                            // The result keeps Failed with a fixed description; the detailed
                            // sError goes only to the log and the message.
                            result.StatusDescription = "Failed!";

                            syncManager.log.Error("Timer registre ID:" + dr["ID"].ToString() + " opplasting feilet. ERROR: " + sError);
                            OnMessage("Timer registre ID:" + dr["ID"].ToString() + " opplasting feilet. ERROR: " + sError);
                        }
                        else
                        {
                            // Only a saved hour is marked Completed and written to history under
                            // the Hour type, which fills DownloadedAt for the skip check.
                            result.Status = SyncHandlerStatus.Completed;
                            OnMessage("Timer registre " + dr["ID"].ToString() + " lastet opp ok");

                            //Write Item History
                            syncHistoryHelpLib.UpdateOrInsertRegistryHistoryItem(dr["ID"].ToString(), (int)RegistryHistoryTypes.Hour, "1", "", History.UpdateRegistryHistoryOptions.AddUpdateSpeedyOrderNr);


                        }

                        // Every row not skipped adds exactly one result, whether it succeeded or
                        // failed.
                        results.Add(result);


                        //****************************************************
                        //Current Progress 
                        //****************************************************

                        //add to the progress
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, iSyncIndex, iTotalCount, "Laster timer")));

                        //Clear all properties on the assignment object.
                        objAssignmentService.Clear();


                    }

                    //close table
                    objAssignmentService.Close();

                    string sMaxLastEdit = "";
                    try
                    {
                        // Moves LastChange up to the newest LastEditDateAndTime among the rows read,
                        // including rows skipped as already uploaded; rows left out by the order
                        // and null filters, or edited while this run was working, are not counted.
                        sMaxLastEdit = HelpFunctions.NewestDateString(tb, "LastEdit");
                    }
                    catch (Exception e)
                    {
                        // Only logged; LastChange then stays at the input date, so the same hours
                        // are read again on the next run.
                        sMaxLastEdit = "";
                        OnMessage("LastEditDateAndTime feilet: " + e.Message.ToString());
                        syncManager.log.Fatal("LastEditDateAndTime feilet: " + e.Message.ToString());
                    }
                    if (sMaxLastEdit != null && sMaxLastEdit != "")
                    {
                        //Use maxlastedit from feedingtable then the other maxlastedit will be overrided
                        //only if maxlastedit is greaterthan current
                        var maxLastEdit = HelpFunctions.DTString2DateTime2(sMaxLastEdit);
                        // LastChange only moves forward, e.g. input 08:00 and newest edit 09:30
                        // returns 09:30; older retry rows cannot lower it.
                        if (newLastSyncDate < maxLastEdit)
                        { newLastSyncDate = maxLastEdit; }
                    }
                    OnMessage("Opplasting av timer registre ferdig.");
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
