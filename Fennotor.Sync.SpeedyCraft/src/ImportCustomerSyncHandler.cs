/*
 * Imports the customer rows staged for this sync source through the platform's DataImporter, but
 * only after the year-end check allows it. DoSync sets a filter for the source and handler
 * reference 3 and subscribes both importer events. It then fetches the rows and imports them only
 * when some are waiting. The two event handlers turn each row result into a handler message, plus
 * an MSLog entry when debug logging is on, and each progress report into a sync progress event.
 * Errors end as a Failed result instead of propagating.
 */
using Fennotor.Common.Utils.MSLog;
using Fennotor.Import;
using Fennotor.Import.Data;
using Fennotor.Sync;
using System;
using System.Collections.Generic;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IImportCustomerSyncHandler : ISyncHandler
    {
    }

    /// <summary>
    /// Imports staged customers (handler reference 3) for this source, unless a year-end close is
    /// running. New customers have no internal ID
    /// yet and are reported by their external ID instead.
    /// </summary>
    internal class ImportCustomerSyncHandler : SyncHandler, IImportCustomerSyncHandler
    {
        /// <summary>
        /// Set by DoSync so that di_RowImported can reach the manager's MSLog settings. It is null
        /// until DoSync has run, and the MSLog entry is then skipped.
        /// </summary>
        SpeedyCraftSyncManager objsm;
        #region Public Properties

        /// <summary>
        /// Hides the base MyType. Type returns this value, so the manager identifies the handler by
        /// 50530.
        /// </summary>
        public new const int MyType = 50530;
        public override int Type
        {
            get { return MyType; }
        }

        #endregion

        #region Ctor

        public ImportCustomerSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "ImportCustomerSyncHandler";
            DisplayName = "Kunder - Import";
            Description = "Kunder - Import";
        }

        #endregion


        #region Methods

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager sm = SyncManager as SpeedyCraftSyncManager;
            objsm = sm;
            SystemHelpLib syslib = new SystemHelpLib(this.SyncManager.Connection);
            // The trimmed text "OK" lets the import go on. Any other text is the reason for
            // stopping: it is shown and returned as a Failed result, and the incoming LastChange
            // is kept.
            string strCheckyearend = syslib.CheckYearEndingAndCompleting();

            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            if (strCheckyearend.Trim() != "OK")
            {
                OnMessage("Handler har stoppet! Grunnet: " + strCheckyearend);
                return new SyncRegisterResult { Status = SyncHandlerStatus.Failed, StatusDescription = strCheckyearend, RecordResults = recordResults, LastChange = args.LastChange };
            }
            SyncHandlerStatus handlerStatus = SyncHandlerStatus.Success;
            string resultMessage = "";
            try
            {
                DataImporter importer = new DataImporter();
                importer.Connection = sm.Connection;

                List<string> filter = new List<string>();
                // The source reference is formatted straight into the filter text that the
                // importer joins into its WHERE clause.
                filter.Add(string.Format("Import_SourceRef = {0}", sm.ImportSourceRef));
                // The customer download stages its rows under handler reference 3.
                filter.Add("Import_HandlerRef = 3");
                importer.AdditionalFilter = filter;
                importer.RowImported += new EventHandler<ImportDataRowEventArgs>(di_RowImported);
                importer.ImportProgress += new EventHandler<ImportProgressEventArgs>(di_ImportProgress);
                importer.FetchData();
                // With no waiting rows there are no start or end messages, and the result stays
                // Success with an empty description.
                if (importer.CurrentData.Rows.Count > 0)
                {
                    OnMessage("Kunde import startet.");

                    // Only FennotorImportException is caught here, so "ferdig" is still reported.
                    // Any other exception skips that message and goes to the outer catch, which
                    // also writes it to the manager's log as Fatal.
                    try
                    {
                        importer.Import();
                    }
                    catch (FennotorImportException err)
                    {
                        handlerStatus = SyncHandlerStatus.Failed;
                        resultMessage = err.Message;
                        OnMessage(err.Message);
                    }
                    OnMessage("Kunde import ferdig.");
                }
            }
            catch (Exception ex)
            {
                handlerStatus = SyncHandlerStatus.Failed;
                resultMessage = ex.Message;
                OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());
            }

            // Past the year-end check, LastChange is the current time whether the import succeeded
            // or failed.
            return new SyncRegisterResult { Status = handlerStatus, StatusDescription = resultMessage, RecordResults = recordResults, LastChange = DateTime.Now };
        }

        void di_RowImported(object sender, ImportDataRowEventArgs e)
        {
            string status = "";
            switch (e.Status)
            {
                // Maps the importer's row status: -1 is failed with the trimmed error, 1 is OK and
                // -4 is skipped. Any other value leaves the status text empty.
                case -1:
                    status = "failed. Error: " + e.Error.TrimEnd();
                    break;
                case 1:
                    status = "OK.";
                    break;
                case -4:
                    status = "skipped.";
                    break;
            }
            if (objsm != null && objsm.SyncConnectionInfo.EnableMSLogDebuging)
            {
                // A null InternalID or ExternalID is parsed as "0". Text that StringToInt gives no
                // value for also ends as 0, so a non-numeric ID is logged as 0.
                MSLogEntry entry = new MSLogEntry
                {
                    ExValue1 = HelpFunctions.StringToInt(e.InternalID ?? "0").GetValueOrDefault(),
                    ExValue2 = HelpFunctions.StringToInt(e.ExternalID ?? "0").GetValueOrDefault(),
                    ExValue3 = e.RowID,
                    Description = string.Format("ExValue1=KundeNr,ExValue2=CustomerID,ExValue3=Import_Data.ID,message={0}", e.Description + " ID: " + e.InternalID + " import status - " + status)
                };
                objsm.objMSLog.Write(MSLogType.Information, 12, 3, "Customer import Speedycraft -> Uni", entry, false);
            }
            // A new customer has no account number in Uni yet, so its SpeedyCraft id is shown.
            if (string.IsNullOrEmpty(e.InternalID))
            {
                OnMessage(e.Description + " Ny kunde med Speedy ID: " + e.ExternalID + " import status - " + status);
            }
            else
            {
                OnMessage(e.Description + " ID: " + e.InternalID + " import status - " + status);
            }
        }

        void di_ImportProgress(object sender, ImportProgressEventArgs e)
        {
            // Only the processed and total row counts are passed on. The first two arguments are
            // fixed at 0.
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, "importert kunde record")));
        }

        #endregion
    }
}
