/*
 * Removes order notes from SpeedyCraft when their ID has no row left in c..Notes, then drops the
 * matching registry history entry. DoSync first checks the SyncOrderNotes switch. It then runs one
 * query on the Uni connection that collects every order-note history ID with no note behind it.
 * Each ID is opened through a new assignment-note object and deleted if present. When that counts
 * as success, the registry entry is removed through RegistryHistoryHelpLib on sm.Connection and a
 * delete entry is written to the MSLog. An exception anywhere in the loop ends the run with status
 * Error.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Fennotor.Sync.Profiles;
using Fennotor.Sync.SpeedyCraft.History;
using Fennotor.Common.Utils.MSLog;
using System.Data.Common;
using Fennotor.Connections.SpeedyCraft.SQL;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.SC;
using Fennotor.Sync;
using Fennotor.Sync.History;
using Fennotor.Sync.MSLog;
using Dapper;
using Fennotor.Connections.Exceptions;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IDeleteLocalOrderNoteRegistriesSyncHandler : ISyncHandler
    {
    }

    class DeleteLocalOrderNoteRegistriesSyncHandler : SyncHandler, IDeleteLocalOrderNoteRegistriesSyncHandler
    {

        public DeleteLocalOrderNoteRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "DeleteLocalOrderNotesRegistriesSync";
            DisplayName = "Ordrenotat - Behandling av slettet data i Uni";
            Description = "Ordrenotat - Behandling av slettet data i Uni";
        }

        /// <summary>
        /// new hides the base class's MyType with this handler's number, and Type returns it.
        /// </summary>
        public new const int MyType = 50590;
        public override int Type
        {
            get => MyType;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // Precondition: SyncManager must be a SpeedyCraftSyncManager; otherwise the as-cast
            // gives null and the next line throws before the try block is reached.
            SpeedyCraftSyncManager sm = (SyncManager as SpeedyCraftSyncManager);

            // When order notes are switched off, nothing is queried and args.LastChange is handed
            // back unchanged with status OK.
            if (!sm.SyncConnectionInfo.SyncOrderNotes)
            {
                OnMessage("Handler ikke aktivert");
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.OK,
                    StatusDescription = "Handler ikke aktivert",
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = args.LastChange
                };
            }

            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            // Captured before the query and returned as LastChange both after a full run and after
            // an exception.
            DateTime syncStart = DateTime.Now;

            // The LEFT JOIN with n.ID IS NULL keeps only history rows whose IDRef matches no note.
            // The history type is formatted in as its integer value.
            string sql = string.Format(
@"
SELECT srh.IDRef AS OrderNoteId
FROM t..SpeedyCraftRegistryHistory srh
LEFT JOIN c..Notes AS n ON n.ID = srh.IDRef
WHERE n.ID IS NULL
AND srh.TypeRef = {0}
",(int)RegistryHistoryTypes.OrderNotes);

            try
            {
                List<int> notesToDelete;
                // The connection is disposed once ToList has materialized the IDs, before any
                // SpeedyCraft call is made.
                using (DbConnection connection = sm.UniConnectionInfo.OpenConnection())
                {
                    notesToDelete = connection.Query<int>(sql).ToList();
                }
                
                int progressCounter = 0;
                int progressMax = notesToDelete.Count();

                foreach (int orderNoteId in notesToDelete)
                {

                    progressCounter++;
                    // Progress is reported before the note is handled, so IDs later skipped by
                    // continue are still counted; with 4 IDs the events run 1/4 through 4/4.
                    OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, progressCounter, progressMax, DisplayName)));

                    SCImpExpNET.CSCAssignmentNote note_SC = sm.objSCImpExp.CreateAssignmentNoteObject();
                    // bSuccess starts as Open's result. If Open succeeds but finds no note (Count
                    // is 0), it stays true and the registry entry is still removed.
                    bool bSuccess = (note_SC.Open(string.Format(@"AssignmentNoteIDExt='{0}'", orderNoteId), ""));
                    if (!bSuccess)
                    {
                        OnMessage("FEIL: Kunne ikke koble til tblAssignmentNote tabellen i SC databasen");
                        continue;
                    }
                    
                    //Om det finnes, slett
                    if ((note_SC.Count > 0))
                    {
                        int response = note_SC.Delete();

                        // 0 and -1 count as success, where -1 means the note is flagged for
                        // removal on the phones. -9 and any other code keep the registry entry, so
                        // the same ID is selected again by the next query.
                        switch (response)
                        {
                            case -9:
                                OnMessage($"FEIL: En ukjent feil oppstod ved sletting av Ordrenotaten {orderNoteId} på SpeedyCraft.");
                                bSuccess = false;
                                break;
                            case -1:
                                OnMessage($"INFO: Ordrenotaten {orderNoteId} ligger på en telefon. SpeedyCraft har merket notaten til å bli slettet på alle telefoner.");
                                bSuccess = true;
                                break;
                            case 0:
                                bSuccess = true;
                                break;
                            default:
                                OnMessage($"FEIL: En ubehandlet feil oppstod ved sletting av Ordrenotaten {orderNoteId} på SpeedyCraft.");
                                bSuccess = false;
                                break;
                        }

                    }

                    note_SC.Close();

                    if (bSuccess)
                    {
                        //Slett fra registry
                        var regHelper = new RegistryHistoryHelpLib(sm.Connection);
                        // DeleteRegistryHistoryItem returns a string. An empty return or a
                        // non-blank ErrorMessage counts as failure, which is reported and skips
                        // the MSLog write.
                        if (
                                regHelper.DeleteRegistryHistoryItem(
                                    orderNoteId.ToString(),
                                    (int)RegistryHistoryTypes.OrderNotes) == "" ||
                                regHelper.ErrorMessage.Trim() != ""
                            )
                        {
                            OnMessage($"En feil oppstod ved sletting av notat {orderNoteId} sin register historie\n{regHelper.ErrorMessage}");
                            continue;
                        }
                        else
                        {
                            // ExValue1 carries the note ID, and Description names that mapping for
                            // readers of the log.
                            MSLogEntry entry = new MSLogEntry
                            {
                                ExValue1 = orderNoteId,
                                Description = "ExValue1=OrderNoteId"
                            };
                            sm.objMSLog.Write(MSLogType.Delete, (int)RegistryHistoryTypes.OrderNotes, 3, "Order notes deleted in SpeedyCraft", entry);

                            OnMessage($"Håndtering ID: {orderNoteId} har blitt slettet fra SpeedyCraft");
                        }
                    }
                }

                // The closing message appears only when the query returned at least one ID.
                if (progressMax > 0)
                    OnMessage("Behandling av slettet notater i Uni ferdig.");
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, becomes StatusDescription.
                // LastChange still advances to syncStart.
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.Error,
                    StatusDescription = $"En generell feil oppstod ved sletting av ordrenotater:\n{ex}",
                    RecordResults = recordResults,
                    LastChange = syncStart
                };
            }
            
            return new SyncRegisterResult
            {
                Status = SyncHandlerStatus.OK,
                StatusDescription = "",
                RecordResults = recordResults,
                LastChange = syncStart
            };
        }
    }
}
