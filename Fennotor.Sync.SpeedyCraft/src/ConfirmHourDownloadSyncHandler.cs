/*
 * Writes the import reference of each hour registration back to its SCImpExpNET assignment-service
 * row once that hour has been imported. DoSync opens the shown rows with UpdateInfoExt '0' whose
 * AssignmentServiceIDExt is blank or starts with "SC". For each row it looks up a TransMainRef in
 * t..Import_TransMain by the row's AssignmentServiceID. A found reference, or "IGN" plus the ID
 * when the import has Status -3, is stored in AssignmentServiceIDExt and AssignmentServiceIDText
 * and saved, and a registry history entry of type Hour is written. Rows with neither are left as
 * they are and logged as errors.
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
    /// Adds no members to ISyncHandler; both confirm-hour handler classes implement it.
    /// </summary>
    interface IConfirmHourDownloadSyncHandler : ISyncHandler
    {
    }

    class ConfirmHourDownloadSyncHandler : SyncHandler, IConfirmHourDownloadSyncHandler
    {
        /// <summary>
        /// Hides the base MyType with new; Type returns this class's value.
        /// </summary>
        public new const int MyType = 50347;
        public override int Type { get { return MyType; } }

        public ConfirmHourDownloadSyncHandler(Fennotor.Sync.ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "ConfirmHourDownloadSync";
            this.DisplayName = "Timer - Bekrefter Nedlastet timer pre Timenedlastning";
            this.Description = "Timer - Bekrefter Nedlastet timer pre Timenedlastning";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager mgr = SyncManager as SpeedyCraftSyncManager;
            List<SyncRecordResult> syncresults = new List<SyncRecordResult>();
            string exMsg = "";
            SyncHandlerStatus status = SyncHandlerStatus.Finished;
            // Taken before any work, so LastChange reports when the run started.
            var dtLast = DateTime.Now;

            // Declared before the try so the finally block closes it once it has been created.
            CSCAssignmentService oAssignService = null;
            try
            {
                this.OnMessage("Bekrefte time nedlasting startet.");

                oAssignService = mgr.objSCImpExp.CreateAssignmentServiceObject();
                // Writes history on the manager's connection, once for each confirmed hour.
                RegistryHistoryHelpLib itemHistory = new RegistryHistoryHelpLib(mgr.Connection);

                // A saved ID such as "12345" or "IGN4711" is neither blank nor "SC…", so a
                // confirmed row drops out of this filter and is not confirmed twice.
                bool bRes = oAssignService.Open("UpdateInfoExt='0' and (LTRIM(ISNULL(AssignmentServiceIDExt,''))='' OR AssignmentServiceIDExt LIKE 'SC%') and ShowRecord = 1", "");

                if (!bRes)
                {
                    this.OnMessage("Error on open tblAssignmentService table!");
                    mgr.log.Error("Error on open tblAssignmentService table!");
                }
                else
                {
                    if (bRes && oAssignService.Count > 0)
                    {
                        Int32 iProgress = 0;
                        Int32 iMax = oAssignService.Count;

                        // MoveNext returning false ends the loop.
                        if (oAssignService.MoveFirst())
                        {
                            do
                            {
                                iProgress++;
                                

                                // Reset for each row, so an error text or reference never carries
                                // into the next hour.
                                string strRefNr = "";
                                string strError = "";
                                bool bResUpdate = false;
                               

                                Int32 UniHourRegID = oAssignService.AssignmentServiceID;
                                

                                // ISNULL turns a missing ImportExternalID into 0, and 0 is also
                                // the default argument; any result of 0 or below counts as not
                                // found.
                                Int32 refid = mgr.Connection.GetSQLDefault<int>($"select top 1 ISNULL(TransMainRef,0) as it from t..Import_TransMain where ImportAgentRef=800 and ISNULL(ImportExternalID,0) = {UniHourRegID}", 0);
                                // Example: AssignmentServiceID 4711 with a TransMainRef of 12345
                                // sets strRefNr to "12345".
                                if (refid > 0)
                                {
                                    bResUpdate = true;
                                    strRefNr = refid.ToString();
                                }
                                else
                                {
                                    // check if import is set to Status=-3 = IGNORE
                                    int importStatus = mgr.Connection.GetSQLDefault<int>($"select top 1 CAST(ISNULL(Status,0) as INTEGER) as it from t..Import_TransMain where ImportAgentRef=800 and ISNULL(ImportExternalID,0) = {UniHourRegID}", 0);
                                    // Only exactly -3 is accepted; any other status, including the
                                    // 0 default, leaves the hour unconfirmed.
                                    if(importStatus == -3)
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
                                        // The row keeps its blank or "SC" ID, so the next run
                                        // tries it again.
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
                                    // Each step runs only if the one before succeeded, so strError
                                    // names the first step that failed.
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
                                    // Written only after Save succeeded, keyed by refid as text
                                    // with history type Hour.
                                    itemHistory.UpdateOrInsertRegistryHistoryItem(refid.ToString(), (int)RegistryHistoryTypes.Hour, "1", "", UpdateRegistryHistoryOptions.Default);
                                }

                                // Raised for every row, failed ones included.
                                OnProgress(new SyncProgressEventArgs(new Fennotor.Sync.SyncProgress(0, 0, iProgress, iMax, "Bekrefte Timer")));

                            } while (oAssignService.MoveNext());
                        }
                    }
                }


                // This line sits outside the else, so the finishing message is written even after
                // a failed open.
                this.OnMessage("Bekrefte time nedlasting ferdig.");
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining rows, marks the run Error, and sets
                // DisableAllHandlersinThisSession on the manager.
                status = SyncHandlerStatus.Error;
                exMsg = ex.Message.ToString();
                this.OnMessage(ex.ToString());
                mgr.log.Fatal(ex.ToString());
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
