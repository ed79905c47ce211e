/*
 * Uploads ERP documents as attachments to SpeedyCraft work orders. DoSync reads document rows from
 * c..Dok and finds each row's order in SpeedyCraft through the assignment object. ExportDocument
 * writes the stored document to a temporary file, which the attachment object from the manager's
 * objSCImpExp then adds. An added row is saved with its description, its temporary file is deleted
 * and a registry history entry is written, while any other row only produces an error message. Any
 * exception stops the run, marks it failed and sets the manager's session-wide disable flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Fennotor.Connections.USInterop;
using Fennotor.Sync.SpeedyCraft.Services;
using Fennotor.Sync.SpeedyCraft.History;
using SCImpExpNET;
using System.IO;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IUploadAttachmentRegistriesSyncHandler : ISyncHandler
    {
    }

    class UploadAttachmentRegistriesSyncHandler : SyncHandler, IUploadAttachmentRegistriesSyncHandler
    {
        public override int Type { get { return MyType; } }
        /// <summary>
        /// The manager's GetSyncRegisterHandler switches on this constant; new hides the base
        /// class's MyType.
        /// </summary>
        public new const int MyType = 50380;
        private string ExportDocumentMessage = "";

        public UploadAttachmentRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "UploadAttachmentRegistriesSync";
            DisplayName = "Vedlegg - Opplasting";
            Description = "Vedlegg - Opplasting";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
             var sm = (SyncManager as SpeedyCraftSyncManager);

            var results = new List<SyncRecordResult>();

            var strMessage = "";
            SyncHandlerStatus status = new SyncHandlerStatus();

            var _UtrksDatoTid = DateTime.Now;
            var _MinDateValue = new DateTime(1999, 01, 01, 00, 00, 00, 000);

            // A null or earlier LastChange is raised to 1 January 1999, so null becomes 1999-01-01
            // 00:00:00. The query below does not filter on this value, and it is returned
            // unchanged as the new LastChange.
            DateTime maxLastChange = args.LastChange ?? DateTime.MinValue;
            if (maxLastChange < _MinDateValue)
            {
                maxLastChange = _MinDateValue;
            }

            _UtrksDatoTid = maxLastChange;

            var cmdString = "";
            cmdString += "set dateformat dmy; ";
            // The columns are aliased to the names the loop reads: ID, FilePath, OrderNr and
            // Description.
            cmdString += " select ID,binHeader as FilePath, 165 OrderNr, doknavn as Description from c..Dok where ID=15 ";

            try
            {
                var dt = sm.Connection.ExecuteDataTable(cmdString);
                if (dt != null && dt.Rows.Count > 0)
                {
                    OnMessage("Opplasting av Ansatt startet.");
                    // One assignment object and one attachment object are reused for every row.
                    // objSCImpExp must have been created by CreateSCImpExpLib; if it is null, this
                    // line throws and the run fails.
                    CSCAssignment objAssignment = sm.objSCImpExp.CreateAssignmentObject();
                    var objAttachment = sm.objSCImpExp.CreateAttachmentObject();
                    RegistryHistoryHelpLib objRegistryHistory = new RegistryHistoryHelpLib(sm.Connection);
                    var boolAttachmentAdded = false;
                    var InsertValidateError = "";
                    var intcount = 0;
                    var intTotalCount = dt.Rows.Count;
                    foreach (DataRow row in dt.Rows)
                    {
                        intcount += 1;
                        var ItemVal = row["ID"].ToString();
                        var FilePath = row["FilePath"].ToString();
                        var OrderNr = row["OrderNr"].ToString();
                        var Description = row["Description"].ToString();
                        // Each row starts unsent, so a row without its order does not inherit the
                        // previous row's success (and its file is not deleted).
                        boolAttachmentAdded = false;
                        InsertValidateError = "Order " + OrderNr + " not found.";
                        // Single quotes in the order number are doubled before it goes into the
                        // filter text. EOF means no assignment matched, which leaves the not-found
                        // error in place.
                        objAssignment.Open("AssignmentIDTExt = '" + OrderNr.Replace("'", "''") + "'");
                        if (!objAssignment.EOF)
                        {
                            var OrderID = objAssignment.AssignmentID;
                            objAssignment.Close();

                            var Dokumentenavn = Path.GetFileName(FilePath);
                            // A non-numeric ID makes Int32.Parse throw, which ends the whole run
                            // in the catch below. ExportDocument returns the temporary file path,
                            // or an empty string when the export failed.
                            var NyDokumentenavn = ExportDocument(Int32.Parse(ItemVal), Dokumentenavn);
                            OnMessage(NyDokumentenavn);

                            OnMessage(ExportDocumentMessage);
                            FilePath = NyDokumentenavn;
                            int AddReturnValue = objAttachment.AddEx(OrderID, 1, FilePath);

                            // A return value outside 0 to -4 leaves the row unsent, as it started.
                            if (AddReturnValue == 0)
                            {
                                boolAttachmentAdded = true;
                                InsertValidateError = "";
                            }
                            else if (AddReturnValue == -1)
                            {
                                boolAttachmentAdded = false;
                                InsertValidateError = "Some error";
                            }
                            else if (AddReturnValue == -2)
                            {
                                boolAttachmentAdded = false;
                                InsertValidateError = "Owner does not exist.";
                            }
                            else if (AddReturnValue == -3)
                            {
                                boolAttachmentAdded = false;
                                InsertValidateError = "File not found.";
                            }
                            else if (AddReturnValue == -4)
                            {
                                boolAttachmentAdded = false;
                                InsertValidateError = "Invalid OwnerType.";
                            }

                            if (boolAttachmentAdded)
                            {
                                objAttachment.Description = Description;
                                objAttachment.Save();
                            }

                        }

                        // A row with no matching work order is reported as an error.
                        if (!boolAttachmentAdded)
                        {
                            OnMessage("Error syncronizing Attachment " + ItemVal + " " + InsertValidateError);
                        }
                        else
                        {
                            OnMessage("Dok " + ItemVal + " lastet opp ok");
                            // The temporary file is removed only after a successful upload, and
                            // then the document ID is recorded as sent in the registry history.
                            File.Delete(FilePath);

                            objRegistryHistory.UpdateOrInsertRegistryHistoryItem(ItemVal, (int)RegistryHistoryTypes.Attachment, "1", "", UpdateRegistryHistoryOptions.SendTo_SCIsTrue);

                        }

                        // Progress counts every row processed, whether it succeeded or not.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, intcount, intTotalCount, "Dok")));

                    }
                    objAttachment.Close();
                    OnMessage("Opplasting av Dok ferdig.");
                }
            }
            catch (Exception x)
            {
                // Besides marking the result failed, this sets DisableAllHandlersinThisSession on
                // the shared manager.
                status = SyncHandlerStatus.Failed;
                strMessage = x.Message;
                OnMessage(x.ToString());
                sm.log.Fatal(x.ToString());
                sm.DisableAllHandlersinThisSession = true;
            }

            // results stays empty, so no per-record results are reported.
            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = strMessage,
                RecordResults = results,
                LastChange = _UtrksDatoTid
            };
        }

        /// <summary>
        /// Creates the uDokLib.uDok COM object by ProgID, gives it the connection's US object, and
        /// asks it to write document DokID into a SpeedyCraftTemp folder under the user's temp
        /// path. It returns the new file's full path only if the file exists afterwards. Otherwise,
        /// or on any exception, it returns an empty string and leaves the exception text in
        /// ExportDocumentMessage.
        /// </summary>
        private string ExportDocument(int DokID, string ExportFileName)
        {
            ExportDocumentMessage = "";
            try
            {
                var sm = (SyncManager as SpeedyCraftSyncManager);
                var UDoktype = System.Type.GetTypeFromProgID("uDokLib.uDok");
                dynamic myUDok = Activator.CreateInstance(UDoktype);
                myUDok.US = sm.Connection.US;

                var BinaryPath = System.IO.Path.GetTempPath();
                BinaryPath = BinaryPath + "SpeedyCraftTemp\\";
                if (!System.IO.Directory.Exists(BinaryPath))
                {
                    System.IO.Directory.CreateDirectory(BinaryPath);
                }


                var newFileName = BinaryPath + "\\" + ExportFileName;

                // An older file of the same name is deleted first, so the existence check after
                // ExportDoc passes only for a file written by this export.
                if (System.IO.File.Exists(newFileName))
                {
                    System.IO.File.Delete(newFileName);
                }

                myUDok.ExportDoc(DokID, newFileName);

                if (System.IO.File.Exists(newFileName))
                {
                    return newFileName;
                }
            }
            catch (Exception e1)
            {
                ExportDocumentMessage = e1.ToString();
            }

            return "";
        }

    }
}
