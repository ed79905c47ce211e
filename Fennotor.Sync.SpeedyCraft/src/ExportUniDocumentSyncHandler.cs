/*
 * Exports Uni documents to SpeedyCraft as order attachments. It first checks the Uni year-end
 * state and stops with Failed unless the check returns OK. Otherwise it lets a DataImporter fetch
 * the queued rows for this import source and handler, and import them. The importer's events pass
 * per-row status and progress on to the GUI.
 */
using System;
using System.Collections.Generic;
using Fennotor.Import.Data;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IExportUniDocumentSyncHandler : ISyncHandler
    {
    }

    /// <summary>
    /// Sends the Uni documents queued from the order tab for this source (handler 4) to SpeedyCraft
    /// as order attachments, unless the year is closing.
    /// </summary>
    class ExportUniDocumentSyncHandler : SyncHandler, IExportUniDocumentSyncHandler
    {

        /// <summary>
        /// The handler's type id; new hides the base class constant of the same name.
        /// </summary>
        public new const int MyType = 50540;
        public override int Type
        {
            get { return MyType; }
        }

        public ExportUniDocumentSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "ExportUniDocumentSyncHandler";
            DisplayName = "Dokument - Eksport";
            Description = "Dokument - Eksport";
        }


        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {

            SpeedyCraftSyncManager sm = this.SyncManager as SpeedyCraftSyncManager;


            //=================================
            // Check if year is ending or completed
            SystemHelpLib sb = new SystemHelpLib(this.SyncManager.Connection);
            // Any text other than OK, after trimming, is the reason: it becomes the status
            // description and nothing is exported.
            string check = sb.CheckYearEndingAndCompleting();
            if (check.Trim() != "OK")
            {
                this.OnMessage("Handler har stoppet! Grunnet: " + check);
                List<SyncRecordResult> results_0 = new List<SyncRecordResult>();
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Failed,
                    StatusDescription = check,
                    RecordResults = results_0,
                    LastChange = DateTime.Now
                };

            }
            //=================================

            SyncHandlerStatus status = SyncHandlerStatus.Initializing;
            string statusDescription = "Status description";
            List<SyncRecordResult> results = new List<SyncRecordResult>();

            try
            {
                // A new importer is made on every run, so the event subscriptions below don't pile
                // up across runs.
                var import = new DataImporter();
                import.Connection = sm.Connection;

                List<string> filter = new List<string>();
                // Both filters together select only the rows queued for this source and for
                // handler 4.
                filter.Add(string.Format("Import_SourceRef = {0}", sm.ImportSourceRef));

                filter.Add("Import_HandlerRef = 4");      //4 = Uni document export

                import.AdditionalFilter = filter;

                import.RowImported += di_RowImported;
                import.ImportProgress += di_ImportProgress;
                import.FetchData();

                // Without queued rows, no messages are sent and the run returns the initial
                // status.
                if (import.CurrentData.Rows.Count > 0)
                {
                    OnMessage("Uni dokument eksport til SpeedyCraft startet.");
                    try
                    {
                        import.Import();
                    }
                    catch (Fennotor.Import.Data.FennotorImportException ex)
                    {
                        // An import exception is only reported here and doesn't mark the run as
                        // failed; any other exception reaches the outer catch.
                        OnMessage(ex.Message);
                    }
                    OnMessage("Uni dokument eksport til SpeedyCraft ferdig.");

                }

            }

            catch (Exception ex)
            {
                // Only exceptions other than FennotorImportException end up here.
                status = SyncHandlerStatus.Failed;
                statusDescription = ex.Message;
                this.OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());
            }

            // With no exception, the status stays Initializing and the description keeps its
            // initial text.
            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = results,
                LastChange = DateTime.Now
            };
        }

        /// <summary>
        /// Writes one GUI line per row; the row's status code is compared with the short values of
        /// ImportStatus.
        /// </summary>
        private void di_RowImported(object sender, ImportDataRowEventArgs e)
        {
            string sStatus = "";
            switch (e.Status)
            {
                case (short)ImportStatus.Skipped:
                    sStatus = "skipped.";
                    break;
                case (short)ImportStatus.Failed:
                    // TrimEnd with an empty array removes trailing whitespace, so a trailing line
                    // break in the error doesn't break the message line.
                    sStatus = "failed. Error: " + e.Error.TrimEnd(new char[0]);
                    break;
                case (short)ImportStatus.Imported:
                    sStatus = "OK.";
                    break;
                // Any other status leaves the text empty, so the line ends with the dash.
                default:
                    break;
            }

            OnMessage(e.Description + " ID: " + e.ExternalID + " export status - " + sStatus);
        }

        private void di_ImportProgress(object sender, ImportProgressEventArgs e)
        {
            // The importer's own counts are passed on as the progress position and total.
            this.OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, "Uni document exporting record")));
        }

    }
}
