/*
 * Exports flagged SpeedyCraft attachments to a temporary folder, imports each file into Uni
 * against its order, and then clears the attachment's flag. DoSync opens every attachment whose
 * UpdateInfoExt is 1 or 2 and whose owner type is 1 or 3. It resolves the owning order through
 * quality-control and order objects that are created once and reopened for each record. It then
 * hands the file, its descriptions and the order's external ids to SCUniFileImport. UpdateInfoExt
 * is reset to 0 only after export, import and save all succeed, so a skipped or failed attachment
 * keeps its flag and matches the filter again on a later run. An exception ends the run as
 * AbortedByError and sets the manager's DisableAllHandlersinThisSession.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SCImpExpNET;
using NSSCUniFileImport;



namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Marker interface with no members of its own; it only ties the attachment download handler to
    /// the ISyncHandler contract.
    /// </summary>
    interface IDownloadAttachmentRegistriesSyncHandler : ISyncHandler
    {
    }

    class DownloadAttachmentRegistriesSyncHandler : SyncHandler, IDownloadAttachmentRegistriesSyncHandler
    {
        /// <summary>
        /// `new` hides the base class's MyType constant, and Type returns this value, so the
        /// handler reports 50370 even through a base reference.
        /// </summary>
        public new const int MyType = 50370;
        public override int Type => MyType;
        /// <summary>
        /// Passes the manager to the base constructor; DoSync reads it back through SyncManager and
        /// casts it to SpeedyCraftSyncManager.
        /// </summary>
        public DownloadAttachmentRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            this.Name = "DownloadAttachmentRegistriesSync";
            this.DisplayName = "Vedlegg - Nedlastning";
            this.Description = "Vedlegg - Nedlastning";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {

            // `as` yields null for any other manager type; the first use of sm is inside the try,
            // so that case ends in the catch below.
            SpeedyCraftSyncManager sm = this.SyncManager as SpeedyCraftSyncManager;
            var recordResults = new List<SyncRecordResult>();
            string resultMessages = "";
            SyncHandlerStatus result = SyncHandlerStatus.Success;
            // Taken before any work, so the returned LastChange is this run's start time, whether
            // or not single records failed.
            System.DateTime lastChange = DateTime.Now;

            try
            {
                // These four SpeedyCraft objects serve the whole run; the quality-control and
                // order objects are reopened with a new filter for each attachment instead of
                // being recreated.
                CSCAttachment oSCImpExpAttachment = sm.objSCImpExp.CreateAttachmentObject();
                CSCAssignmentQualityControl oSCImpExpAttachmentQC = sm.objSCImpExp.CreateAssignmentQualityControlObject();
                CSCQualityControl oSCImpExpAttachmentQControl = sm.objSCImpExp.CreateQualityControlObject();
                CSCAssignment oSCImpExpOrder = sm.objSCImpExp.CreateAssignmentObject();


                string TempFileLocation = sm.SyncConnectionInfo.TemporaryImportFileFolder;
                // Normalises the configured folder: null becomes empty, a non-empty folder gets a
                // trailing backslash, and an empty one falls back to the system temp path. For
                // example "D:\Imp" becomes "D:\Imp\", while null or "" becomes Path.GetTempPath().
                TempFileLocation = TempFileLocation == null ? "" : TempFileLocation;
                TempFileLocation = TempFileLocation == "" ? TempFileLocation : TempFileLocation + "\\";
                TempFileLocation = TempFileLocation == "" ? Path.GetTempPath() : TempFileLocation;

                bool bLinkToCustomer = sm.SyncConnectionInfo.LinkImportedFileToCustomer;

                // A missing folder only logs an error; the status stays Success and no attachment
                // flag is touched.
                if (!Directory.Exists(TempFileLocation))
                {
                    OnMessage("Temporary directory not exist: " + TempFileLocation);
                    sm.log.Error($"Temporary directory not exist: " + TempFileLocation);
                }
                else
                {
                    // One importer serves every attachment of this run; its ERROR text is read
                    // after a failed import.
                    SCUniFileImport oSCUniImport = new SCUniFileImport(sm.Connection);

                    // Selects attachments still flagged (UpdateInfoExt 1 or 2) with owner type 1
                    // or 3 and IsOnServer = 1; this handler never picks up other owner types.
                    bool opened = oSCImpExpAttachment.Open($"(UpdateInfoExt='1' OR UpdateInfoExt='2') AND (OwnerType = 1 OR OwnerType = 3) AND IsOnServer = 1", "");
                    if (!opened)
                    {
                        OnMessage("Error on open attachment table!");
                        sm.log.Error($"Error on open attachment table!");
                    }
                    else if (((CSCBase)oSCImpExpAttachment).Count > 0)
                    {
                        OnMessage("Nedlasting vedlegg startet.");

                        string exFilename;
                        long exOrderID;
                        int iRecordNumber = 0;
                        // Count is read once as the progress total. The loop itself is driven by
                        // MoveFirst/MoveNext, and a skipped record still advances iRecordNumber.
                        int iTotalRecordCount = ((CSCBase)oSCImpExpAttachment).Count;
                        if (((CSCBase)oSCImpExpAttachment).MoveFirst())
                        {
                            do
                            {
                                iRecordNumber++;
                                string exOrderIDStr = "";
                                string exParentAssignmentIDExt = "";
                                string exCustomerIDExt = "";
                                string exAssignmentQualityControlDescription = "";
                                string exQualityControlDescription = "";

                                #region Eksport Att  
                                string exFilenameWithPath;
                                string exFejlAdgang = "";

                                // Owner type 1 carries the SpeedyCraft order id directly in
                                // AssignmentID.
                                if (oSCImpExpAttachment.OwnerType == 1)
                                {
                                    exOrderIDStr = oSCImpExpAttachment.AssignmentID.ToString();
                                }
                                // For owner type 3, the attachment's OwnerID is an
                                // AssignmentQualityControlID. That row's OwnerID gives the order,
                                // and its QualityControlID leads to the quality-control
                                // description. If this lookup fails, exOrderIDStr stays empty and
                                // the error text is carried into the order lookup below.
                                if (oSCImpExpAttachment.OwnerType == 3)
                                {
                                    opened = oSCImpExpAttachmentQC.Open($"AssignmentQualityControlID = {oSCImpExpAttachment.OwnerID.ToString()}", "") && ((CSCBase)oSCImpExpAttachmentQC).Count > 0;
                                    if (!opened)
                                    {
                                        exFejlAdgang += " Open AssignmentQualityControl failed! ";
                                    }
                                    if (opened)
                                    {
                                        exOrderIDStr = oSCImpExpAttachmentQC.OwnerID.ToString();

                                        if (oSCImpExpAttachmentQControl.Open($"QualityControlID = '{oSCImpExpAttachmentQC.QualityControlID.ToString()}'", ""))
                                        {
                                            if (((CSCBase)oSCImpExpAttachmentQControl).Count > 0)
                                            {
                                                if (((CSCBase)oSCImpExpAttachmentQControl).MoveFirst())
                                                {
                                                    exQualityControlDescription = oSCImpExpAttachmentQControl.QualityControlDescription;
                                                }
                                            }
                                        }

                                        // With quality-control description "A" and assignment
                                        // description "B", the text is "A B(dd/MM/yyyy HH:mm:ss)"
                                        // with no space before the parenthesis. An empty or
                                        // missing "A" leaves a leading space.
                                        exAssignmentQualityControlDescription = $"{exQualityControlDescription} {oSCImpExpAttachmentQC.AssignmentQualityControlDescription}({oSCImpExpAttachmentQC.RegTime.ToString("dd/MM/yyyy HH:mm:ss")})";
                                    }

                                }


                                // The order must exist and already carry a numeric
                                // AssignmentIDExt; exOrderID only serves as the parse target. An
                                // order without such an id is logged at debug level and skipped,
                                // so the attachment stays flagged until the order itself has been
                                // synchronised.
                                if (oSCImpExpOrder.Open($"AssignmentID ='{exOrderIDStr}'", "") && ((CSCBase)oSCImpExpOrder).Count > 0)
                                {
                                    if (long.TryParse(oSCImpExpOrder.AssignmentIDExt, out exOrderID))
                                    { }
                                    else
                                    {
                                        OnMessage("Ordre " + exOrderIDStr + " er ikke synkroniser ennå. Nedlasting vedlegg: " + oSCImpExpAttachment.AttachmentID.ToString() + " for import hoppet");
                                        sm.log.Debug($"Ordre " + exOrderIDStr + " er ikke synkroniser ennå. Nedlasting vedlegg: " + oSCImpExpAttachment.AttachmentID.ToString() + " for import hoppet");
                                        // `continue` in a do-while jumps to the MoveNext
                                        // condition, so the loop still advances. No progress is
                                        // reported for this record, and no temporary file exists
                                        // yet.
                                        continue;
                                    }
                                }
                                else
                                {
                                    exFejlAdgang += "Failed open order!";
                                    opened = false;
                                    // Without its order the attachment is not exported; it keeps its flag.
                                    OnMessage("Error syncronizing order " + exOrderIDStr + " vedlegg " + oSCImpExpAttachment.FileName + " ERROR: " + exFejlAdgang);
                                    sm.log.Error($"Error syncronizing order " + exOrderIDStr + " vedlegg " + oSCImpExpAttachment.FileName + " ERROR: " + exFejlAdgang);
                                    continue;
                                }


                                #region download

                                // External order id, customer id and parent order id all go to
                                // ImportFileToUni. When the order has no parent, its own external
                                // id is used as parent, so parent "" and order "1042" give "1042"
                                // for both.
                                string exAssignmentIDExt = oSCImpExpOrder.AssignmentIDExt;
                                oSCImpExpOrder.GetCustomerIDExt(ref exCustomerIDExt);
                                oSCImpExpOrder.GetParentAssignmentIDExt(ref exParentAssignmentIDExt);
                                exParentAssignmentIDExt = (exParentAssignmentIDExt == "" ? exAssignmentIDExt : exParentAssignmentIDExt);

                                // The temporary file keeps only the last path component of the
                                // stored name, while the full stored FileName goes to the import
                                // as the file name. Two attachments with the same name reuse one
                                // temporary path, which is deleted after each of them.
                                exFilenameWithPath = TempFileLocation + Path.GetFileName(oSCImpExpAttachment.FileName);
                                exFilename = oSCImpExpAttachment.FileName;
                                // Appends the attachment's own description. For an owner type 1
                                // attachment the first part is empty, so the text starts with a
                                // space.
                                exAssignmentQualityControlDescription = exAssignmentQualityControlDescription + " " + oSCImpExpAttachment.Description;

                                // `opened` now tracks the chain export, import, save. Each step
                                // runs only if the previous one succeeded, and each failure adds
                                // its reason to exFejlAdgang.
                                opened = oSCImpExpAttachment.ExportFile(exFilenameWithPath);
                                if (!opened)
                                {
                                    exFejlAdgang = exFejlAdgang + " Failed export file " + oSCImpExpAttachment.FileName + " to " + exFilenameWithPath;
                                }

                                if (opened)
                                {
                                    opened = oSCUniImport.ImportFileToUni(exFilenameWithPath, exFilename, exAssignmentQualityControlDescription, exAssignmentIDExt, exParentAssignmentIDExt, exCustomerIDExt, bLinkToCustomer);
                                    if (!opened)
                                    {
                                        exFejlAdgang = exFejlAdgang + " Failed import file to Uni! " + oSCUniImport.ERROR;
                                    }
                                    else
                                    {
                                        //Status OK
                                        oSCImpExpAttachment.UpdateInfoExt = 0;
                                        // The flag is cleared only after Uni accepted the file. If
                                        // Save fails, the file is already in Uni but the
                                        // attachment stays flagged, and its export and import run
                                        // again on the next run.
                                        opened = oSCImpExpAttachment.Save();
                                        if (!opened)
                                        {
                                            exFejlAdgang += " Failed save oAttachment!";
                                        }
                                    }
                                }
                                // Runs after success and failure alike. File.Delete does not throw
                                // when the file does not exist, so a failed export does not end
                                // the run here.
                                File.Delete(exFilenameWithPath);

                                if (!opened)
                                {
                                    OnMessage("Error syncronizing order " + exAssignmentIDExt + " vedlegg " + exFilename + " ERROR: " + exFejlAdgang);
                                    sm.log.Error($"Error syncronizing order " + exAssignmentIDExt + " vedlegg " + exFilename + " ERROR: " + exFejlAdgang);
                                }
                                else
                                {
                                    OnMessage("Ordre " + exAssignmentIDExt + " vedlegg " + exFilename + " nedlastet opp ok");
                                }

                                // Reports iRecordNumber against the total read before the loop.
                                OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, iRecordNumber, iTotalRecordCount, "Ordre vedlegg")));
                            } while (((CSCBase)oSCImpExpAttachment).MoveNext());
                        }
                        OnMessage("Nedlasting vedlegg ferdig.");
                        #endregion
                        #endregion
                    }
                }

                ((CSCBase)oSCImpExpAttachmentQC).Close();
                ((CSCBase)oSCImpExpAttachmentQControl).Close();
                ((CSCBase)oSCImpExpOrder).Close();

            }
            catch (System.Exception ex)
            {
                // Any exception ends the whole loop. The status becomes AbortedByError with the
                // exception message, and the manager's DisableAllHandlersinThisSession is set. The
                // quality-control and order objects are closed only on the normal path.
                result = SyncHandlerStatus.AbortedByError;
                resultMessages = ex.Message;
                OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());
                sm.DisableAllHandlersinThisSession = true;
            }


            // recordResults is never filled here, so the result carries an empty list; per-record
            // outcomes appear only through OnMessage and the log.
            return new SyncRegisterResult()
            {
                Status = result,
                StatusDescription = resultMessages,
                RecordResults = recordResults,
                LastChange = lastChange
            };
        }
    }
}
