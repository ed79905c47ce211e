/*
 * Cleans up SpeedyCraft employees whose registry history entry matches no EmployeeNumber in
 * c..tl_Employee. For each orphaned ID, the CSCEmployee object is opened by EmployeeIDExt, marked
 * hidden and saved, and then Delete is tried. When the delete is refused because the employee is
 * still referenced, the hidden state is kept as the outcome. Successful records lose their history
 * entry through RegistryHistoryHelpLib and get an MSLog info entry, while failures are logged and
 * the loop continues. An exception sets Error and disables the other handlers for the session; the
 * employee object is closed in finally either way.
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
    interface IDeleteEmployeeRegistriesSyncHandler : ISyncHandler
    {
    }

    /// <summary>
    /// SyncHandler for deleting employee SpeedyCraft histories, where employee not exsit
    /// </summary>
    internal class DeleteEmployeeRegistriesSyncHandler : SyncHandler, IDeleteEmployeeRegistriesSyncHandler
    {
        #region Properties
        /// <summary>
        /// Sync type constant. This value is unique for every sync handler.
        /// </summary>
        public new const int MyType = 50040;
        /// <summary>
        /// Override returning 50040, so the code is the same whether read through this class or
        /// through SyncHandler.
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
        public DeleteEmployeeRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "DeleteEmployeeRegistriesSync";
            DisplayName = "Ansatte - Behandling av slettet data i Uni";
            Description = "Ansatte - Behandling av slettet data i Uni";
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
            //Placeholder for SyncRecordResult
            List<SyncRecordResult> _records = new List<SyncRecordResult>();
            String _statusDescription = "";
            //Find Sync Status
            SyncHandlerStatus syncStatus = SyncHandlerStatus.Ok;
            //Get Start Time
            DateTime _logLastChange = System.DateTime.Now;
            // Declared before the try so finally can close it; it stays null, and no Close is
            // made, when no orphaned rows exist.
            CSCEmployee myObjEmp = null;


            try
            {

                String _sqlRegHistory = "";
                // Selects history rows of type Employee whose IDRef matches no EmployeeNumber,
                // aliased EmployeeNumber so the loop reads it by that name.
                _sqlRegHistory += @"  select IDRef as EmployeeNumber from t..SpeedycraftRegistryHistory srh " +
                                   @" left join c..tl_Employee emp on emp.EmployeeNumber = srh.IDRef " +
                                   @" where emp.EmployeeNumber is null and TypeRef="+(int)RegistryHistoryTypes.Employee;
                DataTable myRegHistoryDataTable = _SyncManager.Connection.ExecuteDataTable(_sqlRegHistory);
                // A null table or zero rows skips the loop and its messages, and the handler
                // returns Ok.
                if ((myRegHistoryDataTable != null) && (myRegHistoryDataTable.Rows.Count > 0))
                {

                    //Write to Log if cellback exists
                    OnMessage("Håndtering av ikke eksisterende Ansatt registre startet.");

                    myObjEmp = _SyncManager.objSCImpExp.CreateEmployeeObject();
                    RegistryHistoryHelpLib myRegistryHistoryLib = new RegistryHistoryHelpLib(_SyncManager.Connection);
                    
                    Boolean _Result = false;
                    // Shared across rows and reset at the start of each iteration, so a message
                    // from one employee never carries over into the next one's log line.
                    String _deleteResultMessage = "";
                    Int32 myRecordIndex = 0;
                    Int32 myCount = myRegHistoryDataTable.Rows.Count;
                    foreach (DataRow dr in myRegHistoryDataTable.Rows)
                    {
                        myRecordIndex++;

                        _deleteResultMessage = "";
                        String _EmployeeExternalID = dr["EmployeeNumber"].ToString();

                        // Single quotes in the ID are doubled before it goes into the quoted
                        // filter, so O'1 becomes 'O''1'.
                        _Result = myObjEmp.Open("EmployeeIDExt='" + _EmployeeExternalID.Replace("'", "''") + "'", "");
                        if (!_Result)
                        {
                            _deleteResultMessage = "Failed open tblEmployee table!";
                        }

                        // A failed Open skips both save and delete and keeps the history entry. A
                        // successful Open that finds no employee leaves _Result true, so the
                        // history entry is removed without touching SpeedyCraft.
                        if (_Result == true && myObjEmp.Count > 0)
                        {
                            // The hide is saved before Delete is attempted, so it is already
                            // stored when Delete answers with one of the reference codes.
                            myObjEmp.ShowRecord = false;
                            _Result = myObjEmp.Save();
                            if (!_Result)
                                _deleteResultMessage = "Failed close employee!";

                            // When the delete goes through (0, -1) the switch below replaces the
                            // save result, so a failed save alone does not keep the history entry.
                            Int32 myDelResult = myObjEmp.Delete();
                            Boolean myHideRecord = false;

                            // 0 succeeds, and -1 also succeeds after an info message. -10 through
                            // -16 mean the employee is still referenced (as EmployeeInCharge,
                            // OfficeClerk, or on assignment products, services, orders or order
                            // items) and lead to hiding. -9 and all other codes fail.
                            switch (myDelResult)
                            {
                                case 0:
                                    _Result = true;
                                    break;
                                case -1:
                                    OnMessage("INFO: The employee " + _EmployeeExternalID + " is on a device. SpeedyCraft will try to delete the employee from all devices first.");
                                    _Result = true;
                                    break;
                                case -9:
                                    _deleteResultMessage = "Failed remove. Unknown error occurred.";
                                    _Result = false;
                                    break;
                                // For the reference codes, _Result keeps the value from Save; with
                                // Save true and Delete returning -12, the outcome depends only on
                                // the ShowRecord read-back below.
                                case -10:
                                    _deleteResultMessage = "Failed remove. Employee used in an assignment as EmployeeInCharge.";
                                    myHideRecord = true;
                                    break;
                                case -11:
                                    _deleteResultMessage = "Failed remove. Employee used in an assignment as OfficeClerk.";
                                    myHideRecord = true;
                                    break;
                                case -12:
                                    _deleteResultMessage = "Failed remove. Employee used in an AssignmentProduct.";
                                    myHideRecord = true;
                                    break;
                                case -13:
                                    _deleteResultMessage = "Failed remove. Employee used in an AssignmentService.";
                                    myHideRecord = true;
                                    break;
                                case -14:
                                    _deleteResultMessage = "Failed remove. Employee used in an Order.";
                                    myHideRecord = true;
                                    break;
                                case -15:
                                    _deleteResultMessage = "Failed remove. Employee used in an OrderItem.";
                                    myHideRecord = true;
                                    break;
                                case -16:
                                    _deleteResultMessage = "Failed remove. Employee used in an AssignmentProduct.";
                                    myHideRecord = true;
                                    break;
                                default:
                                    _deleteResultMessage = "Failed remove. Unhandled exception!";
                                    _Result = false;
                                    break;
                            }

                            // Employee still in use, hide it instead
                            if (myHideRecord)
                            {
                                myObjEmp.ShowRecord = false;
                                // Success needs the save above and ShowRecord read back after the hide.
                                _Result = _Result && !myObjEmp.ShowRecord;
                            }

                        }

                        if (_Result == true)
                        {
                            // A blank return or a non-blank ErrorMessage both count as failure;
                            // the entry then stays, and ErrorMessage replaces any earlier message.
                            if (myRegistryHistoryLib.DeleteRegistryHistoryItem(_EmployeeExternalID, (int)RegistryHistoryTypes.Employee) == "" || myRegistryHistoryLib.ErrorMessage.Trim() != "")
                            {
                                _deleteResultMessage = myRegistryHistoryLib.ErrorMessage;
                                _Result = false;
                            }
                        }

                        //Log to log file
                        if (_Result == false)
                        {
                            //Log to log file
                            OnMessage("Håndtering ID: " + _EmployeeExternalID + " feilet: " + _deleteResultMessage);
                            // Failures go both to the OnMessage callback and to the manager's
                            // error log, each with the external ID and the reason.
                            _SyncManager.log.Error("Håndtering ID: " + _EmployeeExternalID + " feilet: " + _deleteResultMessage);
                        }
                        else
                        {
                            //Log to Uni infotavle
                            MSLogEntry log = new MSLogEntry();
                            log.ExValue1 = HelpFunctions.StringToInt(_EmployeeExternalID);
                            log.Description = "ExValue1=EmployeeNr";
                            // Logged under the Employee history type with the Insert action, and
                            // only when both the SpeedyCraft step and the history removal
                            // succeeded.
                            _SyncManager.objMSLog.Write(MSLogType.Info, (int)RegistryHistoryTypes.Employee, (int)MSActionTypeEnum.Insert, "Employee deleted in SpeedyCraft", log, false);

                            //Log to log file
                            OnMessage("Håndtering ID: " + _EmployeeExternalID + " - OK");
                        }

                        // Reports row myRecordIndex of myCount, so the third of ten orphaned
                        // employees gives 3 of 10.
                        this.OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, myRecordIndex, myCount, "Ansatt")));

                    }

                    OnMessage("Håndtering av ikke eksisterende Ansatt ferdig.");

                }
            }
            catch (Exception e)
            {
                // An exception from any row ends the loop; employees already processed keep their
                // outcome, and the rest remain orphaned for a later run.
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
                if (myObjEmp != null) myObjEmp.Close();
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
