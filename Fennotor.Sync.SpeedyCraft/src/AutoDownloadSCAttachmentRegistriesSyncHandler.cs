/*
 * Queues each attachment flagged in the SCImpExpNET data for import as its own ImportDataItem, and
 * clears the flag on each attachment it queues. DoSync first checks the connection setting and the
 * temporary folder, then opens the flagged attachment rows and walks them with MoveFirst and
 * MoveNext. For each row it finds the owning order, either directly or through the quality-control
 * form that owns the attachment. It skips the row while that order has no int accounting number.
 * The form, schema and order objects are created once per run, reopened for every row and closed
 * together in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SCImpExpNET;
using Fennotor.Sync;
using System.IO;
using Fennotor.Import.SpeedyCraft;
using Fennotor.Import.SpeedyCraft.Model;
using Fennotor.Sync.SpeedyCraft.History;
using Dapper;
using Fennotor.Interop.UniV3.UserConnections;


namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Adds no members to ISyncHandler; it only gives this handler its own interface type.
    /// </summary>
    interface IAutoDownloadSCAttachmentRegistriesSyncHandler : ISyncHandler
    {
    }

    class AutoDownloadSCAttachmentRegistriesSyncHandler : SyncHandler, IAutoDownloadSCAttachmentRegistriesSyncHandler
    {
        /// <summary>
        /// Hides the base MyType with new; Type returns this class's value, while code reading
        /// MyType through the base type still sees the base constant.
        /// </summary>
        public new const int MyType = 59374;
        public override int Type { get { return MyType; } }

        /// <summary>
        /// The display name and description are set to the same text.
        /// </summary>
        public AutoDownloadSCAttachmentRegistriesSyncHandler(Fennotor.Sync.ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "AutoDownloadSCAttachmentRegistriesSync";
            this.DisplayName = "Vedlegg - Auto Nedlastning";
            this.Description = "Vedlegg - Auto Nedlastning";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // For a manager of another type the cast gives null; reading the setting below then
            // throws, the catch treats that as switched off, and the run returns early.
            SpeedyCraftSyncManager mgr = SyncManager as SpeedyCraftSyncManager;
            List<SyncRecordResult> syncresults = new List<SyncRecordResult>();
            string exMsg = "";
            SyncHandlerStatus status = SyncHandlerStatus.Finished;

            // Taken before any work, so LastChange reports when the run began, not when it ended.
            var dtLast = DateTime.Now;
            Boolean bRes = false;

            bool bDownloadSCAttachment = false;

            // Any exception while reading the setting counts as switched off.
            try
            {
                bDownloadSCAttachment = mgr.SyncConnectionInfo.AutomaticDownloadSpeedyCraftAttachment;
            }
            catch
            {
                bDownloadSCAttachment = false;
            }

            if (!bDownloadSCAttachment)
            {
                // Returns Finished, not Error, so a switched-off handler looks like a normal empty
                // run; no SCImpExpNET object has been created yet.
                return new SyncRegisterResult()
                {
                    Status = status,
                    StatusDescription = "AutoDownloadSCAttachmentRegistriesSync disabled",
                    RecordResults = syncresults,
                    LastChange = dtLast
                };
            }

            // Declared before the try so the finally block can close whichever of them were
            // created, even when a later Create call throws.
            CSCAssignmentQualityControl oAssignmentQualityControl = null;
            CSCQualityControl oQualityControl = null;
            CSCAssignment oAssignment = null;
            try
            {
                CSCAttachment oAttachment = mgr.objSCImpExp.CreateAttachmentObject();
                oAssignmentQualityControl = mgr.objSCImpExp.CreateAssignmentQualityControlObject();
                oQualityControl = mgr.objSCImpExp.CreateQualityControlObject();
                oAssignment = mgr.objSCImpExp.CreateAssignmentObject();

                String tempFolder = mgr.SyncConnectionInfo.TemporaryImportFileFolder ?? "";
                // A set folder gets a trailing backslash, so "D:\Import" becomes "D:\Import\"; an
                // empty setting falls back to Path.GetTempPath().
                tempFolder = (tempFolder ?? "") != "" ? tempFolder + @"\" : System.IO.Path.GetTempPath();
                // The run goes on only when the folder exists; otherwise it logs an error and
                // still returns Finished.
                if (!Directory.Exists(tempFolder))
                {
                    this.OnMessage("Temporary directory not exist: " + tempFolder);
                    mgr.log.Error("Temporary directory not exist: " + tempFolder);
                }
                else
                {
                    // Selects attachments whose UpdateInfoExt is '1' or '2', whose owner type is 1
                    // or 3, and that are on the server; setting UpdateInfoExt to 0 further down is
                    // what takes a row out of this set.
                    bRes = oAttachment.Open("(UpdateInfoExt='1' OR UpdateInfoExt='2') AND (OwnerType = 1 OR OwnerType = 3) AND IsOnServer = 1", "");

                    if (!bRes)
                    {
                        this.OnMessage("Error on open attachment table!");
                        mgr.log.Error("Error on open attachment table!");
                    }
                    else
                    {
                        // With no matching rows, neither the start nor the end message is written.
                        if (oAttachment.Count > 0)
                        {
                            this.OnMessage("Nedlasting vedlegg startet.");

                            int iTemp;
                            Int32 iProgress = 0;
                            // iProgress counts every row, skipped ones too, but only rows that
                            // reach the end of the loop raise a progress event.
                            Int32 iMax = oAttachment.Count;

                            // continue inside this do/while jumps to the MoveNext test, so a
                            // skipped row still moves the cursor on; MoveNext returning false ends
                            // the loop.
                            if (oAttachment.MoveFirst())
                            {
                                do
                                {
                                    iProgress++;
                                    // Reset for each row, so text from one attachment never
                                    // carries into the next.
                                    string RefNr = "";
                                    string ParentRefNr = "";
                                    string strCustomerID = "";
                                    string strDescription = "";
                                    string strSchemaDesc = "";
                                    string strErrorDesc = "";
                                    
                                    if (oAttachment.OwnerType == 1) // Order
                                    { 
                                        RefNr = oAttachment.AssignmentID.ToString();

                                    }
                                    if (oAttachment.OwnerType == 3) // quality schema
                                    {
                                        // The form is looked up by the attachment's OwnerID, and
                                        // Count > 0 makes an empty result count as a failure.
                                        bRes = oAssignmentQualityControl.Open("AssignmentQualityControlID = " + oAttachment.OwnerID.ToString(), "") && oAssignmentQualityControl.Count > 0;
                                        if (!bRes) 
                                        { 
                                            // Without the form row RefNr stays empty, so the order
                                            // open below matches no order and the error text builds up.
                                            strErrorDesc += " Open AssignmentQualityControl failed! "; 
                                        }
                                        if (bRes) 
                                        { 
                                            // The form's OwnerID becomes RefNr, which the order
                                            // lookup below matches against AssignmentID.
                                            RefNr = oAssignmentQualityControl.OwnerID.ToString();

                                            // A missing schema only leaves strSchemaDesc empty;
                                            // the attachment is still processed.
                                            if (oQualityControl.Open("QualityControlID = '" + oAssignmentQualityControl.QualityControlID.ToString() + "'", "")
                                                && oQualityControl.Count > 0)
                                            {
                                                if (oQualityControl.MoveFirst()) { strSchemaDesc = oQualityControl.QualityControlDescription; }
                                            }

                                            // Example: schema "Kontroll" and form "Bad" give
                                            // "Kontroll Bad(<RegTime>)"; the "/" in the format is
                                            // replaced by the current culture's date separator.
                                            strDescription = strSchemaDesc + " " + oAssignmentQualityControl.AssignmentQualityControlDescription + "(" + oAssignmentQualityControl.RegTime.ToString("dd/MM/yyyy HH:mm:ss") + ")";
                                        }
                                    }

                                    // Count > 0 is required, so an order ID that matches no row
                                    // takes the error branch instead of the queue.
                                    if (oAssignment.Open("AssignmentID ='" + RefNr + "'", "") && oAssignment.Count > 0)
                                    {
                                        // An order without an int accounting number (the Uni order
                                        // number) has not been imported yet; the attachment keeps its
                                        // flag and is tried again on a later run.
                                        if (!int.TryParse(oAssignment.AssignmentIDExt, out iTemp))
                                        {
                                            this.OnMessage("Ordre " + RefNr + " er ikke synkroniser ennå. Nedlasting vedlegg: " + oAttachment.AttachmentID.ToString() + " for import hoppet");
                                            mgr.log.Debug("Ordre " + RefNr + " er ikke synkroniser ennå. Nedlasting vedlegg: " + oAttachment.AttachmentID.ToString() + " for import hoppet");
                                            // No progress event is raised for a skipped
                                            // attachment.
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        strErrorDesc += "Failed open order!";
                                        bRes = false;
                                        // Without its order the attachment is not queued; it keeps its flag.
                                        this.OnMessage("Error syncronizing order " + RefNr + " vedlegg " + oAttachment.FileName + " ERROR: " + strErrorDesc);
                                        mgr.log.Error("Error syncronizing order " + RefNr + " vedlegg " + oAttachment.FileName + " ERROR: " + strErrorDesc);
                                        continue;
                                    }

                                    // AssignmentIDExt has passed int.TryParse above, so it holds
                                    // an int order number here.
                                    string strRefnr = oAssignment.AssignmentIDExt;
                                    oAssignment.GetCustomerIDExt(ref strCustomerID);
                                    // An order with no parent counts as its own parent, so order
                                    // "10234" gets ParentRefNr "10234".
                                    oAssignment.GetParentAssignmentIDExt(ref ParentRefNr); ParentRefNr = ParentRefNr == "" ? strRefnr : ParentRefNr;
                                    string strFilename = oAttachment.FileName;

                                    // For an order-owned attachment strDescription is still empty,
                                    // so the description "Foto" becomes " Foto" with a leading
                                    // space; for a form, it follows the form text.
                                    strDescription = strDescription + " " + oAttachment.Description;

                                    // Each attachment gets its own ImportDataItem, tagged with the
                                    // manager's connection and source and the configured import
                                    // agent; ExternalID and DocID carry the attachment ID.
                                    ImportDataItem data = new ImportDataItem();

                                    data.Connection = mgr.Connection;
                                    data.Import_SourceRef = mgr.ImportSourceRef;
                                    data.ImportAgentRef = mgr.SyncConnectionInfo.SpeedyCraftIntegrationImportAgent;
                                    data.Import_HandlerRef = 5;
                                    SCAttachmentModel item = new SCAttachmentModel();

                                    item.DocID = oAttachment.AttachmentID;
                                    item.Description = strDescription;
                                    item.FileName = strFilename;
                                    // The check above let only int order numbers through.
                                    item.OrderNr = int.Parse(strRefnr);
                                    data.Description = "SpeedyCraft -> Uni Attachment download (auto).";
                                    data.ExternalID = oAttachment.AttachmentID.ToString();

                                    // Reset so that a failed AddToImportData shows only
                                    // data.m_error and not the error block below; the attachment
                                    // keeps its flag for the next run.
                                    bRes = true;
                                    if (data.AddToImportData(item))
                                    {
                                        this.OnMessage("Ordre " + strRefnr + " vedlegg " + strFilename + " lagt til kø ok");
                                        // The flag is cleared only after the item is queued; if
                                        // Save fails, the stored flag is unchanged and the next
                                        // run selects the attachment again.
                                        oAttachment.UpdateInfoExt = 0;
                                        bRes = oAttachment.Save();
                                        if (!bRes) 
                                        { 
                                            strErrorDesc += " Failed save oAttachment!"; 
                                        }
                                    }
                                    else
                                    {
                                        this.OnMessage(data.m_error);
                                    }

                                    // bRes is false here only after a failed Save, because the
                                    // queue-failure path leaves it true.
                                    if (!bRes)
                                    {
                                        this.OnMessage("Error syncronizing order " + strRefnr + " vedlegg " + strFilename + " ERROR: " + strErrorDesc);
                                        mgr.log.Error("Error syncronizing order " + strRefnr + " vedlegg " + strFilename + " ERROR: " + strErrorDesc);
                                    }

                                    // Raised once for each attachment that got this far, whether
                                    // or not it was queued.
                                    OnProgress(new SyncProgressEventArgs(new Fennotor.Sync.SyncProgress(0, 0, iProgress, iMax, "Ordre vedlegg")));
                                } while (oAttachment.MoveNext());
                            }

                            this.OnMessage("Nedlasting vedlegg ferdig.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the loop for the remaining rows, marks the run Error with the
                // message as StatusDescription, and sets DisableAllHandlersinThisSession on the
                // manager.
                status = SyncHandlerStatus.Error;
                exMsg = ex.Message;
                this.OnMessage(ex.ToString());
                mgr.log.Fatal(ex.ToString());
                mgr.DisableAllHandlersinThisSession = true;
            }
            finally
            {
                // Closed on every path, also after an exception in the loop.
                oAssignmentQualityControl?.Close();
                oQualityControl?.Close();
                oAssignment?.Close();
            }

            // Outcomes for each attachment are reported only through OnMessage and the log;
            // RecordResults carries the list created at the start.
            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = exMsg,
                RecordResults = syncresults,
                LastChange = dtLast
            };

        }

    }
}
