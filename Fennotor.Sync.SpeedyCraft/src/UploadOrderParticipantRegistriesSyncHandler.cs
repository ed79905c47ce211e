using System;
using System.Data;
using System.Collections.Generic;
using System.Data.Common;
using Fennotor.Import.Data;
using Fennotor.Import.SpeedyCraft;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Common.Utils;
using Fennotor.Common.Utils.MSLog;
using SCImpExpNET;
using System.Linq;
using Fennotor.Connections.Helpers;
using Fennotor.Connections.Uni.Helpers;
using Fennotor.Connections.Uni.Helpers.Parameterized;
using Fennotor.Connections.Uni.Helpers.Parameterized.Dapper;
using Fennotor.Connections.Uni.Utility;
using Fennotor.Connections.USInterop;
using Fennotor.Sync;
using Fennotor.Sync.SpeedyCraft;
using Fennotor.Sync.SpeedyCraft.Utils;
using Fennotor.Sync.SpeedyCraft.History;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IUploadOrderParticipantRegistriesSyncHandler : ISyncHandler
    {
    }

    /// <summary>
    /// Uploads rows of t..sc_Participants as participants on existing assignments, may set the
    /// order's employee in charge, and writes the participant id back to the local row.
    /// </summary>
    internal class UploadOrderParticipantRegistriesSyncHandler : SyncHandler, IUploadOrderParticipantRegistriesSyncHandler
    {
        public new const int MyType = 50210;
        public override int Type
        {
            get { return MyType; }
        }

        public UploadOrderParticipantRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            this.Name = "UploadOrderParticipantRegistriesSync";
            this.DisplayName = "Laster ordre deltagere registre";
            this.Description = "Laster ordre deltagere registre";
        }

        /// <summary>
        /// Reads participants with an employee number that changed since the mark or failed before,
        /// in order-number order. Each row yields one result keyed on its local ID, and the
        /// returned mark is the newest LastEdit read.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager sm = (SyncManager as SpeedyCraftSyncManager);
            List<SyncRecordResult> results = new List<SyncRecordResult>();
            string syncStatus = "";
            SyncHandlerStatus syncResult = SyncHandlerStatus.Success;
            DateTime lastChange = DateTime.Now;
            // A missing or pre-1999 mark counts as a first run. The date filter is dropped and
            // 1999-01-01 becomes the starting mark.
            DateTime tmpDateTime = new DateTime(1999, 1, 1);
            DateTime selectDateTime = args.LastChange ?? DateTime.MinValue;

            bool selectTimestamp = true;

            if (selectDateTime < tmpDateTime)
            {
                selectTimestamp = false;
                selectDateTime = tmpDateTime;
            }

            // Starting the mark from the select date means a run with no rows returns it
            // unchanged.
            lastChange = selectDateTime;

            try
            {

                string include_record_ids = "";
                // abs(isnull(...)) maps a null flag to 0 and either -1 or 1 to 1, so the "1"
                // string checks below match both.
                string sql = @" select uni_ordrenr,EmployeeNo, abs(isnull(MainParticipant,0)) MainParticipant,abs(isnull(finished,0)) finished, ID, LastEdit from t..sc_Participants p where isnull(EmployeeNo,0) > 0  ";
                if (selectTimestamp)
                {
                    // The mark is sent as text, and both sides are converted with style 121, so
                    // the text from DateTime2CustomStringFormat is read back in that style.
                    sql += " and (convert(datetime,p.LastEdit,121)>convert(datetime,'" + HelpFunctions.DateTime2CustomStringFormat(selectDateTime) + @"',121)) ";
                }

                if (args.IncludeIDs.Count > 0)
                {
                    foreach (SyncFailedRecord fail in args.IncludeIDs)
                    {
                        if (include_record_ids != "")
                        {
                            include_record_ids += ",";
                        }
                        include_record_ids += fail.ID.ToString();
                    }
                    // Previously failed rows are OR-ed onto the condition by their ID, so they are
                    // picked up again whether or not they changed.
                    sql += " OR p.ID in (" + include_record_ids + ") ";
                }
                sql += " order by p.uni_ordrenr ";

                DataTable participantData = sm.Connection.ExecuteDataTable(sql);
                if (participantData != null)
                {
                    if (participantData.Rows.Count > 0) // Vi har data
                    {
                        OnMessage("Opplasting av ordre deltagere startet.");
                        sm.log.Debug("Opplasting av ordre deltagere startet.");
                        // One order, one employee and one participant object serve all rows. They
                        // are closed after the loop, and only when rows were found.
                        CSCAssignment scOrderObj = sm.objSCImpExp.CreateAssignmentObject();
                        CSCEmployee scEmployee = sm.objSCImpExp.CreateEmployeeObject();
                        CSCAssignmentParticipant scOrderParticipant = sm.objSCImpExp.CreateAssignmentParticipantObject();
                        Fennotor.Sync.SpeedyCraft.History.RegistryHistoryHelpLib loghelper = new Fennotor.Sync.SpeedyCraft.History.RegistryHistoryHelpLib(sm.Connection);

                        int cnt = 0;
                        int total = participantData.Rows.Count;

                        foreach (DataRow r in participantData.Rows)
                        {
                            cnt++;
                            string subStatus = "";
                            string exstID = "";
                            bool isThereMainParticipantAlready = false;

                            SyncRecordResult res = new SyncRecordResult();
                            res.PK = r["ID"].ToString();
                            // Every row starts as Error and becomes Success only when all the
                            // steps below held.
                            res.Status = SyncHandlerStatus.Error;

                            bool isOk = scOrderObj.Open("AssignmentIDExt='" + r["uni_ordrenr"].ToString() + "'", "");
                            if (!isOk || scOrderObj.Count == 0)
                            {
                                subStatus += isOk ? "Order not found in SpeedyCraft!" : "Crash on open order!";
                                isOk = false;
                            }

                            // The employee is opened even after an order failure, so subStatus can
                            // hold both messages.
                            bool employeeOk = scEmployee.Open("EmployeeIDExt='" + r["EmployeeNo"].ToString() + "'", "");
                            if (!employeeOk || scEmployee.Count == 0)
                            {
                                subStatus += employeeOk ? "Employee not found in SpeedyCraft!" : "Crash on open employee!";
                                isOk = false;
                            }

                            // The participant is looked up only for an order and employee found
                            // above, so no ids of the previous row are used.
                            if (isOk) isOk = scOrderParticipant.Open("EmployeeID = " + scEmployee.EmployeeID.ToString() + " and AssignmentID = " + scOrderObj.AssignmentID.ToString(), "");

                            // Reaching here with isOk false and no message means only the
                            // participant Open failed.
                            if (!isOk && subStatus == "")
                            {
                                subStatus += "Crash on open order participant!";
                            }
                            if (isOk)
                            {
                                if (scOrderParticipant.Count == 0)
                                {
                                    // Add takes the order and employee external ids. 0 is success,
                                    // -1 to -3 have their own messages, and any other code is a
                                    // failure.
                                    switch (scOrderParticipant.Add("", r["uni_ordrenr"].ToString(), r["EmployeeNo"].ToString()))
                                    {
                                        case 0://OK
                                            isOk = true;
                                            break;
                                        case -1:
                                            subStatus = "Failed set. Employee has no mobile device!";
                                            isOk = false;
                                            break;
                                        case -2:
                                            subStatus = "Failed set. Employee not found!";
                                            isOk = false;
                                            break;
                                        case -3:
                                            subStatus = "Failed set. More than one Employee with that External ID!";
                                            isOk = false;
                                            break;
                                        default://Failed
                                            subStatus = "Failed set. Unhandled exception.!";
                                            isOk = false;
                                            break;
                                    }

                                    if (isOk)
                                    {
                                        // The local sc_Participants ID is stored on the new
                                        // participant as its text id.
                                        scOrderParticipant.AssignmentParticipantIDText = r["ID"].ToString();
                                        scOrderParticipant.ShowRecord = true;
                                    }

                                    // Save runs only after a successful Add, and its failure
                                    // message is appended to subStatus.
                                    if (isOk && !scOrderParticipant.Save())
                                    {
                                        subStatus += "Failed save order participant obj!";
                                        isOk = false;
                                    }
                                }
                                else
                                {
                                    // An existing participant is only touched when UpdateInfoExt
                                    // marks it removed. A finished row calls ParticipantRemove,
                                    // and an unfinished one is reactivated when AutoStatus is
                                    // DONE. Any other existing participant passes through with
                                    // isOk still true.
                                    if (scOrderParticipant.UpdateInfoExt == (int)CutType.DE_REMOVED) //Reinsert participant!
                                    {
                                        if (r["finished"].ToString() == "1")
                                        {
                                            isOk = scOrderParticipant.ParticipantRemove();
                                            if (!isOk)
                                            {
                                                subStatus += "Remove failed!";
                                            }
                                        }
                                        else
                                        {
                                            if (scOrderParticipant.AutoStatus == (int)Emp_AutoValue.DONE)
                                            {
                                                isOk = scOrderParticipant.ParticipantReactivate();
                                            }
                                            // When AutoStatus is not DONE, isOk is still true from
                                            // the Open, so no reactivation happens and the row is
                                            // not failed.
                                            if (!isOk)
                                            {
                                                subStatus += "Reactivate failed!";
                                            }
                                        }
                                    }
                                }

                                // The order's employee in charge becomes this employee when the
                                // row is not finished and either the order has none (empty, "0" or
                                // a failed read) or the row is the main participant. So a non-main
                                // participant only takes charge of an order without one.
                                if (isOk)
                                {
                                    if (scOrderObj.GetEmployeeInChargeIDExt(ref exstID) &&
                                        exstID != "" && exstID != "0")
                                    {
                                        isThereMainParticipantAlready = true;
                                    }

                                    if (r["finished"].ToString() != "1")
                                    {
                                        if (!isThereMainParticipantAlready || r["MainParticipant"].ToString() == "1")
                                        {
                                            if (!scOrderObj.SetEmployeeInChargeIDExt(r["EmployeeNo"].ToString()))
                                            {
                                                subStatus += "Failed set employee in charge!";
                                                isOk = false;
                                            }
                                            else
                                            {
                                                //Lagre ordre
                                                if (!scOrderObj.Save())
                                                {
                                                    subStatus += "Failed set order employee in charge!";
                                                    isOk = false;
                                                }
                                            }
                                        }
                                    }
                                }

                                if (isOk)
                                {
                                   // The participant id is written to ExternalID of the local row
                                   // only after every step succeeded.
                                   sm.Connection.Execute(" Update t..sc_Participants set ExternalID = " + scOrderParticipant.AssignmentParticipantID + " where ID = " + r["ID"].ToString());
                                }
                            }

                            // Failed rows get no history entry. Their PK is the local ID, which
                            // the p.ID filter matches when they come back as IncludeIDs.
                            if (!isOk)
                            {
                                res.StatusDescription = "Failed!";
                                OnMessage("Prosesserer feilet. Order " + r["uni_ordrenr"].ToString() + " deltagere " + r["EmployeeNo"].ToString() + " ERROR: " + subStatus);
                            }
                            else
                            {
                                res.Status = SyncHandlerStatus.Success;
                                OnMessage("Ordre " + r["uni_ordrenr"].ToString() + " deltagere " + r["EmployeeNo"].ToString() + " lastet opp ok");

                                // History is keyed on order number plus employee number, with the
                                // OrderParticipant type.
                                loghelper.UpdateOrInsertRegistryHistoryItem2(r["uni_ordrenr"].ToString(), r["EmployeeNo"].ToString(), (int)RegistryHistoryTypes.OrderParticipant, "1", "",
                                    UpdateRegistryHistoryOptions.SC2UNO_Download | UpdateRegistryHistoryOptions.SC2UNO_Update);
                            }


                            results.Add(res);

                            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, cnt, total, "Ordre deltagere")));

                        }
                        scOrderObj.Close();
                        scOrderParticipant.Close();
                        scEmployee.Close();

                        string dt = "";
                        try
                        {
                            // The newest LastEdit among the rows read above, so a participant
                            // edited during the run is selected again.
                            dt = HelpFunctions.NewestDateString(participantData, "LastEdit");
                        }
                        catch (Exception ex)
                        {
                            dt = "";
                            OnMessage("LastEditDateAndTime feilet: " + ex.Message.ToString());
                            sm.log.Fatal("LastEditDateAndTime feilet: " + ex.Message.ToString());
                        }
                        // An empty string from a failed read keeps the starting mark, and
                        // otherwise the mark only moves forward. Example: from mark M, rows edited
                        // at M+1h and M+5h return M+5h.
                        if (dt != null && dt != "")
                        {
                            DateTime newestEdit = HelpFunctions.DTString2DateTime2(dt);
                            if (lastChange < newestEdit)
                            {
                                lastChange = newestEdit;
                            }
                        }

                        OnMessage("Opplasting av Ordre deltagere ferdig.");
                        sm.log.Debug("Opplasting av Ordre deltagere ferdig.");
                    }
                }
                else
                {
                    OnMessage("Error on execute sql!");
                    sm.log.Error("Error on execute sql!");
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the run as Error. The results gathered so far are still
                // returned, and the other handlers are switched off for the session.
                syncResult = SyncHandlerStatus.Error;
                syncStatus = ex.Message;
                OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());
                sm.DisableAllHandlersinThisSession = true; // Kan være en feil i dll/api'en, da skrus synken av for resten av økten
            }
            return new SyncRegisterResult { Status = syncResult, StatusDescription = syncStatus, RecordResults = results, LastChange = lastChange };
        }


    } // end of class

} // End of namespace Fennotor.Sync.SpeedyCraft
