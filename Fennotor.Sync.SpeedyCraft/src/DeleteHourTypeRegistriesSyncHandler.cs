/*
 * Removes SpeedyCraft services whose HourType registry history entry matches no ActivityID in
 * t..Activities. Each orphaned ID is opened through one CSCService object by ServiceIDExt and
 * deleted. A service still used in an assignment service is hidden instead. Successful records
 * lose their history entry and get an MSLog info entry, and failures are logged while the loop
 * continues. An exception sets Error and disables the other handlers for the session, and finally
 * closes the service object.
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
    interface IDeleteHourTypeRegistriesSyncHandler : ISyncHandler
    {
    }

    /// <summary>
    /// SyncHandler for deleting hour type SpeedyCraft histories, where hour type not exsit
    /// </summary>
    internal class DeleteHourTypeRegistriesSyncHandler : SyncHandler, IDeleteHourTypeRegistriesSyncHandler
    {
        #region Properties
        /// <summary>
        /// Sync type constant. This value is unique for every sync handler.
        /// </summary>
        public new const int MyType = 50020;
        /// <summary>
        /// Override returning 50020, the same value whether read through this class or through
        /// SyncHandler.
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
        public DeleteHourTypeRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "DeleteHourTypeRegistriesSync";
            DisplayName = "Timearter - Behandling av slettet data i Uni";
            Description = "Timearter - Behandling av slettet data i Uni";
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
            // Declared before the try so finally can close it; it stays null, and nothing is
            // closed, when no orphaned rows exist.
            CSCService myObjService = null;

            try
            {

                String _sqlRegHistory = "";
                // Selects HourType history rows whose IDRef has no Activities row with the same
                // ActivityID, aliased ActivityID for the loop.
                _sqlRegHistory += @" select IDRef as ActivityID from t..SpeedycraftRegistryHistory srh " +
                                   @" left join t..Activities a on a.ActivityID = srh.IDRef " +
                                   @" where a.ActivityID is null and TypeRef=" + (int)RegistryHistoryTypes.HourType;
                DataTable myRegHistoryDataTable = _SyncManager.Connection.ExecuteDataTable(_sqlRegHistory);
                // A null table or zero rows skips the loop and its messages, and the handler
                // returns Ok.
                if ((myRegHistoryDataTable != null) && (myRegHistoryDataTable.Rows.Count > 0))
                {

                    //Write to Log if cellback exists
                    OnMessage("Håndtering av ikke eksisterende Timeart registre startet.");


                    myObjService = _SyncManager.objSCImpExp.CreateServiceObject();
                    RegistryHistoryHelpLib myRegistryHistoryLib = new RegistryHistoryHelpLib(_SyncManager.Connection);

                    Boolean _Result = false;
                    // Reset at the start of each row, so an earlier row's failure text is not
                    // attached to a later row.
                    String _deleteResultMessage = "";

                    Int32 myRecordIndex = 0;
                    Int32 myCount = myRegHistoryDataTable.Rows.Count;
                    foreach (DataRow dr in myRegHistoryDataTable.Rows)
                    {
                        myRecordIndex++;

                        _deleteResultMessage = "";
                        String myActivityExternalID = dr["ActivityID"].ToString();


                        // Single quotes in the ID are doubled inside the quoted filter, so O'1
                        // becomes 'O''1'.
                        _Result = myObjService.Open("ServiceIDExt='" + myActivityExternalID.Replace("'", "''") + "'", "");
                        // Open OK
                        if (_Result)
                        {
                            // Found service
                            if (myObjService.Count > 0)
                            {
                                Int32 myDelResult = myObjService.Delete();
                                Boolean myHideRecord = false;

                                // 0 succeeds, and -1 also succeeds after an info message; -10
                                // leads to hiding the service; -9 and any other code fail the
                                // record.
                                switch (myDelResult)
                                {
                                    case 0:
                                        _Result = true;
                                        break;
                                    case -1:
                                        OnMessage("INFO: The hour type " + myActivityExternalID + " is on a device. SpeedyCraft will try to delete the hour type from all devices first.");
                                        _Result = true;
                                        break;
                                    case -9:
                                        _deleteResultMessage = "Failed remove. Unknown error occurred.";
                                        _Result = false;
                                        break;
                                    // _Result is left as Open set it, true, so the hide step below
                                    // alone decides the outcome.
                                    case -10:
                                        _deleteResultMessage = "Failed remove. Service used in an AssignmentService.";
                                        myHideRecord = true;
                                        break;
                                    default:
                                        _deleteResultMessage = "Failed remove. Unhandled exception!";
                                        _Result = false;
                                        break;
                                }

                                // Service still in use, hide it instead
                                if (myHideRecord)
                                {
                                    // Success is read back: _Result becomes true when ShowRecord
                                    // reports false after being set.
                                    myObjService.ShowRecord = false;
                                    _Result = !myObjService.ShowRecord;
                                }

                            }
                        }
                        else
                        {
                            _deleteResultMessage = "Failed open tblService table;";
                        }


                        // A successful Open that finds no service leaves _Result true, so the
                        // history entry is removed without touching SpeedyCraft.
                        if (_Result == true)
                        {
                            // A blank return or a non-blank ErrorMessage counts as failure;
                            // ErrorMessage then becomes the logged reason, and the entry stays.
                            if (myRegistryHistoryLib.DeleteRegistryHistoryItem(myActivityExternalID, (int)RegistryHistoryTypes.HourType) == "" || myRegistryHistoryLib.ErrorMessage.Trim() != "")
                            {
                                _deleteResultMessage = myRegistryHistoryLib.ErrorMessage;
                                _Result = false;
                            }
                        }

                        //Log to log file
                        if (_Result == false)
                        {
                            //Log to log file
                            OnMessage("Håndtering ID: " + myActivityExternalID + " feilet: " + _deleteResultMessage);
                            _SyncManager.log.Error("Håndtering ID: " + myActivityExternalID + " feilet: " + _deleteResultMessage);
                        }
                        else
                        {
                            //Log to Uni infotavle
                            MSLogEntry log = new MSLogEntry();
                            log.ExValue1 = HelpFunctions.StringToInt(myActivityExternalID);
                            log.Description = "ExValue1=ActivityID";
                            // Logged under the HourType history type with the Insert action, only
                            // after full success.
                            _SyncManager.objMSLog.Write(MSLogType.Info, (int)RegistryHistoryTypes.HourType, (int)MSActionTypeEnum.Insert, "Timeart deleted in SpeedyCraft", log, false);

                            //Log to log file
                            OnMessage("Håndtering ID: " + myActivityExternalID + " - OK");
                        }

                        // Reports row myRecordIndex of myCount, so the fifth of eight orphaned
                        // services gives 5 of 8.
                        this.OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, myRecordIndex, myCount, "Timeart")));

                    }

                    OnMessage("Håndtering av ikke eksisterende Timeart ferdig.");

                }
            }
            catch (Exception e)
            {
                // An exception from any row ends the loop; services already handled keep their
                // outcome, and the remaining orphans are picked up again on a later run.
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
                if (myObjService != null) myObjService.Close();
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
