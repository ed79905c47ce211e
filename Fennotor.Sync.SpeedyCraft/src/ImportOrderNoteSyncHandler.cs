/*
 * Runs one import pass over rows for handler reference 8 and the manager's import source. DoSync
 * first requires the year-end check to return OK and the SyncOrderNotes setting to be on. It then
 * fetches the matching rows with a DataImporter and imports them when there are any. While Import
 * runs, the importer raises RowImported and ImportProgress, which this class turns into per-row
 * messages and progress updates. Early exits keep args.LastChange; a pass that completes, even one
 * that fetched nothing, reports Success with LastChange set to now.
 */
using Fennotor.Connections;
using Fennotor.Import;
using Fennotor.Import.Data;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync;
using System;
using System.Collections.Generic;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Adds no members to ISyncHandler; it only gives this handler a type of its own.
    /// </summary>
    interface IImportOrderNoteSyncHandler : ISyncHandler
    {
    }

    internal class ImportOrderNoteSyncHandler : SyncHandler, IImportOrderNoteSyncHandler
    {
        #region Public Properties

        /// <summary>
        /// Hides the base MyType with this handler's own code, which the Type property returns.
        /// </summary>
        public new const int MyType = 50580;
        public override int Type
        {
            get { return MyType; }
        }

        #endregion

        #region Ctor

        public ImportOrderNoteSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "ImportOrderNoteSyncHandler";
            DisplayName = "Ordrenotat - Import";
            Description = "Ordrenotat - Import";
        }

        #endregion


        #region Methods

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager sm = SyncManager as SpeedyCraftSyncManager;

            SystemHelpLib syslib = new SystemHelpLib(this.SyncManager.Connection);
            string strCheckyearend = syslib.CheckYearEndingAndCompleting();

            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            // Only text that is OK after trimming lets the run go on, so " OK " also passes. Any
            // other text becomes the Failed description, and nothing is fetched.
            if (strCheckyearend.Trim() != "OK")
            {
                OnMessage("Handler har stoppet! Grunnet: " + strCheckyearend);
                return new SyncRegisterResult { Status = SyncHandlerStatus.Failed, StatusDescription = strCheckyearend, RecordResults = recordResults, LastChange = args.LastChange };
            }
            // A switched-off handler is not treated as an error: it returns Success, but keeps
            // args.LastChange so the last-change time does not move.
            if (!sm.SyncConnectionInfo.SyncOrderNotes)
            {
                OnMessage("Handler ikke aktivert!");
                return new SyncRegisterResult { Status = SyncHandlerStatus.Success, StatusDescription = "Handler ikke aktivert!", RecordResults = recordResults, LastChange = args.LastChange };
            }
            try
            {

                DataImporter importer = new DataImporter();
                importer.Connection = sm.Connection;


                List<string> filter = new List<string>();
                filter.Add(string.Format("Import_SourceRef = {0}", sm.ImportSourceRef));
                filter.Add("Import_HandlerRef = 8");
                importer.AdditionalFilter = filter;
                // A new importer is built on every run, so these subscriptions do not build up
                // across runs.
                importer.RowImported += new EventHandler<ImportDataRowEventArgs>(di_RowImported);
                importer.ImportProgress += new EventHandler<ImportProgressEventArgs>(di_ImportProgress);
                importer.FetchData();
                // With no fetched rows nothing is imported, and the method falls through to the
                // Success result with an empty description.
                if (importer.CurrentData.Rows.Count > 0)
                {
                    OnMessage("Ordrenotat import startet.");

                    try
                    {
                        // An import exception is reported as a message and ends the run as
                        // Failed; any other exception falls through to the outer catch.
                        importer.Import();
                    }
                    catch (FennotorImportException err)
                    {
                        OnMessage(err.Message);
                        return new SyncRegisterResult { Status = SyncHandlerStatus.Failed, StatusDescription = "FEIL: Et problem har oppstått ved importering av ordrenotater.\n" + err.Message, RecordResults = recordResults, LastChange = args.LastChange };
                    }
                    OnMessage("Ordrenotat import ferdig.");
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including one from FetchData, is written to the manager's
                // log as fatal. It returns Failed with its message after the fixed prefix, and
                // unlike the import case it sends no OnMessage.
                sm.log.Fatal(ex.ToString());
                return new SyncRegisterResult { Status = SyncHandlerStatus.Failed, StatusDescription = "FEIL: Et problem har oppstått ved importering av ordrenotater.\n" + ex.Message, RecordResults = recordResults, LastChange = args.LastChange };
            }
            return new SyncRegisterResult { Status = SyncHandlerStatus.Success, StatusDescription = "", RecordResults = recordResults, LastChange = DateTime.Now };
        }

        void di_RowImported(object sender, ImportDataRowEventArgs e)
        {
            string status = "";
            // Statuses outside these three cases leave the text empty, so the message ends in
            // "import status - ". A failed row with error "Bad value   " ends in "import status -
            // failed. Error: Bad value".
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
            OnMessage(e.Description + " ID: " + e.InternalID + " import status - " + status);
        }

        void di_ImportProgress(object sender, ImportProgressEventArgs e)
        {
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, "importert ordrenotat data")));
        }

        #endregion
    }
}
