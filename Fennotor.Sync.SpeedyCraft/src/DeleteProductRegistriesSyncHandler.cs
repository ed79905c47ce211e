/*
 * Retires SpeedyCraft products whose item number has no row left in c..VARER, then clears their
 * registry history entries. For each missing number, one shared CSCProduct object opens the
 * product, saves it with ShowRecord false and then tries Delete. If Delete refuses because the
 * product is still referenced elsewhere, the product stays hidden and the row still counts as
 * handled. Handled rows lose their registry entry and get an MSLog delete entry. Failed rows are
 * logged with their reason and keep the entry, so the next query selects them again. An exception
 * sets status Fatal and the manager's DisableAllHandlersinThisSession flag.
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
    interface IDeleteProductRegistriesSyncHandler : ISyncHandler
    {
    }

    class DeleteProductRegistriesSyncHandler : SyncHandler, IDeleteProductRegistriesSyncHandler
    {
        public DeleteProductRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DeleteProductRegistriesSync";
            DisplayName = "Varer - Behandling av slettet data i Uni";
            Description = "Varer - Behandling av slettet data i Uni";
        }

        /// <summary>
        /// new hides the base class's MyType with this handler's number, and Type returns it.
        /// </summary>
        public new const int MyType = 50160;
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

            SCImpExpNET.CSCProduct Product_SC = null;
            try
            {
                // Collate Database_Default on both sides makes SQL Server compare Varenr and IDRef
                // under the current database's default collation, so columns with different
                // collations can be joined. The LEFT JOIN with v.Varenr IS NULL keeps history rows
                // with no product.
                string sql = @"  select IDRef as ProductID from t..SpeedycraftRegistryHistory srh " +
                                " left join c..VARER v on v.Varenr Collate Database_Default = srh.IDRef Collate Database_Default " +
                                " where v.Varenr is null and TypeRef=" + (int)RegistryHistoryTypes.Product;

                //https://stackoverflow.com/questions/3148115/how-to-resolve-the-equal-to-operation-cannot-be-performed-because-the-collating

                DataTable resultTable = sm.Connection.ExecuteDataTable(sql);
                // A null table and an empty table both skip all work and leave status OK.
                if (resultTable != null && (resultTable.Rows.Count > 0))
                {
                    OnMessage("Håndtering av ikke eksisterende Varer registre startet.");
                    Product_SC = sm.objSCImpExp.CreateProductObject();
 


                    //Opprett klasse for oppdatering av history tabellen
                    var regHelper = new RegistryHistoryHelpLib(sm.Connection);
                    
                    int progressCounter = 0;
                    int progressMax = resultTable.Rows.Count;

                    foreach (DataRow row in resultTable.Rows)
                    {
                        progressCounter++;

                        string ErrStr = "";
                        string ProductIDExt = row["ProductID"].ToString();
                        // Single quotes in the product number are doubled so it stays one literal
                        // in the filter; A'1 becomes A''1.
                        bool OK = Product_SC.Open("ProductIDExt='" + ProductIDExt.Replace("'", "''") + "'", "");

                        if (!OK)
                            ErrStr = "Failed open tblProduct table!";

                        if (OK)
                        {
                            // With Count 0, OK stays true from Open, so the registry entry is
                            // removed and logged although no product was touched.
                            if ((Product_SC.Count > 0))
                            {
                                // Hiding and saving come before Delete, so the product is already
                                // hidden when Delete is refused. If Save fails, Delete is not
                                // attempted and the row fails with this text.
                                Product_SC.ShowRecord = false; //Flag record as unused and do not Sync!
                                OK = Product_SC.Save();
                                if (!OK)
                                    ErrStr = "Failed close and then delete product!";

                                if (OK)
                                {
                                    int response = Product_SC.Delete();
                                    var hideRecord = false;
                                    // 0 and -1 count as success, where -1 means SpeedyCraft
                                    // removes the product from devices first. -10 to -13 mean the
                                    // product is still used by an assignment product, order item,
                                    // storage transfer or stock; OK stays true from Save and
                                    // hiding is requested. -9 and any other code fail.
                                    switch (response)
                                    {
                                        case -9:
                                            ErrStr = "Failed remove. Unknown error occurred.";
                                            OK = false;
                                            break;
                                        case -1:
                                            OnMessage("INFO: The product " + ProductIDExt + " is on a device. SpeedyCraft will try to delete the product from all devices first.");
                                            OK = true;
                                            break;
                                        case 0:
                                            OK = true;
                                            break;
                                        case -10:
                                            ErrStr = "Failed remove. Product used in an AssignmentProduct.";
                                            hideRecord = true; //Flag record as unused and do not Sync!
                                            break;
                                        case -11:
                                            ErrStr = "Failed remove. Product used in an OrderItem.";
                                            hideRecord = true; //Flag record as unused and do not Sync!
                                            break;
                                        case -12:
                                            ErrStr = "Failed remove. Product used in a StorageTransfer.";
                                            hideRecord = true; //Flag record as unused and do not Sync!
                                            break;
                                        case -13:
                                            ErrStr = "Failed remove. Product used in a Stock.";
                                            hideRecord = true; //Flag record as unused and do not Sync!
                                            break;
                                        default:
                                            ErrStr = "Failed remove. Unhandled exception!";
                                            OK = false;
                                            break;
                                    }

                                    // OK becomes the negation of ShowRecord as read back, so a
                                    // still-referenced product counts as handled when the property
                                    // reads false.
                                    if (hideRecord)
                                    {
                                        Product_SC.ShowRecord = false; //Flag record as unused and do not Sync!
                                        OK = !Product_SC.ShowRecord;
                                    }
                                }             
                            }
                        }

                        if (OK)
                        {
                            // An empty return or a non-blank ErrorMessage turns the row into a
                            // failure carrying the helper's message, so no MSLog entry is written.
                            if (
                                        regHelper.DeleteRegistryHistoryItem(
                                            ProductIDExt,
                                            (int)RegistryHistoryTypes.Product) == "" ||
                                        regHelper.ErrorMessage.Trim() != ""
                                    )
                            {
                                ErrStr = regHelper.ErrorMessage;
                                OK = false;
                            }
                        }

                        // Open, Save, Delete and registry failures all end here with their own
                        // ErrStr, written to both OnMessage and the error log.
                        if (!OK)
                        {
                            OnMessage("Håndtering ID:" + ProductIDExt + " feilet: " + ErrStr);
                            sm.log.Error("Håndtering ID:" + ProductIDExt + " feilet: " + ErrStr);
                        }
                        else
                        {
                            // The product number goes into ExValue4 as text without conversion,
                            // and Description names the mapping.
                            MSLogEntry entry = new MSLogEntry
                            {
                                ExValue4 = ProductIDExt,
                                Description = "ExValue4=ProductNr"
                            };
                            sm.objMSLog.Write(MSLogType.Delete, (int)RegistryHistoryTypes.Product, 3, "Product deleted in SpeedyCraft", entry);

                            OnMessage("Håndtering ID: " + ProductIDExt + " - OK");
                        }

                        // Progress is reported after every row, whatever its outcome.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, progressCounter, progressMax, "Varer")));
                    }


                    OnMessage("Håndtering av ikke eksisterende Varer ferdig.");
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
                if (Product_SC != null) Product_SC.Close();
            }

            // LastChange is syncStart for both OK and Fatal.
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
