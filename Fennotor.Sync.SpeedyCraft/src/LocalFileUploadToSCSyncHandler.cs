/*
 * Uploads rows from a local file import to LanleRex. After the year-end check passes, a
 * DataImporter fetches rows for the manager's ImportSourceRef with handler reference 7 and imports
 * them. Its RowImported and ImportProgress events are turned into per-row messages and sync
 * progress. Import exceptions of the library's own type are only reported, whereas any other
 * exception marks the result Failed; otherwise the status stays Initializing. The record list is
 * returned empty.
 */
using System;
using System.Collections.Generic;
using Fennotor.Import.Data;

namespace Fennotor.Sync.SpeedyCraft
{
    interface ILocalFileUploadToSCSyncHandler : ISyncHandler
    {
    }

    class LocalFileUploadToSCSyncHandler : SyncHandler, ILocalFileUploadToSCSyncHandler
    {

        public new const int MyType = 50541;
        public override int Type
        {
            get { return MyType; }
        }

        public LocalFileUploadToSCSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "LocalFileUploadToSCSyncHandler";
            DisplayName = "Lokalfil - Opplasting";
            Description = "Lokalfil - Opplasting";
        }

  
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {

            SpeedyCraftSyncManager sm = this.SyncManager as SpeedyCraftSyncManager;


            //=================================
            // Check if year is ending or completed
            SystemHelpLib syslib = new SystemHelpLib(this.SyncManager.Connection);
            // A result other than "OK" ends the run as Failed before any data is fetched.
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

            SyncHandlerStatus status = SyncHandlerStatus.Initializing;
            // This placeholder text is returned as it is unless an exception replaces it.
            string statusDescription = "Status description";
            List<SyncRecordResult> results = new List<SyncRecordResult>();

            try
            {
                var import = new DataImporter();
                    import.Connection =sm.Connection ;

                    List<string> filter = new List<string>();
                // ImportSourceRef is written straight into the filter text.
                filter.Add(string.Format("Import_SourceRef = {0}", sm.ImportSourceRef));
  
                filter.Add("Import_HandlerRef = 7");      //7 = File upload - Columns in the data source with names equal to the property names  

                import.AdditionalFilter = filter;
            
                import.RowImported +=  di_RowImported;
                import.ImportProgress += di_ImportProgress;
                import.FetchData();
                
                // With no fetched rows, neither the start nor the end message is written.
                if (import.CurrentData.Rows.Count > 0)
                {
                    OnMessage("Lokal filopplasting til LanleRex startet.");
                    try
                    {
                        import.Import();
                    }
                    catch (Fennotor.Import.Data.FennotorImportException ex)
                    {
                        // Only the message is shown; status and description keep their values, so
                        // the run is still returned as Initializing.
                        OnMessage(ex.Message);
                    }
                    OnMessage("Lokal filopplasting til LanleRex ferdig.");

                }

            }

            catch (Exception ex)
            {
                status = SyncHandlerStatus.Failed;
                statusDescription = ex.Message;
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

        private void di_RowImported(object sender, ImportDataRowEventArgs e)
        {
            string sStatus = "";
            // e.Status is compared with ImportStatus values cast to short.
            switch (e.Status)
            {
                case (short)ImportStatus.Skipped:
                    sStatus = "skipped.";
                    break;
                case (short)ImportStatus.Failed:
                    // TrimEnd with an empty array removes trailing white space from the error
                    // text.
                    sStatus = "failed. Error: " + e.Error.TrimEnd(new char[0]);
                    break;
                case (short)ImportStatus.Imported:
                    sStatus = "OK.";
                    break;
                // Any other status leaves sStatus empty, so the message ends after "upload status
                // - ".
                default:
                    break;
            }

            OnMessage( e.Description + " ID: " +  e.ExternalID + " upload status - " + sStatus);
            
   
        }

        private void di_ImportProgress(object sender, ImportProgressEventArgs e)
        {

            // RowsProcessed and RowsTotal go to sync progress with no cast, and the first two
            // arguments are fixed at 0.
            this.OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, "local file uploading record")));

        }
     
    }
}
