/*
 * Copies SpeedyCraft assignment notes whose UpdateInfoExt is 1 or 2 into the Uni import data area
 * as order notes, then sets that flag to 0 and saves it in SpeedyCraft. The manager must be a
 * SpeedyCraftSyncManager, because DoSync reads its import/export object, connection, import
 * source, logger and connection settings through it. A note whose parent order has no numeric Uni
 * id, or that cannot be staged, is reported and left with its flag untouched, so the same Open
 * filter selects it again on the next run. The note cursor is closed on every path out of the try
 * block.
 */
using Fennotor.Import.SpeedyCraft;
using Fennotor.Import.SpeedyCraft.Model;
using Fennotor.Interop.UniV3.UserConnections;
using SCImpExpNET;
using System;
using System.Collections.Generic;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Adds no members to ISyncHandler; it only gives this handler a distinct interface type.
    /// </summary>
    interface IDownloadOrderNoteRegistriesSyncHandler : ISyncHandler
    {
    }

    internal class DownloadOrderNoteRegistriesSyncHandler : SyncHandler, IDownloadOrderNoteRegistriesSyncHandler
    {
        /// <summary>
        /// The new modifier hides the inherited MyType; Type returns this number for this handler.
        /// </summary>
        public new const int MyType = 50570;
        public override int Type => MyType;

        public DownloadOrderNoteRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            // DisplayName is also used as the label in each progress event raised in the loop
            // below.
            Name = "DownloadOrderNoteRegistriesSync";
            DisplayName = "Ordrenotat - Nedlastning";
            Description = "Ordrenotat - Nedlastning";
        }

        /// <summary>
        /// Reads SpeedyCraft assignment notes flagged 1 or 2 in UpdateInfoExt, stages each in the
        /// import area under the Uni order it belongs to, and then sets the flag to 0. A note that
        /// throws is added to the result list as an error.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // This cast sits outside the try block, so a manager of another type leaves sm null
            // and the settings check throws before any cursor is opened.
            var sm = SyncManager as SpeedyCraftSyncManager;
            List<SyncRecordResult> list = new List<SyncRecordResult>();

            // When the setting is off, the result is Ok and the incoming LastChange is returned
            // unchanged, so the sync window does not move forward.
            if (!sm.SyncConnectionInfo.SyncOrderNotes)
            {
                OnMessage("Handler ikke aktivert!");
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Ok,
                    StatusDescription = "Handler ikke aktivert",
                    RecordResults = list,
                    LastChange = args.LastChange
                };
            }

            // Declared before the try block so that finally can close it even when creation or
            // Open throws.
            CSCAssignmentNote _SpeedyCraftAssignmentNote = null;
            try
            {
                _SpeedyCraftAssignmentNote = sm.objSCImpExp.CreateAssignmentNoteObject();
                // The first argument is the record filter, so only rows flagged 1 or 2 are read. A
                // false return produces an Error result that keeps the incoming LastChange, and
                // finally still closes the object.
                if (!_SpeedyCraftAssignmentNote.Open("UpdateInfoExt='1' or UpdateInfoExt='2'", ""))
                {
                    OnMessage("FEIL: Kunne ikke koble til tblAssignmentNote tabellen i SC databasen");
                    sm.log.Error("FEIL: Kunne ikke koble til tblAssignmentNote tabellen i SC databasen");
                    return new SyncRegisterResult()
                    {
                        Status = SyncHandlerStatus.Error,
                        StatusDescription = "FEIL: Kunne ikke koble til tblAssignmentNote tabellen i SC databasen",
                        RecordResults = list,
                        LastChange = args.LastChange
                    };
                }

                int i = 0;
                // Count is read once and is used as the progress denominator. When it is 0 the
                // loop is skipped and the method falls through to the Ok result.
                int total = _SpeedyCraftAssignmentNote.Count;
                if (total > 0)
                {
                    // A do-while handles the current record before MoveNext is called. A continue
                    // inside it jumps to the MoveNext condition, so a skipped note still advances
                    // the cursor.
                    do
                    {
                        i++;
                        // The counter is incremented before reporting, so the third of 10 notes
                        // reports 3 of 10.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, i, total, DisplayName)));

                        try
                        {
                            var _UniOrderNote = new OrderNoteModel();
                            string _ExtId = _SpeedyCraftAssignmentNote.AssignmentNoteID.ToString();

                            int _intId = 0;
                            // When the external id does not parse, ID keeps the model's default
                            // value, and the final message then treats the note as new because ID
                            // is not above 0.
                            if (Int32.TryParse(_SpeedyCraftAssignmentNote.AssignmentNoteIDExt.ToString(), out _intId))
                                _UniOrderNote.ID = _intId;

                            //Må oversette referanse id, sjekke ordre
                            string _UniOrderIDText = "";
                            // Fills the string through ref with the Uni order id kept on the
                            // note's assignment. If that id is empty or not numeric, the TryParse
                            // below fails.
                            _SpeedyCraftAssignmentNote.GetAssignmentIDExt(ref _UniOrderIDText);

                            int _UniOrderId = 0;
                            // Skips the note before it is staged and before its flag is touched,
                            // so it stays selected until its order has been synchronised.
                            if (!Int32.TryParse(_UniOrderIDText, out _UniOrderId))
                            {
                                OnMessage(string.Format("FEIL: SC Ordreid {0} er ikke synkronisert ennå. Nedlasting av SC Ordrenotatid {1} hoppet over",
                                    _SpeedyCraftAssignmentNote.AssignmentID.ToString(),
                                    _SpeedyCraftAssignmentNote.AssignmentNoteID));
                                //rapporter feilen
                                sm.log.Debug(string.Format("FEIL: SC Ordreid {0} er ikke synkronisert ennå. Nedlasting av SC Ordrenotatid {1} hoppet over",
                                    _SpeedyCraftAssignmentNote.AssignmentID.ToString(),
                                    _SpeedyCraftAssignmentNote.AssignmentNoteID));
                                //Neste ordrenotat
                                continue;
                            }

                            // The note is tied to the Uni order through FK_ID and FK_Type; the
                            // SpeedyCraft note id travels separately as the import item's
                            // ExternalID.
                            _UniOrderNote.FK_ID = _UniOrderId;
                            _UniOrderNote.FK_Type = "ordre.ordrenr";
                            _UniOrderNote.Title = "SC";
                            _UniOrderNote.Message = _SpeedyCraftAssignmentNote.Note.ToString();
                            _UniOrderNote.Dato = _SpeedyCraftAssignmentNote.RegTime;

                            //Data kobling mot importobjekt
                            var dataItem = new ImportDataItem();
                            dataItem.Connection = sm.Connection;
                            dataItem.Import_SourceRef = sm.ImportSourceRef;
                            dataItem.ImportAgentRef = sm.SyncConnectionInfo.SpeedyCraftIntegrationImportAgent;
                            // A fixed handler reference for this import; the product download
                            // handler sets 2 here.
                            dataItem.Import_HandlerRef = 8;
                            dataItem.Description = "Speedycraft -> Uni order note import.";
                            dataItem.ExternalID = _ExtId;

                            //Legg til import, med forsøk på oppdatering av SC objekt til ordreflagget eller hopp over
                            if (!dataItem.AddToImportData(_UniOrderNote))
                            {
                                // m_error carries the staging failure text. The continue comes
                                // before the flag is changed, so the note is selected again on the
                                // next run.
                                OnMessage(string.Format("FEIL: SpeedyCraft ordrenotat kunne ikke lagres til import data. SC ID {0}, uni Ordre {1}.\n{2}", _ExtId, _UniOrderNote.FK_ID, dataItem.m_error));
                                sm.log.Debug(string.Format("FEIL: SpeedyCraft ordrenotat kunne ikke lagres til import data. SC ID {0}, uni Ordre {1}.\n{2}", _ExtId, _UniOrderNote.FK_ID, dataItem.m_error));
                                continue;
                            }

                            //Flagg objektet i SC som eksportert
                            _SpeedyCraftAssignmentNote.UpdateInfoExt = 0;
                            // The flag is cleared only after staging has succeeded, so a note is
                            // never marked exported without an import row. If Save fails, the note
                            // is already staged, and because its flag is not saved as 0 it can be
                            // staged again under the same ExternalID.
                            if (!_SpeedyCraftAssignmentNote.Save())
                            {
                                OnMessage(string.Format("FEIL: SpeedyCraft ordrenotat kunne ikke flagges som eksportert i SC. SC ID {0}, uni Ordre {1}.", _ExtId, _UniOrderNote.FK_ID));
                                sm.log.Debug(string.Format("FEIL: SpeedyCraft ordrenotat kunne ikke flagges som eksportert i SC. SC ID {0}, uni Ordre {1}.", _ExtId, _UniOrderNote.FK_ID));
                                continue;
                            }

                            // An ID above 0 came from AssignmentNoteIDExt, so the note is reported
                            // by its Uni id; otherwise it is reported as new by its SpeedyCraft
                            // id.
                            if (_UniOrderNote.ID > 0)
                            {
                                OnMessage(string.Format("OK - Ordrenotat med UniId {0} som tilhører Ordrenr {1} er nedlastet til import.", _UniOrderNote.ID, _UniOrderId));
                            }
                            else
                            {
                                OnMessage(string.Format("OK - NY Ordrenotat med SpeedyCraft Id {0} som tilhører Ordrenr {1} er nedlastet til import.", _ExtId, _UniOrderId));
                            }

                        }
                        catch (Exception ex)
                        {
                            // Only this note is recorded as failed; control then moves on to
                            // MoveNext and the next note.
                            var recordResult = new SyncRecordResult();
                            recordResult.Status = SyncHandlerStatus.Error;
                            recordResult.StatusDescription = ex.ToString();
                            list.Add(recordResult);
                            OnMessage(String.Format("FEIL: Et problem oppstod ved nedlastning av ordrenotater fra SpeedyCraft.\n{0}", ex));
                        }
                    } while (_SpeedyCraftAssignmentNote.MoveNext());
                }

            }
            catch (Exception ex)
            {
                // Reached for failures outside the per-note catch, such as creating the object,
                // Open, or MoveNext. It returns Error and keeps the incoming LastChange.
                OnMessage(String.Format("FEIL: En ubehandlet feil har oppstått under nedlastning av notat til ordre.\n{0}", ex));
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Error,
                    StatusDescription = ex.ToString(),
                    RecordResults = list,
                    LastChange = args.LastChange
                };
            }
            finally
            {
                // Closed after the loop or after an exception alike.
                if (_SpeedyCraftAssignmentNote != null) _SpeedyCraftAssignmentNote.Close();
            }

            // Only this path moves LastChange forward, to the local time at which the run
            // finishes.
            return new SyncRegisterResult()
            {
                Status = SyncHandlerStatus.Ok,
                StatusDescription = string.Empty,
                RecordResults = list,
                LastChange = DateTime.Now
            };
        }
    }
}
