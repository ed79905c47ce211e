/*
 * Downloads SpeedyCraft assignments flagged for export (UpdateInfoExt 1 or 2) and turns each into
 * an OrderModel for the Uni order import. DoSync walks the assignment set record by record. It
 * fills the order from assignment fields and from SQL lookups against the Uni database: customer,
 * project dimensions, salesperson, price collection and requisition. It then passes the order to a
 * shared ImportDataItem, and only after that succeeds does it clear the assignment's flag and save
 * it back. GetProjectFromSpeedyDimension reads the project number from SpeedyCraft dimension
 * links. LogOrderDownload writes a history entry for each order that reaches it. Any exception
 * fails the whole run, and the assignment set is closed in every case.
 */
using Dapper;
using Fennotor.Common.Utils;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Import.Data.Interface;
using Fennotor.Import.Data.Model;
using Fennotor.Import.SpeedyCraft;
using Fennotor.Import.SpeedyCraft.Model;
using Fennotor.Sync.SpeedyCraft.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IDownloadOrderRegistriesSyncHandler : ISyncHandler
    {
    }

    internal class DownloadOrderRegistriesSyncHandler : SyncHandler, IDownloadOrderRegistriesSyncHandler
    {
        #region Constructor

        /// <summary>
        /// Hides the base constant with new, so Type below reports this handler's own identifier.
        /// </summary>
        public new const int MyType = 50270;
        public override int Type
        {
            get { return MyType; }
        }

        /// <summary>
        /// Only sets the names shown for this handler; all sync state comes from the sync manager
        /// passed to the base class.
        /// </summary>
        public DownloadOrderRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "DownloadOrderRegistriesSync";
            DisplayName = "Ordre - Nedlastning";
            this.Description = "Ordre - Nedlastning"; 
        }

        #endregion

        #region Methods

        /// <summary>
        /// Shared by every requisition split further down, where only the first colon in the
        /// description matters.
        /// </summary>
        private static readonly char[] ColonSeparator = new char[] { ':' };

        /// <summary>
        /// Processes every flagged assignment in one pass and returns a single result. Records that
        /// fail a check are skipped with continue, which in this do-while jumps straight to
        /// MoveNext, so the loop still advances. Status becomes Failed only when an exception
        /// escapes; per-record failures are reported through OnMessage and the log.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            bool downloadData = false;
            // The handler relies on SpeedyCraft-specific members of the sync manager (objSCImpExp,
            // SyncConnectionInfo, Connection, objMSLog), so it reads them through this cast.
            SpeedyCraftSyncManager sm = this.SyncManager as SpeedyCraftSyncManager;
            SyncHandlerStatus status = SyncHandlerStatus.Success;
            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            string syncHandlerDescription = "";
            DateTime lastChange = DateTime.Now;

            SCImpExpNET.CSCAssignment assignment = null;

            try
            {
                assignment = sm.objSCImpExp.CreateAssignmentObject();
                // The filter selects assignments whose UpdateInfoExt is 1 or 2. Clearing that
                // field to 0 after a successful import keeps the record out of the next run. Open
                // returns false on failure, and downloadData is then reused as the per-record
                // success flag.
                downloadData = assignment.Open("UpdateInfoExt='1' or UpdateInfoExt='2'", "");
                if (!downloadData)
                {
                    OnMessage("Error on open order table!");
                    sm.log.Error("Error on open order table!");
                }
                else
                {
                    // An empty set writes no start or end messages and still returns Success.
                    if (assignment.Count > 0)
                    {
                        OnMessage("Nedlasting ordre registre startet.");
                        sm.log.Debug("Nedlasting ordre registre startet.");

                        // One ImportDataItem is reused for all records; Description and ExternalID
                        // are overwritten for each order before AddToImportData is called.
                        ImportDataItem oImportDataItem = new ImportDataItem();
                        oImportDataItem.Connection = sm.Connection;
                        oImportDataItem.Import_SourceRef = sm.ImportSourceRef;
                        oImportDataItem.ImportAgentRef = sm.SyncConnectionInfo.SpeedyCraftIntegrationImportAgent;
                        oImportDataItem.Import_HandlerRef = 1;
                        int recordNr = 0;
                        // Captured once for the progress reports; recordNr counts every record
                        // visited, including skipped ones.
                        int totalNr = assignment.Count;

                        if (assignment.MoveFirst())
                        {
                            do
                            {
                                recordNr++;

                                String sAssignmentCustomerID = "";
                                string sAssignmentIDExt = "", parentAssignmentIDExt = "";
                                int iAssignmentIDExt = 0;
                                string sOfficeClerkIDExt = "";
                                string sEmployeeInChargeIDExt = "";
                                string sDepartmentIDExt = "";
                                int? iOfficeClerkIDExt = null;

                                // Reset per record so a previous record's success or error text
                                // never leaks into the current one.
                                downloadData = false;
                                string downloadOrderErrorMessage = "";
                                var order = new OrderModel();
                                if (assignment.GetCustomerIDExt(ref sAssignmentCustomerID))
                                {

                                    int internalCustomerId;

                                    //Could have been created from an employee in SC.
                                    int.TryParse(sAssignmentCustomerID, out internalCustomerId);

                                    // TryParse leaves 0 when the text is not a number, so both a
                                    // non-numeric and a zero customer ID skip the order. When
                                    // GetCustomerIDExt itself returns false, this block is
                                    // bypassed and the order continues without a customer number
                                    // or name.
                                    if (internalCustomerId == 0)
                                    {
                                        OnMessage("Order customer is not imported yet. Skipping import of order! Check integration settings, does customer download is enabled!");
                                        continue;
                                    }

                                    order.kundenr = HelpFunctions.StringToInt(sAssignmentCustomerID);

                                    // Resolves the customer's display name through DEBITOR's
                                    // NameId into c_Name, keyed by the account number just parsed.
                                    order.kundenavn = sm.Connection.GetSQL<string>($@" SELECT TOP 1
                                                                                                Name
                                                                                            FROM c..DEBITOR d
                                                                                            INNER JOIN c..c_Name na on na.id = d.NameId
                                                                                            WHERE d.KontoNr = {order.kundenr}
                                                                                    ");
                                }
                                // A parsable external ID means the order already exists in Uni;
                                // otherwise ordrenr stays null and the order is treated as new
                                // throughout the rest of the loop.
                                if (int.TryParse(assignment.AssignmentIDExt, out iAssignmentIDExt))
                                    order.ordrenr = iAssignmentIDExt; //external id is ordrenr in UNI

                                // A ParentAssignmentID of 0 marks a main order; anything else is a
                                // sub-order whose project comes from its parent.
                                bool isMainOrderInSpeedy = assignment.ParentAssignmentID == 0;
                                order.IsMainOrderInSpeedy = isMainOrderInSpeedy;

                                // Project dimensions are resolved here only when the contracting
                                // module is in use; otherwise the SpeedyCraft dimension lookup
                                // further down may supply dim1.
                                if(!sm.SyncConnectionInfo.ClientNotUseContractingModule)
                                {
                                    if (order.ordrenr != null)
                                    {
                                        // For an existing order the project is read from the
                                        // order's own dim1 in Uni. Null and 0 both count as no
                                        // project, and the import is then told to skip project
                                        // updates for this order.
                                        int? prosjektnummer = sm.Connection.GetSQL<int?>($"select top 1 dim1 from c..ordre where ordrenr = {order.ordrenr}");
                                        if (prosjektnummer.GetValueOrDefault() == 0)
                                        {
                                            OnMessage($"INFO: Ingen prosjekt funnet på Ordre {order.ordrenr}  - {assignment.Description}. Prosjektrelaterte oppdateringer vil bli ignorert for denne orderen.");
                                            order.SkipProjectOnOrderImport = true;
                                        }
                                        else
                                        {
                                            order.dim1 = prosjektnummer;
                                        }
                                    }
                                    else
                                    {
                                        // A new main order gets no project here. A new sub-order
                                        // must inherit the project from its parent order already
                                        // imported into Uni.
                                        if (!isMainOrderInSpeedy)
                                        {
                                            if (!assignment.GetParentAssignmentIDExt(ref parentAssignmentIDExt))
                                            {
                                                downloadOrderErrorMessage = $"Skipping download order SCID = {assignment.AssignmentID} as GetParentAssignmentIDExt function failed to get parent SCID = {assignment.ParentAssignmentID}.";
                                                OnMessage(downloadOrderErrorMessage);
                                                this.LogOrderDownload(sm, order, assignment, downloadOrderErrorMessage);
                                                continue;
                                            }
                                            if (string.IsNullOrWhiteSpace(parentAssignmentIDExt))
                                            {
                                                downloadOrderErrorMessage = $"Skipping download order SCID = {assignment.AssignmentID} as ParentAssignmentIDExt is empty!";
                                                OnMessage(downloadOrderErrorMessage);
                                                this.LogOrderDownload(sm, order, assignment, downloadOrderErrorMessage);
                                                continue;
                                            }

                                            // iParentDim1 starts at 0, so a parent external ID
                                            // that does not parse is treated exactly like a parent
                                            // without a project.
                                            int iParentOrdrenr = 0;
                                            int? iParentDim1 = 0;
                                            if (int.TryParse(parentAssignmentIDExt, out iParentOrdrenr))
                                            {
                                                iParentDim1 = sm.Connection.GetSQL<int?>("select top 1 dim1 from c..ordre where ordrenr = " + iParentOrdrenr);
                                            }
                                            if (iParentDim1.GetValueOrDefault() == 0)
                                            {
                                                // Without AllowImportSubOrderWithoutProject the
                                                // sub-order is skipped until its parent has a
                                                // project. With it, the order continues with dim1
                                                // left null.
                                                if (!sm.SyncConnectionInfo.AllowImportSubOrderWithoutProject)
                                                {
                                                    downloadOrderErrorMessage = $"FEIL: Hopper over nedlastning av ordre SCID = {assignment.AssignmentID} da hovedordren den refferer til {parentAssignmentIDExt} ikke er importert til Uni enda med prosjektnummer!";
                                                    OnMessage(downloadOrderErrorMessage);
                                                    this.LogOrderDownload(sm, order, assignment, downloadOrderErrorMessage);
                                                    continue;
                                                }
                                            }
                                            else
                                            {
                                                order.dim1 = iParentDim1;
                                                // Copies dim2 to dim4 from the project's contract
                                                // row. dim2 may still be replaced by the department
                                                // step, and dim3 or dim4 by the order type step
                                                // below.
                                                order.dim2 = sm.Connection.GetSQL<int?>($"select top 1 dim2 from c..OrderContract where ID = {order.dim1}");
                                                order.dim3 = sm.Connection.GetSQL<int?>($"select top 1 dim3 from c..OrderContract where ID = {order.dim1}");
                                                order.dim4 = sm.Connection.GetSQL<int?>($"select top 1 dim4 from c..OrderContract where ID = {order.dim1}");
                                            }
                                        }
                                    }
                                }

                                // Salesperson: the clerk's external ID is matched against
                                // Selger.ansatt_nr, and the resulting number later fills both
                                // CaseWorker and selgernr1. An empty ID leaves it null.
                                order.Ordredato = assignment.AssignmentDate;

                                //selger
                                if (assignment.GetOfficeClerkIDExt(ref sOfficeClerkIDExt))
                                    if (sOfficeClerkIDExt != "")
                                        iOfficeClerkIDExt = sm.Connection.GetSQL<int?>("Select top 1 nr as it from c..Selger where ansatt_nr = @1", sOfficeClerkIDExt);

                                //ansvarlig
                                if (assignment.GetEmployeeInChargeIDExt(ref sEmployeeInChargeIDExt))
                                    order.EmployeeInCharge = HelpFunctions.StringToInt(sEmployeeInChargeIDExt);

                                // The department overrides any contract dim2. A department of "12"
                                // gives dim2 = 12, while "0" clears dim2 to null.
                                if (sm.SyncConnectionInfo.SynchronizeDepartments == true && assignment.GetDepartmentIDExt(ref sDepartmentIDExt))
                                    order.dim2 = HelpFunctions.StringToInt(sDepartmentIDExt) > 0
                                        ? (int?)HelpFunctions.StringToInt(sDepartmentIDExt)
                                        : null;

                                string sAssignmentTypeIDExt = string.Empty;
                                // Runs only when an order-type dimension is configured and the
                                // assignment has a non-blank type ID. The enum's integer value is
                                // used as the Uni DimType.
                                if (sm.SyncConnectionInfo.OrderTypeToDimension != OrderTypeToDimensionEnum.None && assignment.GetAssignmentTypeIDExt(ref sAssignmentTypeIDExt) && !string.IsNullOrWhiteSpace(sAssignmentTypeIDExt))
                                {
                                    int? typeId = HelpFunctions.StringToInt(sAssignmentTypeIDExt);

                                    // Returns 1 when a matching dimension row exists and no row
                                    // otherwise, so Dapper's ExecuteScalar yields null for a
                                    // missing dimension.
                                    const string DimensionExistsInUniQuery = @"
SELECT 1
WHERE EXISTS (SELECT *
				FROM y..Dimensjon
				WHERE DimType = @DimType
				AND DimTall = @DimTall)
";
                                    int? exists;
                                    // A separate Uni connection is opened and disposed for every
                                    // record that reaches this check.
                                    using (var conn = sm.UniConnectionInfo.OpenConnection())
                                    {
                                        exists = conn.ExecuteScalar<int?>(DimensionExistsInUniQuery, new 
                                        { 
                                            DimType = (int)sm.SyncConnectionInfo.OrderTypeToDimension, 
                                            DimTall = typeId 
                                        });
                                    }

                                    if (exists == 1)
                                    {
                                        // Only Dim3 to Dim10 are mapped; any other configured
                                        // value sets no dimension, even when the type exists.
                                        switch(sm.SyncConnectionInfo.OrderTypeToDimension)
                                        {
                                            case OrderTypeToDimensionEnum.Dim3: order.dim3 = typeId; break;
                                            case OrderTypeToDimensionEnum.Dim4: order.dim4 = typeId; break;
                                            case OrderTypeToDimensionEnum.Dim5: order.dim5 = typeId; break;
                                            case OrderTypeToDimensionEnum.Dim6: order.dim6 = typeId; break;
                                            case OrderTypeToDimensionEnum.Dim7: order.dim7 = typeId; break;
                                            case OrderTypeToDimensionEnum.Dim8: order.dim8 = typeId; break;
                                            case OrderTypeToDimensionEnum.Dim9: order.dim9 = typeId; break;
                                            case OrderTypeToDimensionEnum.Dim10: order.dim10 = typeId; break;
                                        }
                                    }
                                    else
                                    {
                                        OnMessage($"INFO: Ordretype id {typeId} i dimensjon {(int)sm.SyncConnectionInfo.OrderTypeToDimension} fantes ikke i Uni. Ordre blir importert uten Ordrestatus inntil ordrestatusen er opprette i Uni");
                                    }
                                }

                                // The remaining enrichment (project from SpeedyCraft, discount
                                // agreement, price collection, requisition) applies only to orders
                                // new to Uni.
                                if (order.ordrenr == null)
                                {
                                    if (sm.SyncConnectionInfo.SyncProjectToSCDimension)
                                    {
                                        var prosjektnummer = 0;
                                        // A main order reads its own dimension links. A sub-order
                                        // reads its parent's links, but only when the contracting
                                        // module is not used; with the module, the parent lookup
                                        // above already handled it.
                                        if (isMainOrderInSpeedy)
                                        {
                                            prosjektnummer = GetProjectFromSpeedyDimension(sm, assignment.AssignmentID);
                                        }
                                        else if (sm.SyncConnectionInfo.ClientNotUseContractingModule)
                                        {
                                            prosjektnummer = GetProjectFromSpeedyDimension(sm, assignment.ParentAssignmentID);
                                        }

                                        // -1 comes from GetProjectFromSpeedyDimension when the
                                        // link table could not be opened, and the record is
                                        // skipped. 0 means no project link and leaves dim1
                                        // unchanged.
                                        if (prosjektnummer == -1)
                                        {
                                            OnMessage($"FEIL: Nedlastning av ordre {assignment.AssignmentIDExt} SpeedyIc {assignment.AssignmentID} møtte på en feil ved førsøk for å finne Prosjektnummer. Kunne ikke koble til tblDimensionLink tabellen i SC databasen");
                                            continue;
                                        }

                                        if (prosjektnummer > 0)
                                        {
                                            order.dim1 = prosjektnummer;
                                        }
                                    }

                                    if (!sm.SyncConnectionInfo.ClientNotUseContractingModule)
                                    {
                                        if (order.dim1 != null)
                                        {
                                            // The discount agreement and price collection come
                                            // from the project's contract row, so both stay null
                                            // when no project was found.
                                            order.Rabattavtalenr = sm.Connection.GetSQL<int?>($@"Select top 1 maindiscountgroupno as it from c..ordercontract where ID = {order.dim1} ");
                                            order.ms_pricecollectionref = sm.Connection.GetSQL<int?>($@"Select top 1 MS_PriceCollectionRef as it from c..ordercontract where ID = {order.dim1} ");
                                        }
                                    }

                                    // The customer's own price collection is used as a fallback,
                                    // but only when the company's CustomerOrderLike setting is
                                    // non-zero.
                                    if(order.ms_pricecollectionref == null || order.ms_pricecollectionref <= 0)
                                    {
                                        int? CustomerOrderLike;
                                        CustomerOrderLike = sm.Connection.GetSQL<int>("SELECT top 1 ISNULL(CustomerOrderLike, 0) FROM t..Company");
                                        if(CustomerOrderLike != 0)
                                        {
                                            order.ms_pricecollectionref = sm.Connection.GetSQL<int?>("SELECT TOP 1 PriceCollectionRef FROM c..DEBITOR WHERE KontoNr = @1", order.kundenr);
                                        }                                                                                
                                    }

                                    //Rekvisisjon of ordre in UNI
                                    if (sm.SyncConnectionInfo.ImportRequisitionFromOrderDescription)
                                    {
                                        string assignmentDescription = assignment.Description;
                                        if (assignmentDescription.Length > 0)
                                        {
                                            // The requisition is the text before the first colon
                                            // within the first 80 characters. For example, "R-554:
                                            // repair roof" gives "R-554". A description with no
                                            // colon in that range leaves rekvisisjon unset.
                                            string assignmentDescSubstr = assignmentDescription.Length >= 80
                                            ? assignmentDescription.Substring(0, 80)
                                            : assignmentDescription;

                                            string[] parts = assignmentDescSubstr.Split(ColonSeparator, 2);
                                            if (parts.Length > 1)
                                            {
                                                order.rekvisisjon = parts[0].Trim();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //Get default rekvisition from customer.
                                        order.rekvisisjon = sm.Connection.GetSQL<string>($"Select top 1 Rekvisisjon as it from c..DEBITOR where Kontonr = {order.kundenr} ");
                                    }
                                }

                                // The full description always goes to the comments, even when part
                                // of it was taken as the requisition.
                                order.kommentarer = assignment.Description;

                                // The invoice comment becomes free text only when both settings
                                // are on; it is copied to message in every case.
                                if (sm.SyncConnectionInfo.SynchronizeFritekstWithFakturakommentar && sm.SyncConnectionInfo.ImportOrderFakturakommentarToFritekst)
                                {
                                    order.fritekst = assignment.InvoiceComment;
                                }

                                if (sm.SyncConnectionInfo.ImportOrderJobbeskrivelse)
                                {
                                    order.Jobbeskrivelse = assignment.JobDescription;
                                }

                                order.message = assignment.InvoiceComment;
                                order.vaar_ref = assignment.OurReferenceCode;
                                order.deres_ref = assignment.Reference;

                                order.CaseWorker = iOfficeClerkIDExt;
                                order.selgernr1 = iOfficeClerkIDExt;
                                order.Completed = assignment.AssignmentComplete;

                                order.StartDateTime = assignment.FromDate;
                                order.EndDateTime = assignment.ToDate;

                                //Should project close date be set to hold the order completed time?
                                if (!sm.SyncConnectionInfo.ClientNotUseContractingModule && sm.SyncConnectionInfo.EnableSetProjectCloseDateFromOrderCloseDateInSpeedycraft && assignment.AssignmentComplete)
                                {
                                    if (order.dim1 != null)
                                    {
                                        DateTime? uniProjectMayAlreadyHaveFinishDate = sm.Connection.GetSQL<DateTime?>($@"Select top 1 FinishDate as it from c..ordercontract where ID = {order.dim1} ");
                                        if (uniProjectMayAlreadyHaveFinishDate.HasValue)
                                        {
                                            if (assignment.AssignmentCompleteTime.Date > uniProjectMayAlreadyHaveFinishDate.Value.Date) //Only update project finish time if order complete time is later than this 
                                            {
                                                order.ProjectFinishDate = assignment.AssignmentCompleteTime.Date;
                                            }
                                        }
                                        else
                                        {
                                            order.ProjectFinishDate = assignment.AssignmentCompleteTime.Date;
                                        }
                                    }
                                    else
                                    {
                                        // With no project, the finish date is still passed on,
                                        // taken from the completion time.
                                        order.ProjectFinishDate = assignment.AssignmentCompleteTime.Date;
                                    }
                                }

                                if (assignment.AssignmentComplete)
                                {
                                    order.finishedDate = assignment.AssignmentCompleteTime.Date;
                                }
                                
                                // Totals are zeroed on every downloaded order; no amounts are
                                // carried from SpeedyCraft.
                                order.moms = 0;
                                order.mvagrunnlag = 0;
                                order.nettosum = 0;
                                order.totalsum = 0;
                                order.valutasum = 0;

                                oImportDataItem.Description = "Speedycraft -> Uni order import.";
                                // The SpeedyCraft assignment ID, not the Uni order number,
                                // identifies the import record.
                                oImportDataItem.ExternalID = assignment.AssignmentID.ToString();

                                //-- Lookup assignmentstatus, because it's the only integer value we have to map in pArbMemoReg
                                var assignmentStatusNum = assignment.AssignmentStatusID;
                                // A status object is created and opened for each record, and only
                                // its Description is used.
                                var AssignmentStatus = sm.objSCImpExp.CreateAssignmentStatusObject();
                                AssignmentStatus.Open($"AssignmentStatusId = {assignmentStatusNum}", "");
                                order.SpeedyCraftOrdreStatus = AssignmentStatus.Description;

                                // The assignment flag is cleared and saved only after the order is
                                // accepted into import data. A failed import leaves the flag set,
                                // so the record is picked up again next run. A failed save is
                                // reported as an error even though the import data was already
                                // added.
                                if (oImportDataItem.AddToImportData(order))
                                {
                                    assignment.UpdateInfoExt = 0;
                                    downloadData = assignment.Save();
                                    if (!downloadData)
                                        downloadOrderErrorMessage = $" Failed save assignment {assignment.AssignmentID} in speedycraft!";
                                }
                                else
                                {
                                    downloadData = false;
                                    downloadOrderErrorMessage = oImportDataItem.m_error;
                                }

                                if (!downloadData)
                                {
                                    // iAssignmentIDExt is 0 for orders without a numeric external
                                    // ID, so errors for new orders show order 0.
                                    downloadOrderErrorMessage = $"Error download order {iAssignmentIDExt} ERROR: {downloadOrderErrorMessage}";
                                    OnMessage(downloadOrderErrorMessage);
                                    sm.log.Error(downloadOrderErrorMessage);
                                }
                                else
                                {
                                    downloadOrderErrorMessage = order.ordrenr != null
                                        ? $"Ordre med UniId {order.ordrenr} nedlastet for import ok"
                                        : $"Ny Ordre med SCId {assignment.AssignmentID} nedlastet for import ok";
                                    OnMessage(downloadOrderErrorMessage);
                                    sm.log.Debug(downloadOrderErrorMessage);
                                }

                                // Every record that reaches the end is logged, whether it
                                // succeeded or failed; only some of the earlier skips log as well.
                                this.LogOrderDownload(sm, order, assignment, downloadOrderErrorMessage);
                                // Progress is reported only for records that reach the end, so
                                // skipped records produce no progress event even though recordNr
                                // counted them.
                                OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, recordNr, totalNr, "Ordre")));
                            }
                            while (assignment.MoveNext());
                        }

                        OnMessage("Nedlasting ordre registre ferdig.");
                        sm.log.Debug("Nedlasting ordre registre ferdig.");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop at the current record. Records already saved keep
                // their cleared flag, and the sync manager is told to disable all handlers for the
                // rest of the session.
                status = SyncHandlerStatus.Failed;
                syncHandlerDescription = ex.Message;
                OnMessage(ex.ToString());
                sm.log.Fatal(ex.ToString());
                sm.DisableAllHandlersinThisSession = true;
            }
            finally
            {
                // Closed after the loop or after an exception alike.
                if (assignment != null) assignment.Close();
            }

            // LastChange is the time captured when DoSync began, before any assignment was read.
            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = syncHandlerDescription,
                RecordResults = recordResults,
                LastChange = lastChange
            };
        }

        /// <summary>
        /// Returns -1 when the dimension links cannot be opened, 0 when no usable project link
        /// exists, and otherwise the project number. Links are read with LinkTableType=2 and the
        /// given assignment ID, and the first valid project link ends the scan.
        /// </summary>
        private int GetProjectFromSpeedyDimension(SpeedyCraftSyncManager sm, int assignmentId)
        {
            int prosjektnummer = 0;

            SCImpExpNET.CSCDimensionLink dimlink = sm.objSCImpExp.CreateDimensionLinkObject();

            bool succeed = dimlink.Open($"LinkTableType=2 AND LinkTableId={assignmentId}", string.Empty);
            if (!succeed)
            {
                return -1;
            }

            if (dimlink.Count > 0)
            {
                dimlink.MoveFirst();
               
                string externalReferenceCode = string.Empty;
                bool skipLoop = false;
                // Each link's external dimension ID is expected as "prefix;suffix". For example,
                // "1;4711" yields project 4711, while "3;20" is ignored because its prefix is not
                // 1.
                do
                {
                    dimlink.GetDimensionIDExt(ref externalReferenceCode);
                    if (!string.IsNullOrWhiteSpace(externalReferenceCode))
                    {
                        //Extract prefix and suffix from string
                        const char separatorSign = ';';
                        if (externalReferenceCode.Contains(separatorSign))
                        {
                            // Only the first two parts are used, so "1;4711;x" still yields 4711.
                            var parts = externalReferenceCode.Split(separatorSign);
                            var prefix = parts[0];
                            var suffix = parts[1];

                            //Verify prefix is a number
                            int parsedPrefix;
                            if (!int.TryParse(prefix, out parsedPrefix))
                            {
                                // A non-numeric prefix is reported but does not stop the scan; the
                                // next link is still read.
                                OnMessage($"INFO: Ordrenedlastning av Speedy ordre ID {assignmentId} oppdaget en feil under verifiseringen for dimensjon {externalReferenceCode} sin prefiks. ");
                            }
                            else
                            {
                                // External reference is checked to see if it's the project dimension (prefix 1),
                                // so we know that numbers stored in speedy aren't J1-xxx, or some made up project no from import.
                                if (parsedPrefix == 1)
                                {
                                    int parsedSuffix;
                                    if (!int.TryParse(suffix, out parsedSuffix))
                                    {
                                        OnMessage($"INFO: Ordrenedlastning av Speedy ordre ID {assignmentId} oppdaget en feil under verifiseringen for dimensjon {externalReferenceCode} sin suffiks. ");
                                    }
                                    else
                                    {
                                        // Stops the do-while after the first link whose prefix is
                                        // 1 and whose suffix is numeric; later links are not
                                        // examined.
                                        skipLoop = true;
                                        prosjektnummer = parsedSuffix;
                                    }
                                }
                            }
                        }
                    }
                }
                while (!skipLoop && dimlink.MoveNext());
            }

            return prosjektnummer;
        }

        /// <summary>
        /// Writes one Information entry to the registry history for an order. The ExValue fields
        /// carry the order number, project, SpeedyCraft ID and external ID, with 0 standing in for
        /// a missing order number or project.
        /// </summary>
        protected void LogOrderDownload(SpeedyCraftSyncManager sm, OrderModel objOrder, SCImpExpNET.CSCAssignment oAssignment, string message)
        {
            //No exValue or Description changes to ImportDataItem, had to copy implementation
            string strDescription = @"ExValue1=OrderNr,ExValue2=ProjectNr,ExValue3=AssignmentID,ExValue4=AssignmentIDExt,KundeNr={0},Ordredato={1},CaseWorker={2},selgernr1={3},Completed={4},ClientNotUseContractingModule={5},message={6}";
            var objMSLogEntry = new MSLogEntry
            {
                ExValue1 = objOrder.ordrenr.GetValueOrDefault(),
                ExValue2 = objOrder.dim1.GetValueOrDefault(),
                ExValue3 = oAssignment.AssignmentID,
                ExValue4 = oAssignment.AssignmentIDExt
            };

            // The order fields fill placeholders 0 to 5 in the template and the outcome message
            // fills placeholder 6. The message is passed as an argument, so its text is not itself
            // parsed as a format string.
            strDescription = string.Format(strDescription
                , objOrder.kundenr
                , objOrder.Ordredato
                , objOrder.CaseWorker
                , objOrder.selgernr1
                , objOrder.Completed
                , sm.SyncConnectionInfo.ClientNotUseContractingModule
                , message
                );
            objMSLogEntry.Description = strDescription;

            // The operation argument 3 and the trailing false are passed as they stand to the log
            // writer.
            sm.objMSLog.Write(MSLogType.Information, (int)RegistryHistoryTypes.Order, 3, "Order synchronization Speedycraft -> Uni", objMSLogEntry, false);
        }

        #endregion
    }
}
