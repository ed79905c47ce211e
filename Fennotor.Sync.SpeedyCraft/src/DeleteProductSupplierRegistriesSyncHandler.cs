/*
 * Removes product-supplier links from SpeedyCraft once their Uni VareKreditor row no longer
 * exists. DoSync picks history rows of the ProductSupplier type that have no matching VareKreditor
 * ID. For each one it opens the link in SpeedyCraft through a single reused object, deletes it,
 * and then drops the history row through RegistryHistoryHelpLib. A row that works all the way is
 * written to the MS log with the numbers read before deletion. A row that fails is logged and
 * reported but keeps its history row, so the query selects it again on the next run. An exception
 * ends the whole pass, returns Failed and raises the manager's session-wide disable flag.
 */
using Fennotor.Interop.UniV3.UserConnections;
using SCImpExpNET;
using System;
using System.Collections.Generic;
using System.Data;
using Fennotor.Sync.SpeedyCraft.History;
using Fennotor.Common.Utils.MSLog;

namespace Fennotor.Sync.SpeedyCraft
{
    // Export fra History til Speedy
    interface IDeleteProductSupplierRegistriesSyncHandler : ISyncHandler
    {
    }

    internal class DeleteProductSupplierRegistriesSyncHandler : SyncHandler, IDeleteProductSupplierRegistriesSyncHandler
    {
        /// <summary>
        /// Hides the base MyType; Type returns this value as the handler's number.
        /// </summary>
        public new const int MyType = 50180;
        public override int Type => MyType;

        public DeleteProductSupplierRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DeleteProductSupplierRegistriesSync";
            DisplayName = "Varekreditor - Behandling av slettet data i Uni";
            Description = "Varekreditor - Behandling av slettet data i Uni";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // The database connection, the SpeedyCraft object factory, the MS log and the error
            // logger used below all come from this manager.
            SpeedyCraftSyncManager syncManager = this.SyncManager as SpeedyCraftSyncManager;
            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();

            string statusDescription = "";
            SyncHandlerStatus status = SyncHandlerStatus.Ok;
            DateTime lastChange = DateTime.Now;
            CSCProductSupplier scProductSupplier = null;

