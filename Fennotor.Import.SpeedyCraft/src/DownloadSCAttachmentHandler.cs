/*
 * Imports one SpeedyCraft attachment into Uni as a document. DoImport deserializes the attachment
 * record in Data and reads sync settings through Connection. It opens a SpeedyCraft connection,
 * finds the attachment and its order, either directly or through a quality-control entry, and
 * exports the file to a temporary folder. It then passes the file to the Uni file importer with
 * order, project and customer references, and flags the attachment as processed. Failures return
 * false and leave a message in Error, and ShowDetails displays the same Data in a window.
 */
using Fennotor.Import.Data;
using Fennotor.Import.SpeedyCraft.Model;
using Fennotor.Interop.UniV3.UserConnections;
using NSSCImpExpLibBuilder;
using NSSCUniFileImport;
using System;
using System.Data;
using System.IO;

namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Import scAttachment to Uni
    /// </summary>
    public class DownloadSCAttachmentHandler : IDownloadSCAttachmentHandler, IImportHandler
    {
        #region Properties
        /// <summary>
        /// Used to read the sync settings, to build the Uni file importer, and to run the
        /// project-number query.
        /// </summary>
        public IUniClientConnection Connection { get; set; }
        public DataTable ImportData { get; set; }
        public string InternalID { get; set; }
        public string ExternalID { get; set; }
        /// <summary>
        /// Serialized attachment record; DoImport uses only its DocID.
        /// </summary>
        public string Data { get; set; }
        /// <summary>
        /// Holds the failure text after DoImport returns false; it is cleared at the start of each
        /// import.
        /// </summary>
        public string Error { get; set; }
        public int DataID { get; set; }
        public int Import_HandlerRef { get; set; }
        public int Import_SourceRef { get; set; }
        #endregion

        #region Methods
        public DownloadSCAttachmentHandler()
        {
        }

        /// <summary>
        /// Returns true in every case, so the guard at the top of DoImport never stops an import.
        /// </summary>
        public bool Validate()
        {
            return true;
        }

        /// <summary>
        /// Setup must run before Show because the window fills its boxes only there; Show returns
        /// without waiting for the window to close.
        /// </summary>
        public void ShowDetails()
        {
            DownloadSCAttachmentDetailsWindow oDetails = new DownloadSCAttachmentDetailsWindow() { Data = Data };
            oDetails.Setup();
            oDetails.Show();
        }

        /// <summary>
        /// Returns true on success, when no attachment matches, and when Data deserializes to null;
        /// every other outcome sets Error and returns false.
        /// </summary>
        public bool DoImport()
        {
            try
            {
                if (!Validate()) { return false; }
                // Clearing Error here means the final non-blank check sees only messages from this
                // run.
                Error = "";
                SCAttachmentModel oItem = StringsSerializationMethods.DeserializeFromString<SCAttachmentModel>(Data);
                if(oItem != null)
                {
                    /// Get Sync settings
                    Fennotor.Import.SpeedyCraft.SpeedycraftSyncSettings oSettings = new SpeedycraftSyncSettings(Connection);
                    // A null Setting means the settings could not be read, and the settings
                    // object's own Error text is passed on.
                    if (oSettings.Setting == null)
                    {
                        Error = oSettings.Error;
                        return false;
                    }
                    /// SpeedyCraft Connection                
                    SCImpExpLibBuilder oConnector = new SCImpExpLibBuilder();
                    // The connection is built from the database IP, port, engine and server name
                    // in the settings; a null result is reported with the connector's ERROR text.
                    SCImpExpNET.CSCImpExpNET speedycraft = oConnector.CreateSCImpExpObject(oSettings.Setting.SpeedyCraftDataBaseIP, oSettings.Setting.SpeedyCraftDataBasePort, oSettings.Setting.SpeedyCraftDataBaseEngine, oSettings.Setting.SpeedyCraftServerName);
                    /// SpeedyCraft not available
                    if (speedycraft == null)
                    {
                        Error = oConnector.ERROR;
                        return false;
                    }

                    Error = "";
                    bool bRes;
                    // Collects the reasons individual steps failed; they are later copied into
                    // Error together with the order and file name.
                    string strLogFeil="";
                    #region init objects
                    // All four objects are created before the try so that the finally block can
                    // close each of them on every path.
                    SCImpExpNET.CSCAttachment oCSCAttachment = speedycraft.CreateAttachmentObject();
                    SCImpExpNET.CSCAssignmentQualityControl oCSCAssignmentQualityControl = speedycraft.CreateAssignmentQualityControlObject();
                    SCImpExpNET.CSCQualityControl mCSCQualityControl = speedycraft.CreateQualityControlObject();
                    SCImpExpNET.CSCAssignment oCSCAssignment = speedycraft.CreateAssignmentObject();
                    #endregion
                    try
                    {
                        /// Settings
                        string strTempPath = oSettings.Setting.TemporaryImportFileFolder ?? "";
                        bool bLinkImportedFileToCustomer = oSettings.Setting.LinkImportedFileToCustomer;

                        // An empty folder setting falls back to the system temp path, and a
                        // configured folder gets a trailing backslash, so "D:\Imp" becomes
                        // "D:\Imp\".
                        strTempPath = ((strTempPath ?? "") != "")? strTempPath + @"\":Path.GetTempPath();
                        // A missing or unwritable folder only sets Error; the non-blank check at
                        // the end turns that into false.
                        if (!Directory.Exists(strTempPath)) { Error = "Temporary directory not exist: " + strTempPath; }
                        else
                        {
                            if (!HelpMethods.HasWritePermission(strTempPath)) { Error = "Temporary directory do not have permissions to write! Path: " + strTempPath; }
                            else
                            {
                                /// Uni document importer
                                NSSCUniFileImport.SCUniFileImport uniImport = new NSSCUniFileImport.SCUniFileImport(Connection);

                                /// Open Attachment
                                bRes = oCSCAttachment.Open("AttachmentID=" + oItem.DocID.ToString() + " ");
                                // The filter takes the form "AttachmentID=42 ". A failed open is
                                // an error, but zero matching records leaves Error empty and
                                // counts as success.
                                if (!bRes) { Error = "Error on open attachment table!"; }
                                else
                                {
                                    if (oCSCAttachment.Count > 0)
                                    {
                                        long lOrdreNr;
                                        int Totalt = 0;
                                        int OrdrePos = oCSCAttachment.Count;
                                        // Only the record MoveFirst lands on is processed, and a
                                        // MoveFirst failure also ends in success.
                                        if (oCSCAttachment.MoveFirst())
                                        {
                                            Totalt++;
                                            string strOrdreNr = "";
                                            int? iProduksjonsordre = 0;
                                            string strUniImportFilePath = "";
                                            string strUniImportFileName = "";
                                            string strFileDescription = "";
                                            string strDescriptionPrefix = "";
                                            string strOrdreReference = "";
                                            string strCustomerIDExt = "";
                                            strLogFeil = "";
                                            // The order number comes from AssignmentID when
                                            // OwnerType is 1, or from the quality-control entry's
                                            // owner when it is 3; with any other owner type it
                                            // stays empty, and the order lookup runs with an empty
                                            // ID.
                                            if (oCSCAttachment.OwnerType == 1)
                                            {
                                                /// Attachhed to order
                                                strOrdreNr = oCSCAttachment.AssignmentID.ToString();
                                            }

                                            if (oCSCAttachment.OwnerType == 3)
                                            {
                                                /// Attachhed to order quality control
                                                bRes = oCSCAssignmentQualityControl.Open("AssignmentQualityControlID = " + oCSCAttachment.OwnerID.ToString());
                                                // A failed open is only logged, and the order number
                                                // stays empty, so the import fails later at the
                                                // order lookup.
                                                if (!bRes) { strLogFeil += " Open AssignmentQualityControl failed! "; }
                                                if (bRes)
                                                {
                                                    strOrdreNr = oCSCAssignmentQualityControl.OwnerID.ToString();
                                                    /// controlpoint
                                                    string strControlPoint = "";
                                                    // The control point text is taken from the first
                                                    // matching QualityControl record and stays empty if
                                                    // nothing opens or matches.
                                                    if (mCSCQualityControl.Open("QualityControlID = '" + oCSCAssignmentQualityControl.QualityControlID.ToString() + "'"))
                                                    {
                                                        if (mCSCQualityControl.Count > 0)
                                                        {
                                                            if (mCSCQualityControl.MoveFirst())
                                                            {
                                                                strControlPoint = mCSCQualityControl.QualityControlDescription;
                                                            }
                                                        }

                                                    }
                                                    // Produces "<control point> <entry
                                                    // description>(<registration time>)", for example
                                                    // "Weld Seam A(...)"; in this format string "/" is
                                                    // the current culture's date separator.
                                                    strDescriptionPrefix = strControlPoint + " " + oCSCAssignmentQualityControl.AssignmentQualityControlDescription + "(" + oCSCAssignmentQualityControl.RegTime.ToString("dd/MM/yyyy HH:mm:ss") + ")";
                                                }
                                            }
                                            bool bSkipAttachment = false;
                                            // The order must open and have a numeric
                                            // AssignmentIDExt; lOrdreNr only serves that check. If
                                            // either test fails, the attachment is left untouched,
                                            // Error is set and the import returns false.
                                            if (oCSCAssignment.Open("AssignmentID ='" + strOrdreNr + "'"))
                                            {
                                                if (!long.TryParse(oCSCAssignment.AssignmentIDExt, out lOrdreNr))
                                                {
                                                    Error = "Ordre " + strOrdreNr + " er ikke synkroniser ennå. Nedlasting vedlegg: " + oCSCAttachment.AttachmentID.ToString() + " for import hoppet";
                                                    bSkipAttachment = true;
                                                }
                                            }
                                            else
                                            {
                                                // Without its order the attachment is skipped and
                                                // reported; it keeps its flag for a later run.
                                                strLogFeil += "Failed open order!"; 
                                                bRes = false;
                                                bSkipAttachment = true;
                                                Error = "Error syncronizing order " + strOrdreNr + " vedlegg " + oCSCAttachment.FileName + " ERROR: " + strLogFeil;
                                            };

                                            if (!bSkipAttachment)
                                            {
                                                // The external order ID becomes the Uni order
                                                // reference, and the customer's external ID is
                                                // filled in by ref.
                                                strOrdreReference = oCSCAssignment.AssignmentIDExt;                                                                                        
                                                oCSCAssignment.GetCustomerIDExt(ref strCustomerIDExt);                                            

                                                // strUniImportFilePath temporarily holds the
                                                // external ID of the parent assignment, or this
                                                // order's ID when there is no parent; it is
                                                // overwritten with the real path below. A
                                                // non-numeric ID leaves the project number at 0.
                                                if (!oSettings.Setting.ClientNotUseContractingModule) 
                                                {
                                                    // get production ordre
                                                    oCSCAssignment.GetParentAssignmentIDExt(ref strUniImportFilePath);
                                                    strUniImportFilePath = (strUniImportFilePath == ""?strOrdreReference:strUniImportFilePath);
                                                    long lParentOrdreNr;
                                                    if (strUniImportFilePath != "" && long.TryParse(strUniImportFilePath, out lParentOrdreNr))
                                                    {
                                                        // The query text is built from the parsed long, not
                                                        // from the raw string, and reads dim1 from the first
                                                        // matching Uni order.
                                                        iProduksjonsordre = Connection.GetSQL<int?>("select top 1 dim1 from c..ordre where ordrenr = " + lParentOrdreNr.ToString());
                                                        // Null, zero and negative results all become 0, so
                                                        // the later ToString always produces a number.
                                                        iProduksjonsordre = (iProduksjonsordre.HasValue && iProduksjonsordre > 0) ? iProduksjonsordre : 0;
                                                    }                                                
                                                }
                                                // import path file
                                                string filDato = "";
                                                string filTimestamp = "";
                                                // With this setting on, file "plan.pdf" exported at
                                                // 14:05:09 gets the temp name
                                                // "<dd-MM-yyyy>_14.05.09_plan.pdf" and the Uni name
                                                // "<dd-MM-yyyy> 14.05.09 plan.pdf".
                                                if (oSettings.Setting.EnableAddDateToAttachmentFileNameOnImportsFromSCToUNI)
                                                {
                                                    filDato = DateTime.Now.ToString("dd-MM-yyyy HH.mm.ss") + " ";
                                                    filTimestamp = DateTime.Now.ToString("dd-MM-yyyy_HH.mm.ss") + "_";
                                                }
                                                // Path.GetFileName drops any folders from the stored
                                                // name so that the copy lands directly in the temp
                                                // folder; the Uni name keeps the full stored name.
                                                strUniImportFilePath = strTempPath + filTimestamp + Path.GetFileName(oCSCAttachment.FileName ?? "");
                                                // import filename
                                                strUniImportFileName = filDato + oCSCAttachment.FileName;
                                                // description
                                                strFileDescription = strDescriptionPrefix + " " + oCSCAttachment.Description;
                                                
                                                // export SC-attachment to local file
                                                bRes = oCSCAttachment.ExportFile(strUniImportFilePath);
                                                // Each step runs only if the one before it
                                                // succeeded, and each failure adds its reason to
                                                // strLogFeil.
                                                if(!bRes) { strLogFeil += " Failed export file " + oCSCAttachment.FileName + " to " + strUniImportFilePath; }
                                                if (bRes)
                                                {
                                                    /// Import document to Uni
                                                    bRes = uniImport.ImportFileToUni(strUniImportFilePath, strUniImportFileName, strFileDescription, strOrdreReference, iProduksjonsordre.ToString(), strCustomerIDExt, bLinkImportedFileToCustomer);
                                                    if (!bRes) { strLogFeil += " Failed import file to Uni! " + uniImport.ERROR; }
                                                    else
                                                    {
                                                        /// update SC attachment to processed
                                                        oCSCAttachment.UpdateInfoExt = (byte)HandlerStates.Ok;
                                                        // The attachment is flagged HandlerStates.Ok and
                                                        // saved only after Uni has accepted the file.
                                                        bRes = oCSCAttachment.Save();
                                                        if (!bRes ) { strLogFeil += " Failed save oAttachment!"; }
                                                    }
                                                }

                                                // delete temp. file
                                                File.Delete(strUniImportFilePath);
                                                
                                                // The temp file has already been deleted at this
                                                // point, whatever the outcome; a failed export,
                                                // import or save now becomes Error with the order
                                                // reference and Uni file name.
                                                if (!bRes)
                                                {
                                                    Error = "Error syncronizing order " + strOrdreReference + " vedlegg " + strUniImportFileName  + " ERROR: " + strLogFeil;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Earlier checks report through Error instead of returning, so this one
                        // test decides the result.
                        if (Error.Trim() != "")
                        {
                            return false;
                        }
                            
                    }
                    catch (Exception ex)
                    {
                        // The full exception text, including the stack trace, is stored; the
                        // finally block still runs after this return.
                        Error = ex.ToString();
                        return false;
                    }
                    finally
                    {
                        // release memmory, also when an exception ends the import
                        oCSCAttachment.Close();
                        oCSCAssignmentQualityControl.Close();
                        mCSCQualityControl.Close();
                        oCSCAssignment.Close();
                    }
                }                
            }
            catch (Exception ex)
            {
                // Catches any exception thrown before the inner try, such as one from
                // deserializing, reading settings or connecting.
                Error = ex.ToString();
                return false;
            }
            /// succes
            return true;
        }
        #endregion
    }
}
