using System;
using System.Data;
using System.Collections.Generic;
using System.Data.Common;
using Fennotor.Import.Data;
using Fennotor.Import.SpeedyCraft;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Common.Utils;
using Fennotor.Common.Utils.MSLog;
using SCImpExpNET;
using System.Linq;
using Dapper;
using Fennotor.Connections.Helpers;
using Fennotor.Connections.Uni;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Connections.Uni.Helpers;
using Fennotor.Connections.Uni.Helpers.Parameterized;
using Fennotor.Connections.Uni.Helpers.Parameterized.Dapper;
using Fennotor.Connections.Uni.Utility;
using Fennotor.Connections.USInterop;
using Fennotor.Sync;
using Fennotor.Sync.SpeedyCraft;
using Fennotor.Sync.SpeedyCraft.Utils;
using Fennotor.Sync.SpeedyCraft.History;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IUploadOrderNoteRegistriesSyncHandler : ISyncHandler
    {
    }

    internal class UploadOrderNoteRegistriesSyncHandler : SyncHandler, IUploadOrderNoteRegistriesSyncHandler
    {
        /// <summary>
        /// Dapper fills these by the column aliases in the query below. The nullable members take a
        /// NULL NoteId, LastEdit or DownloadedAt.
        /// </summary>
        public class OrderNoteModel
        {
            public int? NoteId { get; set; }
            public int OrderRef { get; set; }
            public string Message { get; set; }
            public DateTime? LastEdit { get; set; }
            public DateTimeOffset? DownloadedAt { get; set; }
        }

        public new const int MyType = 50560;
        public override int Type
        {
            get { return MyType; }
        }

        public UploadOrderNoteRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            this.Name = "UploadOrderNoteRegistriesSync";
            DisplayName = "Ordrenotat - Opplasting";
            this.Description = "Ordrenotat - Opplasting";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var sm = (SyncManager as SpeedyCraftSyncManager);
            IUniConnectionInfo uniConnectionInfo = sm.UniConnectionInfo;

            var results = new List<SyncRecordResult>();
            var lastChange = args.LastChange;

            // With order notes turned off, nothing is read, and LastChange goes back unchanged
            // with status Success.
            if (!sm.SyncConnectionInfo.SyncOrderNotes)
            {
                this.OnMessage("Handler ikke aktivert!");
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.Success,
                    StatusDescription = "Handler ikke aktivert",
                    RecordResults = results,
                    LastChange = lastChange
                };
            }

            DateTime? maxEditDate;
            var minDownloadedDate = Fennotor.Sync.SpeedyCraft.Utils.DateTimeUtils.MakeSqlDateValid(lastChange);

            // All filters are joined with AND. ISNULL makes a note whose order has no sc_OrdreHead
            // row count as not exported, so that note is left out.
            var inclDelNotes = new[]
            {
                "FK_Type = 'ordre.ordrenr'",
                "ISNULL(scOh.ExportOrderToSC, 0) <> 0"
            }.ToList();
            // With no retry IDs the array is { -1 }, so @IncludeIds never expands to an empty IN
            // list.
            var includeNotesIds = args.IncludeIDs.Cast<SyncFailedRecord>().Select(r => (object)r.ID).DefaultIfEmpty((-1)).ToArray();
            // The parentheses keep these ORs inside the AND chain. Notes with no LastEdit are read
            // on every run, and retry IDs are read whatever their date.
            inclDelNotes.Add("(n.LastEdit IS NULL OR CONVERT(datetime, n.LastEdit, 121) > CONVERT(datetime, @LastCompleted, 121) OR n.ID IN @IncludeIds)");

            // The history join is limited to the OrderNotes type, so DownloadedAt comes only from
            // that type's history rows.
            var sqlQuery = string.Format(@"
  SELECT n.Id NoteId
  , n.FK_ID AS OrderRef
  , n.Message
  , n.LastEdit
  , scRh.DownloadedAt
  FROM c..Notes AS n
  LEFT JOIN t..sc_OrdreHead AS scOh ON scOh.uniOrdreNo = n.FK_ID
  LEFT JOIN t..SpeedycraftRegistryHistory AS scRh ON scRh.IDRef = n.ID AND scRh.TypeRef = {0}
  WHERE {1}  
  ORDER BY n.ID;
", (int)RegistryHistoryTypes.OrderNotes, string.Join(" AND ", inclDelNotes));

            try
            {
                List<OrderNoteModel> notes = null;
                // The using has no braces, so it covers only the Query line, and the connection is
                // disposed before the loop starts.
                using (var dbConnection = uniConnectionInfo.OpenConnection())

                    notes = dbConnection.Query<OrderNoteModel>(sqlQuery, new { LastCompleted = minDownloadedDate, IncludeIds = includeNotesIds })?.ToList();
                    RegistryHistoryHelpLib loghelper = new RegistryHistoryHelpLib(sm.Connection);

                    var current = 0;
                    var count = notes.Count;
                    foreach (var item in notes)
                    {
                        SyncRecordResult result = null;
                        current++;

                        // Hvis notatet har sin id allerede eksporter, sjekk om notatet ikke har blitt endret
                        if (item.DownloadedAt.HasValue && item.LastEdit.HasValue && item.DownloadedAt >= item.LastEdit.Value)
                            continue;

                        // Skipped notes get no result and no progress event, but current still
                        // counts them. If the first two notes are skipped, the first report is 3
                        // of count.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, current, count, this.DisplayName)));
                        try
                        {
                            var assignmentNote = sm.objSCImpExp.CreateAssignmentNoteObject();
                            // A continue inside the try still runs the finally, so the result set
                            // before it is recorded.
                            if (!assignmentNote.Open($"AssignmentNoteIDExt='{item.NoteId}'", ""))
                            {
                                result = new SyncRecordResult
                                {
                                    PK = item.NoteId.ToString(),
                                    Status = SyncHandlerStatus.Failed,
                                    StatusDescription = "FEIL: Kunne ikke koble til tblAssignmentNote tabellen i SC databasen"
                                };
                                OnMessage("FEIL: Kunne ikke koble til tblAssignmentNote tabellen i SC databasen");
                                continue;
                            }

                            // Notatten finnes ikke i SpeedyCraft, opprett den!
                            // Hvis den finnes - rediger den nedenfor.
                            if (assignmentNote.Count == 0)
                            {
                                if (!assignmentNote.Add(item.NoteId.ToString()))
                                {
                                    result = new SyncRecordResult
                                    {
                                        PK = item.NoteId.ToString(),
                                        Status = SyncHandlerStatus.Error,
                                        StatusDescription = $"FEIL: Kunne ikke opprette Notat til SC. Prøv igjen senere. NotatId {item.NoteId}, OrdreId {item.OrderRef}"
                                    };
                                    OnMessage($"FEIL: Kunne ikke opprette Notat til SC. Prøv igjen senere. NotatId {item.NoteId}, OrdreId {item.OrderRef}");
                                    continue;
                                }

                                // Touching ORDRE.LastEdit marks the order as changed. The note
                                // gets no history row, so it is read again only through a newer
                                // LastEdit of its own or as a retry ID.
                                if (!assignmentNote.SetAssignmentIDExt(item.OrderRef.ToString()))
                                {
                                    result = new SyncRecordResult
                                    {
                                        PK = item.NoteId.ToString(),
                                        Status = SyncHandlerStatus.Error,
                                        StatusDescription = $"FEIL: Ordre til notaten eksisterer ikke i SpeedyCraft. Ordre har blitt flagget til synkronisering for neste synk. NotatId {item.NoteId}, OrdreId {item.OrderRef}"
                                    };
                                    OnMessage($"FEIL: Ordre til notaten eksisterer ikke i SpeedyCraft. Ordre har blitt flagget til synkronisering for neste synk. NotatId {item.NoteId}, OrdreId {item.OrderRef}");

                                    var sqlUpdateOrder = @"
UPDATE c..ORDRE
SET LastEdit = GETDATE()
WHERE Ordrenr = @OrderRef
;";
                                    using (var dbConnection = uniConnectionInfo.OpenConnection())
                                        dbConnection.Execute(sqlUpdateOrder, new { OrderRef = item.OrderRef });
                                    continue;
                                }
                            }

                            // This is set for new and existing notes alike, so an existing note's
                            // text is replaced.
                            assignmentNote.Note = item.Message;

                            if (!assignmentNote.Save())
                            {
                                result = new SyncRecordResult
                                {
                                    PK = item.NoteId.ToString(),
                                    Status = SyncHandlerStatus.Error,
                                    StatusDescription = $"FEIL: En feil oppstod under lagring av Notat til SC. Prøv igjen senere. NotatId {item.NoteId}, OrdreId {item.OrderRef}"
                                };
                                OnMessage($"FEIL: En feil oppstod under lagring av Notat til SC. Prøv igjen senere. NotatId {item.NoteId}, OrdreId {item.OrderRef}");
                                continue;
                            }

                            assignmentNote.Close();

                            // The history row is written under the same type the query joins on. A
                            // note without such a row has a null DownloadedAt and is never
                            // skipped.
                            loghelper.UpdateOrInsertRegistryHistoryItem(item.NoteId.ToString(), (int)RegistryHistoryTypes.OrderNotes, "1", "", UpdateRegistryHistoryOptions.SC2UNO_Download | UpdateRegistryHistoryOptions.SC2UNO_Update);

                            result = new SyncRecordResult
                            {
                                PK = item.NoteId.ToString(),
                                Status = SyncHandlerStatus.Success
                            };
                            OnMessage($"OK - Opplasting av notat {item.NoteId} til ordre {item.OrderRef} er vellykket.");
                        }
                        catch (Exception ex)
                        {
                            // A failure in one note is recorded as Error, and the loop moves on to
                            // the next note.
                            result = new SyncRecordResult
                            {
                                PK = item.NoteId.ToString(),
                                Status = SyncHandlerStatus.Error,
                                StatusDescription = ex.ToString()
                            };
                        }
                        finally
                        {
                            results.Add(result);
                        }
                    }

                    // Max skips null LastEdit values and returns null for an empty list, which
                    // leaves lastChange as it was. For example, 10:00, null and 10:05 give 10:05.
                    // Failed and skipped notes count too.
                    maxEditDate = notes.Max(x => x.LastEdit);
                    lastChange = maxEditDate ?? lastChange;

            }
            catch (Exception exception)
            {
                // Results gathered so far are returned with the incoming LastChange, since
                // lastChange only moves after the loop.
                this.OnMessage($"FEIL: En feil har oppstått under opplasting av notat til ordre.\n{exception}");
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.Error,
                    StatusDescription = exception.ToString(),
                    RecordResults = results,
                    LastChange = lastChange
                };
            }

 
            // The status is Success even when single notes failed; their own statuses are in
            // RecordResults.
            return new SyncRegisterResult { Status = SyncHandlerStatus.Success, StatusDescription = string.Empty, RecordResults = results, LastChange = lastChange };
        }

    } // end of class

} // End of namespace Fennotor.Sync.SpeedyCraft
