/*
 * Removes from SpeedyCraft the customers whose SpeedyCraft registry history entry matches no
 * KontoNr in c..DEBITOR. A left join finds these orphaned IDs. Each one is then opened by
 * CustomerIDExt through a single CSCCustomer object and deleted, or hidden when the delete reports
 * it is used in an assignment. On success, the history entry is removed through
 * RegistryHistoryHelpLib and an MSLog info entry is written. A failure is logged for that record
 * and the loop goes on; an exception ends the run, sets Error and disables the other handlers for
 * the session.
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
    interface IDeleteCustomerRegistriesSyncHandler : ISyncHandler
    {
    }

    /// <summary>
    /// SyncHandler for deleting customer SpeedyCraft histories, where customer not exsit
    /// </summary>
    internal class DeleteCustomerRegistriesSyncHandler : SyncHandler, IDeleteCustomerRegistriesSyncHandler
    {
        #region Properties
        /// <summary>
        /// Sync type constant. This value is unique for every sync handler.
        /// </summary>
        public new const int MyType = 50060;
        /// <summary>
        /// Override returning 50060, so virtual dispatch through SyncHandler also yields this
        /// handler's own code.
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
        public DeleteCustomerRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "DeleteCustomerRegistriesSync";
            DisplayName = "Kunder - Behandling av slettet data i Uni";
            Description = "Kunder - Behandling av slettet data i Uni";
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


            // Declared outside the try so the finally block can close it; it stays null, and
            // nothing is closed, when no orphaned rows are found.
            CSCCustomer myObjCustomer = null;
            try
            {

                String _sqlRegHistory = "";
                // Selects history rows of type Customer whose IDRef has no DEBITOR row with the
                // same KontoNr, aliased CustomerID so the loop can read it by that name.
                _sqlRegHistory += " select IDRef as CustomerID from t..SpeedycraftRegistryHistory srh ";
                _sqlRegHistory += " left join c..DEBITOR d on d.KontoNr = srh.IDRef ";
                _sqlRegHistory += " where d.KontoNr is null and TypeRef=" + (int)RegistryHistoryTypes.Customer;
                DataTable myRegHistoryDataTable = _SyncManager.Connection.ExecuteDataTable(_sqlRegHistory);
                // A null table or zero rows skips all work, including the start and end messages,
                // and the handler returns Ok.
                if ((myRegHistoryDataTable != null) && (myRegHistoryDataTable.Rows.Count > 0))
                {

                    //Write to Log if cellback exists
                    OnMessage("Håndtering av ikke eksisterende Kunde registre startet.");

                    myObjCustomer = _SyncManager.objSCImpExp.CreateCustomerObject();
                    RegistryHistoryHelpLib myRegistryHistoryLib = new RegistryHistoryHelpLib(_SyncManager.Connection);
                    Int32 myRecordIndex = 0;
                    // myRecordIndex counts up from 1 per row and myCount is fixed from the table,
                    // so the last progress report shows myCount of myCount.
                    Int32 myCount = myRegHistoryDataTable.Rows.Count;

                    Boolean _Result = false;
                    foreach (DataRow dr in myRegHistoryDataTable.Rows)
                    {
                        myRecordIndex++;

                        String _deleteResultMessage = "";
                        // A DBNull IDRef turns into an empty string here, since DBNull.ToString()
                        // returns "".
                        String _CustomerNr = dr["CustomerID"].ToString();

                        // The ID is embedded in a quoted filter with single quotes doubled, so an
                        // ID such as O'1 becomes 'O''1' inside the literal.
                        _Result = myObjCustomer.Open("CustomerIDExt='" + _CustomerNr.Replace("'", "''") + "'", "");

                        // Open OK
                        if (_Result)
                        {
                            // Found customer
                            if (myObjCustomer.Count > 0)
                            {
                                Int32 myDelResult = myObjCustomer.Delete();
                                Boolean myHideRecord = false;

                                // 0 succeeds, and -1 also succeeds after an info message; -10
                                // switches to hiding the customer; -9 and every other code fail
                                // the record.
                                switch (myDelResult)
                                {
                                    case 0:
                                        _Result = true;
                                        break;
                                    case -1:
                                        OnMessage("INFO: The customer " + _CustomerNr + " is on a device. SpeedyCraft will try to delete the customer from all devices first.");
                                        _Result = true;
                                        break;
                                    case -9:
                                        _deleteResultMessage = "Failed remove. Unknown error occurred.";
                                        _Result = false;
                                        break;
                                    // _Result is not set here; it is still true from Open and is
                                    // decided by the hide step below, while this message is logged
                                    // only if that step fails.
                                    case -10:
                                        _deleteResultMessage = "Failed remove. Customer used in an assignment.";
                                        myHideRecord = true;
                                        break;
                                    default:
                                        _deleteResultMessage = "Failed remove. Unhandled exception!";
                                        _Result = false;
                                        break;
                                }

                                // Customer still in use, hide it instead
                                if (myHideRecord)
                                {
                                    // Success is read back from ShowRecord: _Result becomes true
                                    // when the property reports false after the assignment.
                                    myObjCustomer.ShowRecord = false;
                                    _Result = !myObjCustomer.ShowRecord;
                                }
                            }
                        }
                        else
                        {
                            _deleteResultMessage = "Failed open tblCustomer table!";
                        }


                        // A successful Open that finds no customer leaves _Result true, so the
                        // history entry is still removed. A failed Open leaves it false, so the
                        // entry stays and the orphan query picks it up again on the next run.
                        if (_Result == true)
                        {
                            // The history entry counts as removed only when
                            // DeleteRegistryHistoryItem returns a non-empty string and
                            // ErrorMessage is blank; in any other case ErrorMessage becomes the
                            // failure text.
                            if (myRegistryHistoryLib.DeleteRegistryHistoryItem(_CustomerNr, (int)RegistryHistoryTypes.Customer) == "" || myRegistryHistoryLib.ErrorMessage.Trim() != "")
                            {
                                _deleteResultMessage = myRegistryHistoryLib.ErrorMessage;
                                _Result = false;
                            }
                        }

                        //Log to wanted log table in Uni 
                        if (_Result == false)
                        {
                            //Log to log file
                            OnMessage("Håndtering ID: " + _CustomerNr + " feilet: " + _deleteResultMessage);
                            _SyncManager.log.Error("Håndtering ID: " + _CustomerNr + " feilet: " + _deleteResultMessage);
                        }
                        else
                        {
                            //Log to Uni infotavle
                            MSLogEntry log = new MSLogEntry();
                            log.ExValue1 = HelpFunctions.StringToInt(_CustomerNr);
                            log.Description = "ExValue1=CustomerNr";
                            // Written only after full success, with the Customer history type as
                            // category and Insert as action type.
                            _SyncManager.objMSLog.Write(MSLogType.Info, (int)RegistryHistoryTypes.Customer, (int)MSActionTypeEnum.Insert, "Customer deleted in SpeedyCraft", log, false);

                            //Log to log file
                            OnMessage("Håndtering ID: " + _CustomerNr + " - OK");
                        }

                        // Progress reports the 1-based position (myRecordIndex) out of the row count.
                        this.OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, myRecordIndex, myCount, "Kunde")));

                    }

                    OnMessage("Håndtering av ikke eksisterende Kunde ferdig.");
                }
            }
            catch (Exception e)
            {
                // An exception from any row ends the whole loop: customers already handled keep
                // their outcome, and the rest stay orphaned until a later run.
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
                if (myObjCustomer != null) myObjCustomer.Close();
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
