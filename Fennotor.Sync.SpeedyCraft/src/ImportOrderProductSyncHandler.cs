/*
 * Imports rows for handler reference 2 and the manager's import source in one pass. After the
 * year-end check returns OK, DoSync runs a SQL batch that moves those rows from status -2 to 0
 * while the Import_Status lock is clear. It then fetches and imports rows with the same source and
 * handler filter. RowImported and ImportProgress from the importer drive per-row messages,
 * optional MSLog entries and progress updates. Failures after the year-end check mark the result
 * Failed but still set LastChange to now.
 */
using System;
using System.Collections.Generic;
using Fennotor.Import;
using Fennotor.Import.Data;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Connections;
using Fennotor.Sync;
using Fennotor.Common.Utils.Logging;
using Fennotor.Common.Utils.MSLog;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IImportOrderProductSyncHandler : ISyncHandler
    {
    }

    internal class ImportOrderProductSyncHandler : SyncHandler, IImportOrderProductSyncHandler
    {
        /// <summary>
        /// Set at the start of DoSync, so di_RowImported, which the importer calls during Import,
        /// can reach the manager's settings and MSLog.
        /// </summary>
        SpeedyCraftSyncManager objsm;
        #region Public Properties

        public new const int MyType = 50520;
        public override int Type
        {
            get { return MyType; }
        }

        #endregion

        #region Ctor

        public ImportOrderProductSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "ImportOrdreVarerSyncHandler";
            DisplayName = "Varelinje - Import";
            Description = "Varelinje - Import";
        }

        #endregion


        #region Methods

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager sm = SyncManager as SpeedyCraftSyncManager;
            objsm = sm;
            SystemHelpLib syslib = new SystemHelpLib(this.SyncManager.Connection);
            string strCheckyearend = syslib.CheckYearEndingAndCompleting();

            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            // Only a trimmed OK continues; any other text ends the run as Failed with that text
            // and keeps args.LastChange.
            if (strCheckyearend.Trim() != "OK")
            {
                OnMessage("Handler har stoppet! Grunnet: " + strCheckyearend);
                return new SyncRegisterResult { Status = SyncHandlerStatus.Failed, StatusDescription = strCheckyearend, RecordResults = recordResults, LastChange = args.LastChange };
            }

            // Stays Success with a placeholder text unless an exception is caught below.
            SyncHandlerStatus handlerStatus = SyncHandlerStatus.Success;
            string resultMessage = "Status description";
            recordResults = new List<SyncRecordResult>();
            try
            {
                //mark records
                string sqlliststore = " if( select TOP 1 isnull(locked,0) from t..Import_Status where ID = 3 ) = 0 ";
                // The update runs only if the first Import_Status row with ID 3 has locked 0 or
                // null. If no such row exists, the subquery is NULL, the comparison is not true
                // and nothing changes. With ImportSourceRef 7 the batch ends "and
                // Import_HandlerRef = 2 and Import_SourceRef = 7 END".
                sqlliststore += " BEGIN ";
                sqlliststore += " update t..Import_Data set status = 0 where status = -2 ";
                sqlliststore += " and Import_HandlerRef = 2 ";
                sqlliststore += string.Format(" and Import_SourceRef = {0}", sm.ImportSourceRef);
                sqlliststore += " END ";
                // Runs before FetchData, so any rows it changes already carry their new status
                // when the importer reads.
                sm.Connection.Execute(sqlliststore);

                DataImporter importer = new DataImporter();
                importer.Connection = sm.Connection;

                // Uses the same source and handler values as the SQL batch above; changing one
                // without the other makes the reset and the import cover different rows.
                List<string> filter = new List<string>();
                filter.Add(string.Format("Import_SourceRef = {0}", sm.ImportSourceRef));
                filter.Add("Import_HandlerRef = 2");
                importer.AdditionalFilter = filter;
                importer.RowImported += new EventHandler<ImportDataRowEventArgs>(di_RowImported);
                importer.ImportProgress += new EventHandler<ImportProgressEventArgs>(di_ImportProgress);
                importer.FetchData();
                if (importer.CurrentData.Rows.Count > 0)
                {
                    OnMessage("Vare Ln Ordre import startet.");

                    try
                    {
                        importer.Import();
                    }
                    catch (FennotorImportException err)
                    {
                        // The import exception is not rethrown, so the done message below still
                        // follows and the result carries the exception text.
                        handlerStatus = SyncHandlerStatus.Failed;
                        resultMessage = err.Message;
                        OnMessage(err.Message);
                    }
                    OnMessage("Vare Ln Ordre import ferdig.");
                }
            }
            catch (Exception ex)
            {
                // Any other exception, such as one from the SQL batch or the fetch, is sent in
                // full to OnMessage and the fatal log, while the result gets only its message.
                handlerStatus = SyncHandlerStatus.Failed;
                resultMessage = ex.Message;
                OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());
            }


            return new SyncRegisterResult { Status = handlerStatus, StatusDescription = resultMessage, RecordResults = recordResults, LastChange = DateTime.Now };
        }

        void di_RowImported(object sender, ImportDataRowEventArgs e)
        {
            string status = "";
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
            // With debug logging on, each row becomes one MSLog entry holding the internal ID, the
            // external ID and the row ID. A null ID is read as "0", and a conversion that yields
            // null becomes 0 through GetValueOrDefault.
            if (objsm.SyncConnectionInfo.EnableMSLogDebuging && objsm != null)
            {
                //meldinsfomasjon siden ikke alle di.FieldByName kan 
                //brukes har jeg definert en streng som skal fules ut med veriedene av feltene
                string EventFieldsDesc = "ExValue1=TrackingID,ExValue2=AssignmentProductID,ExValue3=Import_Data.ID,message={0}";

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
                objsm.objMSLog.Write(MSLogType.Information, (int)RegistryHistoryTypes.OrderProduct, 3, "Order product import Speedycraft -> Uni", entry, false);
            }
            OnMessage(e.Description + " ID: " + e.InternalID + " import status - " + status);
        }

        void di_ImportProgress(object sender, ImportProgressEventArgs e)
        {
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, "importet Vare Ln Ordre record")));
        }

        #endregion
    }
}
