/*
 * Imports one order note, serialized in Data, into the c..Notes table and links it to its
 * SpeedyCraft assignment note. DoImport first runs Validate, then loads the sync settings, and
 * does all database work inside one transaction on a connection opened from Connection.US. A new
 * note is inserted and its ID is written back to SpeedyCraft as the note's external ID, while an
 * existing note only has Title and Message updated. Each method reports failure by returning false
 * with the reason in Error, and after a successful run InternalID holds the note's ID.
 */
using Dapper;
using Fennotor.Connections.USInterop;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Import.Data;
using Fennotor.Import.SpeedyCraft.Model;
using Fennotor.Sync.SpeedyCraft.History;
using Fennotor.Interop.UniV3.UserConnections;
using NSSCImpExpLibBuilder;
using SCImpExpNET;
using System;
using System.Data;
using System.Text;

namespace Fennotor.Import.SpeedyCraft
{
    public class ImportOrderNoteHandler : IImportOrderNoteHandler
    {
        public IUniClientConnection Connection { get; set; }
        public DataTable ImportData { get; set; }

        /// <summary>
        /// The note's ID in c..Notes; a blank value, together with a model lacking ID, selects the
        /// insert path in DoImport.
        /// </summary>
        public string InternalID { get; set; }
        /// <summary>
        /// The SpeedyCraft assignment note ID, used only to open that note on the insert path.
        /// </summary>
        public string ExternalID { get; set; }
        public string Data { get; set; }
        /// <summary>
        /// Overwritten by Validate and DoImport; after a successful Validate it is an empty string.
        /// </summary>
        public string Error { get; set; }

        public int DataID { get; set; }
        public int Import_HandlerRef { get; set; }
        public int Import_SourceRef { get; set; }

        public void ShowDetails()
        {
            // Shows the raw Data string in a modal dialog; ShowDialog blocks until the window
            // closes.
            var ImportOrderNoteDetailsWindow = new ImportOrderNoteDetailsWindow { Data = Data };
            ImportOrderNoteDetailsWindow.ShowDialog();
        }

        public bool Validate()
        {
            var errors = new StringBuilder();
            var isValid = true;

            try
            {
                // A deserialization exception goes to the catch below rather than to the null
                // branch.
                var orderNoteModel = Data.DeserializeFromString<OrderNoteModel>();
                if (orderNoteModel != null)
                {
                    if (!orderNoteModel.FK_ID.HasValue)
                    {
                        errors.AppendLine("OrdreNr is missing!");
                        isValid = false;
                    }
                }
                else
                {
                    isValid = false;
                    errors.AppendLine("Could not load XML to object!");
                }
            }
            catch (Exception ex)
            {
                // An exception returns at once with only its message, dropping any errors
                // collected so far.
                Error = ex.Message;
                return false;
            }

            Error = errors.ToString();
            return isValid;
        }