            // Vi lagrer aldri noe og trenger derfor ikke LastChange.		
            try
            {
                // Velg ut alle registrene som er slettet opp mot Speedy fra tabellen vi skal slette
                // Tester oss frem med og sjekke de som ikke finnes i kundetabellen, for og kjøre sletting i Speedy
                string recordsToBeDeleted = " select IDRef as ProductSupplierID " +
                    "from t..SpeedycraftRegistryHistory srh " +
                    " left join c..VareKreditor vk on vk.ID = srh.IDRef " +
                    " where vk.ID is null and TypeRef=" + ((int)RegistryHistoryTypes.ProductSupplier).ToString();

                // The left join with an "is null" test keeps only history rows whose IDRef has no
                // VareKreditor ID. With history IDRefs 7 and 8 and only ID 7 left in VareKreditor,
                // just 8 comes back. A null or empty table skips all work, so no SpeedyCraft
                // object is created and the finally has nothing to close.
                var dt = syncManager.Connection.ExecuteDataTable(recordsToBeDeleted);
                if (dt != null && dt.Rows.Count > 0)
                {
                    OnMessage("Håndtering av ikke eksisterende VareKreditor registre startet.");
                    // One SpeedyCraft object is reused for every row and is reopened with a new
                    // filter on each pass, so it is closed once, in the finally below.
                    scProductSupplier = syncManager.objSCImpExp.CreateProductSupplierObject();

                    // One helper serves every row, and its ErrorMessage is read after each history
                    // delete below.
                    RegistryHistoryHelpLib reglib = new RegistryHistoryHelpLib(syncManager.Connection);


                    int cnt = 0;
                    // cnt is raised before any work on a row, so the first row reports progress as
                    // 1 of maxcnt.
                    int maxcnt = dt.Rows.Count;
                    foreach (DataRow dr in dt.Rows)
                    {
                        cnt++;
                        // Utfører handling
                        string SyncMessage = "";

                        string recordID = dr["ProductSupplierID"].ToString();

                        String productNr = ""; //Product Number
                        String supplierNr = ""; //Supplier Number
                        // Single quotes in the ID are doubled so the filter literal stays intact;
                        // O'Hara becomes 'O''Hara'.
                        bool ret = scProductSupplier.Open("ProductSupplierIDExt='" + recordID.Replace("'", "''") + "'", "");
                        if (ret != true)
                        {
                            SyncMessage = "Failed open tblProductSupplier table!";
                        }

                        // If the open works but finds nothing, Delete is skipped and ret stays
                        // true. The history row is then removed and logged as a deletion with
                        // empty product and supplier numbers.
                        if (ret == true && scProductSupplier.Count > 0)
                        {
                            // The external numbers are read before Delete because the MS log entry
                            // below needs them after the row is gone.
                            scProductSupplier.GetProductIDExt(ref productNr);
                            scProductSupplier.GetSupplierIDExt(ref supplierNr);

                            // 0 is success. -1 means the link is on a device and also counts as
                            // success. -9 and every other value are failures that keep the history
                            // row.
                            int deleteResult = scProductSupplier.Delete();
                            if (deleteResult == -9) { SyncMessage = "Failed remove. Unknown error occurred."; ret = false; }
                            else if (deleteResult == -1)
                            {
                                OnMessage($"INFO: The product supplier {recordID} is on a device. SpeedyCraft will try to delete the product supplier from all devices first.");
                                ret = true;
                            }
                            else if (deleteResult == 0) ret = true;
                            else { SyncMessage = "Failed remove. Unhandled exception!"; ret = false; }
                        }

                        if (ret == true)
                        {
                            // A blank return value or any non-blank ErrorMessage counts as
                            // failure. The history row then stays, and the query above selects it
                            // again next run.
                            if (reglib.DeleteRegistryHistoryItem(recordID, (int)RegistryHistoryTypes.ProductSupplier) == "" || reglib.ErrorMessage.Trim() != "")
                            {
                                SyncMessage = reglib.ErrorMessage;
                                ret = false;
                            }
                        }

                        if (ret == false)
                        {
                            syncManager.log.Error($"Håndtering ID: {recordID} feilet: {SyncMessage}");
                            OnMessage($"Håndtering ID: {recordID} feilet: {SyncMessage}");
                        }
                        else
                        {
                            // ExValue1, ExValue2, ExValue4 and the Description string describe one
                            // layout, so they must change together.
                            MSLogEntry entry = new MSLogEntry();
                            entry.ExValue1 = HelpFunctions.StringToInt(recordID);
                            entry.ExValue2 = HelpFunctions.StringToInt(supplierNr);
                            entry.ExValue4 = productNr;
                            entry.Description = "ExValue1=ProductSupplierID,ExValue2=SupplierID,ExValue4=ProductNr";
                            syncManager.objMSLog.Write(MSLogType.Normal, (int)RegistryHistoryTypes.ProductSupplier, (int)MSLogOperation.Delete, "Product supplier deleted in SpeedyCraft", entry, false);

                            OnMessage($"Håndtering ID: {recordID} - OK");
                        }

                        // Oppdaterer progress
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, cnt, maxcnt, "VareKreditor")));
                    }

                    OnMessage("Håndtering av ikke eksisterende VareKreditor ferdig.");
                }


            }
            catch (Exception ex)
            {
                // One exception stops all remaining rows, and the flag set below on the manager is
                // session-wide, not limited to this handler.
                status = SyncHandlerStatus.Failed;
                statusDescription = ex.Message;
                OnMessage($"{ex.ToString()}");
                syncManager.log.Fatal(ex.ToString());

                syncManager.DisableAllHandlersinThisSession = true;
            }
            finally
            {
                // Closed after the loop or after an exception alike.
                if (scProductSupplier != null) scProductSupplier.Close();
            }

            // recordResults is never filled here, so callers always get an empty list. LastChange
            // is the time DoSync started.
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
