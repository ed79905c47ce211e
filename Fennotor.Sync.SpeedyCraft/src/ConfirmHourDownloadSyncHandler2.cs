/*
 * Confirms imported hour registrations back to SCImpExpNET assignment-service rows with the same
 * selection, lookup and write-back steps as ConfirmHourDownloadSyncHandler, under its own type,
 * name and display text. For each open row it finds the TransMainRef for the AssignmentServiceID,
 * or uses "IGN" plus the ID when the import has Status -3. It stores the result in
 * AssignmentServiceIDExt and AssignmentServiceIDText, saves the row and writes a registry history
 * entry. strPosition records which lookup step was last started, and the exception handler appends
 * it to the message sent through OnMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Fennotor.Sync;
using SCImpExpNET;
using Fennotor.Sync.SpeedyCraft.History;
using Dapper;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Implements the same interface as ConfirmHourDownloadSyncHandler, so the two classes share
    /// one interface type and differ in MyType and Name.
    /// </summary>
    class ConfirmHourDownloadSyncHandler2 : SyncHandler, IConfirmHourDownloadSyncHandler
    {
        /// <summary>
        /// Hides the base MyType with new; Type returns this class's value.
        /// </summary>
        public new const int MyType = 50245;
        public override int Type { get { return MyType; } }

        public ConfirmHourDownloadSyncHandler2(Fennotor.Sync.ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "ConfirmHourDownloadSync2";
            this.DisplayName = "Timer - Bekrefter Nedlastet timer post Timenedlastning";
            this.Description = "Timer - Bekrefter Nedlastet timer post Timenedlastning";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager mgr = SyncManager as SpeedyCraftSyncManager;
            List<SyncRecordResult> syncresults = new List<SyncRecordResult>();
            string exMsg = "";
            SyncHandlerStatus status = SyncHandlerStatus.Finished;
            // Taken before any work, so LastChange reports when the run started.
            var dtLast = DateTime.Now;
            Boolean bRes = false;

            // A value of "0" means the failure came before the first lookup, for example while
            // creating or opening the service object.
            string strPosition = "0";
            // Declared before the try so the finally block closes it once it has been created.
            CSCAssignmentService oAssignService = null;

            try
            {
                this.OnMessage("Bekrefte time nedlasting startet.");

                oAssignService = mgr.objSCImpExp.CreateAssignmentServiceObject();
                RegistryHistoryHelpLib itemHistory = new RegistryHistoryHelpLib(mgr.Connection);

                // A saved "12345" or "IGN4711" is neither blank nor "SC…", so a confirmed row
                // leaves this set and each hour is confirmed once.
                bRes = oAssignService.Open("UpdateInfoExt='0' and (LTRIM(ISNULL(AssignmentServiceIDExt,''))='' OR AssignmentServiceIDExt LIKE 'SC%') and ShowRecord = 1", "");

                if (!bRes)
                {
                    this.OnMessage("Error on open tblAssignmentService table!");
                    mgr.log.Error("Error on open tblAssignmentService table!");
                }

                // Repeats the open check, so a failed open skips the loop and still logs done.
                if (bRes && oAssignService.Count > 0)
                {
                    Int32 iProgress = 0;
                    Int32 iMax = oAssignService.Count;

                    if (oAssignService.MoveFirst())
                    {
                        do
                        {
                            iProgress++;

                            string strRefNr = "";
                            string strError = "";
                            bool bResUpdate = false;

                            // This ID is matched against ImportExternalID, and rows where that is
                            // null compare as 0.
                            Int32 UniHourRegID = oAssignService.AssignmentServiceID;
                            int intRefid = 0;

                            // Set before each TransMain lookup and not cleared later, so an
                            // exception in the save steps after a found reference still reports
                            // "1".
                            strPosition = "1";
                            intRefid = mgr.Connection.GetSQLDefault<int>($"select top 1 ISNULL(TransMainRef,0) as it from t..Import_TransMain where ImportAgentRef=800 and ISNULL(ImportExternalID,0) = {UniHourRegID}", 0);
                            // Example: ID 4711 with TransMainRef 12345 gives strRefNr "12345".
                            if (intRefid > 0)
                            {
                                bResUpdate = true;
                                strRefNr = intRefid.ToString();
                            }
                            else
                            {
                                // From here on, a failure anywhere later in the same row reports
                                // "2".
                                strPosition = "2";
                                // check if import is set to Status=-3 = IGNORE
                                int importStatus = mgr.Connection.GetSQLDefault<int>($"select top 1 CAST(ISNULL(Status,0) as INTEGER) as it from t..Import_TransMain where ImportAgentRef=800 and ISNULL(ImportExternalID,0) = {UniHourRegID}", 0);
                                // Only exactly -3 is accepted; any other status, including the 0
                                // default, leaves the hour unconfirmed, and it is tried again on
                                // the next run.
                                if (importStatus == -3)
                                {
                                    // Import was set to IGNORE, indicating the hour was not exported from UNI to Speedy and we have not information about export of the hour.
                                    //  - use IGN as reference to indicate the hour record was set to ignore
                                    bResUpdate = true;
                                    // Example: ID 4711 becomes "IGN4711".
                                    strRefNr = "IGN" + UniHourRegID.ToString();
                                    this.OnMessage("Hour was marked as IGNORE to do not import to uni. AssignmentServiceID: " + UniHourRegID.ToString());
                                }
                                else
                                {
                                    strError = "Hour record is not imported to uni yet!";
                                    bResUpdate = false;
                                }

                            }

                            // sjekk om TransmainID funnet hvis ikke fint, og send info for feilmelding
                            if (bResUpdate && string.IsNullOrEmpty(strRefNr))
                            {
                                bResUpdate = false;
                                strError = "Failed prepare AssignmentServiceIdExt, it is empty";
                            }

                            if (bResUpdate)
                            {
                                // The three write-back steps run in order, each only after the
                                // previous one succeeded, so strError names the first failure.
                                bResUpdate = oAssignService.SetAssignmentServiceIDExt(strRefNr);
                                if (!bResUpdate) { strError = strError + "Feiled set TransMain ID " + strRefNr + " to AssignmentServiceIDExt!"; }

                                if (bResUpdate) { oAssignService.AssignmentServiceIDText = strRefNr; }

                                if (bResUpdate)
                                {
                                    bResUpdate = oAssignService.Save();
                                    if (!bResUpdate) { strError += "Feiled save AssignmentService object!"; }
                                }
                            }

                            if (!bResUpdate)
                            {
                                this.OnMessage("Get imported hour record TransMainID back to SpeedyCraft failed. AssignmentServiceID:" + UniHourRegID.ToString() + " ERROR: " + strError);
                                mgr.log.Error("Get imported hour record TransMainID back to SpeedyCraft failed. AssignmentServiceID:" + UniHourRegID.ToString() + " ERROR: " + strError);
                            }
                            else
                            {
                                this.OnMessage("Time nedlasting ID:" + UniHourRegID.ToString() + " bekreftet opp ok");
                                // Written only after Save succeeded, keyed by intRefid as text
                                // with history type Hour.
                                itemHistory.UpdateOrInsertRegistryHistoryItem(intRefid.ToString(), (int)RegistryHistoryTypes.Hour, "1", "", UpdateRegistryHistoryOptions.Default);
                            }

                            // Raised for every row, failed ones included.
                            OnProgress(new SyncProgressEventArgs(new Fennotor.Sync.SyncProgress(0, 0, iProgress, iMax, "Bekrefte Timer")));

                        } while (oAssignService.MoveNext());
                    }
                }

                // Written even after a failed open, since the check above skips the loop rather
                // than returning.
                this.OnMessage("Bekrefte time nedlasting ferdig.");
            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Error;
                exMsg = ex.Message;
                // The position goes only into this message; the Fatal log entry gets the exception
                // text alone.
                this.OnMessage(ex.ToString() + "position: " + strPosition);
                mgr.log.Fatal(ex.ToString());
                // Also marks the run Error with the exception message as StatusDescription.
                mgr.DisableAllHandlersinThisSession = true;
            }
            finally
            {
                // Closed after the loop or after an exception alike.
                if (oAssignService != null) oAssignService.Close();
            }

            // Outcomes for each hour go only to OnMessage and the log; RecordResults carries the
            // list created at the start.
            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = exMsg,
                RecordResults = syncresults,
                LastChange = dtLast
            };

        }

    }
}
