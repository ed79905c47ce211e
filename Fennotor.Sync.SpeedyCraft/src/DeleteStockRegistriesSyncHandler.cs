/*
 * Removes stock rows from SpeedyCraft once their Uni VareLager row is gone. DoSync selects
 * Stock-type history rows whose IDRef has no matching VareLager ID. For each one it opens the
 * SpeedyCraft stock through one reused object, captures its product, storage and quantity, deletes
 * it, and drops the history row through RegistryHistoryHelpLib. A row that works all the way goes
 * to the MS log with the captured values. A row that fails is logged and reported and keeps its
 * history row, so the next run tries it again. An exception stops the pass, returns Failed and
 * raises the manager's session-wide disable flag.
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
    interface IDeleteStockRegistriesSyncHandler : ISyncHandler
    {
    }

    internal class DeleteStockRegistriesSyncHandler : SyncHandler, IDeleteStockRegistriesSyncHandler
    {
        /// <summary>
        /// Hides the base MyType; Type exposes it as this handler's number.
        /// </summary>
        public new const int MyType = 50420;
        public override int Type => MyType;

        public DeleteStockRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DeleteStockRegistriesSync";
            DisplayName = "Varelager - Behandling av slettet data i Uni";
            Description = "Varelager - Behandling av slettet data i Uni";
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
            CSCStock scStock = null;
            try
            {
                // Vvelg ut alle registrene som er slettet opp mot Speedy fra tabellen vi skal slette
                // Tester oss frem med og sjekke de som ikke finnes i kundetabellen, for og kjøre sletting i Speedy
                string recordsToBeDeleted = " select IDRef as ID " +
                    "from t..SpeedycraftRegistryHistory " +
                    " srh  left join c..VareLager vl on vl.ID = srh.IDRef " +
                    " where vl.ID is NULL and TypeRef=" + ((int)RegistryHistoryTypes.Stock).ToString();

                // The left join with "vl.ID is NULL" keeps only stock history rows with no
                // VareLager match. History IDRefs 3 and 4 with only ID 3 in VareLager return just
                // 4. A null or empty result skips the block, and scStock stays null for the
                // finally.
                var dt = syncManager.Connection.ExecuteDataTable(recordsToBeDeleted);
                if (dt != null && dt.Rows.Count > 0)
                {
                    OnMessage("Håndtering av ikke eksisterende VareLager registre startet.");
                    // One SpeedyCraft object is reused for every row and reopened on each pass,
                    // then closed once, in the finally below.
                    scStock = syncManager.objSCImpExp.CreateStockObject();

                    // One helper is shared by all rows, and its ErrorMessage is checked after each
                    // history delete.
                    RegistryHistoryHelpLib reglib = new RegistryHistoryHelpLib(syncManager.Connection);


                    int cnt = 0;
                    // maxcnt is the progress total. cnt is raised first, so progress runs from 1
                    // to maxcnt.
                    int maxcnt = dt.Rows.Count;
                    foreach (DataRow dr in dt.Rows)
                    {
                        cnt++;
                        // Utfører handling
                        string SyncMessage = "";

                        string storageNr = ""; // Store
                        string productNr = ""; // product
                        string quantity = ""; // Quantity

                        string recordID = dr["ID"].ToString();
                        // Single quotes in the ID are doubled so it stays one SQL-style literal in
                        // the filter.
                        bool ret = scStock.Open("StockIDExt='" + recordID.Replace("'", "''") + "'", "");
                        if (ret != true)
                        {
                            SyncMessage = "Failed open tblStock table!";
                        }

                        // If the open works but finds no stock, Delete is skipped and ret stays
                        // true. The history row is then removed and the deletion logged with empty
                        // product, storage and quantity.
                        if (ret == true && scStock.Count > 0)
                        {
                            // These values are captured before Delete because the MS log entry
                            // below needs them after the row is gone.
                            scStock.GetProductIDExt(ref productNr);
                            scStock.GetStorageIDExt(ref storageNr);
                            quantity = scStock.Quantity.ToString();

                            // 0 and -1 count as success; -1 means the stock is on a device. -9 and
                            // any other value are failures, and the history row is kept.
                            int deleteResult = scStock.Delete();
                            if (deleteResult == -9) { SyncMessage = "Failed remove. Unknown error occurred."; ret = false; }
                            else if (deleteResult == -1)
                            {
                                OnMessage($"INFO: The stock {recordID} is on a device. SpeedyCraft will try to delete the stock from all devices first.");
                                ret = true;
                            }
                            else if (deleteResult == 0) ret = true;
                            else { SyncMessage = "Failed remove. Unhandled exception!"; ret = false; }
                        }

                        if (ret == true)
                        {
                            // A blank return value or any non-blank ErrorMessage is a failure. The
                            // history row then survives and the query above picks it up again next
                            // run.
                            if (reglib.DeleteRegistryHistoryItem(recordID, (int)RegistryHistoryTypes.Stock) == "" || reglib.ErrorMessage.Trim() != "")
                            {
                                SyncMessage = reglib.ErrorMessage;
                                ret = false;
                            }
                        }

                        if (ret == false)
                        {
                            OnMessage($"Håndtering VareLager ID:{recordID} feilet: {SyncMessage}");
                            syncManager.log.Error($"Håndtering VareLager ID:{recordID} feilet: {SyncMessage}");
                        }
                        else
                        {
                            MSLogEntry entry = new MSLogEntry();
                            entry.ExValue1 = HelpFunctions.StringToInt(recordID);
                            entry.ExValue2 = HelpFunctions.StringToInt(storageNr);
                            entry.ExValue4 = productNr;
                            // Quantity was turned into text above and is parsed back here for
                            // ExValue3. The Description on the next line names each ExValue and
                            // must match these assignments.
                            entry.ExValue3 = HelpFunctions.StringToDecimal(quantity);

                            entry.Description = "ExValue1=StockID,ExValue2=StorageNr,ExValue4=ProductNr,ExValue3=Quantity";
                            syncManager.objMSLog.Write(MSLogType.Normal, (int)RegistryHistoryTypes.Stock, (int)MSLogOperation.Delete, "Stock deleted in SpeedyCraft", entry, false);

                            OnMessage($"Håndtering VareLager ID: {recordID} - OK");
                        }

                        // Oppdaterer progress
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, cnt, maxcnt, "VareLager")));
                    }

                    OnMessage($"Håndtering av ikke eksisterende VareLager ferdig.");
                }
            }
            catch (Exception ex)
            {
                // One exception stops the remaining rows, and the disable flag set below applies
                // to the whole session.
                status = SyncHandlerStatus.Failed;
                statusDescription = ex.Message;
                OnMessage($"{ex.ToString()}");
                syncManager.log.Fatal(ex.ToString());

                syncManager.DisableAllHandlersinThisSession = true;
            }
            finally
            {
                // Closed after the loop or after an exception alike.
                if (scStock != null) scStock.Close();
            }

            // recordResults is never filled, so the list is empty. LastChange is the start time of
            // DoSync.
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