        public bool DoImport()
        {
            // Validate sets Error itself, so its reason is kept when this returns false.
            if (!Validate())
                return false;

            try
            {
                // Data is deserialized a second time here, because Validate does not keep its
                // model.
                var orderNote = Data.DeserializeFromString<OrderNoteModel>();
                if (orderNote == null)
                {
                    Error = $"Failed load XML to OrderNoteModel: Import_Data.ID {DataID}";
                    return false;
                }

                var settings = new SpeedycraftSyncSettings(Connection);
                if (settings.Setting == null)
                {
                    Error = settings.Error;
                    return false;
                }

                // Every return false inside this block happens before Commit, so the transaction
                // is disposed with nothing committed.
                using (var connection = new USUniConnectionInfo(Connection.US).OpenConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        var sql = string.Empty;

                        // A note is inserted only when the incoming model carries no ID and no
                        // internal number is known yet. Otherwise it is updated by orderNote.ID,
                        // or by the internal number when the model carries no ID.
                        if (!orderNote.ID.HasValue && string.IsNullOrWhiteSpace(InternalID))
                        {
                            // The new ID is MAX(ID) + 1, or 1 when the table is empty: with a
                            // highest ID of 41 the note gets 42. OUTPUT captures that ID in the
                            // table variable, so the final SELECT returns it as the scalar.
                            sql = @"
DECLARE @OutputTbl TABLE (ID INT)
INSERT INTO c..Notes (ID, FK_ID, FK_Type, Title, Message, Dato)
OUTPUT INSERTED.ID INTO @OutputTbl(ID)
VALUES ((SELECT ISNULL((SELECT MAX(ID) + 1 FROM c..Notes), 1)), @FK_ID, @FK_Type, @Title, @Message, @Dato)
SELECT TOP 1 ID FROM @OutputTbl
";
                            var internalId =  connection.ExecuteScalar<int>(
                                sql, 
                                new { orderNote.FK_ID, orderNote.FK_Type, orderNote.Title, orderNote.Message, orderNote.Dato }, 
                                transaction: transaction);
                            // Set before the SpeedyCraft calls because SetAssignmentNoteIDExt
                            // below writes this value.
                            InternalID = internalId.ToString();

                            var scImpExpLibBuilder = new SCImpExpLibBuilder();
                            // The SpeedyCraft link is built from the database address, port,
                            // engine and server name in the sync settings; on null, the builder's
                            // ERROR text is reported.
                            CSCImpExpNET scImpExpNet = scImpExpLibBuilder.CreateSCImpExpObject(settings.Setting.SpeedyCraftDataBaseIP,
                                settings.Setting.SpeedyCraftDataBasePort, settings.Setting.SpeedyCraftDataBaseEngine, settings.Setting.SpeedyCraftServerName);

                            if (scImpExpNet == null)
                            {
                                Error = scImpExpLibBuilder.ERROR;
                                return false;
                            }

                            CSCAssignmentNote assignmentNote = scImpExpNet.CreateAssignmentNoteObject();
                            if (!assignmentNote.Open("AssignmentNoteId=" + ExternalID, ""))
                            {
                                Error = "Klarte ikke å åpne ordrenotat i SpeedyCraft: SCID " + ExternalID;
                                return false;
                            }

                            // An Open that succeeds but finds no records is reported with the same
                            // message as a failed Open.
                            if (assignmentNote.Count == 0)
                            {
                                Error = "Klarte ikke å åpne ordrenotat i SpeedyCraft: SCID " + ExternalID;
                                return false;
                            }

                            // Only a non-numeric external ID is replaced; a note that already
                            // holds an integer there keeps it, and nothing is saved.
                            if (!int.TryParse(assignmentNote.AssignmentNoteIDExt, out _))
                            {
                                if (!assignmentNote.SetAssignmentNoteIDExt(InternalID))
                                {
                                    Error = "Klarte ikke å lagre uni id for ordrenotat i SpeedyCraft: SCID " + ExternalID;
                                    return false;
                                }

                                // The text ID copies the external ID just set, and Save is called
                                // only after both values are in place.
                                assignmentNote.AssignmentNoteIDText = assignmentNote.AssignmentNoteIDExt;
                                if (!assignmentNote.Save())
                                {
                                    Error = "Klarte ikke å lagre endringer for ordrenotat i Speedy: SCID " + ExternalID;
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            // int.Parse throws on a non-numeric InternalID, and the catch below
                            // turns that into the SQL error message.
                            orderNote.ID = orderNote.ID ?? int.Parse(InternalID);
                            InternalID = orderNote.ID.ToString();
                            sql = @"
UPDATE c..Notes
SET Title = @Title
, Message = @Message
WHERE ID = @ID
";
                            // Only Title and Message change; FK_ID, FK_Type and Dato of an
                            // existing note are left as they are.
                            connection.Execute(sql, new { orderNote.ID, orderNote.Title, orderNote.Message }, transaction: transaction);
                        }

                        var registryHistoryLib = new RegistryHistoryHelpLib(Connection);
                        // Logs the import in the history under InternalID, the note's ID on both
                        // paths.
                        registryHistoryLib.UpdateOrInsertRegistryHistoryItem(InternalID, 15, "1", "", UpdateRegistryHistoryOptions.DoNotShowRegisterWindow);
                    }
                    catch (Exception ex)
                    {
                        // orderNote.ID is null on the insert path, so the message shows 0 there.
                        Error = string.Format("En sql feil har oppstått ved import av ordrenotat med id {0} som tilhører ordre {1}.\n{2}", orderNote.ID ?? 0, orderNote.FK_ID, ex);
                        return false;
                    }

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                // Failures outside the transaction block, such as a throwing settings constructor
                // or opening the connection, report the full exception text.
                Error = ex.ToString();
                return false;
            }

            return true;
        }
    }
}
