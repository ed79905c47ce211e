/*
 * Queues each quality-control form flagged in the SCImpExpNET data for import as its own
 * ImportDataItem, and clears the flag on each form it queues. After the setting and
 * temporary-folder checks, DoSync opens the flagged forms. For each form it opens the owning order
 * and skips the form while that order has no int accounting number. Otherwise it reads the schema
 * name and builds the description. The order and schema objects are created once, reopened for
 * each form and closed together with the form object in the finally block.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Diagnostics;
using SCImpExpNET;

using Fennotor.Sync;
using System.IO;
using Fennotor.Import;
using Fennotor.Import.SpeedyCraft;
using Fennotor.Import.SpeedyCraft.Model;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Adds no members to ISyncHandler; it gives the handler a distinct interface type.
    /// </summary>
    interface IAutoDownloadSCSchemaRegistriesSyncHandler : ISyncHandler
    {
    }

    class AutoDownloadSCSchemaRegistriesSyncHandler : SyncHandler, IAutoDownloadSCSchemaRegistriesSyncHandler
    {
        /// <summary>
        /// Hides the base MyType with new; Type returns this class's value.
        /// </summary>
        public new const int MyType = 59373;
        public override int Type { get { return MyType; } }

        public AutoDownloadSCSchemaRegistriesSyncHandler(Fennotor.Sync.ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "AutoDownloadSCSchemaRegistriesSync";
            this.DisplayName = "Skjema - Auto Nedlastning";
            this.Description = "Skjema - Auto Nedlastning";
        }


        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            Boolean bRes = false;
            // For a manager of another type the cast gives null; reading the setting below then
            // throws, the catch treats that as switched off, and the run returns early.
            SpeedyCraftSyncManager mgr = SyncManager as SpeedyCraftSyncManager;
            List<SyncRecordResult> syncresults = new List<SyncRecordResult>();
            string exMsg = "";
            SyncHandlerStatus status = SyncHandlerStatus.Finished;

            bool bDownloadSCSchema = false;
            // Taken before any work, so LastChange reports the start of the run.
            var dtLast = DateTime.Now;

            // Any exception while reading the setting counts as switched off.
            try
            {
                bDownloadSCSchema = mgr.SyncConnectionInfo.AutomaticDownloadSpeedyCraftSchema;
            }
            catch
            {
                bDownloadSCSchema = false;
            }

            if (!bDownloadSCSchema)
            {
                // A disabled run returns Finished with this text and creates no SCImpExpNET
                // objects.
                return new SyncRegisterResult()
                {
                    Status = status,
                    StatusDescription = "AutoDownloadSCSchemaRegistriesSync disabled",
                    RecordResults = syncresults,
                    LastChange = dtLast
                };
            }

            // Declared before the try so the finally block can close the ones that were created,
            // even when a later Create call throws.
            CSCAssignmentQualityControl oAssignmentQualityControl = null;
            CSCQualityControl oQualityControl = null;
            CSCAssignment oAssignment = null;
            try
            {
                oAssignmentQualityControl = mgr.objSCImpExp.CreateAssignmentQualityControlObject();
                oQualityControl = mgr.objSCImpExp.CreateQualityControlObject();
                oAssignment = mgr.objSCImpExp.CreateAssignmentObject();

                // There is no fallback on this line; a null setting is handled by the ?? on the
                // next line.
                String tempFolder = mgr.SyncConnectionInfo.TemporaryImportFileFolder;
                // Example: "D:\Import" becomes "D:\Import\", while an empty or null setting uses
                // Path.GetTempPath().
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
                    // Selects forms with SchemaType 0 whose UpdateInfoExt is '1' or '2'; setting
                    // UpdateInfoExt to 0 after queuing takes a form out of this set.
                    bRes = oAssignmentQualityControl.Open("SchemaType=0 AND (UpdateInfoExt='1' OR UpdateInfoExt='2')", "");

                    if (!bRes)
                    {
                        this.OnMessage("Error on open assignment quality control table!");
                        mgr.log.Error("Error on open assignment quality control table!");
                    }
                    else
                    {
                        if (oAssignmentQualityControl.Count > 0)
                        {
                            this.OnMessage("Nedlasting skjema startet.");

                            int iTemp;
                            Int32 iProgress = 0;
                            // iProgress counts every form, skipped ones too, but only forms that
                            // reach the end of the loop raise a progress event.
                            Int32 iMax = oAssignmentQualityControl.Count;

                            // continue inside this do/while jumps to the MoveNext test, so a
                            // skipped form still moves the cursor on.
                            if (oAssignmentQualityControl.MoveFirst())
                            {
                                do
                                {
                                    iProgress++;
                                    // Reset for each form, so values from one form never carry
                                    // into the next.
                                    string strParentRefnr = "";
                                    string strCustomerID = "";
                                    string strSchemaDesc = "";
                                    string strErrorDesc = "";

                                    // The form's OwnerID is used as the order ID; Count > 0 sends
                                    // a missing order to the error branch.
                                    if (oAssignment.Open("AssignmentID ='" + oAssignmentQualityControl.OwnerID.ToString() + "'", "") && oAssignment.Count > 0)
                                    {
                                        // An accounting number that is not an int order number means
                                        // the order is not imported yet; the form keeps its flag and
                                        // is retried later.
                                        if (!int.TryParse(oAssignment.AssignmentIDExt, out iTemp))
                                        {
                                            this.OnMessage("Ordre " + oAssignmentQualityControl.OwnerID.ToString() + " er ikke synkroniser ennå. Nedlasting Vare Ln Ordre: " + oAssignmentQualityControl.AssignmentQualityControlID.ToString() + " for import hoppet");
                                            mgr.log.Debug("Ordre " + oAssignmentQualityControl.OwnerID.ToString() + " er ikke synkroniser ennå. Nedlasting Vare Ln Ordre: " + oAssignmentQualityControl.AssignmentQualityControlID.ToString() + " for import hoppet");
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        strErrorDesc += "Failed open order!";
                                        bRes = false;
                                        // Without its order the form is not queued; it keeps its flag.
                                        this.OnMessage("Error syncronizing order " + oAssignmentQualityControl.OwnerID.ToString() + " skjema ERROR: " + strErrorDesc);
                                        mgr.log.Error("Error syncronizing order " + oAssignmentQualityControl.OwnerID.ToString() + " skjema ERROR: " + strErrorDesc);
                                        continue;
                                    }

                                    // AssignmentIDExt has passed int.TryParse, so it holds an int
                                    // order number.
                                    string strRefnr = oAssignment.AssignmentIDExt;
                                    oAssignment.GetCustomerIDExt(ref strCustomerID);
                                    // Without a parent the order counts as its own parent, so
                                    // "10234" gives strParentRefnr "10234".
                                    oAssignment.GetParentAssignmentIDExt(ref strParentRefnr); strParentRefnr = strParentRefnr == "" ? strRefnr : strParentRefnr;

                                    // A missing schema only leaves strSchemaDesc empty; the form
                                    // is still queued.
                                    if (oQualityControl.Open("QualityControlID = '" + oAssignmentQualityControl.QualityControlID.ToString() + "'", "")
                                        && oQualityControl.Count > 0)
                                    {
                                        if (oQualityControl.MoveFirst()) { strSchemaDesc = oQualityControl.QualityControlDescription; }
                                    }


                                    // This order text fills FileName, for example "Ordre 10234".
                                    string strOrderDesc = "Ordre " + oAssignment.AssignmentIDExt;


                                    // Example: schema "Kontroll" and form "Bad" give "Kontroll
                                    // Bad(<RegTime>)"; the "/" in the format is replaced by the
                                    // current culture's date separator.
                                    string strDescription = strSchemaDesc + " " + oAssignmentQualityControl.AssignmentQualityControlDescription +
                                        "(" + oAssignmentQualityControl.RegTime.ToString("dd/MM/yyyy HH:mm:ss") + ")";

                                    // Each form gets its own ImportDataItem; DocID and ExternalID
                                    // both carry the form ID, and OrderNr holds the parsed order
                                    // number.
                                    ImportDataItem data = new ImportDataItem();

                                    data.Connection = mgr.Connection;
                                    data.Import_SourceRef = mgr.ImportSourceRef;
                                    data.ImportAgentRef = mgr.SyncConnectionInfo.SpeedyCraftIntegrationImportAgent;
                                    data.Import_HandlerRef = 6;
                                    SCSchemaModel item = new SCSchemaModel();

                                    item.DocID = oAssignmentQualityControl.AssignmentQualityControlID;
                                    item.Description = strDescription;
                                    item.FileName = strOrderDesc;
                                    // The check above let only int order numbers through.
                                    item.OrderNr = int.Parse(strRefnr);
                                    data.Description = "SpeedyCraft -> Uni Schema download (auto).";
                                    data.ExternalID = oAssignmentQualityControl.AssignmentQualityControlID.ToString();

                                    // Reset so that a failed AddToImportData shows only
                                    // data.m_error and skips the error block; the form keeps its
                                    // flag for the next run.
                                    bRes = true;
                                    if (data.AddToImportData(item))
                                    {
                                        this.OnMessage("Ordre " + strRefnr + " skjema " + strSchemaDesc + " lagt til kø ok");
                                        // The flag is cleared only after the form is queued; if
                                        // Save fails, the stored flag stays and the next run
                                        // selects the form again.
                                        oAssignmentQualityControl.UpdateInfoExt = 0;
                                        bRes = oAssignmentQualityControl.Save();
                                        if (!bRes) { strErrorDesc += " Failed save oAssignmentQualityControl!"; }
                                    }
                                    else
                                    {
                                        this.OnMessage(data.m_error);
                                    }

                                    // bRes is false here only after a failed Save.
                                    if (!bRes)
                                    {
                                        this.OnMessage("Error syncronizing order " + strRefnr + " skjema " + strSchemaDesc + " ERROR: " + strErrorDesc);
                                        mgr.log.Error("Error syncronizing order " + strRefnr + " skjema " + strSchemaDesc + " ERROR: " + strErrorDesc);
                                    }

                                    OnProgress(new SyncProgressEventArgs(new Fennotor.Sync.SyncProgress(0, 0, iProgress, iMax, "Ordre skjema")));
                                } while (oAssignmentQualityControl.MoveNext());
                            }

                            this.OnMessage("Nedlasting skjema ferdig.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining forms, marks the run Error with the message as
                // StatusDescription, and sets DisableAllHandlersinThisSession on the manager.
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

            // Outcomes for each form go only to OnMessage and the log; RecordResults carries the
            // list created at the start.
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
