/*
 * Moves flagged SpeedyCraft hour registrations into Uni's t..Import_TransMain table, one row per
 * AssignmentService record. DoSync opens services with UpdateInfoExt 2. Before the loop it calls
 * NormalizeHourId, so that ty..TransMain's highest ID is not below the largest numeric
 * AssignmentServiceIDExt. For each service whose order already has a numeric external id, it
 * checks for an earlier import by ImportExternalID. It then opens one transaction, inserts a row
 * to get its identity and fills that row through SaveOneTransMainRow. The service's flag is reset
 * to 0 only after a commit or when the row already existed, so failed records match the filter
 * again on a later run.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SCImpExpNET;


namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Marker interface with no members of its own; it only ties the hour download handler to the
    /// ISyncHandler contract.
    /// </summary>
    interface IDownloadHourRegistriesSyncHandler : ISyncHandler
    {
    }

    class DownloadHourRegistriesSyncHandler : SyncHandler, IDownloadHourRegistriesSyncHandler
    {
        /// <summary>
        /// Hides the base class's MyType; Type returns 50330 for this handler.
        /// </summary>
        public new const int MyType = 50330;
        public override int Type => MyType;
        /// <summary>
        /// Passes the manager to the base constructor; DoSync reads it back through SyncManager as
        /// a SpeedyCraftSyncManager.
        /// </summary>
        public DownloadHourRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            this.Name = "DownloadHourRegistriesSync";
            this.DisplayName = "Timer - Nedlastning";
            this.Description = "Timer - Nedlastning";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager sm = this.SyncManager as SpeedyCraftSyncManager;
            var recordResults = new List<SyncRecordResult>();
            string resultMessages = "";
            SyncHandlerStatus result = SyncHandlerStatus.Success;
            System.DateTime lastChange = DateTime.Now;
            try
            {
                CSCAssignmentService oSCImpExpAssignmentService = sm.objSCImpExp.CreateAssignmentServiceObject();
                // Used only by NormalizeHourId to run a free SQL query against SpeedyCraft.
                CSCGeneric oSCImpExpGeneric = sm.objSCImpExp.CreateGenericObject();

                // Only UpdateInfoExt 2 is selected here, whereas the attachment and customer
                // handlers also take 1.
                bool opened = oSCImpExpAssignmentService.Open($"UpdateInfoExt='2'", "");
                if (!opened)
                {
                    OnMessage("Error on open tblAssignment table!");
                    sm.log.Error($"Error on open tblAssignment table!");
                }
                if (opened && ((CSCBase)oSCImpExpAssignmentService).Count > 0)
                {
                    // Runs once per run and only when records exist. If it returns false, the next
                    // condition fails and no hour is downloaded, while the status stays Success.
                    opened = NormalizeHourId(oSCImpExpGeneric, sm);
                }
                if (opened && ((CSCBase)oSCImpExpAssignmentService).Count > 0)
                {
                    OnMessage("Nedlasting timer startet.");

                    // Declared once outside the loop and reassigned for each record; exFejlAdgang
                    // is reset at the start of each one.
                    string exFejlAdgang;
                    int exAssignmentServiceID;
                    int exOrderIDInt;
                    string exHoursDescription;
                    DateTime exServiceDate;
                    float exHours;
                    string exTypeOfService;
                    int iRecordNumber = 0;
                    int iTotalRecordCount = ((CSCBase)oSCImpExpAssignmentService).Count;
                    if (((CSCBase)oSCImpExpAssignmentService).MoveFirst())
                    {
                        do
                        {
                            iRecordNumber++;
                            string exOrderIDStr = "";
                            string exEmployeeID = "";

                            #region Importer fra AssignmentService
                            exFejlAdgang = "";
                            bool transactionStarted = false;

                            exAssignmentServiceID = oSCImpExpAssignmentService.AssignmentServiceID;
                            oSCImpExpAssignmentService.GetAssignmentIDExt(ref exOrderIDStr);
                            // The hour needs its order's external id as an int. An empty or
                            // non-numeric id is skipped with a debug message and keeps its flag;
                            // "4711" passes.
                            if (!int.TryParse(exOrderIDStr, out exOrderIDInt))
                            {
                                OnMessage("Ordre " + oSCImpExpAssignmentService.AssignmentID.ToString() + "  er ikke synkroniser ennå. Nedlasting timer: " + exAssignmentServiceID.ToString() + " for import hoppet");
                                sm.log.Debug($"Ordre " + oSCImpExpAssignmentService.AssignmentID.ToString() + " er ikke synkroniser ennå. Nedlasting timer: " + exAssignmentServiceID.ToString() + " for import hoppet");
                                // `continue` jumps to the MoveNext condition; no progress is
                                // reported for the skipped record.
                                continue;
                            }

                            string exHoursDescriptionCode = "";
                            oSCImpExpAssignmentService.GetServiceIDExt(ref exHoursDescriptionCode);
                            oSCImpExpAssignmentService.GetEmployeeIDExt(ref exEmployeeID);
                            exHoursDescription = oSCImpExpAssignmentService.ServiceComment;
                            // The time of day is dropped from the service date; start and end
                            // times are read separately below.
                            exServiceDate = oSCImpExpAssignmentService.ServiceDate.Date;
                            exHours = oSCImpExpAssignmentService.Quantity;
                            exTypeOfService = oSCImpExpAssignmentService.AssignmentServiceIDExt;


                            #region download
                            // Remarks longer than 255 characters are cut to their first 255 before
                            // they are stored.
                            if (exHoursDescription.Length > 255)
                            {
                                exHoursDescription = exHoursDescription.Substring(0, 255);
                            }
                            // Counts earlier import rows for agent 800 with this ImportExternalID,
                            // where a null ImportExternalID compares as 0. If one exists, no row
                            // is written, but the record still counts as success, so its flag is
                            // cleared.
                            var importExternalIDExist = sm.Connection.GetSQL<int>($"select COUNT(*) it from t..Import_TransMain where ImportAgentRef=800 and ISNULL(ImportExternalID,0) = {exAssignmentServiceID}") > 0;
                            // The dictionary keys are the Import_TransMain column names that
                            // SaveOneTransMainRow writes. Amount is the float quantity turned into
                            // a string and passed to HelpFunctions.StringToDecimal.
                            if (!importExternalIDExist)
                            {
                                //data
                                Dictionary<string, object> TransMainData = new Dictionary<string, object> {
                                    { "EditDate", DateTime.Now },
                                    { "Status", 0 },
                                    { "ImportExternalID", exAssignmentServiceID },
                                    { "Date", exServiceDate },
                                    { "Amount", HelpFunctions.StringToDecimal(exHours.ToString()) },
                                    { "OrderRef", exOrderIDStr },
                                    { "EmployeeRef", exEmployeeID },
                                    { "HourActivityRef", exHoursDescriptionCode },
                                    { "Remark", exHoursDescription }};
                                // FromTime and ToTime are added only when the text parses as a
                                // DateTime. An empty or unparsable value leaves that column out of
                                // the UPDATE entirely.
                                if (DateTime.TryParse(oSCImpExpAssignmentService.ServiceStartTime, out DateTime tDateStart))
                                {
                                    TransMainData.Add("FromTime", tDateStart);
                                }
                                if (DateTime.TryParse(oSCImpExpAssignmentService.ServiceEndTime, out DateTime tDateEnd))
                                {
                                    TransMainData.Add("ToTime", tDateEnd);
                                }
                                // The insert of a new row and the update of its columns share one
                                // transaction, so a failed update also rolls back the inserted
                                // row. transactionStarted is true from here to the end of this
                                // record.
                                sm.Connection.BeginTransaction();
                                transactionStarted = true;

                                try
                                {
                                    //transaction start 
                                    int _xid = sm.Connection.GetSQLDefault<int>(
                                        $@"DECLARE @XID INT; INSERT INTO t..Import_TransMain(ImportAgentRef,AdmUserRef,RegDate) VALUES ({800},{sm.Connection.UniUserID},GETDATE()); SET @XID = SCOPE_IDENTITY(); SELECT @XID it ", -1);
                                    // The insert returns the new identity through SCOPE_IDENTITY,
                                    // with -1 as the default value. A non-positive result means no
                                    // usable row and leads to rollback.
                                    if (_xid > 0)
                                    {
                                        // SaveOneTransMainRow returns the id on success and 0 or
                                        // -1 otherwise; any value at or below 0 rolls back.
                                        if (SaveOneTransMainRow(_xid, TransMainData) <= 0)
                                        {
                                            if (transactionStarted) { sm.Connection.RollbackTransaction(); }
                                            exFejlAdgang = "Failed insert record to t..Import_TransMain!";
                                            opened = false;
                                        }
                                        else
                                        {
                                            if (transactionStarted) { sm.Connection.CommitTransaction(); }
                                            opened = true;
                                        }
                                    }
                                    else
                                    {
                                        if (transactionStarted) { sm.Connection.RollbackTransaction(); }
                                        exFejlAdgang = "Failed insert ID to t..Import_TransMain!";
                                        opened = false;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Keeps the exception text and rolls back. The record stays
                                    // flagged, and the loop carries on with the next one.
                                    exFejlAdgang += ex.Message;
                                    if (transactionStarted) { sm.Connection.RollbackTransaction(); }
                                    opened = false;
                                }
                                //transaction end
                            }
                            else
                            {
                                OnMessage($"Hour record already is imported, skipping it! AssignmentServiceID: {exAssignmentServiceID}");
                                // An already imported hour is not written again but is still
                                // treated as success, so its flag gets cleared below.
                                opened = true;
                            }

                            if (opened)
                            {
                                //Status OK
                                oSCImpExpAssignmentService.UpdateInfoExt = 0;
                                // The flag is cleared only after a commit or a duplicate. If this
                                // Save fails, the row stays committed in Uni while the service
                                // stays flagged, and the duplicate check skips the insert on the
                                // next run.
                                opened = oSCImpExpAssignmentService.Save();
                                if (!opened)
                                {
                                    exFejlAdgang = "Failed save AssignmentService!";
                                }
                            }

                            if (!opened)
                            {
                                OnMessage("Timer " + exAssignmentServiceID.ToString() + " nedlastet for import feilet. Error: " + exFejlAdgang);
                                sm.log.Error($"Timer " + exAssignmentServiceID.ToString() + " nedlastet for import feilet. Error: " + exFejlAdgang);
                            }
                            else
                            {
                                OnMessage("Timer " + exAssignmentServiceID.ToString() + " nedlastet for import ok");
                                sm.log.Debug($"Timer " + exAssignmentServiceID.ToString() + " nedlastet for import ok");
                            }

                            // Reports progress for every record that reaches the end of the loop
                            // body.
                            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, iRecordNumber, iTotalRecordCount, "Timer")));
                        } while (((CSCBase)oSCImpExpAssignmentService).MoveNext());
                    }
                    OnMessage("Nedlasting timer registre ferdig.");
                }
                #endregion
                ((CSCBase)oSCImpExpAssignmentService).Close();
            }
            catch (System.Exception ex)
            {
                // An exception ends the loop as AbortedByError and sets
                // DisableAllHandlersinThisSession; the service object is then not closed.
                result = SyncHandlerStatus.AbortedByError;
                resultMessages = ex.Message;
                OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());
                sm.DisableAllHandlersinThisSession = true;
            }
            #endregion

            // recordResults stays empty; lastChange is the time taken at the start of this run.
            return new SyncRegisterResult()
            {
                Status = result,
                StatusDescription = resultMessages,
                RecordResults = recordResults,
                LastChange = lastChange
            };
        }
        private int SaveOneTransMainRow(int ImportTransMainID, IDictionary<string, object> fields)
        {
            string tableName = "t..Import_TransMain";
            string tablePK = "ID";
            SpeedyCraftSyncManager sm = this.SyncManager as SpeedyCraftSyncManager;
            int RetID = -1;
            // These guards return 0 before any SQL runs; the caller treats 0 like -1, as failure.
            if (fields == null || fields.Count <= 0) { return 0; }
            if (ImportTransMainID <= 0) { return 0; }
            RetID = ImportTransMainID;

            Dictionary<string, object> fieldParams = new Dictionary<string, object>();
            List<string> uvalues = new List<string>();
            foreach (KeyValuePair<string, object> item in fields)
            {
                var parname = $"@_F{item.Key}";
                uvalues.Add($"{item.Key} = {parname}");
                fieldParams.Add(parname, item.Value);
            }

            StringBuilder query = new StringBuilder();
            // String.Format fills {0} with the table, {1} with the key column and {2} with the SET
            // list, so the index order differs from the order of appearance.
            query.AppendLine("UPDATE {0} SET {2} WHERE {1} = @ID");
            var sql = String.Format(query.ToString(), tableName, tablePK, String.Join(", ", uvalues));

            using (SqlCommand cmd = sm.Connection.GetCommand(sql, System.Data.CommandType.Text))
            {
                cmd.Parameters.AddWithValue("@ID", RetID);
                foreach (var item in fieldParams)
                {
                    // AddWithValue takes the SQL type from each value's .NET type, such as
                    // DateTime, int or string from DoSync.
                    cmd.Parameters.AddWithValue(item.Key, item.Value);
                }
                var val = cmd.ExecuteNonQuery();
                // ExecuteNonQuery gives the affected row count; the id is returned only when at
                // least one row changed, else -1.
                if (val > 0)
                {
                    return RetID;
                }
            }
            return -1;
        }

        /// <summary>
        /// Ensures ty..TransMain's largest ID is at least the largest numeric
        /// AssignmentServiceIDExt in SpeedyCraft. It reads both maxima and, when SpeedyCraft's is
        /// larger, inserts one ty..TransMain row with exactly that ID. It returns true when no
        /// change is needed or the insert added a row, and false when the query or the insert
        /// fails, which makes DoSync skip the download.
        /// </summary>
        private bool NormalizeHourId(CSCGeneric oSCImpExpGeneric, SpeedyCraftSyncManager sm)
        {
            bool ok = false;
            // ISNUMERIC drops non-numeric external ids; with none left, the outer ISNULL yields 0.
            if (!oSCImpExpGeneric.Open(
                $"SELECT ISNULL((SELECT MAX(cast(isnull(AssignmentServiceIDExt,0) as integer)) FROM tblAssignmentService WHERE ISNUMERIC(AssignmentServiceIDExt) = 1),0) as MAXID "
                ))
            {
                OnMessage("Failed get Max AssignmentServiceIDExt!");
                sm.log.Error($"Failed get Max AssignmentServiceIDExt!");
            }
            else
            {
                // A null MAXID also becomes 0.
                int maxAssignmentServiceIdSC = (int?)oSCImpExpGeneric.GetField("MAXID") ?? 0;
                // Uses 0 as the default, the same floor as the SpeedyCraft side, so two empty
                // sources compare equal and need no insert.
                int maxTransMainIdUni = sm.Connection.GetSQLDefault<int>("SELECT MAX(ID) FROM ty..TransMain", 0);

                if (maxAssignmentServiceIdSC > maxTransMainIdUni)
                {
                    // Inserts one row with the SpeedyCraft maximum as id, e.g. 500 to 950, so the
                    // Uni id is no longer below it.
                    ok = sm.Connection.Execute($"INSERT INTO ty..TransMain (ID) VALUES ({maxAssignmentServiceIdSC})") > 0;
                    if (!ok)
                    {
                        OnMessage("Biggest ty..TransMain.ID " + maxTransMainIdUni.ToString() + " is smaller than biggest AssignmentServiceIDExt " + maxAssignmentServiceIdSC.ToString() + ". Download of hours will be skipped.");
                        sm.log.Error($"Biggest ty..TransMain.ID " + maxTransMainIdUni.ToString() + " is smaller than biggest AssignmentServiceIDExt " + maxAssignmentServiceIdSC.ToString() + ". Download of hours will be skipped.");
                    }
                }
                else
                {
                    // An equal or larger Uni maximum needs no change; for example, 950 in Uni
                    // against 500 in SpeedyCraft returns true at once.
                    ok = true;
                }
            }
            return ok;
        }
    }
}
