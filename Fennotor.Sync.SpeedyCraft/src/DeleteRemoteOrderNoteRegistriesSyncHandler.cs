/*
 * Deletes Uni order notes whose SpeedyCraft assignment notes carry ShowRecord = 0, working in
 * steps by row version. DoSync does nothing unless order-note sync is switched on. Otherwise it
 * reads this handler's stored row-version mark and opens every matching note above it. For each
 * note with a numeric external ID it deletes the c..Notes row and its registry-history entry.
 * Notes that go through raise the mark and are written to the MS log; failed notes pull the saved
 * mark down so they are fetched again. The early returns, and an exception before the save, leave
 * the stored mark untouched.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MiscSync;
using SCImpExpNET;
using Fennotor.Sync.SpeedyCraft.History;

namespace Fennotor.Sync.SpeedyCraft
{
    // Sletter notater
    interface IDeleteRemoteOrderNoteRegistriesSyncHandler : ISyncHandler
    {
    }

    class DeleteRemoteOrderNoteRegistriesSyncHandler : SyncHandler, IDeleteRemoteOrderNoteRegistriesSyncHandler
    {
        /// <summary>
        /// Type is also the key under which RowVersionService keeps this handler's mark.
        /// </summary>
        public new const int MyType = 50600;
        public override int Type => MyType;

        public DeleteRemoteOrderNoteRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DeleteRemoteOrderNotesRegistriesSync";
            DisplayName = "Ordrenotat - Behandling av slettet data i SpeedyCraft";
            Description = "Ordrenotat - Behandling av slettet data i SpeedyCraft";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager mgr = SyncManager as SpeedyCraftSyncManager;
            // When the handler is off, the incoming LastChange is handed back unchanged instead of
            // the current time.
            if (!mgr.SyncConnectionInfo.SyncOrderNotes)
            {
                OnMessage("Handler ikke aktivert");
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.Ok,
                    StatusDescription = "Handler ikke aktivert",
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = args.LastChange
                };
            }

            var recordResults = new List<SyncRecordResult>();
            var lastChange = DateTime.Now;

            try
            {
                var maxRowVersion = mgr.RowVersionService.GetRowVersion(Type);

                var scNote = mgr.objSCImpExp.CreateAssignmentNoteObject();

                // The mark is written straight into the filter, so only notes with an external ID,
                // ShowRecord 0 and a row version above the mark are fetched.
                var success = scNote.Open($"AssignmentNoteIDExt IS NOT NULL AND ShowRecord = 0 AND RowVersion > {maxRowVersion}", "");

                if (success == false)
                {
                    OnMessage("FEIL: Kunne ikke koble til tblAssignmentNote tabellen i SC databasen");

                    return new SyncRegisterResult
                    {
                        Status = SyncHandlerStatus.Error,
                        StatusDescription = "En generell feil oppstod ved innhenting av notater fra SpeedyCraft",
                        RecordResults = recordResults,
                        LastChange = lastChange
                    };
                }

                // Nothing new was found, so Ok is returned without touching the stored mark.
                if (scNote.Count == 0)
                {
                    return new SyncRegisterResult
                    {
                        Status = SyncHandlerStatus.Ok,
                        StatusDescription = "",
                        RecordResults = recordResults,
                        LastChange = lastChange
                    };
                }

                // rowVersion starts at the stored value and only ever rises, so saving it can
                // never move the mark backwards. A failed note holds the mark below its own row
                // version, so the next run fetches it again.
                long rowVersion = maxRowVersion;
                // long.MaxValue means no failure yet, so the Math.Min at the end leaves rowVersion
                // as it is. Example: a mark of 100 and notes at 105, 110 and 120, with 110
                // failing, give rowVersion 120 and failedRowVersion 109. The saved mark is 109, so
                // the next run fetches 110 and 120 again.
                long failedRowVersion = long.MaxValue;
                var count = 0;
                int total = scNote.Count;

                OnMessage("Behandling av notater slettet i SpeedyCraft har startet");

                // do/while handles the current record before the first MoveNext; the zero-count
                // case has already returned above.
                do
                {
                    // Update progress
                    count++;
                    OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, count, total, DisplayName)));

                    // Get the non existing id and delete notes
                    int.TryParse(scNote.AssignmentNoteIDExt, out var assignmentNoteId);
                    // A missing or non-numeric external ID parses to 0. That note is skipped
                    // entirely: no delete, no log, and its row version does not raise rowVersion.
                    if (assignmentNoteId != 0)
                    {
                        string sql = @"
DELETE c..Notes
WHERE Id = @NoteId
";
                        // A new Uni connection is opened and disposed for each note, separate from
                        // mgr.Connection, which the history helper uses.
                        using (var dbCon = mgr.UniConnectionInfo.OpenConnection())
                        {
                            try
                            {
                                var helpLib = new RegistryHistoryHelpLib(mgr.Connection);

                                // The note row goes first and its history entry second. Only an
                                // exception from either call sends the note to the catch below;
                                // the helper's return value is not inspected here.
                                dbCon.Execute(sql, new { NoteId = assignmentNoteId });
                                helpLib.DeleteRegistryHistoryItem($"{assignmentNoteId}", (int)RegistryHistoryTypes.OrderNotes);
                            }
                            catch (Exception ex)
                            {
                                OnMessage($"Behandling av notat med ID {assignmentNoteId} - Feilet:\n{ex}");
                                // When a note fails, the loop moves on to the next record without
                                // advancing the row version or writing to the log, and the saved
                                // mark stays below this note. The do/while condition still calls
                                // MoveNext.
                                failedRowVersion = Math.Min(failedRowVersion, scNote.RowVersion - 1);
                                continue;
                            }
                        }

                        // Set row version
                        if (scNote.RowVersion > rowVersion)
                        {
                            rowVersion = scNote.RowVersion;
                        }

                        // Log
                        var entry = new MSLogEntry {Description = "ExValue1=OrderNoteId", ExValue1 = assignmentNoteId};
                        // Reached only after both deletes for this note ran without an exception
                        // and the mark has been raised.
                        mgr.objMSLog.Write(MSLogType.Normal, (int) RegistryHistoryTypes.OrderNotes, (int) MSLogOperation.Delete, "Order notes deleted in Uni", entry, false);

                        OnMessage($"Behandling av notat med ID {assignmentNoteId} - OK");
                    }
                } while (scNote.MoveNext());

                // Save row version
                mgr.RowVersionService.SaveRowVersionForHandler(Type, Math.Min(rowVersion, failedRowVersion));

                OnMessage("Behandling av notater slettet i SpeedyCraft er ferdig");
            }
            catch (Exception ex)
            {
                // Failures outside the per-note catch end the run with Error and the full
                // exception text, and any mark not yet saved stays where it was. These include
                // creating the note object, reading the mark or saving it.
                OnMessage($"En generell feil oppstod ved sletting av ordrenotater:\n{ex}");

                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.Error,
                    StatusDescription = $"En generell feil oppstod ved sletting av ordrenotater:\n{ex}",
                    RecordResults = recordResults,
                    LastChange = lastChange
                };
            }

            // recordResults stays empty on every path, and LastChange is the time the run started.
            return new SyncRegisterResult
            {
                Status = SyncHandlerStatus.Ok,
                StatusDescription = "",
                RecordResults = recordResults,
                LastChange = lastChange
            };
        }
    }
}
