/*
 * Imports rows for handler reference 5 and the manager's import source, but only when a folder for
 * temporary files exists and can be written to. DoSync runs the year-end check, resolves that
 * folder from the connection settings or the system temp path, then fetches and imports the
 * matching rows. RowImported and ImportProgress become per-row messages, optional MSLog entries
 * and progress updates. MSLogDebug copies the folder checks and errors to the MSLog when debug
 * logging is on. objsm, assigned at the start of DoSync, is the manager reference shared by the
 * event handler and MSLogDebug.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fennotor.Import;
using Fennotor.Import.Data;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Connections;
using Fennotor.Sync;
using Fennotor.Common.Utils.Logging;
using Fennotor.Common.Utils.MSLog;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Adds no members to ISyncHandler; it only gives this handler a type of its own.
    /// </summary>
    interface IImportSCAttachmentSyncHandler : ISyncHandler
    {
    }

    /// <summary>
    /// Fil Import SyncHandler.
    /// </summary>
    internal class ImportSCAttachmentSyncHandler : SyncHandler, IImportSCAttachmentSyncHandler
    {
        /// <summary>
        /// Assigned in DoSync before any MSLogDebug call or import, and read by di_RowImported and
        /// MSLogDebug.
        /// </summary>
        SpeedyCraftSyncManager objsm;

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public new const int MyType = 50544;
        public override int Type
        {
            get { return MyType; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportSCAttachmentSyncHandler"/> class.
        /// </summary>
        /// <param name="syncManager">The synchronization manager.</param>
        public ImportSCAttachmentSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "ImportSCAttachmentSyncHandler";
            DisplayName = "Vedlegg - Import";
            Description = "Vedlegg - Import";
        }

        /// <summary>
        /// Perform the synchronization
        /// </summary>
        /// <param name="args">Input arguments</param>
        /// <returns>Synchronize result</returns>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager sm = SyncManager as SpeedyCraftSyncManager;

            objsm = sm;
            SystemHelpLib syslib = new SystemHelpLib(this.SyncManager.Connection);
            string strCheckyearend = syslib.CheckYearEndingAndCompleting();

            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            // Only a trimmed OK continues; otherwise the run ends Failed with the check's text and
            // args.LastChange.
            if (strCheckyearend.Trim() != "OK")
            {
                OnMessage("Handler har stoppet! Grunnet: " + strCheckyearend);
                return new SyncRegisterResult { Status = SyncHandlerStatus.Failed, StatusDescription = strCheckyearend, RecordResults = recordResults, LastChange = args.LastChange };
            }

            // From here on every path returns LastChange set to now; only a caught exception turns
            // the status to Failed.
            SyncHandlerStatus handlerStatus = SyncHandlerStatus.Success;
            string resultMessage = "Status description";
            recordResults = new List<SyncRecordResult>();
            try
            {
                string TempFolder = sm.SyncConnectionInfo.TemporaryImportFileFolder;
                // A configured folder gets a backslash appended, so "Imports" becomes "Imports\".
                // A null or empty setting falls back to Path.GetTempPath().
                TempFolder = (TempFolder ?? "") != "" ? TempFolder + "\\" : Path.GetTempPath();
                // A missing or unwritable folder only produces messages. Nothing is fetched, and
                // the result is still Success with the placeholder description.
                if (!Directory.Exists(TempFolder))
                {
                    OnMessage("Temporary directory not exist. Path: " + TempFolder);
                    MSLogDebug("Temporary directory not exist. Path: " + TempFolder);
                }
                else
                {
                    if (!HelpFunctions.HasWritePermission(TempFolder))
                    {
                        OnMessage("Temporary directory do not have permissions to write! Path: " + TempFolder);
                        MSLogDebug("Temporary directory do not have permissions to write! Path: " + TempFolder);
                    }
                    else
                    {
                        OnMessage("Temporary directory has permissions to write! Path: " + TempFolder);
                        MSLogDebug("Temporary directory has permissions to write! Path: " + TempFolder);
                        DataImporter importer = new DataImporter();
                        importer.Connection = sm.Connection;

                        List<string> filter = new List<string>();
                        filter.Add(string.Format("Import_SourceRef = {0}", sm.ImportSourceRef));
                        filter.Add("Import_HandlerRef = 5"); //id'en i handler tabellen
                        importer.AdditionalFilter = filter;
                        // A fresh importer each run means these subscriptions never carry over to
                        // a later run.
                        importer.RowImported += new EventHandler<ImportDataRowEventArgs>(di_RowImported);
                        importer.ImportProgress += new EventHandler<ImportProgressEventArgs>(di_ImportProgress);
                        importer.FetchData();

                        // With no matching rows, Import is not called and the run ends as Success.
                        if (importer.CurrentData.Rows.Count > 0)
                        {
                            OnMessage("SC Vedlegg Import startet.");

                            try
                            {
                                // An import exception is shown as a message and turns the result
                                // to Failed.
                                importer.Import();
                            }
                            catch (FennotorImportException err)
                            {
                                handlerStatus = SyncHandlerStatus.Failed;
                                resultMessage = err.Message;
                                OnMessage(err.Message);
                            }
                            OnMessage("SC Vedlegg Import ferdig.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Other exceptions, such as one from the folder check or the fetch, go in full to
                // OnMessage and the fatal log. Their message also goes to the MSLog when debug
                // logging is on.
                handlerStatus = SyncHandlerStatus.Failed;
                resultMessage = ex.Message;
                OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());
                MSLogDebug(ex.Message);
            }


            return new SyncRegisterResult { Status = handlerStatus, StatusDescription = resultMessage, RecordResults = recordResults, LastChange = DateTime.Now };
        }

        /// <summary>
        /// Prints which row has been imported.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        void di_RowImported(object sender, ImportDataRowEventArgs e)
        {
            string status = "";
            // Statuses outside the three cases leave status empty; a failed row has trailing
            // whitespace trimmed from its error.
            switch (e.Status)
            {
                case (short)ImportStatus.Failed:
                    status = "failed. Error: " + e.Error.TrimEnd();
                    break;
                case (short)ImportStatus.Imported:
                    status = "OK.";
                    break;
                case (short)ImportStatus.Skipped:
                    status = "skipped.";
                    break;
            }
            // In the debug entry, a null ID is read as "0", and an ID that StringToInt gives no
            // value for becomes 0. The row ID goes in unchanged, and the text names the internal
            // ID.
            if (objsm.SyncConnectionInfo.EnableMSLogDebuging && objsm != null)
            {
                //meldinsfomasjon siden ikke alle di.FieldByName kan 
                //brukes har jeg definert en streng som skal fules ut med veriedene av feltene
                string EventFieldsDesc = "ExValue1=Dok.ID,ExValue2=AttachmentID,ExValue3=Import_Data.ID,message={0}";

                //lager eventMsgData(objektet for meldingene som skal skrives til loggen)
                MSLogEntry entry = new MSLogEntry
                {
                    ExValue1 = HelpFunctions.StringToInt(e.InternalID ?? "0").GetValueOrDefault(),
                    ExValue2 = HelpFunctions.StringToInt(e.ExternalID ?? "0").GetValueOrDefault(),
                    ExValue3 = e.RowID
                };

                //tilordner strengen til EventFieldsDesc
                EventFieldsDesc = string.Format(EventFieldsDesc, e.Description + " ID: " + e.InternalID + " import status - " + status);

                //tilordner EventFieldsDesc label med veridiene til feltene som skal skrive til loggen
                entry.Description = EventFieldsDesc;
                objsm.objMSLog.Write(MSLogType.Information, (int)RegistryHistoryTypes.Attachment, 3, "Attachment import Speedycraft -> Uni", entry, false);
            }
            // The visible message uses the external ID, while the MSLog text above uses the
            // internal ID; external ID 77 gives "ID: 77 import status - skipped.".
            OnMessage(e.Description + " ID: " + e.ExternalID + " import status - " + status);

        }

        /// <summary>
        /// Prints how many rows that has been imported.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        void di_ImportProgress(object sender, ImportProgressEventArgs e)
        {
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, "importet SC Vedlegg rekord")));
        }
        /// <summary>
        /// Writes one Information entry carrying only a description to the attachment category.
        /// Empty text or switched-off debug logging writes nothing.
        /// </summary>
        private void MSLogDebug(String description)
        {
            if (description != "" && objsm.SyncConnectionInfo.EnableMSLogDebuging && objsm != null)
            {
                MSLogEntry entry = new MSLogEntry
                {
                    Description = description
                };
                objsm.objMSLog.Write(MSLogType.Information, (int)RegistryHistoryTypes.Attachment, 3, "Attachment invoke import Speedycraft -> Uni", entry, false);
            }
        }
    }
}
