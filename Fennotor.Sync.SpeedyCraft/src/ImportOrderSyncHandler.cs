/*
 * Imports rows for handler reference 1 and the manager's import source. After a year-end check
 * that must return OK, DoSync fetches the matching rows with a DataImporter and imports them if
 * there are any. During Import the importer raises RowImported and ImportProgress, which become
 * per-row messages, optional MSLog entries and progress updates. The objsm field is assigned at
 * the start of DoSync so the row handler can reach the manager's settings and log.
 */
using Fennotor.Common.Utils.Logging;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections;
using Fennotor.Import;
using Fennotor.Import.Data;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync;
using System;
using System.Collections.Generic;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IImportOrderSyncHandler : ISyncHandler
    {
    }

    internal class ImportOrderSyncHandler : SyncHandler, IImportOrderSyncHandler
    {
        /// <summary>
        /// Assigned on each DoSync before the importer exists, so it is in place whenever
        /// di_RowImported runs.
        /// </summary>
        SpeedyCraftSyncManager objsm;
        #region Public Properties

        /// <summary>
        /// Hides the base MyType; Type returns this value.
        /// </summary>
        public new const int MyType = 50510;
        public override int Type
        {
            get { return MyType; }
        }

        #endregion

        #region Ctor

        public ImportOrderSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "ImportOrdreSyncHandler";
            DisplayName = "Ordre - Import";
            Description = "Ordre - Import";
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
            // Only a trimmed OK continues. Any other text ends the run as Failed and keeps
            // args.LastChange, unlike the later failures.
            if (strCheckyearend.Trim() != "OK")
            {
                OnMessage("Handler har stoppet! Grunnet: " + strCheckyearend);
                return new SyncRegisterResult { Status = SyncHandlerStatus.Failed, StatusDescription = strCheckyearend, RecordResults = recordResults, LastChange = args.LastChange };
            }
            // Starts as Success with a placeholder text. Only a failed import or the outer catch
            // changes it, and then LastChange still advances.
            SyncHandlerStatus handlerStatus = SyncHandlerStatus.Success;
            string resultMessage = "Status description";
            recordResults = new List<SyncRecordResult>();
            try
            {
                DataImporter importer = new DataImporter();
                importer.Connection = sm.Connection;

                List<string> filter = new List<string>();
                filter.Add(string.Format("Import_SourceRef = {0}", sm.ImportSourceRef));
                filter.Add("Import_HandlerRef = 1");
                importer.AdditionalFilter = filter;
                // A fresh importer each run means these subscriptions never carry over to a later
                // run.
                importer.RowImported += new EventHandler<ImportDataRowEventArgs>(di_RowImported);
                importer.ImportProgress += new EventHandler<ImportProgressEventArgs>(di_ImportProgress);
                importer.FetchData();
                // If no rows match, Import is skipped and the result stays Success with its
                // placeholder description.
                if (importer.CurrentData.Rows.Count > 0)
                {
                    OnMessage("Ordre import startet.");

                    try
                    {
                        importer.Import();
                    }
                    catch (FennotorImportException err)
                    {
                        // The failure is recorded but not rethrown, so the done message still
                        // follows.
                        handlerStatus = SyncHandlerStatus.Failed;
                        resultMessage = err.Message;
                        OnMessage(err.Message);
                    }
                    OnMessage("Ordre import ferdig.");
                }
            }
            catch (Exception ex)
            {
                // Other exceptions, for example from the fetch, are shown in full and logged as
                // fatal; the result gets only their message.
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
            // Unknown statuses leave status empty; a failed row has trailing whitespace trimmed
            // from its error text.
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
            // Each ID goes through StringToInt with null read as "0", and a null result becomes 0;
            // the row ID is stored as is. With a null ExternalID, ExValue2 is 0.
            if (objsm.SyncConnectionInfo.EnableMSLogDebuging && objsm != null)
            {
                //meldinsfomasjon siden ikke alle di.FieldByName kan 
                //brukes har jeg definert en streng som skal fules ut med veriedene av feltene
                string EventFieldsDesc = "ExValue1=OrdreNr,ExValue2=AssignmentID,ExValue3=Import_Data.ID,message={0}";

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
                objsm.objMSLog.Write(MSLogType.Information, (int)RegistryHistoryTypes.Order, 3, "Order import Speedycraft -> Uni", entry, false);
            }
            // Rows without an internal ID are reported by their external ID with new-order wording
            // instead.
            if (string.IsNullOrEmpty(e.InternalID))
            {
                OnMessage(e.Description + " New Order with external Speedy ID: " + e.ExternalID + " import status - " + status);
            }
            else
            {
                OnMessage(e.Description + " ID: " + e.InternalID + " import status - " + status);
            }
        }

        void di_ImportProgress(object sender, ImportProgressEventArgs e)
        {
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, "importet ordre record")));
        }

        #endregion
    }

    
}
