/*
 * Sends one stored document to the SC library as an attachment on its assignment, the reverse
 * direction of the schema download. DoImport deserializes Data into a UniDocumentModel and reads
 * the Dok row with record.DocID. For each row it finds the assignment by record.OrderNr and writes
 * the document out through ExportDocument to a temp file. It then attaches that file with its
 * description, deletes the temp file and records a history entry. Any non-empty Error at the end
 * turns the result into false.
 */
using Fennotor.Import.Data;
using Fennotor.Import.SpeedyCraft.Model;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.SpeedyCraft.History;
using NSSCImpExpLibBuilder;
using System;
using System.Data;
using System.IO;

namespace Fennotor.Import.SpeedyCraft
{
    public class ExportUniDocumentHandler : IExportUniDocumentHandler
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

        /// <summary>
        /// Reset at the start of every ExportDocument call; it then holds the exception text from
        /// that call's failure, if there was one.
        /// </summary>
        string ExportDocumentMessage = "";


        public ExportUniDocumentHandler()
        {

        }

        /// <summary>
        /// Returns true unconditionally, so DoImport's guard never stops the import.
        /// </summary>
        public bool Validate()
        {
            return true;
        }

        public void ShowDetails()
        {
            var detailsWindow = new ExportUniDocumentDetailsWindow { Data = Data };
            detailsWindow.Setup();
            detailsWindow.Show();
        }

        public bool DoImport()
        {

            if (!Validate()) return false;
            Error = "";
            try
            {

                var record = StringsSerializationMethods.DeserializeFromString<UniDocumentModel>(Data);

                if (record != null)
                {

                    var settings = new SpeedycraftSyncSettings(Connection);

                    if (settings.Setting == null)
                    {
                        //Setting to sync is missing
                        Error = settings.Error;
                        return false;
                    }

                    var libBuilder = new SCImpExpLibBuilder();
                    var SCImpExp = libBuilder.CreateSCImpExpObject(settings.Setting.SpeedyCraftDataBaseIP, settings.Setting.SpeedyCraftDataBasePort, settings.Setting.SpeedyCraftDataBaseEngine, settings.Setting.SpeedyCraftServerName);
                    if (SCImpExp == null)
                    {
                        Error = libBuilder.ERROR;
                        return false;
                    }

                    // record.DocID is formatted straight into the query, and the columns are
                    // renamed to FilePath, Description and FileName for the row reads below.
                    string SQL = string.Format("set dateformat dmy; select ID,binHeader as FilePath, Beskrivelse as Description,doknavn as FileName from c..Dok where ID={0} ", record.DocID);


                    try
                    {
                        var UniDocuments = Connection.ExecuteDataTable(SQL);


                        // A null or empty result skips all work, and the call ends with return
                        // true and an empty Error.
                        if (UniDocuments != null && UniDocuments.Rows.Count > 0)
                        {
                            try
                            {
                                // These objects are created once and reused for every row; only
                                // oFile is closed after the loop.
                                var oAssignment = SCImpExp.CreateAssignmentObject();
                                var oFile = SCImpExp.CreateAttachmentObject();
                                var _historyWriter = new RegistryHistoryHelpLib(Connection);
                                // These are declared outside the loop, so when a row's assignment
                                // is not found they keep the values from the previous row; for the
                                // first row that means false and an empty message.
                                bool DocumentAdded = false;
                                string DocumentAddedMessage = "";
                                int i = 0;
                                int j = UniDocuments.Rows.Count;

                                foreach (DataRow dr in UniDocuments.Rows)
                                {

                                    i++;
                                    string DokID = dr["ID"].ToString();
                                    string FilePath = dr["FilePath"].ToString();
                                    string OrderNr = record.OrderNr.ToString();
                                    string Description = dr["Description"].ToString();
                                    // Single quotes in the order number are doubled, so O'Neil
                                    // becomes O''Neil, and EOF after Open means no assignment
                                    // matched.
                                    oAssignment.Open("AssignmentIDTExt = '" + HelpMethods.RemoveSQLNotCompatibleSymbols(OrderNr) + "'");
                                    if (!oAssignment.EOF)
                                    {
                                        // The ID is read before Close, because only the ID is
                                        // needed for the attach call.
                                        var RelatedToAssignmentID = oAssignment.AssignmentID;
                                        oAssignment.Close();

                                        // Only the file name is kept from the stored path, for
                                        // example "report.pdf" from "X:\docs\report.pdf"; the
                                        // content itself is exported again into a temp folder.
                                        string ExportFileName = Path.GetFileName(FilePath);
                                        FilePath = ExportDocument(int.Parse(DokID), ExportFileName);

                                        // Result 0 is success, and -1 to -4 map to the messages
                                        // below. Any other code leaves the earlier DocumentAdded
                                        // value in place.
                                        int addResult = oFile.AddEx(RelatedToAssignmentID, 1, FilePath, false);
                                        if (addResult == 0)
                                        {
                                            DocumentAdded = true;
                                            DocumentAddedMessage = "";

                                        }
                                        else if (addResult == -1)
                                        {
                                            DocumentAdded = false;
                                            DocumentAddedMessage = "Some error";
                                        }
                                        else if (addResult == -2)
                                        {
                                            DocumentAdded = false;
                                            DocumentAddedMessage = "Owner does not exist.";
                                        }
                                        else if (addResult == -3)
                                        {
                                            DocumentAdded = false;
                                            DocumentAddedMessage = "File not found.";
                                        }
                                        else if (addResult == -4)
                                        {
                                            DocumentAdded = false;
                                            DocumentAddedMessage = "Invalid OwnerType.";
                                        }

                                        if (DocumentAdded)
                                        {
                                            // The description is set on the attachment object
                                            // after AddEx and then saved.
                                            oFile.Description = Description;
                                            oFile.Save();
                                        }
                                    }

                                    if (!DocumentAdded)
                                    {
                                        // Later failures overwrite Error, so only the last failing
                                        // row's message remains.
                                        Error = string.Format("Error syncronizing Attachment {0} {1}", DokID, DocumentAddedMessage);
                                    }
                                    else
                                    {
                                        // The temp file is deleted and the history entry written
                                        // only after a successful attach.
                                        File.Delete(FilePath);
                                        _historyWriter.UpdateOrInsertRegistryHistoryItem(DokID, 14, "1", "");
                                    }

                                }
                                oFile.Close();

                                // A row that was not attached fails the import, so it is retried.
                                if (Error.Trim() != "") return false;
                            }
                            catch (Exception ex)
                            {
                                // Only the exception message is kept here, unlike the outer
                                // handler, which keeps the full text.
                                Error = ex.Message;
                                return false;
                            }

                        }

                    }
                    catch (Exception ex)
                    {
                        Error = ex.Message;
                        return false;
                    }

                }
            }
            catch (Exception ex)
            {
                Error = ex.ToString();
                return false;
            }

            return true;
        }



