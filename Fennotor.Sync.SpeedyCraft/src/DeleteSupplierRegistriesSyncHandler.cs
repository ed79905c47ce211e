/*
 * Removes suppliers from SpeedyCraft once their Uni KREDITOR account is gone. DoSync joins
 * Supplier-type history rows to KREDITOR on Kontonr and keeps those without a match. It then opens
 * each supplier in SpeedyCraft through one supplier object and tries to delete it. A supplier
 * still used by an assignment product or an order is hidden and saved instead. When the
 * SpeedyCraft step succeeds, the history row is removed through RegistryHistoryHelpLib, and if
 * that works too the deletion is written to the MS log. On failure the history row stays for the
 * next run. An exception stops the pass, returns Failed and raises the manager's session-wide
 * disable flag.
 */
using Fennotor.Interop.UniV3.UserConnections;
using SCImpExpNET;
using System;
using System.Collections.Generic;
using System.Data;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Sync.SpeedyCraft.History;

namespace Fennotor.Sync.SpeedyCraft
{
    // Export fra History til Speedy
    interface IDeleteSupplierRegistriesSyncHandler : ISyncHandler
    {
    }

    internal class DeleteSupplierRegistriesSyncHandler : SyncHandler, IDeleteSupplierRegistriesSyncHandler
    {
        /// <summary>
        /// Hides the base MyType; Type returns it as this handler's number.
        /// </summary>
        public new const int MyType = 50100;
        public override int Type => MyType;
        public DeleteSupplierRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DeleteSupplierRegistriesSync";
            DisplayName = "Leverandør - Behandling av slettet data i Uni";
            Description = "Leverandør - Behandling av slettet data i Uni";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // The connection, object factory, MS log and error logger all come from this manager.
            SpeedyCraftSyncManager syncManager = this.SyncManager as SpeedyCraftSyncManager;
            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();

            string statusDescription = "";
            SyncHandlerStatus status = SyncHandlerStatus.Ok;
            DateTime lastChange = DateTime.Now;

