/*
 * Uploads products from Varer to SpeedyCraft through the SCImpExp product object. Two connection
 * settings decide which products are read. A settings key in MSSettings forces one full read the
 * first time either setting is on. The query also joins the product's registry history, so rows
 * whose DownloadedAt is not older than their LastEdit are skipped. Before each upload, the handler
 * raises the edit dates of that product's VareKreditor and VareLager rows to the product's
 * LastEdit. It then creates or updates the product, saves it, and records a Product history entry.
 * The watermark and failure handling follow the same pattern as the other upload handlers.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.SpeedyCraft.History;
using SCImpExpNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Declares no members of its own; it only extends ISyncHandler under a name specific to this
    /// handler.
    /// </summary>
    interface IUploadProductRegistriesSyncHandler : ISyncHandler
    {
    }

    class UploadProductRegistriesSyncHandler : SyncHandler, IUploadProductRegistriesSyncHandler
    {
        /// <summary>
        /// Hides the base class's MyType constant; the Type override returns this value.
        /// </summary>
        public new const int MyType = 50150;
        public override int Type
        {
            get
            {
                return MyType;
            }
        }

        public UploadProductRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "UploadProductRegistriesSync";
            DisplayName = "Varer - Opplasting";
            Description = "Varer - Opplasting";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager speedyCraftManager = SyncManager as SpeedyCraftSyncManager;

            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            string statusDescription = "";
            SyncHandlerStatus status = SyncHandlerStatus.Success;
            DateTime retLastchange = DateTime.Now;

            DateTime date_from_top = new DateTime(1999, 1, 1);
            // As in the other handlers, a missing LastChange or one before 1999-01-01 turns the
            // date filter off and sets date_from to that floor.
            DateTime date_from = args.LastChange.HasValue ? args.LastChange.GetValueOrDefault() : DateTime.MinValue;
            Boolean useDateSearch = true;

            if (date_from < date_from_top)
            {
                useDateSearch = false;
                date_from = date_from_top;
            }

            retLastchange = date_from;

            // With allProducts on, nothing limits the product set. With only inOrderProducts on,
            // order-line products are added. With both off, only products that have a varelager
            // row are read.
            var allProducts = speedyCraftManager.SyncConnectionInfo.ExportAllProducts;
            var inOrderProducts = speedyCraftManager.SyncConnectionInfo.ExportProductsThatAreRegisteredInOrderProducts;

            if ((allProducts) || (inOrderProducts))
            {
                // isnull turns a missing key into '0', so the first run with either setting on
                // sees '0'.
                var initProp = speedyCraftManager.Connection.GetSQL<string>("select isnull((select SValue from t..MSSettings where SKey = 'Speedycraft_InitExportAllProducts'),'0')");
                if (initProp == "0")
                {
                    //Hvis vi har fått en ny grunn for å kjøre eksport på alle, sulter vi en dato med vilje for å få en full dump - dette vil da kun skje 1 gang on initial update for å ta høyde for tidligere falske forutsetninger om at det betyr alle vare med varelager.
                    useDateSearch = false;
                    //Bytt hakeverdi for å fjerne behovet for ny dato-syk med en gang neste iterasjon.
                    speedyCraftManager.Connection.Execute(" if(select count(0) from t..MSSettings where SKey = 'Speedycraft_InitExportAllProducts') = 0 insert into t..MSSettings (SKey,SValue,TimeStamp,Enabled) values ('Speedycraft_InitExportAllProducts','1',getdate(),1) ");
                    // The conditional insert covers a missing key and the update covers an
                    // existing one, so after both statements the key holds '1' either way. Later
                    // runs then keep their date filter.
                    speedyCraftManager.Connection.Execute(" update t..MSSettings set SValue = '1' where SKey = 'Speedycraft_InitExportAllProducts' ");
                }
            }
            else
            {
                // With both settings off, the key is reset to '0', so switching either setting on
                // later triggers another single full read.
                speedyCraftManager.Connection.Execute(" if(select count(0) from t..MSSettings where SKey = 'Speedycraft_InitExportAllProducts') = 0 insert into t..MSSettings (SKey,SValue,TimeStamp,Enabled) values ('Speedycraft_InitExportAllProducts','0',getdate(),1) ");
                speedyCraftManager.Connection.Execute(" update t..MSSettings set SValue = '0' where SKey = 'Speedycraft_InitExportAllProducts' ");
            }

            // The LEFT JOIN on the Product history type leaves DownloadedAt null for products
            // never recorded, and COLLATE DATABASE_DEFAULT lets the two ID columns be compared.
            // StandartSupplier is the first VareKreditor row with Standard <> 0, or null if there
            // is none. The isnull wrappers turn missing EAN, unit, group, price and status into
            // '', 0.0 or 0.
            String sqlStatement = string.Format(@"
set dateformat dmy;
SELECT vr.varenr ProductID,vr.varenavn1 ProductName
, isnull((SELECT TOP 1 isnull(e.ean,'') FROM c..ean_nr as e WHERE e.varenr=vr.varenr),'') as EANCode
, isnull(vr.enhet,'') Unit, isnull(vr.varegruppe,'') CategoryID, isnull(vr.pris1,0.0) PriceOut,isnull(vr.status,0) status
, (SELECT TOP 1 vk.Kreditor FROM c..VareKreditor vk WHERE vk.Vareident = vr.varenr AND Standard <> 0) StandartSupplier
, vr.VariousFlag AS VariousFlag
, vr.LastEdit AS LastEdit
, rh.DownloadedAt AS DownloadedAt
FROM c..Varer as vr
LEFT JOIN t..SpeedyCraftRegistryHistory AS rh ON vr.Varenr COLLATE DATABASE_DEFAULT = rh.IDRef COLLATE DATABASE_DEFAULT AND TypeRef ={0}
where (1=1)
", (int)RegistryHistoryTypes.Product);

            if (useDateSearch)
            {
                sqlStatement += " and (convert(datetime,vr.LastEdit,121)>convert(datetime,'" + HelpFunctions.DateTime2CustomStringFormat(date_from) + "',121)) ";
            }
            if ((!allProducts) && (!inOrderProducts))
            {
                // Both settings off: only products that appear as a non-empty vareident in
                // varelager are read.
                sqlStatement += " and (vr.Varenr in (SELECT distinct vareident FROM c..varelager WHERE vareident <> '') ) ";
            }
            if ((!allProducts) && (inOrderProducts))
            {
                // The second set, joined by OR, adds order-line products that have no Product
                // history row, leaving out Varenr '***'.
                sqlStatement += " and vr.Varenr in (SELECT distinct varenr FROM c..VareLnOrdre WHERE varenr <> '' union SELECT distinct vareident as varenr FROM c..varelager WHERE vareident <> '') OR vr.Varenr in ";
                sqlStatement += "(select distinct vl.Varenr as ProductID from c..VareLnOrdre vl left join t..SpeedycraftRegistryHistory srh on vl.Varenr Collate Database_Default = srh.IDRef Collate Database_Default and TypeRef= " + (int)RegistryHistoryTypes.Product + " where srh.IDRef is null and vl.Varenr <> '***') ";
            }


            List<object> idParameters = new List<object>();
            if (args.IncludeIDs.Count > 0)
            {
                String idList = "";
                foreach (SyncFailedRecord item in args.IncludeIDs)
                {
                    if (idList != "")
                    {
                        idList += ",";
                    }
                    idParameters.Add((item.ID).ToString());
                    idList += "@" + idParameters.Count;
                }
                // Listed IDs are matched by Varenr through the same numbered parameters as in the
                // other handlers. The OR lets them through whatever their date.
                sqlStatement += " OR vr.Varenr in (" + idList + ") ";
            }
            
            try
            {
                DataTable dtExport = speedyCraftManager.Connection.ExecuteDataTable(sqlStatement, idParameters.ToArray());
                if (dtExport != null)
                {
                    if (dtExport.Rows.Count > 0)
                    {
                        this.OnMessage("Opplasting av Varer startet.");

                        CSCProduct objProduct = speedyCraftManager.objSCImpExp.CreateProductObject();
                        RegistryHistoryHelpLib registryHistoryHelpLib = new RegistryHistoryHelpLib(speedyCraftManager.Connection);

                        String errormessage;
                        int currentCount = 0;
                        int totalCount = dtExport.Rows.Count;
                        foreach (DataRow row in dtExport.Rows)
                        {
                            currentCount++;

                            // Every 100th row (100, 200, ...) calls SettingProvider.GetLock. A
                            // failure there is only reported, and the loop goes on.
                            if (currentCount % 100 == 0)
                            {
                                try
                                {
                                    speedyCraftManager.SettingProvider.GetLock();
                                }
                                catch (Exception ex)
                                {
                                    OnMessage(ex.Message);
                                }
                            }

                            // A row is uploaded when it has never been downloaded, has no
                            // LastEdit, or was downloaded before its LastEdit; the DateTime is
                            // converted to DateTimeOffset for the comparison. Rows that are
                            // skipped add no record result and no progress event.
                            if ((row.Field<DateTimeOffset?>("DownloadedAt") == null) || row.Field<DateTime?>("LastEdit") == null || !(row.Field<DateTimeOffset?>("DownloadedAt") >= row.Field<DateTime?>("LastEdit")))
                            {
                                OnProgress(new SyncProgressEventArgs(new SyncProgress(0,0,currentCount,totalCount, DisplayName)));

                                errormessage = "";
                                String productID = row["ProductID"].ToString();
                                String productName = row["ProductName"].ToString();
                                String unit = row["Unit"].ToString();
                                String eanCode = row["EANCode"].ToString();
                                String categoryID = row["CategoryID"].ToString();
                                String priceOut = row["PriceOut"].ToString();
                                // VariousFlag counts as set for any text other than "0". That
                                // includes an empty string from a database null.
                                Boolean modifyPrice = (row["VariousFlag"].ToString() != "0");

                                // Raises VareKreditor.oppdatert_dato to the product's LastEdit
                                // wherever it is older. This lets the product supplier handler's
                                // oppdatert_dato filter pick up those links. It runs for each
                                // uploaded row, before and regardless of the upload outcome.
                                speedyCraftManager.Connection.Execute(@"
                        UPDATE vk
                        SET oppdatert_dato = v.LastEdit
                        FROM c..VareKreditor AS vk
                        INNER JOIN c..VARER AS v ON vk.Vareident = v.Varenr
                        WHERE v.LastEdit > vk.oppdatert_dato
                        AND Vareident = @1", productID);

                                // Brings VareLager.LastEdit up to the product's LastEdit wherever
                                // it is older, in the same way as the update above.
                                speedyCraftManager.Connection.Execute(@"
                        UPDATE vl
                        SET LastEdit = v.LastEdit
                        FROM c..VareLager AS vl
                        INNER JOIN c..VARER AS v ON vl.Vareident = v.Varenr
                        WHERE v.LastEdit > vl.LastEdit
                        AND v.Varenr = @1 ", productID);

                                SyncRecordResult syncRecordResult = new SyncRecordResult();
                                syncRecordResult.PK = productID;
                                syncRecordResult.Status = SyncHandlerStatus.Failed;


                                // Opens by the product's external ID with single quotes doubled.
                                // The error text is set here, and the steps that follow run only
                                // while returnValue stays true.
                                bool returnValue = objProduct.Open("ProductIDExt='" + productID.Replace("'", "''") + "'");
                                if (!returnValue)
                                {
                                    errormessage = "Failed open tblProduct table!";
                                }

                                if (returnValue)
                                {
                                    // A Count of zero means the product is missing, so Add creates
                                    // it with productID as its external ID. Otherwise the product
                                    // that was found is updated.
                                    if (objProduct.Count == 0)
                                    {
                                        returnValue = objProduct.Add(productID);
                                        if (returnValue == false)
                                        {
                                            errormessage = "Failed add product!";
                                        }
                                    }
                                }

                                if (returnValue)
                                {
                                    objProduct.EANCode = eanCode;
                                    objProduct.ProductName = productName;
                                    objProduct.Unit = unit;
                                    objProduct.PriceOut = (float)HelpFunctions.StringToFloat(priceOut);
                                    // ModifyPriceInNet is written only when this setting is on.
                                    // Otherwise its existing value is left unchanged.
                                    if (speedyCraftManager.SyncConnectionInfo.ExportVarietyProductImportModifiedPriceIn)
                                    {
                                        objProduct.ModifyPriceInNet = modifyPrice;
                                    }

                                    // A category is assigned only when StringToInt gives a
                                    // non-null value above zero. An empty or "0" group therefore
                                    // leaves the category untouched.
                                    if (HelpFunctions.StringToInt(categoryID) != null)
                                    {
                                        if (HelpFunctions.StringToInt(categoryID) > 0)
                                        {
                                            objProduct.SetCategoryIDExt(categoryID);
                                        }
                                    }
                                    // A null StandartSupplier reads as an empty string, so no
                                    // default supplier is set for it.
                                    if (!String.IsNullOrEmpty(row["StandartSupplier"].ToString()))
                                    {
                                        objProduct.SetDefaultSupplierIDExt(row["StandartSupplier"].ToString());
                                    }

                                    // isnull in the query guarantees a value for Field<int>.
                                    // Status 280101 hides the product, and any other status shows
                                    // it.
                                    if (row.Field<int>("status") == 280101)
                                    {
                                        objProduct.ShowRecord = false;
                                    }
                                    else
                                    {
                                        objProduct.ShowRecord = true;
                                    }

                                    returnValue = objProduct.Save();
                                    if (!returnValue)
                                    {
                                        errormessage = "Failed save product!";
                                    }
                                }

                                if (!returnValue)
                                {
                                    syncRecordResult.StatusDescription = "Failed!";
                                    speedyCraftManager.log.Error("Error syncronizing product ID:" + productID + " " + errormessage);
                                    OnMessage("Error syncronizing product ID:" + productID + " " + errormessage);
                                }
                                else
                                {
                                    syncRecordResult.Status = SyncHandlerStatus.Success;
                                    this.OnMessage("Varer " + productID + " lastet opp ok");
                                    // The history entry is written only after a successful Save.
                                    // The DownloadedAt check above reads from this same history.
                                    registryHistoryHelpLib.UpdateOrInsertRegistryHistoryItem(productID, (int)RegistryHistoryTypes.Product, "1");
                                }

                                recordResults.Add(syncRecordResult);
                            }
                        }
                        objProduct.Close();

                        String lastdatetime = "";
                        try
                        {
                            // The watermark becomes the newest LastEdit among the rows read above,
                            // including rows skipped, so a product edited during the run is
                            // selected again. A failure keeps the search start, so the same rows
                            // are sent again.
                            lastdatetime = HelpFunctions.NewestDateString(dtExport, "LastEdit");
                        }
                        catch (Exception ex)
                        {
                            lastdatetime = "";
                            OnMessage("LastEditDateAndTime feilet: " + ex.Message);
                            speedyCraftManager.log.Fatal("LastEditDateAndTime feilet: " + ex.Message);
                        }
                        // The same forward-only update applies: an empty or older newest LastEdit
                        // leaves retLastchange at date_from.
                        if (lastdatetime != null)
                        {
                            if (lastdatetime != "")
                            {
                                DateTime dtLastEdit = HelpFunctions.DTString2DateTime2(lastdatetime);
                                if (retLastchange < dtLastEdit)
                                {
                                    retLastchange = dtLastEdit;
                                }
                            }
                        }
                        this.OnMessage("Opplasting av Varer ferdig.");
                    }
                }
            }
            catch (Exception syncException)
            {
                status = SyncHandlerStatus.Failed;
                statusDescription = syncException.Message;
                OnMessage(syncException.ToString());
                speedyCraftManager.log.Fatal(syncException.ToString());

                // Any exception from the query or the loop ends up here. Rows already processed
                // keep their results, but the SCImpExp product object is not closed on this path.
                speedyCraftManager.DisableAllHandlersinThisSession = true;
            }

            return new SyncRegisterResult { Status = status, StatusDescription = statusDescription, RecordResults = recordResults, LastChange = retLastchange };
        }
    }
}
