/*
 * Copies SpeedyCraft quality-control forms flagged as new or changed into Uni. For each form it
 * finds the owning order and its Uni order number, exports the form to a temporary PDF, imports
 * that file into Uni against the order, and then clears the form's flag. Three SCImpExp objects
 * come from the shared SpeedyCraftSyncManager and are reopened for each record, and all three are
 * closed at the end. A form that fails at any step keeps its flag, so the next run picks it up
 * again. Messages go both to the GUI through OnMessage and to the manager's log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SCImpExpNET;
using NSSCUniFileImport;



namespace Fennotor.Sync.SpeedyCraft
{
    interface IDownloadQualityDocumentRegistriesSyncHandler : ISyncHandler
    {
    }

    /// <summary>
    /// Handler that copies the quality-control forms of orders from SpeedyCraft into Uni, one
    /// temporary PDF per form.
    /// </summary>
    class DownloadQualityDocumentRegistriesSyncHandler : SyncHandler, IDownloadQualityDocumentRegistriesSyncHandler
    {
        /// <summary>
        /// The handler's type id; new hides the base class constant of the same name, and Type
        /// returns this value.
        /// </summary>
        public new const int MyType = 50350;
        public override int Type => MyType;
        public DownloadQualityDocumentRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            this.Name = "DownloadQualityDocumentRegistriesSync";
            this.DisplayName = "Skjema - Nedlastning";
            this.Description = "Skjema - Nedlastning";
        }

        /// <summary>
        /// Returns Success even when single forms fail; only an exception gives AbortedByError,
        /// and that also disables every other handler in this session.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {

            // Every step below uses members of SpeedyCraftSyncManager (objSCImpExp,
            // SyncConnectionInfo, Connection, log).
            SpeedyCraftSyncManager sm = this.SyncManager as SpeedyCraftSyncManager;
            // Nothing is ever added, so the result always carries an empty list.
            var recordResults = new List<SyncRecordResult>();
            string resultMessages = "";
            SyncHandlerStatus result = SyncHandlerStatus.Success;
            // Taken once before any record is handled, and returned as the run's LastChange.
            System.DateTime lastChange = DateTime.Now;

            CSCAssignmentQualityControl oSCImpExpQC = null;
            CSCQualityControl oSCImpExpQControl = null;
            CSCAssignment oSCImpExpOrder = null;
            try
            {
                // Created once for the run; the order and control objects are reopened with a new
                // filter for each form.
                oSCImpExpQC = sm.objSCImpExp.CreateAssignmentQualityControlObject();
                oSCImpExpQControl = sm.objSCImpExp.CreateQualityControlObject();
                oSCImpExpOrder = sm.objSCImpExp.CreateAssignmentObject();

                string TempFileLocation = sm.SyncConnectionInfo.TemporaryImportFileFolder;
                // A set folder such as D:\Import becomes D:\Import\ so the file name can be
                // appended directly; a null or empty setting falls back to the system temp path,
                // which already ends with a separator.
                TempFileLocation = (TempFileLocation ?? "") != "" ? TempFileLocation + "\\" : Path.GetTempPath();

                // A missing folder is only reported; nothing is imported and the run still returns
                // Success.
                if (!Directory.Exists(TempFileLocation))
                {
                    OnMessage("Temporary directory not exist: " + TempFileLocation);
                    sm.log.Error($"Temporary directory not exist: " + TempFileLocation);
                }
                else
                {
                    SCUniFileImport oSCUniImport = new SCUniFileImport(sm.Connection);

                    // Only forms of schema type 0 flagged as new or changed are read.
                    bool opened = oSCImpExpQC.Open("SchemaType=0 AND (UpdateInfoExt='1' OR UpdateInfoExt='2')", "");
                    if (!opened)
                    {
                        // A failed open is only reported; the run still returns Success.
                        OnMessage("Error on open assignment quality control table!");
                        sm.log.Error($"Error on open assignment quality control table!");
                    }
                    else if (((CSCBase)oSCImpExpQC).Count > 0)
                    {
                        OnMessage("Nedlasting skjema startet.");

                        long exOrderID;
                        int iRecordNumber = 0;
                        // Read once, before the loop, to serve as the total in every progress
                        // report.
                        int iTotalRecordCount = ((CSCBase)oSCImpExpQC).Count;
                        if (((CSCBase)oSCImpExpQC).MoveFirst())
                        {
                            do
                            {
                                iRecordNumber++;
                                string exCustomerIDExt = "";
                                string exParentAssignmentIDExt = "";
                                string exQualityControlDescription = "";
                                string exFejlAdgang = "";
                                int? exDimForOrder = 0;

                                // The form's OwnerID selects the SpeedyCraft order, whose
                                // AssignmentIDExt holds the Uni order number.
                                if (oSCImpExpOrder.Open($"AssignmentID ='{oSCImpExpQC.OwnerID.ToString()}'", "") && ((CSCBase)oSCImpExpOrder).Count > 0)
                                {
                                    // A non-numeric Uni order number means the order is not synced
                                    // yet; the form keeps its flag and is retried later.
                                    if (!long.TryParse(oSCImpExpOrder.AssignmentIDExt, out exOrderID))
                                    {
                                        OnMessage("Ordre " + oSCImpExpQC.OwnerID.ToString() + " er ikke synkroniser ennå. Nedlasting skjema: " + oSCImpExpQC.AssignmentQualityControlID.ToString() + " for import hoppet");
                                        sm.log.Debug($"Ordre " + oSCImpExpQC.OwnerID.ToString() + " er ikke synkroniser ennå. Nedlasting skjema: " + oSCImpExpQC.AssignmentQualityControlID.ToString() + " for import hoppet");
                                        // continue inside do-while jumps to the MoveNext
                                        // condition, so the loop moves on to the next form;
                                        // skipped forms send no progress report.
                                        continue;
                                    }
                                }
                                else
                                {
                                    OnMessage("Error syncronizing order " + oSCImpExpQC.OwnerID.ToString() + " skjema " + oSCImpExpQC.AssignmentQualityControlID.ToString() + " ERROR: Failed open order!");
                                    sm.log.Error($"Error syncronizing order " + oSCImpExpQC.OwnerID.ToString() + " skjema " + oSCImpExpQC.AssignmentQualityControlID.ToString() + " ERROR: Failed open order!");
                                    // The form stays flagged because nothing was saved.
                                    continue;
                                }

                                #region download

                                string exAssignmentIDExt = oSCImpExpOrder.AssignmentIDExt;
                                // The customer id is passed to the Uni import together with the
                                // LinkImportedFileToCustomer setting.
                                oSCImpExpOrder.GetCustomerIDExt(ref exCustomerIDExt);
                                // The project (dim1) of the order, or of its parent order, goes with
                                // the document unless the contracting module is not used.
                                if (!sm.SyncConnectionInfo.ClientNotUseContractingModule)
                                {
                                    oSCImpExpOrder.GetParentAssignmentIDExt(ref exParentAssignmentIDExt);
                                    // An order with no parent uses its own number, so the dim1
                                    // lookup always has an order number.
                                    exParentAssignmentIDExt = (exParentAssignmentIDExt == "" ? exAssignmentIDExt : exParentAssignmentIDExt);
                                    exDimForOrder = sm.Connection.GetSQL<int?>("select top 1 dim1 from c..ordre where ordrenr = @1", exParentAssignmentIDExt);
                                    // Null or non-positive dim1 becomes 0: null or -1 gives 0,
                                    // while 25 stays 25 and is passed on as the text "25".
                                    exDimForOrder = (exDimForOrder == null || exDimForOrder <= 0) ? 0 : exDimForOrder;
                                }

                                // When the control record isn't found, the description stays empty
                                // and the schema description then begins with a space.
                                if (oSCImpExpQControl.Open($"QualityControlID = '{oSCImpExpQC.QualityControlID.ToString()}'", "") && ((CSCBase)oSCImpExpQControl).Count > 0)
                                {
                                    if (((CSCBase)oSCImpExpQControl).MoveFirst())
                                    {
                                        exQualityControlDescription = oSCImpExpQControl.QualityControlDescription;
                                    }
                                }

                                // With the date setting, the file name and the document name get a
                                // stamp, e.g. "_05-03-2024_14.30.00", so repeated forms of one order
                                // don't overwrite each other.
                                string exAddDateToDescription = sm.SyncConnectionInfo.EnableAddDateToSchemaFileNameOnImportsFromSCToUNI ? " " + DateTime.Now.ToString("dd-MM-yyyy HH.mm.ss") : "";
                                string exAddDateToFileName = sm.SyncConnectionInfo.EnableAddDateToSchemaFileNameOnImportsFromSCToUNI ? "_" + DateTime.Now.ToString("dd-MM-yyyy_HH.mm.ss") : "";
                                // With no date stamp, order 12345 in D:\Import\ gives
                                // D:\Import\Ordre12345.pdf, so a later form of the same order
                                // reuses that path.
                                string exFilenameWithPath = TempFileLocation + "Ordre" + exAssignmentIDExt + exAddDateToFileName + ".pdf";

                                string exOrderDescription = "Ordre " + exAssignmentIDExt + exAddDateToDescription;
                                // The schema description is the control name, the form's own
                                // description, and its registration time in dd/MM/yyyy HH:mm:ss
                                // format in parentheses.
                                string exSchemaDescription = exQualityControlDescription + " " + oSCImpExpQC.AssignmentQualityControlDescription + "(" + oSCImpExpQC.RegTime.ToString("dd/MM/yyyy HH:mm:ss") + ")";
                                // The setting swaps the two texts: with it, the schema text is the
                                // document name and the order text the file description; without
                                // it, the other way round.
                                string exDocumentName = sm.SyncConnectionInfo.EnableOnImportSchemaSetDescriptionAsDocumentName ? exSchemaDescription : exOrderDescription;
                                string exFileDescription = sm.SyncConnectionInfo.EnableOnImportSchemaSetDescriptionAsDocumentName ? exOrderDescription : exSchemaDescription;
                                if (sm.SyncConnectionInfo.EnableOnImportSchemaAddFileExtensionToDocumentName)
                                {
                                    // Appended after the choice, so the extension lands on
                                    // whichever text became the document name.
                                    exDocumentName = exDocumentName + ".pdf";
                                }

                                // opened is the running success flag from here on; each later step
                                // runs only if the previous one succeeded.
                                switch (oSCImpExpQC.ExportToFile("pdf", exFilenameWithPath))
                                {
                                    // Only 0 counts as a successful export; -1 to -3 get their own
                                    // message and any other code the generic one with the folder.
                                    case 0:
                                        opened = true;
                                        break;
                                    case -1:
                                        exFejlAdgang = "Failed. No active assignment!";
                                        opened = false;
                                        break;
                                    case -2:
                                        exFejlAdgang = "Failed. SCAssignmentDocument not installed!";
                                        opened = false;
                                        break;
                                    case -3:
                                        exFejlAdgang = "Failed. Error starting SCAssignmentDocument!";
                                        opened = false;
                                        break;
                                    default:
                                        exFejlAdgang = "Failed set. Unhandled exception.! Temp location: " + TempFileLocation;
                                        opened = false;
                                        break;
                                }

                                if (opened)
                                {
                                    // The file is imported under the order number, with the
                                    // project dimension as text ("0" when none applies) and the
                                    // customer id.
                                    opened = oSCUniImport.ImportFileToUni(exFilenameWithPath, exDocumentName, exFileDescription, exAssignmentIDExt, exDimForOrder.ToString(), exCustomerIDExt, sm.SyncConnectionInfo.LinkImportedFileToCustomer);
                                    if (!opened)
                                    {
                                        exFejlAdgang = exFejlAdgang + " Failed import file to Uni! " + oSCUniImport.ERROR;
                                    }
                                    else
                                    {
                                        //Status OK
                                        oSCImpExpQC.UpdateInfoExt = 0;
                                        // Saving UpdateInfoExt 0 takes the form out of the '1'/'2'
                                        // filter used on the next run; if this save fails, the
                                        // form is fetched and imported again.
                                        opened = oSCImpExpQC.Save();
                                        if (!opened)
                                        {
                                            exFejlAdgang += " Failed save oAssignmentQualityControl!";
                                        }
                                    }
                                }
                                // Runs whether or not the export succeeded; File.Delete does not
                                // throw when the file is missing.
                                File.Delete(exFilenameWithPath);

                                if (!opened)
                                {
                                    OnMessage("Error syncronizing order " + exAssignmentIDExt + " skjema " + exQualityControlDescription + " ERROR: " + exFejlAdgang);
                                    sm.log.Error($"Error syncronizing order " + exAssignmentIDExt + " skjema " + exQualityControlDescription + " ERROR: " + exFejlAdgang);
                                }
                                else
                                {
                                    OnMessage("Ordre " + exAssignmentIDExt + " skjema " + exQualityControlDescription + " nedlastet opp ok");
                                }

                                #endregion

                                // Reports the count of forms reached, including failed ones,
                                // against the total read before the loop.
                                OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, iRecordNumber, iTotalRecordCount, "Ordre skjema")));
                            } while (((CSCBase)oSCImpExpQC).MoveNext());
                        }
                        OnMessage("Nedlasting skjema ferdig.");
                    }
                }


            }
            catch (System.Exception ex)
            {
                // Only the message goes into the result; the full exception text goes to the GUI
                // and the log.
                result = SyncHandlerStatus.AbortedByError;
                resultMessages = ex.Message;
                OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());
                sm.DisableAllHandlersinThisSession = true;
            }
            finally
            {
                // Closed after the loop or after an exception alike.
                if (oSCImpExpQC != null) ((CSCBase)oSCImpExpQC).Close();
                // Each object is closed only if its creation succeeded.
                if (oSCImpExpQControl != null) ((CSCBase)oSCImpExpQControl).Close();
                if (oSCImpExpOrder != null) ((CSCBase)oSCImpExpOrder).Close();
            }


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
