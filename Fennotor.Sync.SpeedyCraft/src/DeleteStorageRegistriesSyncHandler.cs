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
    interface IDeleteStorageRegistriesSyncHandler : ISyncHandler
    {
    }

    internal class DeleteStorageRegistriesSyncHandler : SyncHandler, IDeleteStorageRegistriesSyncHandler
    {
        public new const int MyType = 50140;
        public override int Type => MyType;
        public DeleteStorageRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DeleteStorageRegistriesSync";
            DisplayName = "Lager - Behandling av slettet data i Uni";
            Description = "Lager - Behandling av slettet data i Uni";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // Deletion runs one way, from storages missing in Uni to SpeedyCraft, so no row
            // version is kept.
            SpeedyCraftSyncManager syncManager = this.SyncManager as SpeedyCraftSyncManager;

            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();

            string statusDescription = "";
            SyncHandlerStatus status = SyncHandlerStatus.Ok;
            DateTime lastChange = DateTime.Now;

            // Vi lagrer aldri noe og trenger derfor ikke LastChange.		
            CSCStorage scStorage = null;
            try
            {
                // Vvelg ut alle registrene som er slettet opp mot Speedy fra tabellen vi skal slette
                // Tester oss frem med og sjekke de som ikke finnes i kundetabellen, for og kjøre sletting i Speedy
                string recordsToBeDeleted = "";
                recordsToBeDeleted += "  select IDRef as ID from t..SpeedycraftRegistryHistory srh ";
                recordsToBeDeleted += " left join c..Lager l on l.ID = srh.IDRef ";
                recordsToBeDeleted += " where l.ID is null ";
                // Storage 0 is always left out here, so this handler never deletes it and never
                // drops its history row.
                recordsToBeDeleted += " and IDRef <> '0'  "; // Do not delete storage 0 through the handler, only from available storages...
                recordsToBeDeleted = recordsToBeDeleted + " and TypeRef=" + ((int)RegistryHistoryTypes.Storage).ToString();

                // A history row is selected only when its IDRef no longer matches any Lager.ID.
                var dt = syncManager.Connection.ExecuteDataTable(recordsToBeDeleted);
                if (dt != null && dt.Rows.Count > 0)
                {
                    OnMessage("Håndtering av ikke eksisterende Lager registre startet.");
                    // One SpeedyCraft object is reused for every row and reopened on each pass,
                    // then closed once, in the finally below.
                    scStorage = syncManager.objSCImpExp.CreateStorageObject();

                    RegistryHistoryHelpLib reglib = new RegistryHistoryHelpLib(syncManager.Connection);


                    int cnt = 0;
                    int maxcnt = dt.Rows.Count;
                    foreach (DataRow dr in dt.Rows)
                    {
                        cnt++;
                        // Utfører handling
                        string SyncMessage = "";
                        string recordID = dr["ID"].ToString();
                        // Single quotes are doubled because the ID is placed inside a quoted
                        // filter string.
                        bool ret = scStorage.Open("StorageIDExt='" + recordID.Replace("'", "''") + "'", "");

                        if (ret != true)
                        {
                            SyncMessage = "Failed open tblStorage table!";
                        }

                        // If the open succeeds but matches nothing, ret stays true and only the
                        // history row is removed.
                        if (ret == true && scStorage.Count > 0)
                        {
                            // This action will not be registred in change log, set to invisible and save first
                            scStorage.ShowRecord = false;
                            // The record is hidden and saved before Delete is called, so it is
                            // already out of view if the delete is refused.
                            scStorage.Save();

                            int deleteResult = scStorage.Delete();
                            bool hideRecord = false;
                            // A result of -10 means the storage is used in a StorageTransfer. It
                            // leaves ret unchanged, and the hideRecord branch below decides the
                            // outcome.
                            if (deleteResult == -9) { SyncMessage = "Failed remove. Unknown error occurred."; ret = false; } // Unknown error
                            else if (deleteResult == -10) { SyncMessage = "Failed remove. Storage used in a StorageTransfer."; hideRecord = true; }  // Storage in StorageTransfer
                            else if (deleteResult == -1)
                            {
                                OnMessage($"INFO: The storage {recordID} is on a device. SpeedyCraft will try to delete the storage from all devices first.");
                                ret = true;
                            }
                            else if (deleteResult == 0) ret = true;
                            else { SyncMessage = "Failed remove. Unhandled exception!"; ret = false; } // Other error
                            // For -10, ret comes out true, so the history row is dropped even
                            // though the storage was not deleted. SyncMessage still holds the -10
                            // text, but it is not shown because ret is true.
                            if (hideRecord) { scStorage.ShowRecord = false; ret = !scStorage.ShowRecord; }
                        }

                        if (ret == true)
                        {
                            // An empty return value or a non-blank ErrorMessage both count as
                            // failure. The history row then stays and the record is retried on the
                            // next run.
                            if (reglib.DeleteRegistryHistoryItem(recordID, (int)RegistryHistoryTypes.Storage) == "" || reglib.ErrorMessage.Trim() != "")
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
                            MSLogEntry entry = new MSLogEntry();
                            // Only the storage ID is logged. No other fields are read before the
                            // delete.
                            entry.ExValue1 = HelpFunctions.StringToInt(recordID);
                            entry.Description = "ExValue1=StorageID";
                            syncManager.objMSLog.Write(MSLogType.Normal, (int)RegistryHistoryTypes.Storage, (int)MSLogOperation.Delete, "Storage deleted in SpeedyCraft", entry, false);

                            OnMessage($"Håndtering ID: {recordID} - OK");
                        }

                        // Oppdaterer progress
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, cnt, maxcnt, "Lager")));
                    }

                    OnMessage($"Håndtering av ikke eksisterende Lager ferdig.");
                }


            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Failed;
                statusDescription = ex.Message;
                OnMessage($"{ex.ToString()}");
                syncManager.log.Fatal(ex.ToString());

                // Any unexpected exception stops every other handler for the rest of this session.
                syncManager.DisableAllHandlersinThisSession = true;
            }
            finally
            {
                // Closed after the loop or after an exception alike.
                if (scStorage != null) scStorage.Close();
            }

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
