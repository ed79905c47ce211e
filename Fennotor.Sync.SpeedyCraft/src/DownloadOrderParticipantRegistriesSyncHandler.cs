/*
 * Reads SpeedyCraft assignment participants whose UpdateInfoExt is 1 or 2 and upserts one row per
 * Uni order and employee into t..sc_Participants through a T-SQL batch run on the Uni connection.
 * For each participant, the assignment cursor is reopened to check that the order has a numeric
 * Uni id and to find the employee in charge, which decides the main participant flag. The ID
 * returned by the batch is written back into the participant, and its UpdateInfoExt is then set to
 * 0 and saved. An unhandled exception turns the result into Error and sets
 * DisableAllHandlersinThisSession on the manager. Both cursors are closed in finally.
 */
using Fennotor.Import.SpeedyCraft;
using Fennotor.Interop.UniV3.UserConnections;
using SCImpExpNET;
using System;
using System.Collections.Generic;
using System.Data;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IDownloadOrderParticipantRegistriesSyncHandler : ISyncHandler
    {
    }

    internal class DownloadOrderParticipantRegistriesSyncHandler : SyncHandler, IDownloadOrderParticipantRegistriesSyncHandler
    {
        /// <summary>
        /// The new modifier hides the inherited MyType; Type returns this number for this handler.
        /// </summary>
        public new const int MyType = 50290;
        public override int Type => MyType;

        public DownloadOrderParticipantRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "DownloadOrderParticipantRegistriesSync";
            DisplayName = "Nedlasting ordre deltagere registre";
            Description = "Nedlasting ordre deltagere registre";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // Collects the error text for the current participant; it is reset at the start of
            // each iteration and appended to by each failing step.
            string sRecordDescription;
            // Holds the result of Open first, and then whether the current participant has
            // succeeded so far; it is reset to true for each record.
            bool bFlag=false;

            // Every later step reads the connection, logger and SpeedyCraft objects through sm, so
            // the manager must be a SpeedyCraftSyncManager.
            SpeedyCraftSyncManager sm = this.SyncManager as SpeedyCraftSyncManager;
            List<SyncRecordResult> list = new List<SyncRecordResult>();

            /* sync status vals for return */
            string sDescription = "";
            // status and sDescription stay Ok and empty unless the outer catch runs. lastChange,
            // captured below before anything is read, is returned in both cases, so the reported
            // time is the moment the run started.
            SyncHandlerStatus status = SyncHandlerStatus.Ok;

            /* from when changes should be counted */
            DateTime lastChange = DateTime.Now;
            // Both cursors are declared before the try block so that finally can close whichever
            // of them was created.
            CSCAssignmentParticipant _SpeedyCraftAssignmentParticipant = null;
            CSCAssignment _SpeedyCraftAssignment = null;

            try
            {
                // from speedycraft get data
                // from speedy craft eval data and build slq
                // execute sql in uni
                //mark exported order table

                /* Get objects */
                _SpeedyCraftAssignmentParticipant = sm.objSCImpExp.CreateAssignmentParticipantObject();
                // One assignment object is created here and reopened with a new filter for every
                // participant.
                _SpeedyCraftAssignment = sm.objSCImpExp.CreateAssignmentObject();

                /* Open Registry*/
                bFlag = _SpeedyCraftAssignmentParticipant.Open("UpdateInfoExt='1' or UpdateInfoExt='2'", "");

                // A failed Open is only logged. Status stays Ok, and the Close calls in the finally
                // below still run.
                if (!bFlag)
                {
                    this.OnMessage("Error on open order participant table!");
                    sm.log.Error("Error on open order participant table!");
                }

                // A failed Open or an empty selection skips the loop and goes straight to the
                // finished message, with status still Ok.
                if (bFlag && _SpeedyCraftAssignmentParticipant.Count > 0)
                {
                    this.OnMessage("Nedlasting ordre deltagere registre startet.");
                    sm.log.Debug("Nedlasting ordre deltagere registre startet.");
                    string strSQLInsert;

                    /* growing index for messaging */
                    int iCounter = 0;
                    // Used only as the progress denominator.
                    int iTotal = _SpeedyCraftAssignmentParticipant.Count;

                    if (_SpeedyCraftAssignmentParticipant.MoveFirst())
                    {
                        do
                        {
                            iCounter++;
                            // Each participant starts out as successful; any failing step below
                            // sets this to false and adds to sRecordDescription.
                            bFlag = true;

                            /* UNI ID */
                            long lUniOrderId;

                            /* UNI ansvarlig*/
                            string strSpeedyCraftEmployeeInChargeId = "";

                            string strSpeedyCraftAssignmentIdext = "";
                            string strSpeedyCraftEmployeeNoIdext = "";
                            // These keep "0" when the assignment cannot be opened, although no SQL
                            // is built in that case.
                            string strMainParticipant = "0";
                            string strFinished = "0";
                            sRecordDescription = "";

                            // Reopens the shared assignment cursor filtered on this participant's
                            // AssignmentID, which replaces whatever the previous iteration had
                            // loaded.
                            if (_SpeedyCraftAssignment.Open("AssignmentID ='" + _SpeedyCraftAssignmentParticipant.AssignmentID.ToString() + "'", ""))
                            {
                                // When the assignment has no numeric Uni id, the participant is
                                // skipped through continue with no message and no progress event,
                                // and its flag is left as it was. lUniOrderId is used only for
                                // this check.
                                if (!Int64.TryParse(_SpeedyCraftAssignment.AssignmentIDExt, out lUniOrderId))
                                {
                                    continue;
                                }

                                // An empty id or "0" becomes "". For example, with an in-charge id
                                // of "17", a participant whose employee ext id is "17" becomes the
                                // main participant.
                                if (_SpeedyCraftAssignment.GetEmployeeInChargeIDExt(ref strSpeedyCraftEmployeeInChargeId))
                                {
                                    strSpeedyCraftEmployeeInChargeId = strSpeedyCraftEmployeeInChargeId != "" && strSpeedyCraftEmployeeInChargeId != "0" ? strSpeedyCraftEmployeeInChargeId : "";
                                }
                            }
                            else
                            {
                                // On failure, the ext ids are still read below so that the error
                                // message can name the order and the employee.
                                sRecordDescription += "Failed open order!";
                                bFlag = false;
                            }


                            // These two values from the participant, not from the assignment, are
                            // the ones written into the SQL below.
                            _SpeedyCraftAssignmentParticipant.GetAssignmentIDExt(ref strSpeedyCraftAssignmentIdext);
                            _SpeedyCraftAssignmentParticipant.GetEmployeeIDExt(ref strSpeedyCraftEmployeeNoIdext);



                            // AutoStatus equal to Emp_AutoValue.DONE gives finished "1"; any other
                            // value gives "0".
                            if (bFlag)
                            {
                                /* check if participant is main participant */
                                strMainParticipant = (strSpeedyCraftEmployeeNoIdext == strSpeedyCraftEmployeeInChargeId ? "1" : "0");

                                /* If modification from, participant is the finisher */
                                strFinished = (_SpeedyCraftAssignmentParticipant.AutoStatus != (int)Emp_AutoValue.DONE ? "0" : "1");

                                /* Create insert statement, and value mapping to publish deal */
                                strSQLInsert = " Declare @ID int,@uni_ordrenr int,@EmployeeNo int,@MainParticipant int,@finished int, @ExternalID int  ";
                                // Single quotes are doubled so that a quote in the id cannot end
                                // the literal. The quoted strings are assigned to int variables,
                                // so SQL Server converts them implicitly.
                                strSQLInsert += " set @uni_ordrenr = '" + (strSpeedyCraftAssignmentIdext ?? "").Replace("'", "''") + "' ";
                                strSQLInsert += " set @EmployeeNo = '" + (strSpeedyCraftEmployeeNoIdext ?? "").Replace("'", "''") + "' ";
                                strSQLInsert += " set @MainParticipant = '" + strMainParticipant + "' ";
                                strSQLInsert += " set @finished = '" + strFinished + "' ";
                                //The source external id
                                strSQLInsert += " set @ExternalID = '" + _SpeedyCraftAssignmentParticipant.AssignmentParticipantID.ToString() + "' ";

                                // A row is looked up by order and employee, not by ExternalID, so
                                // a second participant for the same pair updates the existing row.
                                strSQLInsert += " set @ID = isnull((select top 1 ID from t..sc_Participants where uni_ordrenr = @uni_ordrenr and EmployeeNo = @EmployeeNo),0) ";

                                // A new ID is the current maximum plus one: a maximum of 41 gives
                                // 42, and an empty table gives 1. Only ID is inserted, so new and
                                // existing rows are both filled by the same update that follows.
                                strSQLInsert += " if @ID = 0 ";

                                strSQLInsert += " begin ";
                                strSQLInsert += " set @ID = isnull((select max(id) from t..sc_Participants),0) + 1; ";
                                strSQLInsert += " insert into t..sc_Participants (ID) values (@ID); ";
                                strSQLInsert += " end ";

                                strSQLInsert += " update t..sc_Participants set uni_ordrenr = @uni_ordrenr,EmployeeNo = @EmployeeNo,MainParticipant = @MainParticipant,finished = @finished,ExternalID=@ExternalID where ID = @ID; ";
                                // The batch ends by returning the chosen ID as a single-row
                                // result, which is read below.
                                strSQLInsert += " select @ID as ID ";

                                /* Execute sql */
                                DataTable dt = sm.Connection.ExecuteDataTable(strSQLInsert);
                                // A null table or an empty table both count as a failed upsert.
                                // Otherwise only the first row's ID is used, because of the break.
                                if (dt != null)
                                {
                                    if (dt.Rows.Count > 0)
                                    {
                                        foreach (DataRow dr in dt.Rows)
                                        {
                                            _SpeedyCraftAssignmentParticipant.AssignmentParticipantIDText = dr["ID"].ToString();
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        bFlag = false;
                                        sRecordDescription += "Error on execute insert/update sql!";
                                    }
                                }
                                else
                                {
                                    bFlag = false;
                                    sRecordDescription += "Error on execute insert/update sql!";
                                }

                                // The participant is flagged as exported only after the SQL has
                                // succeeded, and the ID written back above is saved together with
                                // the flag.
                                if (bFlag)
                                {
                                    /* Flag order participant as exported */
                                    _SpeedyCraftAssignmentParticipant.UpdateInfoExt = 0;

                                    bFlag = _SpeedyCraftAssignmentParticipant.Save();
                                    if (!bFlag)
                                    {
                                        sRecordDescription += "Failed save oredr participant!";
                                    }
                                }

                            }


                            /* Log for errors */
                            if (!bFlag)
                            {
                              // One message and one log line for each participant that reached
                              // this point, error or success.
                              OnMessage("Error syncronizing order " + strSpeedyCraftAssignmentIdext + " deltagere " + strSpeedyCraftEmployeeNoIdext + " ERROR: " + sRecordDescription);
                              sm.log.Error("Error syncronizing order " + strSpeedyCraftAssignmentIdext + " deltagere " + strSpeedyCraftEmployeeNoIdext + " ERROR: " + sRecordDescription);
                            }
                            else
                            {
                                OnMessage("Ordre " + strSpeedyCraftAssignmentIdext + " deltagere " + strSpeedyCraftEmployeeNoIdext + " nedlastet opp ok");
                                sm.log.Debug("Ordre " + strSpeedyCraftAssignmentIdext + " deltagere " + strSpeedyCraftEmployeeNoIdext + " nedlastet opp ok");
                            }

                            // Reported for each participant that was not skipped through continue.
                            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, iCounter, iTotal, "Ordre deltagere")));

                        } while (_SpeedyCraftAssignmentParticipant.MoveNext());
                    }
                }

                // Also emitted when Open failed or nothing was selected, as long as no exception
                // occurred.
                OnMessage("Nedlasting ordre deltagere registre ferdig.");
                sm.log.Debug("Nedlasting ordre deltagere registre ferdig.");
            }
            catch (System.Exception ex)
            {
                status = SyncHandlerStatus.Error;
                sDescription = ex.Message;

                OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());

                // Unlike a per-record failure, an exception sets this flag on the shared manager
                // in addition to returning Error.
                sm.DisableAllHandlersinThisSession = true;
            }
            finally
            {
                // Closed after the loop or after an exception alike.
                if (_SpeedyCraftAssignmentParticipant != null) _SpeedyCraftAssignmentParticipant.Close();
                // Both cursors are closed whether the loop finished or an exception was caught.
                if (_SpeedyCraftAssignment != null) _SpeedyCraftAssignment.Close();
            }

            // This result is returned on both the Ok path and the Error path; only status and
            // sDescription differ.
            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = sDescription,
                RecordResults = list,
                LastChange = lastChange
            };
        }


    }
}