        /// <summary>
        /// Writes document DokID to a file in a SpeedyCraftTemp folder under the system temp path.
        /// It returns the full path when the file exists afterwards, and an empty string on any
        /// failure.
        /// </summary>
        private string ExportDocument(int DokID, string ExportFileName)
        {
            ExportDocumentMessage = "";
            try
            {

                // The document library is a COM component reached by its ProgID through late
                // binding. If the ProgID is not registered, CreateInstance gets a null type and
                // throws, and the catch below turns that into an empty result.
                dynamic uDok = Activator.CreateInstance(Type.GetTypeFromProgID("uDokLib.uDok"));
                // The exporter is given the same session object that Connection holds.
                uDok.US = Connection.US;

                //Destination Folder
                string path = Path.GetTempPath() + @"SpeedyCraftTemp\";
                if (!Directory.Exists(path))
                {
                    // The folder is created on first use and left in place afterwards.
                    Directory.CreateDirectory(path);
                }

                // Specify the export file, and DocID to export
                string AFileName = path + @"\" + ExportFileName;
                if(File.Exists(AFileName))
                {
                    // An old file of the same name is removed first, so the existence check after
                    // ExportDoc only succeeds if this export wrote the file.
                    File.Delete(AFileName);
                }
                uDok.ExportDoc(DokID, AFileName);


                if (File.Exists(AFileName))
                {
                    return AFileName;
                }
                
            }
            catch (Exception ex)
            {
                // The error is kept only in the field; the caller gets an empty path.
                ExportDocumentMessage = ex.ToString();
            }

            return "";
        }


    }
}
