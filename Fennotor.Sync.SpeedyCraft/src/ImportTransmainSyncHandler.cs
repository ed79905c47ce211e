/*
 * Runs a transaction import for the sync manager. After a year-end check passes, it fetches
 * pending transaction import rows, runs the import and writes progress and counts as messages. The
 * import object raises progress events that ti_ImportProgress turns into sync progress and copies
 * into three counter fields, which DoSync then reads for its summary. The handler must therefore
 * be subscribed before Import runs. Every path returns an empty record list; the status is Failed
 * when the check fails or the import throws, and Success otherwise.
 */
using System;
using System.Collections.Generic;
using Fennotor.Import;
using Fennotor.Connections.Uni;
using Fennotor.Connections.USInterop;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IImportTransmainSyncHandler : ISyncHandler
    {
    }

    class ImportTransmainSyncHandler : SyncHandler, IImportTransmainSyncHandler
    {

        public new const int MyType = 50343;
        public override int Type
        {
            get { return MyType; }
        }

        public ImportTransmainSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "ImportTransmainSyncHandler";
            DisplayName = "Timer - Import";
            Description = "Timer - Import";
        }

        /// <summary>
        /// These three counters are written only by ti_ImportProgress, so the summary messages show
        /// whatever the last progress event reported. DoSync does not reset them before a run.
        /// </summary>
        int importRowsFailedCount = 0;
        int importRowsSavedCount = 0;
        int importRowsSkipped = 0;
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {

            SpeedyCraftSyncManager sm = this.SyncManager as SpeedyCraftSyncManager;


            //=================================
            // Check if year is ending or completed
            SystemHelpLib syslib = new SystemHelpLib(this.SyncManager.Connection);
            // Any text other than "OK" after trimming is taken as the reason to stop. It becomes
            // both the message and the status description, and no import is attempted.
            string check = syslib.CheckYearEndingAndCompleting();
            if (check.Trim() != "OK")
            {
                this.OnMessage("Handler har stoppet! Grunnet: " + check);
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Failed,
                    StatusDescription = check,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = DateTime.Now
                };

            }
            //=================================


            SyncHandlerStatus status = SyncHandlerStatus.Success;
            string statusDescription = "";
            List<SyncRecordResult> results = new List<SyncRecordResult>();

            try
            {
                List<string> filter = new List<string>();
                // Only rows whose Status is 0 or -1 are fetched. The failure report below lists
                // rows whose Status ends up neither 1 nor 0, so a row still at -1 after the import
                // is reported too.
                filter.Add("Status IN (0,-1)");

                var trans = new TransImport(new USUniConnectionInfo(this.SyncManager.Connection.US));

                // Subscribing before Import lets each progress event update the counters used in
                // the summary.
                trans.ImportProgress += ti_ImportProgress;
                trans.Where = filter;
                trans.FetchData();

                int rowCount = trans.Rows.Count;

                // With nothing pending, no messages are written and the result stays Success.
                if(rowCount > 0)
                {

                    this.OnMessage("Timer ikke importert: " + rowCount.ToString());
                    this.OnMessage("Transaksjonsimport startet.");

                    bool importFailed = false;
                    try
                    {
                        trans.Import();
                    }
                    catch (Fennotor.Import.Data.FennotorImportException ex)
                    {
                        //A critical error occurred during import.
                        this.OnMessage(ex.Message);
                        // The run is reported Failed and the counts are skipped.
                        status = SyncHandlerStatus.Failed;
                        statusDescription = ex.Message;
                        importFailed = true;
                    }

                    // The counts are printed only when Import returned normally.
                    if (!importFailed)
                    {
                        this.OnMessage("Antall importerte timer: " + importRowsSavedCount.ToString());
                        this.OnMessage("Antall  importerte timer er utelatt: " + importRowsSkipped.ToString());

                        if (importRowsFailedCount > 0)
                        {
                            this.OnMessage("Antall importerte timer feilet: " + importRowsFailedCount.ToString());
                            //Report failures.
                            foreach (Fennotor.Import.Models.Import_TransMain row in trans.Rows)
                            {
                                if (row.Status != 1 && row.Status != 0)
                                {
                                    this.OnMessage(string.Format("Record Import_TransMain.ID: {0} import failed: {1}", row.ID, row.Status));
                                }
                            }
                        }
                    }

                    this.OnMessage("Transaksjonsimport ferdig.");

                }

            }

            catch (Exception ex)
            {
                // Exceptions outside the inner import catch also mark the run Failed.
                status = SyncHandlerStatus.Failed;
                statusDescription = ex.Message;
                // The full exception text, with stack trace, goes to the messages and the fatal
                // log, while the status description keeps only the message.
                this.OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());
            }

           return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = results,
                LastChange = DateTime.Now
            };
        }

        private void ti_ImportProgress(object sender, Fennotor.Import.Data.ImportProgressEventArgs e)
        {
            // Sync progress gets the processed and total row counts cast to int, with the first
            // two arguments fixed at 0.
            this.OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, (int)e.RowsProcessed, (int)e.RowsTotal, " importet record ")));
            importRowsFailedCount = e.RowsFailed;
            importRowsSavedCount = e.RowsImported;
            importRowsSkipped = e.RowsSkipped;

        }
    }
}
