/*
 * Deletes SpeedyCraft assignment products whose TrackingID has no row left in c..VareLnordre, then
 * clears their registry history entries. The work only runs when ExportOrderProductsToSC is set.
 * For each missing TrackingID, one shared CSCAssignmentProduct object opens the record and reads
 * its order number, product number and quantity. It then deletes the record and maps the return
 * code to OK or an error text. Handled rows lose their registry entry and get an MSLog delete
 * entry built from the values read before deletion. Failed rows are logged and keep their entry.
 * An exception sets status Fatal and the manager's DisableAllHandlersinThisSession flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using Fennotor.Connections.Uni;
using Fennotor.Sync.Profiles;
using Fennotor.Sync.SpeedyCraft.History;
using Fennotor.Common.Utils.MSLog;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IDeleteOrderProductRegistriesSyncHandler : ISyncHandler
    {
    }

    class DeleteOrderProductRegistriesSyncHandler : SyncHandler, IDeleteOrderProductRegistriesSyncHandler
    {
        public DeleteOrderProductRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DeleteOrderProductRegistriesSync";
            DisplayName = "Varelinje - Behandling av slettet data i Uni";
            Description = "Varelinje - Behandling av slettet data i Uni";
        }

        /// <summary>
        /// new hides the base class's MyType with this handler's number, and Type returns it.
        /// </summary>
        public new const int MyType = 50240;
        public override int Type
        {
            get { return MyType; }
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager sm = (SyncManager as SpeedyCraftSyncManager);

            // When export of order products is off, nothing is queried and args.LastChange is
            // handed back unchanged with status OK.
            if (!sm.SyncConnectionInfo.ExportOrderProductsToSC)
            {
                OnMessage("Håndtering av ikke eksisterende Vare Ln Ordre registre har stoppet! Grunnet: ikke aktivert");
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.OK,
                    StatusDescription = "Håndtering av ikke eksisterende Vare Ln Ordre registre har stoppet! Grunnet: ikke aktivert",
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = args.LastChange
                };
            }

            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            string statusDescription = "";
            SyncHandlerStatus resultStatus = SyncHandlerStatus.OK;
            // Captured before the query and returned as LastChange whatever the final status is.
            DateTime syncStart = DateTime.Now;

            SCImpExpNET.CSCAssignmentProduct AssignmentProduct_SC = null;
            try
            {
                // The LEFT JOIN with vl.TrackingID IS NULL keeps only history rows whose IDRef
                // matches no order line; the type is appended as an integer.
                string sql = @" select IDRef as TrackingID from t..SpeedycraftRegistryHistory srh " +
                                " left join c..VareLnordre vl on vl.TrackingID = srh.IDRef " +
                                " where vl.TrackingID is null and TypeRef=" + (int)RegistryHistoryTypes.OrderProduct;

                DataTable resultTable = sm.Connection.ExecuteDataTable(sql);
                // A null table and an empty table are both handled by skipping all work, so status
                // stays OK in either case.
                if (resultTable != null && (resultTable.Rows.Count > 0))
                {
                    OnMessage("Håndtering av ikke eksisterende Vare Ln Ordre registre startet.");
                    AssignmentProduct_SC = sm.objSCImpExp.CreateAssignmentProductObject();


                    //Opprett klasse for oppdatering av history tabellen
                    var regHelper = new RegistryHistoryHelpLib(sm.Connection);     
                    int progressCounter = 0;
                    int progressMax = resultTable.Rows.Count;
                    foreach (DataRow row in resultTable.Rows)
                    {
                        progressCounter++;

                        // Reset for every row so that a row with no SpeedyCraft record logs empty
                        // values rather than the previous row's.
                        string ProductIDExt = "";
                        string AssignmentIDExt = "";
                        string Antall = "";

                        string ErrStr = "";
                        bool OK;

                        string TrackingID = row["TrackingID"].ToString();

                        // Single quotes in the TrackingID are doubled so it stays one literal in
                        // the filter.
                        OK = AssignmentProduct_SC.Open("AssignmentProductIDExt='" + TrackingID.Replace("'", "''") + "'", "");

                        if (OK)
                        {
                            // With Count 0, OK stays true from Open. Nothing is deleted in
                            // SpeedyCraft, but the registry entry is still removed and a log entry
                            // is written with the empty values.
                            if ((AssignmentProduct_SC.Count > 0))
                            {
                                // Read before Delete so the MSLog entry below can carry the order
                                // number, product number and quantity of the removed line.
                                AssignmentProduct_SC.GetAssignmentIDExt(ref AssignmentIDExt);
                                AssignmentProduct_SC.GetProductIDExt(ref ProductIDExt);
                                Antall = AssignmentProduct_SC.Quantity.ToString();

                                int response = AssignmentProduct_SC.Delete();
                                // 0 and -1 count as success, where -1 means SpeedyCraft removes
                                // the line from devices first. -9 and any other code fail with a
                                // text and keep the registry entry.
                                switch (response)
                                {
                                    case -9:
                                        ErrStr = "Failed remove. Unknown error occurred.";
                                        OK = false;
                                        break;
                                    case -1:
                                        OnMessage("INFO: The order product " + TrackingID + " is on a device. SpeedyCraft will try to delete the order product from all devices first.");
                                        OK = true;
                                        break;
                                    case 0:
                                        OK = true;
                                        break;
                                    default:
                                        ErrStr = "Failed remove. Unhandled exception!";
                                        OK = false;
                                        break;
                                }
                            }
                        }
                        else
                            ErrStr = "Failed open tblAssignmentProduct table!";

                        if (OK)
                        {
                            // An empty return or a non-blank ErrorMessage turns the row into a
                            // failure carrying the helper's message, so no MSLog entry is written
                            // for it.
                            if (
                                        regHelper.DeleteRegistryHistoryItem(
                                            TrackingID,
                                            (int)RegistryHistoryTypes.OrderProduct) == "" ||
                                        regHelper.ErrorMessage.Trim() != ""
                                    )
                            {
                                ErrStr = regHelper.ErrorMessage;
                                OK = false;
                            }
                        }

                        // Open failures, Delete failures and registry failures all end here with
                        // their own ErrStr.
                        if (!OK)
                        {
                            OnMessage("Håndtering ID:" + TrackingID + " feilet: " + ErrStr);
                            sm.log.Error("Håndtering ID:" + TrackingID + " feilet: " + ErrStr);
                        }
                        else
                        {
                            // TrackingID and order number are converted with StringToInt and
                            // quantity with StringToDecimal, while the product number stays text
                            // in ExValue4. Description names the mapping.
                            MSLogEntry entry = new MSLogEntry
                            {
                                ExValue1 = HelpFunctions.StringToInt(TrackingID),
                                ExValue2 = HelpFunctions.StringToInt(AssignmentIDExt),
                                ExValue4 = ProductIDExt,
                                ExValue3 = HelpFunctions.StringToDecimal(Antall),
                                Description = "ExValue1=TrackingID,ExValue2=OrdreNr,ExValue4=Varenr,ExValue3=Antall"
                            };
                            sm.objMSLog.Write(MSLogType.Delete, (int)RegistryHistoryTypes.OrderProduct, 3, "Order product deleted in SpeedyCraft", entry);

                            OnMessage("Håndtering ID: " + TrackingID + " - OK");
                        }

                        // Progress is reported after every row, whatever its outcome.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, progressCounter, progressMax, "Vare Ln Ordre")));
                    }


                    OnMessage("Håndtering av ikke eksisterende Vare Ln Ordre ferdig.");
                }
            }
            catch (Exception ex)
            {
                // Only the exception's Message goes into StatusDescription, while the full text
                // goes to OnMessage and the fatal log. The manager's flag marks every handler as
                // disabled for this session.
                resultStatus = SyncHandlerStatus.Fatal;
                statusDescription = ex.Message;
                OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());
                //---Kill
                sm.DisableAllHandlersinThisSession = true;
                //---Kill
            }
            finally
            {
                // Closed after the loop or after an exception alike.
                if (AssignmentProduct_SC != null) AssignmentProduct_SC.Close();
            }

            return new SyncRegisterResult
            {
                Status = resultStatus,
                StatusDescription = statusDescription,
                RecordResults = recordResults,
                LastChange = syncStart
            };
        }
    }
}
