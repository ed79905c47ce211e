/*
 * Imports one local file record into SpeedyCraft by attaching it to the assignment whose order
 * number matches. DoImport deserializes the Data string into a document, loads SpeedyCraft
 * connection settings through Connection, builds the SpeedyCraft import/export object and then
 * adds the attachment. Error carries the failure text for the caller. DoImport returns false only
 * when validation, loading settings, creating the object or the outer try fails. A failure inside
 * the attachment step sets Error but still returns true. ShowDetails opens a window that shows the
 * same Data string.
 */
using System;
using System.Data;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Import.SpeedyCraft.Model;
using System.Data.SqlClient;
using System.IO;
using Fennotor.Import.Data;

namespace Fennotor.Import.SpeedyCraft
{
    public class LocalFileUploadToSCHandler : ILocalFileUploadToSCHandler, IImportHandler
    {
        public IUniClientConnection Connection { get; set; }
        public DataTable ImportData { get; set; }
        public string InternalID { get; set; }
        public string ExternalID { get; set; }
        public string Data { get; set; }
        public string Error { get; set; }
        public int DataID { get; set; }
        public int Import_HandlerRef { get; set; }
        public int Import_SourceRef { get; set; }

        public LocalFileUploadToSCHandler()
        {

        }

        public bool Validate()
        {
            return true;
        }
        public void ShowDetails()
        {
            LocalFileUploadToSCDetailsWindow detailsWindow = new LocalFileUploadToSCDetailsWindow()
            {
                Data = Data
            };
            detailsWindow.Setup();
            detailsWindow.Show();
        }
        public bool DoImport()
        {
            if (!Validate())
            {
                return false;
            }
            // Cleared first so that Error only holds text from this run; a null document skips
            // everything below and returns true with Error empty.
            Error = "";

            try
            {
                var myDocument = StringsSerializationMethods.DeserializeFromString<Model.UniDocumentModel>(Data);
                if (myDocument != null)
                {
                    SpeedycraftSyncSettings speedyCraftSettings = new SpeedycraftSyncSettings(Connection);
                    // Setting is null when the settings query or deserialization threw or produced
                    // nothing; in the second case the copied Error is null.
                    if (speedyCraftSettings.Setting == null)
                    {
                        this.Error = speedyCraftSettings.Error;
                        return false;
                    }

                    NSSCImpExpLibBuilder.SCImpExpLibBuilder clsSCImpExpLibBuilder = new NSSCImpExpLibBuilder.SCImpExpLibBuilder();
                    // The four connection values come straight from the stored ConnectionInfo and
                    // are passed unparsed, the port included as a string.
                    SCImpExpNET.CSCImpExpNET objSpeedyCraft = clsSCImpExpLibBuilder.CreateSCImpExpObject(speedyCraftSettings.Setting.SpeedyCraftDataBaseIP, speedyCraftSettings.Setting.SpeedyCraftDataBasePort, speedyCraftSettings.Setting.SpeedyCraftDataBaseEngine, speedyCraftSettings.Setting.SpeedyCraftServerName);

                    if (objSpeedyCraft == null)
                    {
                        this.Error = clsSCImpExpLibBuilder.ERROR;
                        return false;
                    }
                    else
                    {
                        // Errors from here on are caught locally and only set Error, so the method
                        // still falls through to return true.
                        try
                        {
                            SCImpExpNET.CSCAssignment objAssignment = objSpeedyCraft.CreateAssignmentObject();
                            SCImpExpNET.CSCAttachment objAttachment = objSpeedyCraft.CreateAttachmentObject();

                            // success starts false, so a missing assignment or an unlisted AddEx
                            // code both lead to the Error message below.
                            bool success = false;
                            string errorMsg = "";

                            string orderNumber = myDocument.OrderNr.ToString();
                            string description = myDocument.Description;
                            string fileName = myDocument.FileName;

                            // Single quotes in the order number are doubled before it goes into
                            // the filter text, so an order number O'Neil becomes 'O''Neil'.
                            objAssignment.Open("AssignmentIDTExt = '" + orderNumber.Replace("'", "''") + "'", "");
                            // EOF means no assignment matched; AddEx is then skipped, success
                            // stays false and Error is set with an empty reason.
                            if (!(objAssignment.EOF))
                            {
                                // The ID is read before the assignment is closed.
                                var assignmentID = objAssignment.AssignmentID;
                                objAssignment.Close();

                                // AddEx returns 0 on success. The branches below give text for -1
                                // to -4. Any other code leaves success false and errorMsg empty,
                                // so Error ends with just the file name.
                                int errorID = objAttachment.AddEx(assignmentID, 1, description, false);
                                if (errorID == 0)
                                {
                                    success = true;
                                    errorMsg = "";
                                }
                                else if (errorID == -1)
                                {
                                    success = false;
                                    errorMsg = "Some error";
                                }
                                else if (errorID == -2)
                                {
                                    success = false;
                                    errorMsg = "Owner does not exist.";
                                }
                                else if (errorID == -3)
                                {
                                    success = false;
                                    errorMsg = "File not found.";
                                }
                                else if (errorID == -4)
                                {
                                    success = false;
                                    errorMsg = "Invalid OwnerType.";
                                }

                                // Save runs only after AddEx returned 0; on any error code the
                                // attachment is left unsaved but is still closed below.
                                if (success == true)
                                {
                                    objAttachment.Description = "";
                                    objAttachment.Save();
                                }
                            }
                            if (success == false)
                            {
                                Error = string.Format("Error upload local file to SC Attachment {0} {1}", fileName, errorMsg);
                            }

                            // Reached after both success and failure, but skipped if a call above
                            // throws.
                            objAttachment.Close();
                        }
                        catch (Exception ex)
                        {
                            Error = ex.Message;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer catch keeps the full exception text with its stack trace, while the
                // inner catch keeps only the message.
                this.Error = ex.ToString();
                return false;
            }
            return true;
        }
    }
}
