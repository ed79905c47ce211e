/*
 * Removes SpeedyCraft categories whose product group ID has no row left in c..VareGruppe, then
 * clears their registry history entries. For each missing group ID, one shared CSCCategory object
 * opens the category and tries Delete. When Delete reports that a product still uses the category,
 * ShowRecord is set to false instead, and the row still counts as handled. Handled rows lose their
 * registry entry and get an MSLog delete entry. Failed rows are logged and keep their entry. An
 * exception sets status Fatal and the manager's DisableAllHandlersinThisSession flag.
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
    interface IDeleteProductGroupRegistriesSyncHandler : ISyncHandler
    {
    }

    class DeleteProductGroupRegistriesSyncHandler : SyncHandler, IDeleteProductGroupRegistriesSyncHandler
    {
        public DeleteProductGroupRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DeleteProductGroupRegistriesSync";
            DisplayName = "Varegruppe - Behandling av slettet data i Uni";
            Description = "Varegruppe - Behandling av slettet data i Uni";
        }

        /// <summary>
        /// new hides the base class's MyType with this handler's number, and Type returns it.
        /// </summary>
        public new const int MyType = 50120;
        public override int Type
        {
            get { return MyType; }
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager sm = (SyncManager as SpeedyCraftSyncManager);
            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            string statusDescription = "";
            SyncHandlerStatus resultStatus = SyncHandlerStatus.OK;
            // Captured before the query and returned as LastChange whatever the final status is.
            DateTime syncStart = DateTime.Now;

            SCImpExpNET.CSCCategory Category_SC = null;
            try
            {
                // Collate Database_Default on both sides makes SQL Server compare the two IDs
                // under the current database's default collation, so columns with different
                // collations can be joined. The LEFT JOIN with vg.GruppeID IS NULL keeps history
                // rows with no group.
                string sql = @" select IDRef as GruppeID from t..SpeedycraftRegistryHistory srh " +
                                " left join c..VareGruppe vg on vg.GruppeID Collate Database_Default = srh.IDRef Collate Database_Default " +
                                " where vg.GruppeID is null and TypeRef=" + (int)RegistryHistoryTypes.ProductGroup;


                //https://stackoverflow.com/questions/3148115/how-to-resolve-the-equal-to-operation-cannot-be-performed-because-the-collating

                DataTable resultTable = sm.Connection.ExecuteDataTable(sql);
                // A null table and an empty table both skip all work and leave status OK.
                if (resultTable != null && (resultTable.Rows.Count > 0))
                {
                    OnMessage("Håndtering av ikke eksisterende Vare Gruppe registre startet.");
                    Category_SC = sm.objSCImpExp.CreateCategoryObject();


                    //Opprett klasse for oppdatering av history tabellen
                    var regHelper = new RegistryHistoryHelpLib(sm.Connection);
                    int progressCounter = 0;
                    int progressMax = resultTable.Rows.Count;


                    foreach (DataRow row in resultTable.Rows)
                    {
                        progressCounter++;

                        string ErrStr = "";
                        string CategoryIDExt = row["GruppeID"].ToString();
                        // Single quotes in the group ID are doubled so it stays one literal in the
                        // filter.
                        bool OK = Category_SC.Open("CategoryIDExt='" + CategoryIDExt.Replace("'", "''") + "'", "");

                        if (OK)
                        {
                            // With Count 0, OK stays true from Open, so the registry entry is
                            // removed although nothing was deleted in SpeedyCraft.
                            if ((Category_SC.Count > 0))
                            {
                                int response = Category_SC.Delete();
                                var hideRecord = false;
                                // 0 and -1 count as success, where -1 means SpeedyCraft removes
                                // the category from devices first. -10 leaves OK true from Open
                                // and asks for hiding. -9 and any other code fail.
                                switch (response)
                                {
                                    case -9:
                                        ErrStr = "Failed remove. Unknown error occurred.";
                                        OK = false;
                                        break;
                                    case -1:
                                        OnMessage("INFO: The product category " + CategoryIDExt + " is on a device. SpeedyCraft will try to delete the product category from all devices first.");
                                        OK = true;
                                        break;
                                    case 0:
                                        OK = true;
                                        break;
                                    case -10:
                                        ErrStr = "Failed remove. Category used in a Product.";
                                        hideRecord = true; //Flag record as unused and do not Sync!
                                        break;
                                    default:
                                        ErrStr = "Failed remove. Unhandled exception!";
                                        OK = false;
                                        break;
                                }

                                // OK becomes the negation of ShowRecord as read back, so the row
                                // counts as handled when the property reads false. The registry
                                // entry is then removed while the hidden category remains in
                                // SpeedyCraft.
                                if (hideRecord)
                                {
                                    Category_SC.ShowRecord = false; //Flag record as unused and do not Sync!
                                    OK = !Category_SC.ShowRecord;
                                }
                            }
                        }
                        else
                            ErrStr = "Failed open tblCategory table!";

                        if (OK)
                        {
                            // An empty return or a non-blank ErrorMessage turns the row into a
                            // failure carrying the helper's message, so no MSLog entry is written.
                            if (
                                        regHelper.DeleteRegistryHistoryItem(
                                            CategoryIDExt,
                                            (int)RegistryHistoryTypes.ProductGroup) == "" ||
                                        regHelper.ErrorMessage.Trim() != ""
                                    )
                            {
                                ErrStr = regHelper.ErrorMessage;
                                OK = false;
                            }
                        }

                        if (!OK)
                        {
                            OnMessage("Håndtering ID:" + CategoryIDExt + " feilet: " + ErrStr);
                            sm.log.Error("Håndtering ID:" + CategoryIDExt + " feilet: " + ErrStr);
                        }
                        else
                        {
                            // The group ID is converted with StringToInt into ExValue1, and
                            // Description names the mapping.
                            MSLogEntry entry = new MSLogEntry
                            {
                                ExValue1 = HelpFunctions.StringToInt(CategoryIDExt),
                                Description = "ExValue1=GroupID"
                            };
                            sm.objMSLog.Write(MSLogType.Delete, (int)RegistryHistoryTypes.ProductGroup, 3, "Product group deleted in SpeedyCraft", entry);

                            OnMessage("Håndtering ID: " + CategoryIDExt + " - OK");
                        }

                        // Progress is reported after every row, whatever its outcome.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, progressCounter, progressMax, "Vare Gruppe")));
                    }




                    OnMessage("Håndtering av ikke eksisterende Vare Gruppe ferdig.");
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
                if (Category_SC != null) Category_SC.Close();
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
