/*
 * Reads SpeedyCraft assignment products whose UpdateInfoExt is 2 and that have no purchase order
 * line, plus, when enabled, purchase-order products registered on or after a configured date. Each
 * one becomes an OrderProductModel for the Uni order its assignment is linked to, is staged in the
 * import area, and has its flag set to 0 and saved. A purchase-order product with no product and
 * no product ext id is rebound to the SpeedyCraft product linked to Uni's 'Diverse' item, and
 * takes price, discount and delivered quantity from the order line. The product and order item
 * cursors are reopened for each record's lookups, while the assignment product cursor drives the
 * loop. Settings on SyncConnectionInfo switch purchase price, item linking, a 100% discount and
 * the delivery date.
 */
using Fennotor.Import.SpeedyCraft;
using Fennotor.Import.SpeedyCraft.Model;
using Fennotor.Interop.UniV3.UserConnections;
using SCImpExpNET;
using System;
using System.Collections.Generic;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IDownloadOrderProductRegistriesSyncHandler : ISyncHandler
    {
    }

    internal class DownloadOrderProductRegistriesSyncHandler : SyncHandler, IDownloadOrderProductRegistriesSyncHandler
    {
        /// <summary>
        /// The new modifier hides the inherited MyType; Type returns this number for this handler.
        /// </summary>
        public new const int MyType = 50310;
        public override int Type => MyType;

        public DownloadOrderProductRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "DownloadOrderProductsRegistriesSync";
            DisplayName = "Varelinje - Nedlastning";
            Description = "Varelinje - Nedlastning";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            /* Defaults */
            bool bFlag = false;
            SpeedyCraftSyncManager sm = this.SyncManager as SpeedyCraftSyncManager;
            List<SyncRecordResult> list = new List<SyncRecordResult>();

            /* sync status vals for return */
            string sDescription = "";
            // status and sDescription stay Ok and empty unless the outer catch runs. lastChange is
            // captured below, before anything is read, and is returned as the time the run
            // started.
            SyncHandlerStatus status = SyncHandlerStatus.Ok;

            /* from when changes should be counted */
            DateTime lastChange = DateTime.Now;
            // All three cursors are declared before the try block so that finally can close
            // whichever ones were created.
            CSCAssignmentProduct _SpeedyCraftAssignmentProduct = null;
            CSCProduct _SpeedyCraftProduct = null;
            CSCOrderItem _SpeedyCraftOrderItem = null;


            try
            {

                /* Get objects */
                _SpeedyCraftAssignmentProduct = sm.objSCImpExp.CreateAssignmentProductObject();
                _SpeedyCraftProduct = sm.objSCImpExp.CreateProductObject();
                _SpeedyCraftOrderItem = sm.objSCImpExp.CreateOrderItemObject();

                /* Open registry */
                bool addProductsFromPurchaseOrders = sm.SyncConnectionInfo.ImportPurchaseOrderProducts;
                // A missing setting becomes an empty string, so the Replace call below never runs
                // on null.
                string fromDate = sm.SyncConnectionInfo.ImportPurchaseOrderProductFromDate ?? "";

                // Only flag 2 is selected here, whereas the note and participant handlers also
                // accept 1.
                string OpenString = " UpdateInfoExt='2' ";
                if (addProductsFromPurchaseOrders)
                {
                    // With purchase-order import on, the filter selects rows without an order
                    // line, plus order-line rows whose RegDate is on or after fromDate. Quotes in
                    // the configured date are doubled before it is placed in the filter.
                    OpenString += " AND (OrderItemID = 0 OR (OrderItemID > 0 AND RegDate >= cast('" + fromDate.Replace("'", "''") + "' as datetime)))";
                }
                else
                {
                    // With it off, rows created from purchase order lines are never selected.
                    OpenString += " AND OrderItemID = 0";
                }

                bFlag = _SpeedyCraftAssignmentProduct.Open(OpenString, "");

                // A failed Open is only logged: status stays Ok, and the finished message in the
                // else branch is not emitted.
                if (!bFlag)
                {

                    this.OnMessage("Error on open order product table!");
                    sm.log.Error("Error on open order product table!");
                }
                else
                {
                    if (_SpeedyCraftAssignmentProduct.Count > 0)
                    {
                        this.OnMessage("Nedlasting Vare Ln Ordre registre startet.");
                        sm.log.Debug("Nedlasting Vare Ln Ordre registre startet.");

                        // A single import item is shared by all records; only Description and
                        // ExternalID are set again for each record before staging.
                        var dataItem = new ImportDataItem();
                        dataItem.Connection = sm.Connection;
                        dataItem.Import_SourceRef = sm.ImportSourceRef;
                        dataItem.ImportAgentRef = sm.SyncConnectionInfo.SpeedyCraftIntegrationImportAgent;
                        dataItem.Import_HandlerRef = 2;


                        /* growing index for messaging */
                        int iCounter = 0;
                        int iTotal = _SpeedyCraftAssignmentProduct.Count;

                        if (_SpeedyCraftAssignmentProduct.MoveFirst())
                        {
                            do
                            {
                                iCounter++;
                                // Each record starts out as successful; a failing step sets this
                                // to false and fills strErrorDescription.
                                bFlag = true;

                                /* Varibles */
                                int iSpeedyCraftStorageId = 0;

                                string strSpeedyCraftUniOrdreId = "";
                                string strSpeedyCraftProductId = "";
                                string strSpeedyCraftStorageId = "";
                                string strErrorDescription = "";

                                /* External id */
                                string strSpeedyCraftAssignmentProductId = _SpeedyCraftAssignmentProduct.AssignmentProductID.ToString();

                                /* get UNI Order id from SC*/
                                _SpeedyCraftAssignmentProduct.GetAssignmentIDExt(ref strSpeedyCraftUniOrdreId);
                                int iUniOrderId;

                                // When the assignment has no numeric Uni order id, the product is
                                // only reported as skipped. Its flag is left as it was, and the
                                // progress event after this block still counts it.
                                if (!int.TryParse(strSpeedyCraftUniOrdreId, out iUniOrderId))
                                {
                                    OnMessage("Ordre " + _SpeedyCraftAssignmentProduct.AssignmentID.ToString() + " er ikke synkroniser ennå. Nedlasting Vare Ln Ordre: " + strSpeedyCraftAssignmentProductId + " for import hoppet");
                                    sm.log.Debug("Ordre " + _SpeedyCraftAssignmentProduct.AssignmentID.ToString() + " er ikke synkroniser ennå. Nedlasting Vare Ln Ordre: " + strSpeedyCraftAssignmentProductId + " for import hoppet");
                                }
                                else
                                {
                                    // Applies only to purchase order lines not bound to a product.
                                    // If GetProductIDExt returns a non-empty id, none of the
                                    // 'Diverse' steps run, bFlag stays true, and that id is used
                                    // with the product's own price and quantity.
                                    if (_SpeedyCraftAssignmentProduct.ProductID == 0 && _SpeedyCraftAssignmentProduct.OrderItemID != 0)
                                    {
                                        //Purchase order product and not product created by using product selection
                                        _SpeedyCraftAssignmentProduct.GetProductIDExt(ref strSpeedyCraftProductId);

                                        //replace existsing speedycraft productid with 'diverse' uni product
                                        if (strSpeedyCraftProductId == "")
                                        {
                                            //Find 'Diverse' product from UNI
                                            strSpeedyCraftProductId = sm.Connection.GetSQL<string>(" Select top 1 Varenr as it from c..VARER where varenavn1 = 'Diverse' order by varenr desc ");
                                            // GetSQL returns the highest Varenr named 'Diverse'. A
                                            // null or empty result goes to the error branch,
                                            // because that product is required for purchase order
                                            // lines.
                                            if (!string.IsNullOrEmpty(strSpeedyCraftProductId))
                                            {
                                                //Remove any existing data
                                                _SpeedyCraftProduct.Clear();
                                                // Both lookup cursors are cleared before they are
                                                // reopened, so that no data from the previous record
                                                // is carried over.
                                                _SpeedyCraftOrderItem.Clear();

                                                //Get speedycraft product for "Diverse" uni product
                                                bFlag = _SpeedyCraftProduct.Open("ProductIDExt = '" + (strSpeedyCraftProductId ?? "").Replace("'", "''") + "'", "");

                                                // Success here depends on Count and MoveFirst, not
                                                // on what Open returned; both branches overwrite
                                                // bFlag.
                                                if (_SpeedyCraftProduct.Count == 0)
                                                {
                                                    strErrorDescription = "Error on download purchace order product. (Product 'Diverse' not exist in speedycraft) AssignmentProductID: " + strSpeedyCraftAssignmentProductId;
                                                    bFlag = false;
                                                }
                                                else if (_SpeedyCraftProduct.MoveFirst())
                                                {
                                                    // Binds the assignment product to the SpeedyCraft
                                                    // product found for 'Diverse'. The change stays on
                                                    // the object until the Save call further down.
                                                    if (!_SpeedyCraftAssignmentProduct.SetProductID(_SpeedyCraftProduct.ProductID))
                                                    {
                                                        strErrorDescription = "Failed to get ProductId from product id (diverse) position 2. AssignmentProductID: " + strSpeedyCraftAssignmentProductId;
                                                        bFlag = false;
                                                    }
                                                    else
                                                    {
                                                        //Get info from purchace order orderline
                                                        bFlag = _SpeedyCraftOrderItem.Open("OrderItemID = '" + _SpeedyCraftAssignmentProduct.OrderItemID.ToString() + "'", "");
                                                        // Looks up the purchase order line this product was
                                                        // created from, using its OrderItemID.
                                                        if (_SpeedyCraftOrderItem.Count == 0)
                                                        {
                                                            strErrorDescription = "Failed to get Purchase Order info. AssignmentProductID: " + strSpeedyCraftAssignmentProductId;
                                                            bFlag = false;
                                                        }
                                                        else if (_SpeedyCraftOrderItem.MoveFirst())
                                                        {
                                                            //Replace assignment product with purchase order info
                                                            _SpeedyCraftAssignmentProduct.ModPriceOut = _SpeedyCraftOrderItem.Price;
                                                            _SpeedyCraftAssignmentProduct.ModDiscount = _SpeedyCraftOrderItem.Discount;
                                                            // Setting PriceModified to 1 makes the pricing step
                                                            // below use ModPriceOut, which is now the order
                                                            // line's Price, as pris.
                                                            _SpeedyCraftAssignmentProduct.PriceModified = 1;
                                                            // The delivered quantity, not the ordered quantity,
                                                            // becomes antall.
                                                            _SpeedyCraftAssignmentProduct.Quantity = _SpeedyCraftOrderItem.DeliveredQuantity;

                                                        }
                                                        else
                                                        {
                                                            strErrorDescription = "Error on download purchace order product. Failed to get Purchase Order info. AssignmentProductID: " + strSpeedyCraftAssignmentProductId;
                                                            bFlag = false;
                                                        }

                                                    }
                                                }
                                                else
                                                {
                                                    strErrorDescription = "Error on download purchace order product. (Product 'Diverse' not exist in speedycraft) pos:2 AssignmentProductID: " + strSpeedyCraftAssignmentProductId;
                                                    bFlag = false;
                                                }
                                            }
                                            else
                                            {
                                                //'Diverse' product not found in uni
                                                bFlag = false;
                                                strErrorDescription = "Error on download purchace order product. Failed get 'Diverse' product from UNI. It is mandatory, when orderline is created via purchase order. AssignmentProductID: " + strSpeedyCraftAssignmentProductId;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //Get UniProductID
                                        bFlag = _SpeedyCraftAssignmentProduct.GetProductIDExt(ref strSpeedyCraftProductId);
                                        // Normal path: a product without an external product id is
                                        // reported as an error and is not staged.
                                        if (!bFlag)
                                        {
                                            strErrorDescription = "Failed get ProductIDExt from AssignmentProduct: " + strSpeedyCraftAssignmentProductId;
                                        }
                                    }


                                    // For a purchase order line, reaching this point means the
                                    // 'Diverse' lookup and the order line lookup both succeeded.
                                    if (bFlag)
                                    {
                                        //Define order product for import into Uni

                                        var orderProduct = new OrderProductModel()
                                        {
                                             ordrenr = iUniOrderId,
                                            varenr = strSpeedyCraftProductId,
                                            varetekst = _SpeedyCraftAssignmentProduct.ModProductName,
                                            antall = _SpeedyCraftAssignmentProduct.Quantity
                                        };

                                        
                                        // pris is set only when the price was modified; otherwise
                                        // the model's pris is left unset.
                                        if (_SpeedyCraftAssignmentProduct.PriceModified == 1)
                                        {
                                            orderProduct.pris = _SpeedyCraftAssignmentProduct.ModPriceOut;

                                            // Reopens the product cursor by ProductId only to read
                                            // ModifyPriceInNet. The result of Open is not used;
                                            // Count guards the check below.
                                            _SpeedyCraftProduct.Open(string.Format("ProductId = {0}", _SpeedyCraftAssignmentProduct.ProductID), "");
                                            // InnPris is sent only when the setting is on, the
                                            // product exists and allows a modified net purchase
                                            // price, and the value is non-zero. Math.Abs lets
                                            // negative values through, so -5 is sent as well.
                                            if (sm.SyncConnectionInfo.ExportVarietyProductImportModifiedPriceIn &&
                                                _SpeedyCraftProduct.Count > 0 && _SpeedyCraftProduct.ModifyPriceInNet &&
                                                Math.Abs(_SpeedyCraftAssignmentProduct.ModPriceInNet) > 0 )
                                            {
                                                orderProduct.InnPris = _SpeedyCraftAssignmentProduct.ModPriceInNet;
                                            }
                                        }



                                        //Defines orderproduct as assignmentproduct, so it can be flagged as exported in import speedycraft
                                        orderProduct.SC_JobNrRef = _SpeedyCraftAssignmentProduct.AssignmentProductID;

                                        // lager is set only when a storage ext id is returned and
                                        // parses as an int; otherwise it is left unset.
                                        if (_SpeedyCraftAssignmentProduct.GetStorageIDExt(ref strSpeedyCraftStorageId))
                                        {
                                            if (int.TryParse(strSpeedyCraftStorageId, out iSpeedyCraftStorageId))
                                            {
                                                orderProduct.lager = iSpeedyCraftStorageId;
                                            }
                                        }

                                        // When enabled, the product is linked to the first line on
                                        // the same Uni order that has an itemnr and an anbudtype
                                        // above 0, with null counted as 0. If no such line exists,
                                        // neither itemnr nor the discount is set.
                                        if (sm.SyncConnectionInfo.LinkImportedOrderProductToFirstItem)
                                        {
                                            string strUniFirstFreeFoundItemId = sm.Connection.GetSQL<string>(string.Format(" select top 1 itemnr as it from c..VARELNORDRE where itemnr is not null and isnull(anbudtype,0) > 0 and OrdreNr = {0} ", iUniOrderId));
                                            if (strUniFirstFreeFoundItemId != null &&
                                                strUniFirstFreeFoundItemId != "")
                                            {
                                                orderProduct.itemnr = strUniFirstFreeFoundItemId;

                                                //Set discount for item product, to avoid bad price in relation to item
                                                if (sm.SyncConnectionInfo.EnableSet100PercentDisccountOnImportOrderProductItem)
                                                {
                                                    // The 100% discount is applied only together with a
                                                    // successful item link.
                                                    orderProduct.rabatt = 100;
                                                }
                                            }
                                        }

                                        if (sm.SyncConnectionInfo.EnableOnImportSetOrderProductDeliveryDate)
                                        {
                                            // .Date keeps only the day of RegDate, so the time of
                                            // registration is dropped.
                                            orderProduct.leveringsdato = _SpeedyCraftAssignmentProduct.RegDate.Date;
                                        }

                                        // Header totals are set to 0 on every staged order
                                        // product.
                                        orderProduct.header_moms = 0;
                                        orderProduct.header_mvagrunnlag = 0;
                                        orderProduct.header_nettosum = 0;
                                        orderProduct.header_totalsum = 0;
                                        orderProduct.header_valutasum = 0;

                                        // ExternalID is set to the SpeedyCraft assignment product
                                        // id for each record, because the import item object is
                                        // shared.
                                        dataItem.Description = "Speedycraft -> Uni order product import.";
                                        dataItem.ExternalID = strSpeedyCraftAssignmentProductId;
                                        
                                        if (dataItem.AddToImportData(orderProduct))
                                        {
                                            /* Flag order product as exported */
                                            _SpeedyCraftAssignmentProduct.UpdateInfoExt = 0;

                                            // Save is called on the same object whose ProductID,
                                            // price, discount and quantity may have been changed
                                            // in the purchase-order branch. If it fails, the
                                            // product is already staged but its cleared flag is
                                            // not saved.
                                            bFlag = _SpeedyCraftAssignmentProduct.Save();
                                            if (!bFlag)
                                            {
                                                strErrorDescription = " Failed save assignmentproduct " + strSpeedyCraftAssignmentProductId + " in speedycraft!";
                                            }
                                        }
                                        else
                                        {
                                            // Staging failed, so the flag is not cleared and the
                                            // import item's m_error becomes this record's error
                                            // text.
                                            bFlag = false;
                                            strErrorDescription = dataItem.m_error;
                                        }
                                    }

                                    /* Log for errors */
                                    if (!bFlag)
                                    {

                                        // One error message for each failed product, naming its
                                        // SpeedyCraft id and the collected error text.
                                        OnMessage("Error download order product " + strSpeedyCraftAssignmentProductId + " ERROR: " + strErrorDescription);
                                        sm.log.Error("Error download order product " + strSpeedyCraftAssignmentProductId + " ERROR: " + strErrorDescription);
                                    }
                                    else
                                    {
                                        OnMessage("Vare Ln Ordre " + strSpeedyCraftAssignmentProductId + " nedlastet for import ok");
                                        sm.log.Debug("Vare Ln Ordre " + strSpeedyCraftAssignmentProductId + " nedlastet for import ok");
                                    }
                                }

                                // Reported for every record, including those skipped because their
                                // order is not yet synchronised.
                                OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, iCounter, iTotal, "Vare Ln Ordre")));

                            } while (_SpeedyCraftAssignmentProduct.MoveNext());
                        }
                    }


                    // Emitted only when Open succeeded, including the case where nothing was
                    // selected.
                    OnMessage("Nedlasting Vare Ln Ordre registre ferdig.");
                    sm.log.Debug("Nedlasting Vare Ln Ordre registre ferdig.");
                }
            }
            catch (System.Exception ex)
            {
                status = SyncHandlerStatus.Error;
                sDescription = ex.Message;

                OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());

                // Unlike a per-record failure, an exception sets this flag on the shared manager
                // in addition to returning Error.
                sm.DisableAllHandlersinThisSession = true;
            }
            finally
            {
                // Closed after the loop or after an exception alike.
                if (_SpeedyCraftAssignmentProduct != null) _SpeedyCraftAssignmentProduct.Close();
                // The lookup cursors are closed alongside the main cursor on every path.
                if (_SpeedyCraftProduct != null) _SpeedyCraftProduct.Close();
                if (_SpeedyCraftOrderItem != null) _SpeedyCraftOrderItem.Close();
            }

            // This result is returned on both the Ok path and the Error path, with lastChange
            // holding the time the run started.
            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = sDescription,
                RecordResults = list,
                LastChange = lastChange
            };

        }



    }
}
