/*
 * Removes employees from SpeedyCraft assignments when their order and employee pair no longer
 * exists in t..sc_Participants, then clears the two-key registry history entry. DoSync reads the
 * candidate pairs from t..SpeedycraftRegistryHistory and opens each assignment by its external
 * order number. It calls ParticipantRemove with the employee number and maps the return code to OK
 * or an error text. Successful pairs lose their registry entry through DeleteRegistryHistoryItem2.
 * A null query result gives status Error. Any exception gives status Fatal and sets
 * DisableAllHandlersinThisSession on the manager.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using Fennotor.Connections.Uni;
using Fennotor.Sync.Profiles;
using Fennotor.Sync.SpeedyCraft.History;
using Fennotor.Sync.MSLog;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IDeleteOrderParticipantRegistriesSyncHandler : ISyncHandler
    {
    }

    class DeleteOrderParticipantRegistriesSyncHandler : SyncHandler, IDeleteOrderParticipantRegistriesSyncHandler
    {
        public DeleteOrderParticipantRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DeleteOrderParticipantRegistriesSync";
            DisplayName = "Håndtering av ikke eksisterende Ordre deltagere registre";
            Description = "Håndtering av ikke eksisterende Ordre deltagere registre";
        }

        /// <summary>
        /// new hides the base class's MyType with this handler's number, and Type returns it.
        /// </summary>
        public new const int MyType = 50220;
        public override int Type
        {
            get { return MyType; }
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // ErrStr and OK are reassigned for every row inside the loop; they are declared here
            // only for scope.
            string ErrStr;
            bool OK = false;
            SpeedyCraftSyncManager sm = (SyncManager as SpeedyCraftSyncManager);
            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            string statusDescription = "";
            SyncHandlerStatus resultStatus = SyncHandlerStatus.OK;
            // Captured before the query and returned as LastChange whatever the final status is.
            DateTime syncStart = DateTime.Now;
            SCImpExpNET.CSCAssignment Assignment_SC = null;


            try
            {

                // IDRef holds the order number and IDRef2 the employee number of each history row.
                // The aliases are the column names read from each DataRow below.
                string sqlOrder = "select IDRef uni_ordrenr,IDRef2 EmployeeNo from t..SpeedycraftRegistryHistory srh where TypeRef=";
                // The correlated COUNT keeps a history row only when no participant row matches
                // both its order and its employee. For example, order 100 with employee 7 is
                // returned once participant (100, 7) is gone. The type is appended as an integer.
                string sql = sqlOrder + (int)RegistryHistoryTypes.OrderParticipant + " and (select count(0) from t..sc_Participants where uni_ordrenr = srh.IDRef and EmployeeNo = srh.IDRef2 ) = 0 ";

                // A null table is treated as a failed query and gives status Error. An empty table
                // skips all work and leaves status OK.
                DataTable resultTable = sm.Connection.ExecuteDataTable(sql);
                if (resultTable != null)
                {
                    if (resultTable.Rows.Count > 0)
                    {

                        OnMessage("Håndtering av ikke eksisterende Ordre deltagere registre startet.");
                        sm.log.Debug("Håndtering av ikke eksisterende Ordre deltagere registre startet.");
                        // One assignment object is reused for every row and closed once, in the
                        // finally below.
                        Assignment_SC = sm.objSCImpExp.CreateAssignmentObject();

                        //Opprett klasse for oppdatering av history tabellen
                        var regHelper = new RegistryHistoryHelpLib(sm.Connection);

                        int progressCounter = 0;
                        int progressMax = resultTable.Rows.Count;
                        foreach (DataRow row in resultTable.Rows)
                        {
                            progressCounter++;
                            bool bSuccess = false;
                            ErrStr = "";
                            // Single quotes in the order number are doubled so the value stays one
                            // literal inside the filter; A'1 becomes A''1.
                            OK = Assignment_SC.Open("AssignmentIDExt='" + row["uni_ordrenr"].ToString().Replace("'", "''") + "'", "");
                            // When Open fails, ParticipantRemove is skipped and the row is
                            // reported with this text.
                            if (!OK)
                                ErrStr += "Crash on open order!";
                            if (OK)
                            {
                                int errCode = Assignment_SC.ParticipantRemove(row["EmployeeNo"].ToString());
                                // 0 means the employee was removed. 1 means the employee was never
                                // a participant, which still counts as success so the stale
                                // registry entry is cleared. -1, -2, -3 and any other code are
                                // failures.
                                switch (errCode)
                                {
                                    case 1:
                                        ErrStr = "Failed remove. Employee was never a participant!";
                                        OK = true;
                                        break;
                                    case 0:
                                        OK = true;
                                        break;
                                    case -1:
                                        ErrStr = "Failed remove. Employee has no mobile device!";
                                        OK = false;
                                        break;
                                    case -2:
                                        ErrStr = "Failed remove. Employee not found!";
                                        OK = false;
                                        break;
                                    case -3:
                                        ErrStr = "Failed remove. More than one Employee with that External ID!";
                                        OK = false;
                                        break;
                                    default:
                                        ErrStr = "Failed remove. Unhandled exception.!";
                                        OK = false;
                                        break;
                                }
                                
                            }

                            // A failure is written to both OnMessage and the error log. The
                            // registry entry is kept, so the same pair is selected again on the
                            // next run.
                            if (!OK)
                            {
                                OnMessage("Prosesserer feilet. Ordre " + row["uni_ordrenr"].ToString() + " deltagere " + row["EmployeeNo"].ToString() + " ERROR: " + ErrStr);
                                sm.log.Error("Prosesserer feilet. Ordre " + row["uni_ordrenr"].ToString() + " deltagere " + row["EmployeeNo"].ToString() + " ERROR: " + ErrStr);
                            }
                            else
                                bSuccess = true;

                            if (bSuccess)
                            {
                                // DeleteRegistryHistoryItem2 removes the entry by both keys. An
                                // empty return or a non-blank ErrorMessage is treated as failure
                                // and reported with the helper's message.
                                if (
                                            regHelper.DeleteRegistryHistoryItem2(
                                                row["uni_ordrenr"].ToString(),
                                                row["EmployeeNo"].ToString(),
                                                (int)RegistryHistoryTypes.OrderParticipant) == "" ||
                                            regHelper.ErrorMessage.Trim() != ""
                                        )
                                {
                                    OnMessage("Håndtering feilet: " + regHelper.ErrorMessage);
                                    sm.log.Error("Håndtering feilet: " + regHelper.ErrorMessage);
                                }
                                else
                                {
                                    OnMessage("Håndtering ordre " + row["uni_ordrenr"].ToString() + " deltagere " + row["EmployeeNo"].ToString() + " - OK");
                                    sm.log.Debug("Håndtering ordre " + row["uni_ordrenr"].ToString() + " deltagere " + row["EmployeeNo"].ToString() + " - OK");
                                }
                            }
                            // Progress is reported after every row, whatever its outcome.
                            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, progressCounter, progressMax, "Ordre deltagere")));
                        }

                        OnMessage("Håndtering av ikke eksisterende Ordre deltagere ferdig.");
                        sm.log.Debug("Håndtering av ikke eksisterende Ordre deltagere ferdig.");
                    }
                } else
                {
                    resultStatus = SyncHandlerStatus.Error;
                    statusDescription = "Error on execute sql!";
                    OnMessage("Error on execute sql!");
                    sm.log.Error("Error on execute sql!");
                }
            }
            catch (Exception ex)
            {
                // Only the exception's Message goes into StatusDescription, while the full text
                // goes to OnMessage and the fatal log. Setting the manager's flag marks every
                // handler as disabled for this session.
                resultStatus = SyncHandlerStatus.Fatal;
                statusDescription = ex.Message;
                OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());
                //---Kill
                sm.DisableAllHandlersinThisSession = true;
                //---Kill
            }
            finally
            {
                // Closed after the loop or after an exception alike.
                if (Assignment_SC != null) Assignment_SC.Close();
            }

            // LastChange is syncStart for OK, Error and Fatal alike.
            return new SyncRegisterResult
            {
                Status = resultStatus,
                StatusDescription = statusDescription,
                RecordResults = recordResults,
                LastChange = syncStart
            };
        }
    }
}