            // Vi lagrer aldri noe og trenger derfor ikke LastChange.		
            try
            {
                // Vvelg ut alle registrene som er slettet opp mot Speedy fra tabellen vi skal slette
                // Tester oss frem med og sjekke de som ikke finnes i leverandørtabellen, for og kjøre sletting i Speedy
                string recordsToBeDeleted = " select IDRef as SupplierID from t..SpeedycraftRegistryHistory  srh " +
                    " left join c..KREDITOR k on k.Kontonr = srh.IDRef " +
                    " where k.Kontonr is null and TypeRef=" + ((int)RegistryHistoryTypes.Supplier).ToString();

                // The match here is on KREDITOR.Kontonr rather than an ID column. With history
                // IDRefs 1001 and 1002 and only account 1001 left in KREDITOR, just 1002 is
                // returned. A null or empty table skips everything, and no supplier object is
                // created.
                var dt = syncManager.Connection.ExecuteDataTable(recordsToBeDeleted);
                if (dt != null && dt.Rows.Count > 0)
                {
                    OnMessage("Håndtering av ikke eksisterende Leverandør registre startet.");
                    // A single supplier object is reused for every row and closed after the loop.
                    CSCSupplier scSupplier = syncManager.objSCImpExp.CreateSupplierObject();

                    RegistryHistoryHelpLib reglib = new RegistryHistoryHelpLib(syncManager.Connection);

                    int cnt = 0;
                    // maxcnt is the progress total. cnt is raised before the row's work, so
                    // reports run 1 to maxcnt.
                    int maxcnt = dt.Rows.Count;
                    foreach (DataRow dr in dt.Rows)
                    {
                        String SyncMessage = "";
                        cnt++;

                        string recordID = dr["SupplierID"].ToString();
                        // Single quotes in the ID are doubled so the filter literal stays intact;
                        // O'Brien becomes 'O''Brien'.
                        bool ret = scSupplier.Open("SupplierIDExt='" + recordID.Replace("'", "''") + "'", "");

                        // A failed open goes to the else branch with ret false. A successful open
                        // with no rows keeps ret true, so the history row is dropped and logged as
                        // a deletion.
                        if (ret == true)
                        {
                            if (scSupplier.Count > 0)
                            {
                                int deleteResult = scSupplier.Delete();
                                bool hideRecord = false;
                                // -10 means the supplier is used in an AssignmentProduct and -11
                                // means it is used in an Order. Both are resolved by the
                                // hideRecord branch below. -1 means it is on a device and counts
                                // as a success. 0 is a success, while -9 and any other value are
                                // failures.
                                switch (deleteResult)
                                {
                                    case -9: SyncMessage = "Failed remove. Unknown error occurred."; ret = false; break; // Unknown error
                                    case -10: SyncMessage = "Failed remove. Supplier used in an AssignmentProduct."; hideRecord = true; break; // Supplier not transfered to assow. but used in a product
                                    case -11: SyncMessage = "Failed remove. Supplier used in Order."; hideRecord = true; break;  // Supplier used in an Order
                                    case -1:
                                        OnMessage($"INFO: The supplier {recordID} is on a device. SpeedyCraft will try to delete the supplier from all devices first.");
                                        ret = true;
                                        break;
                                    case 0: ret = true; break;
                                    default: SyncMessage = "Failed remove. Unhandled exception!"; ret = false; break; // Other error
                                }
                                // For -10 and -11 the supplier is hidden and saved instead; the
                                // history row is dropped only when that save succeeds.
                                if (hideRecord) { scSupplier.ShowRecord = false; ret = scSupplier.Save() && !scSupplier.ShowRecord; }
                            }
                        }
                        else
                        {
                            SyncMessage = "Failed open tblSupplier table!";
                        }

                        if (ret == true)
                        {
                            // A blank return value or any non-blank ErrorMessage counts as
                            // failure. The history row then stays, and the query selects it again
                            // on the next run.
                            if (reglib.DeleteRegistryHistoryItem(recordID, (int)RegistryHistoryTypes.Supplier) == "" || reglib.ErrorMessage.Trim() != "")
                            {
                                SyncMessage = reglib.ErrorMessage;
                                ret = false;
                            }
                        }

                        if (ret == false)
                        {
                            OnMessage($"Håndtering ID: {recordID} feilet: {SyncMessage}");
                            syncManager.log.Error($"Håndtering ID: {recordID} feilet: {SyncMessage}");
                        }
                        else
                        {
                            // Only the supplier ID is logged, parsed from recordID into ExValue1
                            // to match the Description.
                            MSLogEntry entry = new MSLogEntry();
                            entry.ExValue1 = HelpFunctions.StringToInt(recordID);
                            entry.Description = "ExValue1=SupplierID";
                            syncManager.objMSLog.Write(MSLogType.Normal, (int)RegistryHistoryTypes.Supplier, (int)MSLogOperation.Delete, "Supplier deleted in SpeedyCraft", entry, false);
                            OnMessage($"Håndtering ID: {recordID} - OK");
                        }

                        // Oppdaterer progress
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, cnt, maxcnt, "Leverandør")));
                    }
                    scSupplier.Close();
                    OnMessage("Håndtering av ikke eksisterende Leverandør ferdig.");
                }
            }
            catch (Exception ex)
            {
                // One exception ends the loop for all remaining suppliers, and the disable flag
                // set below covers the whole session.
                status = SyncHandlerStatus.Failed;
                statusDescription = ex.Message;
                OnMessage($"{ex.ToString()}");
                syncManager.log.Fatal(ex.ToString());

                syncManager.DisableAllHandlersinThisSession = true;
            }

            // recordResults is never filled, so callers get an empty list. LastChange is the time
            // DoSync started.
            return new SyncRegisterResult
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = recordResults,
                LastChange = lastChange
            };
        }
    }
}
