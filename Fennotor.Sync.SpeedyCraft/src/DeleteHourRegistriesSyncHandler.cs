/*
 * Deletes from SpeedyCraft the hour registrations (assignment services) whose history entry points
 * to an ID missing from ty..TransMain. Two guards run first: hour export must be enabled in
 * SyncConnectionInfo, and CheckYearEndingAndCompleting must answer OK. If either fails, the
 * handler returns at once with args.LastChange unchanged. For each orphaned ID, the
 * CSCAssignmentService object is opened and the employee, assignment, service, date, quantity and
 * comment are read before Delete. An MSLog info entry then records those values together with any
 * delete error. On success the history entry is removed; failures are logged and the loop
 * continues, and an exception disables the other handlers for the session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Fennotor.Interop.UniV3.UserConnections;
using SCImpExpNET;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Sync.SpeedyCraft.History;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Declares no members beyond those of ISyncHandler.
    /// </summary>
    interface IDeleteHourRegistriesSyncHandler : ISyncHandler
    {
    }

    /// <summary>
    /// SyncHandler for deleting hour SpeedyCraft histories, where hour not exsit
    /// </summary>
    internal class DeleteHourRegistriesSyncHandler : SyncHandler, IDeleteHourRegistriesSyncHandler
    {
        #region Properties
        /// <summary>
        /// Sync type constant. This value is unique for every sync handler.
        /// </summary>
        public new const int MyType = 50260;
        /// <summary>
        /// Override returning 50260 regardless of the reference type used to read it.
        /// </summary>
        public override int Type
        {
            get { return MyType; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="syncManager">Reference to parent SyncManager object</param>
        public DeleteHourRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "DeleteHourRegistriesSync";
            DisplayName = "Timer - Behandling av slettet data i Uni";
            Description = "Timer - Behandling av slettet data i Uni";
        }
        #endregion

        #region Overrides
        /// <summary>
        /// SyncHandler specific method for registry synchronizing
        /// </summary>
        /// <param name="args">Synchronization arguments for started registry synchronization.</param>
        /// <returns>Returns a registry syncronize result as SyncRegisterResult.</returns>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            //Get syncmanager with syncconnectioninfo
            SpeedyCraftSyncManager _SyncManager = this.SyncManager as SpeedyCraftSyncManager;

            // A disabled export is not an error: the result is Ok with an empty record list, and
            // LastChange keeps args.LastChange instead of the current time.
            if (!_SyncManager.SyncConnectionInfo.ExportHoursToSC)
            {
                OnMessage("Håndtering av ikke eksisterende timer registre har stoppet! Grunnet: ikke aktivert");
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.Ok,
                    StatusDescription = "Håndtering av ikke eksisterende timer registre har stoppet! Grunnet: ikke aktivert",
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = args.LastChange
                };
            }



            //Placeholder for SyncRecordResult
            List<SyncRecordResult> _records = new List<SyncRecordResult>();
            String _statusDescription = "";
            //Find Sync Status
            SyncHandlerStatus syncStatus = SyncHandlerStatus.Ok;
            //Get Start Time
            DateTime _logLastChange = System.DateTime.Now;
            // Declared before the try so finally can close it; it stays null, and nothing is
            // closed, when no orphaned hours are found or a guard returns early.
            CSCAssignmentService myObjAssService = null;


            SystemHelpLib mySysHelpLib = new SystemHelpLib(this.SyncManager.Connection);

            String myRes = "";
            // Any answer other than OK, ignoring surrounding whitespace, stops the handler with
            // Error and that text as description. The check runs before the try, so an exception
            // here is not caught by this method.
            myRes = mySysHelpLib.CheckYearEndingAndCompleting();
            if (myRes.Trim() != "OK")
            {
                OnMessage("Handler har stoppet! Grunnet: " + myRes);
                List<SyncRecordResult> records = new List<SyncRecordResult>();
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.Error,
                    StatusDescription = myRes,
                    RecordResults = records,
                    LastChange = args.LastChange
                };
            }


            try
            {

                String _sqlRegHistory = "";
                // History rows of type Hour whose IDRef has no TransMain row with the same ID,
                // aliased ID for the loop.
                _sqlRegHistory += " select IDRef as ID from t..SpeedycraftRegistryHistory srh ";
                _sqlRegHistory += " left join ty..TransMain tm on tm.ID = srh.IDRef ";
                _sqlRegHistory += " where tm.ID is null and TypeRef=" + (int)RegistryHistoryTypes.Hour;


                DataTable myRegHistoryDataTable = _SyncManager.Connection.ExecuteDataTable(_sqlRegHistory);
                // A null table or zero rows skips the loop and returns Ok with the current time as
                // LastChange.
                if ((myRegHistoryDataTable != null) && (myRegHistoryDataTable.Rows.Count > 0))
                {

                    //Write to Log if cellback exists
                    OnMessage("Håndtering av ikke eksisterende timer registre startet.");

                    myObjAssService = _SyncManager.objSCImpExp.CreateAssignmentServiceObject();
                    RegistryHistoryHelpLib myRegistryHistoryLib = new RegistryHistoryHelpLib(_SyncManager.Connection);

                    Boolean _Result = false;
                    String _deleteResultMessage = "";
                    // Output buffers for the Get...IDExt calls; they are reset per row below so
                    // that a lookup which leaves them untouched cannot reuse the previous hour's
                    // values in the log entry.
                    String myEmployeeIDExt = "";
                    String myAssignmentIDExt = "";
                    String myServiceIDExt = "";
                    String myServiceDateString = "";
                    Int32 myRecordIndex = 0;
                    Int32 myCount = myRegHistoryDataTable.Rows.Count;
                    foreach (DataRow dr in myRegHistoryDataTable.Rows)
                    {
                        myRecordIndex++;

                        _deleteResultMessage = "";
                        myEmployeeIDExt = "";
                        myAssignmentIDExt = "";
                        myServiceIDExt = "";
                        myServiceDateString = "";

                        String myAssignmentHoursID = dr["ID"].ToString();

                        // Single quotes in the ID are doubled for the quoted filter, so O'1
                        // becomes 'O''1'.
                        _Result = myObjAssService.Open("AssignmentServiceIDExt='" + myAssignmentHoursID.Replace("'", "''") + "'", "");
                        // Open OK or Not
                        if (!_Result)
                        {
                            // A failed Open skips the delete and the log entry and keeps the
                            // history entry for a later run.
                            _deleteResultMessage = "Failed open tblAssignmentService table!";
                        }
                        // Open OK and record found
                        else if (myObjAssService.Count > 0)
                        {
                                // The values are read before Delete because the log entry below
                                // needs them after the record is deleted; the date is formatted as
                                // day.month.four-digit year.
                                myObjAssService.GetAssignmentIDExt(ref myAssignmentIDExt);
                                myObjAssService.GetEmployeeIDExt(ref myEmployeeIDExt);
                                myObjAssService.GetServiceIDExt(ref myServiceIDExt);
                                myObjAssService.GetServiceDateString(ref myServiceDateString, "dd.MM.yyyy");
                                

                                String myAmount = myObjAssService.Quantity.ToString();
                                String myComment = myObjAssService.ServiceComment;
                                

                                Int32 myDelResult = myObjAssService.Delete();


                                // Only 0 and -1 succeed. No hide fallback exists here, and -9 and
                                // every other code fail with the same message.
                                switch (myDelResult)
                                {
                                    case 0:
                                        _Result = true;
                                        break;
                                    case -1:
                                        OnMessage("INFO: The hour " + myAssignmentHoursID + " is on a device. SpeedyCraft will try to delete the hour from all devices first.");
                                        _Result = true;
                                        break;
                                    case -9:
                                        _deleteResultMessage = "Failed remove. Unknown error occurred!";
                                        _Result = false;
                                        break;
                                    default:
                                        _deleteResultMessage = "Failed remove. Unknown error occurred!";
                                        _Result = false;
                                        break;
                                }



                            //Log to Uni infotavle
                            MSLogEntry log = new MSLogEntry();
                            // This log entry is written for every hour found, whether or not
                            // Delete succeeded; a failure shows only as the Error= part of the
                            // description, which is empty on success.
                            log.ExValue1 = HelpFunctions.StringToInt(myEmployeeIDExt);
                            log.ExValue2 = HelpFunctions.StringToInt(myAssignmentIDExt);
                            log.ExValue3 = HelpFunctions.StringToDecimal(myAmount);
                            log.ExValue4 = myAssignmentHoursID;
                            log.Description = "ExValue1=EmployeeNr,ExValue2=OrderNr,ExValue3=Amount,ExValue4=TransMainID:ActivityID=" + myServiceIDExt + ",Date=" + myServiceDateString + ",Comment=" + myComment + ",Error=" + _deleteResultMessage;
                            _SyncManager.objMSLog.Write(MSLogType.Info, (int)RegistryHistoryTypes.Hour, (int)MSActionTypeEnum.Insert, "Hour deleted in SpeedyCraft", log, false);

                        }

                        // When Open succeeded but found no hour, _Result is still true, so the
                        // history entry is removed without any MSLog entry being written.
                        if (_Result == true)
                        {
                            // Failure means a blank return or a non-blank ErrorMessage; dr["ID"]
                            // is the same value as myAssignmentHoursID.
                            if (myRegistryHistoryLib.DeleteRegistryHistoryItem(dr["ID"].ToString(), (int)RegistryHistoryTypes.Hour) == "" || myRegistryHistoryLib.ErrorMessage.Trim() != "")
                            {
                                _deleteResultMessage = myRegistryHistoryLib.ErrorMessage;
                                _Result = false;
                            }
                        }

                        //Log to log file
                        if (_Result == false)
                        {

                            //Log to log file
                            OnMessage("Håndtering ID: " + myAssignmentHoursID + " feilet: " + _deleteResultMessage);
                            _SyncManager.log.Error("Håndtering ID: " + myAssignmentHoursID + " feilet: " + _deleteResultMessage);
                        }
                        else
                        {
                            OnMessage("Håndtering ID: " + myAssignmentHoursID + " - OK");
                        }

                        this.OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, myRecordIndex, myCount, "Håndtering timer")));
                        // Runs after every row, including rows where Open failed or found nothing,
                        // before the next Open.
                        myObjAssService.Clear();

                    }

                    OnMessage("Håndtering av ikke eksisterende timer ferdig.");

                }
            }
            catch (Exception e)
            {
                // An exception from any row ends the loop; hours already handled keep their
                // outcome, and the remaining orphans wait for a later run.
                syncStatus = SyncHandlerStatus.Error;
                _statusDescription = e.Message;
                this.OnMessage(e.ToString());
                _SyncManager.log.Fatal(e.ToString());

                // Stop all other handlers
                _SyncManager.DisableAllHandlersinThisSession = true;
            }
            finally
            {
                // Closed after the loop or after an exception alike.
                if (myObjAssService != null) myObjAssService.Close();
            }

            //Return result
            return new SyncRegisterResult
            {
                Status = syncStatus,
                StatusDescription = _statusDescription,
                RecordResults = _records,
                LastChange = _logLastChange
            };



        }
        #endregion


    }
}
