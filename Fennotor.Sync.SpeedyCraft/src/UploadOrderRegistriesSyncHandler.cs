/*
 * Pushes export-flagged orders from the source database into the target assignment store, keeping
 * one assignment per order with the order number as its external ID. DoSync turns the incoming
 * change mark into a filter and reads changed or failed orders in one Dapper query. It then walks
 * the rows with one shared assignment object: open or add, copy customer, department, type, clerk,
 * texts, contact, dates, closing state and site, save, and optionally link the project. Successes
 * are stamped in registry history and the order head. The newest LastEdit becomes the next mark.
 */
using Fennotor.Sync.SpeedyCraft.History;
using Fennotor.Sync.SpeedyCraft.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fennotor.Sync.SpeedyCraft.Enum;
using Fennotor.Sync.SpeedyCraft.Helpers;
using Dapper;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Common.Utils.MSLog;
using static Fennotor.Sync.SpeedyCraft.History.RegistryHistoryHelpLib;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Adds no members to ISyncHandler; it only gives this handler an interface type of its own.
    /// </summary>
    interface IUploadOrderRegistriesSyncHandler : ISyncHandler
    {
    }

    public class UploadOrderRegistriesSyncHandler : SyncHandler, IUploadOrderRegistriesSyncHandler
    {
        /// <summary>
        /// Declared new so it hides the base constant of the same name; the Type override reports
        /// this value.
        /// </summary>
        public new const int MyType = 50190;
        public override int Type => MyType;

        /// <summary>
        /// Passes the manager to the base and sets the handler's identifying strings; no other
        /// state is prepared here.
        /// </summary>
        public UploadOrderRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "UploadOrderRegistriesSync";
            DisplayName = "Ordre - Opplasting";
            Description = "Ordre - Opplasting";
        }

        /// <summary>
        /// Returns SUCCESS overall unless an exception escapes the main try; per-order failures
        /// show up only as entries in RecordResults.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // Reading the close-on-delete setting is guarded: any exception while reading it
            // leaves the feature off instead of ending the run.
            bool closeWithDateOrderInSCWhenDeletedInUni = false;

            // Every later step reads settings, connections and the assignment factory through this
            // typed reference.
            SpeedyCraftSyncManager syncManager = SyncManager as SpeedyCraftSyncManager;

            try
            {
                closeWithDateOrderInSCWhenDeletedInUni = syncManager.SyncConnectionInfo.EnableCloseOrderInSCwhenUNIOrderIsClosedDeleted;
            }
            catch
            {
                closeWithDateOrderInSCWhenDeletedInUni = false;
            }

            List<SyncRecordResult> results = new List<SyncRecordResult>();

            string statusDescription = "";

            // Overall status becomes FAILURE only in the outer catch; a failed order never changes
            // it.
            SyncHandlerStatus status = SyncHandlerStatus.SUCCESS;

            // The current time is replaced right after the mark is normalized, so the returned
            // LastChange derives from the incoming mark and the rows read.
            DateTime? lastModifiedDate = DateTime.Now;

            // Floor for the change mark: a missing or older mark turns off the LastEdit filter, so
            // every export-flagged order is read, and the mark is raised to this floor.
            DateTime defaultDateTime = new DateTime(1999, 1, 1, 0, 0, 0, 0);

            DateTime lastUpdatedDate = args.LastChange ?? DateTime.MinValue;

            bool includeLastUpdatedDate = true;

            // Example: on a first run LastChange is null, DateTime.MinValue is below the floor, so
            // includeLastUpdatedDate becomes false and lastUpdatedDate becomes the floor.
            if (lastUpdatedDate < defaultDateTime)
            {
                includeLastUpdatedDate = false;
                lastUpdatedDate = defaultDateTime;
            }

            lastModifiedDate = lastUpdatedDate;

            // Unsynchronized orders should be included in the registries
            List<object> idsToFetch = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => (object)x.ID).DefaultIfEmpty(-1).ToList();

            // Stays empty without a usable mark, so the query then has no date or failed-ID filter
            // at all.
            var lastChangesSqlAppend = string.Empty;

            if (includeLastUpdatedDate)
            {
                // With a mark, a row is read when it was edited after the mark or its number is
                // among the failed IDs; both sides use style 121 so they compare as datetime. The
                // -1 from DefaultIfEmpty keeps @FailedIds non-empty, so the IN list always has at
                // least one value.
                lastChangesSqlAppend = $@"AND (convert(datetime,o.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR o.Ordrenr IN @FailedIds)";
            }

            // One row per export-flagged order (oh.ExportOrderToSC <> 0), ordered by order number.
            // Missing dimensions become 0 and Manager is the seller's employee number or 0.
            // ProjectExported is the upload time recorded for dim1 as a dimension, null when never
            // uploaded. DownloadedAt comes from the order's own history row.
            // ClientNotUseContractingModule switches the text, date and location columns and the
            // OrderContract join; without the contract module FinishDate is the query time and
            // ProjectCaseWorker is not selected. The address join prefers the customer's delivery
            // address when one exists.
            string syncOrderSql = $@"
set dateformat dmy;
Select o.Ordrenr
,isnull(o.dim1,0) dim1
, ISNULL(o.dim2, 0) dim2
, ISNULL(o.dim3, 0) dim3
, ISNULL(o.dim4, 0) dim4
, ISNULL(o.dim5, 0) dim5
, ISNULL(o.dim6, 0) dim6
, ISNULL(o.dim7, 0) dim7
, ISNULL(o.dim8, 0) dim8
, ISNULL(o.dim9, 0) dim9
, ISNULL(o.dim10, 0) dim10
,(SELECT count(0) FROM c..ORDRE inner join t..sc_OrdreHead oh on Ordrenr = oh.uniOrdreNo WHERE Ordrenr = o.dim1 and oh.ExportOrderToSC <> 0) ExistProjectAsOrder
, (SELECT TOP 1 scrhp1.UploadedAt FROM t..SpeedyCraftRegistryHistory AS scrhp1 WHERE ISNUMERIC(scrhp1.IdRef) = 1 AND scrhp1.IdRef = o.dim1 AND scrhp1.TypeRef = {(int)RegistryHistoryTypes.Dimension} AND scrhp1.IdRef2 = 1 ) AS ProjectExported
,o.Kundenr
,cast(isnull((select top 1 isnull(ansatt_nr,0) from c..selger where nr = o.selgernr1),0) as integer) Manager
,isnull(o.status,0) Status
,o.OrdreDato
,oh.ExportOrderlinesToSC
,o.Deres_Ref
,o.Levering
{(syncManager.SyncConnectionInfo.ClientNotUseContractingModule ?
@"
    ,o.OrdreDato StartDate
     ,getdate() FinishDate
    ,o.Fritekst Message
     ,o.Kommentarer Beskrivelse
     ,isnull(addr.Address,'') + case when isnull(addr.Address2,'') <> '' then ', ' + addr.Address2 else '' end + case when isnull(addr.Postal_code,'') <> '' then ', ' + addr.Postal_code else '' end + case when isnull(addr.City,'') <> '' then ', ' + addr.City else '' end Sted
     ,o.jobbBeskrivelse Jobbeskrive"
: @"
     ,cast(isnull((select top 1 isnull(ansatt_nr,0) from c..selger where nr = oc.CaseWorker),0) as integer) ProjectCaseWorker
    ,oc.StartDate StartDate
     ,oc.finishDate FinishDate
    ,COALESCE(oc.InvoiceText COLLATE DATABASE_DEFAULT, o.Fritekst COLLATE DATABASE_DEFAULT) Message
     ,case when isnull(o.Kommentarer,'') <> '' then o.Kommentarer COLLATE DATABASE_DEFAULT else oc.name COLLATE DATABASE_DEFAULT end Beskrivelse
     ,case when isnull(oc.WorkPlace,'') <> '' then oc.WorkPlace COLLATE DATABASE_DEFAULT else addr.Address + case when isnull(addr.Address2,'') <> '' then ', ' + addr.Address2 else '' end + case when isnull(addr.Postal_code,'') <> '' then ', ' + addr.Postal_code else '' end + case when isnull(addr.City,'') <> '' then ', ' + addr.City else '' end end Sted
     ,COALESCE(o.jobbBeskrivelse COLLATE DATABASE_DEFAULT, oc.Description COLLATE DATABASE_DEFAULT) Jobbeskrive
" )
}
,abs(isnull(o.ms_avsluttet,0)) ms_avsluttet
,ph.Phone Telephone1
,mb.mobil Telephone2
,o.vaar_ref Ref1
,o.Deres_Ref Ref2
,na.name CustomerName
,addr.Address CustomerAddress
,addr.Address2 CustomerAddress2
,addr.Postal_code CustomerPostalCode
,addr.City CustomerCity
,CustomerMail.mailadr CustomerMail
,AdditionalContact.name ContactName
,AdditionalContact.Phone1 ContactPhone1
,AdditionalContact.Phone2 ContactPhone2
,AdditionalContact.mailadr ContactMailAdr
,o.Fritekst
,rh.DownloadedAt AS DownloadedAt
,o.LastEdit AS LastEdit
from c..ORDRE o
{(syncManager.SyncConnectionInfo.ClientNotUseContractingModule ? "" : "left join c..OrderContract oc on oc.ID = o.Dim1")}
 inner join t..sc_OrdreHead oh on o.Ordrenr = oh.uniOrdreNo
 LEFT JOIN t..SpeedyCraftRegistryHistory AS rh ON o.Ordrenr = rh.IDRef AND TypeRef = {(int)RegistryHistoryTypes.Order}
 inner join c..DEBITOR d on d.KontoNr  = o.Kundenr
 left join c..c_Address addr on d.NameID  = addr.NameLink and abs(isnull(addr.delivery,0)) = case when (select count(0) from c..c_address tmpaddr where tmpaddr.NameLink = addr.NameLink and abs(isnull(tmpaddr.delivery,0)) = 1) > 0 then 1 else 0 end
 left join c..c_Name na on na.ID = d.NameID
 Left Join (Select phone as phone, namelink from c..c_Phone where phonetype = '150101' and standard = '1') as ph on d.NameID = ph.namelink
 Left Join (Select phone as mobil, namelink from c..c_Phone where phonetype = '150102' and standard = '1') as mb on d.NameID = mb.namelink
 left join ( select n.name, p.phone phone1, m.phone phone2, e.mailadr,c.fk_id from c..c_contacts as c
 inner join c..c_name as n on n.id=c.namelink
 left join (select namelink, phone from c..c_phone where phonetype = 150101) p on n.id = p.namelink
 left join (select namelink, phone from c..c_phone where phonetype = 150102) m on n.id = m.namelink
 left join c..c_email e on n.id = e.namelink ) AdditionalContact on AdditionalContact.name like o.Deres_Ref and AdditionalContact.fk_id = o.kundenr
 Left Join (Select mailadr, namelink from c..c_email where abs(standard) = 1) as CustomerMail on d.NameID = CustomerMail.namelink
 where oh.ExportOrderToSC <> 0
{lastChangesSqlAppend}
order by o.ordrenr";

            // Everything from the query to the mark calculation sits in one try; an exception
            // fails the whole run but keeps the results gathered so far.
            try
            {
                List<UniOrderModel> ordreRows = new List<UniOrderModel>();

                using (var conn = syncManager.UniConnectionInfo.OpenConnection())
                {
                    // Dapper maps columns to UniOrderModel by name; the mark goes in as a
                    // formatted string and the ID list expands into the IN clause.
                    ordreRows = conn.Query<UniOrderModel>(syncOrderSql, new { LastRegisterCompleted = HelpFunctions.DateTime2CustomStringFormat(lastUpdatedDate), FailedIds = idsToFetch }).ToList();
                }

                // With no rows nothing is opened and LastChange stays at the normalized incoming
                // mark.
                if (ordreRows.Count > 0)
                {
                    OnMessage("Opplasting av Ordre startet.");

                    // One assignment object serves every row: each iteration repositions it with
                    // Open, and it is closed once after the loop.
                    SCImpExpNET.CSCAssignment tblAssignment = syncManager.objSCImpExp.CreateAssignmentObject();

                    // Used only for successful orders, to stamp the order's registry history
                    // entry.
                    RegistryHistoryHelpLib registryHelper = new RegistryHistoryHelpLib(syncManager.Connection);

                    int numProcessed = 0;

                    int numOrders = ordreRows.Count;

                    // Declared outside the loop but set in every iteration that reaches the save,
                    // before the order head update reads it.
                    bool assignmentComplete = false;

                    foreach (var dataRow in ordreRows)
                    {
                        // Fresh per row so a previous order's parsed delivery address is not
                        // reused.
                        var structAddress = new StructAddress();

                        // Counts skipped rows too, so progress events end at ordreRows.Count.
                        numProcessed++;

                        // Collects error texts from the open, add, customer and save steps; it is
                        // logged only when the row ends without okStatus.
                        string tmpLastErrorMsg = "";

                        bool newAssignment = false;

                        // Every hundredth row (100, 200, ...) calls GetLock; a failure is only
                        // reported as a message and the row is still processed.
                        if ((numProcessed % 100) == 0)
                        {
                            try
                            {
                                syncManager.SettingProvider.GetLock();
                            }
                            catch (Exception ex)
                            {
                                OnMessage(ex.Message);
                            }
                        }

                        // Rows downloaded at or after their last edit are skipped with no result
                        // and no progress event. Example: DownloadedAt 10:05 local with LastEdit
                        // 10:00 skips the row, LastEdit 10:10 processes it; a row without LastEdit
                        // is always processed.
                        if (dataRow.DownloadedAt.HasValue)
                        {
                            if (dataRow.LastEdit.HasValue &&
                                    dataRow.DownloadedAt.Value.LocalDateTime >= dataRow.LastEdit)
                                continue;
                        }

                        SyncRecordResult result = new SyncRecordResult();

                        result.PK = dataRow.Ordrenr.ToString();

                        // Each result starts as a failure and turns into a success only in the
                        // skip-update branch or after a save.
                        result.Status = SyncHandlerStatus.FAILURE;

                        // With BlockOrderExportMissingProject on, an order whose dim1 is 0 or
                        // negative fails before the assignment is touched; the result is added
                        // here and no progress event is sent.
                        if ((syncManager.SyncConnectionInfo.BlockOrderExportMissingProject) && (dataRow.dim1 <= 0))
                        {
                            string errMsgInvalidProject =
                                $"FEIL: Opplasting av ordrenummer {dataRow.Ordrenr} - {dataRow.Beskrivelse} blokkert. Innstillingen 'Blokker eksport av ordre uten prosjektreferanse' er aktivert og ordren mangler prosjekt. Vennligst legg til prosjekt eller fjern merknad 'Eksporter til SpeedyCraft' i ordrebildet.";
                            OnMessage(errMsgInvalidProject);
                            result.Status = SyncHandlerStatus.FAILURE;

                            result.StatusDescription = errMsgInvalidProject;
                            results.Add(result);
                            continue;
                        }

                        // Opens the assignment whose external ID equals the order number; Count
                        // then tells whether it already exists.
                        bool okStatus = tblAssignment.Open(string.Format("AssignmentIDExt='{0}'", dataRow.Ordrenr), "");

                        if (!okStatus)
                        {
                            tmpLastErrorMsg = "Failed open tblAssignment table!";
                        }

                        if (okStatus && tblAssignment.Count == 0)
                        {
                            // A missing assignment is added with the order number as its external
                            // ID; newAssignment then allows dates and the initial status to be set
                            // below.
                            okStatus = tblAssignment.Add(dataRow.Ordrenr.ToString());

                            if (!okStatus)
                            {
                                tmpLastErrorMsg += "Crash on add order!";
                            }

                            newAssignment = true;
                        }
                        else
                        {
                            // For an existing assignment, with FirstSyncOrderChangesDoneInSC on
                            // and UpdateInfoExt non-zero, the order is reported as a success
                            // without any field written and without a history entry.
                            if (syncManager.SyncConnectionInfo.FirstSyncOrderChangesDoneInSC && tblAssignment.UpdateInfoExt != 0)
                            {
                                result.Status = SyncHandlerStatus.SUCCESS;
                                OnMessage($"Ordre {dataRow.Ordrenr} oppdatering utelatt!");
                                results.Add(result);
                                OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, numProcessed, numOrders, "Ordre")));
                                continue;
                            }
                        }

                        if (okStatus)
                        {
                            // The customer link comes first; if it fails no other field is set,
                            // the assignment is not saved and the row ends in the failure branch.
                            okStatus = tblAssignment.SetCustomerIDExt(dataRow.Kundenr.ToString());

                            if (!okStatus)
                            {
                                tmpLastErrorMsg += string.Format("Crash on add customer {0} to order!", dataRow.Kundenr);
                            }

                            if (okStatus)
                            {
                                // dim2 is used as the department number.
                                Int32 departmentValue = dataRow.dim2;

                                if (syncManager.SyncConnectionInfo.SynchronizeDepartments && (departmentValue != 0))
                                {
                                    // The department is written when the assignment has none, or
                                    // always when OrderDepartmentPrioritizedFromSpeedy is off;
                                    // otherwise an existing department is kept.
                                    if (0 == tblAssignment.DepartmentID || !syncManager.SyncConnectionInfo.OrderDepartmentPrioritizedFromSpeedy)
                                    {
                                        if (!tblAssignment.SetDepartmentIDExt(departmentValue.ToString()))
                                        {
                                            result.PK = dataRow.Ordrenr.ToString();
                                            result.Status = SyncHandlerStatus.FAILURE;
                                            result.StatusDescription = $"FEIL: Avdeling {departmentValue} feiler å bli lagt til ordre {dataRow.Ordrenr}. Avdeling vil bli merket for eksportering for neste synk.";
                                            OnMessage($"FEIL: Avdeling {departmentValue} feiler å bli lagt til ordre {dataRow.Ordrenr}. Avdeling vil bli merket for eksportering for neste synk.");

                                            // When the department cannot be set, its dimension row
                                            // (DimType 2) gets a fresh LastEdit so a later
                                            // department upload picks it up; the order stays
                                            // unsaved and is reported as failed.
                                            string updateUniDepartmentByIdSql = @"
UPDATE y..Dimensjon
SET LastEdit = GETDATE()
WHERE DimTall = @DepartmentRef
AND DimType = 2
;";
                                            using (var conn = syncManager.UniConnectionInfo.OpenConnection())
                                            {
                                                conn.Execute(updateUniDepartmentByIdSql, new { DepartmentRef = departmentValue });
                                                results.Add(result);
                                                OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, numProcessed, numOrders, "Ordre")));
                                                continue;
                                            }
                                        }
                                    }
                                }

                                if (syncManager.SyncConnectionInfo.OrderTypeToDimension != OrderTypeToDimensionEnum.None)
                                {
                                    int orderDimValue = 0;

                                    // Dim3 to Dim10 choose which order dimension holds the order
                                    // type; any other setting leaves orderDimValue at 0 and no
                                    // type is set.
                                    switch (syncManager.SyncConnectionInfo.OrderTypeToDimension)
                                    {
                                        case OrderTypeToDimensionEnum.Dim3:
                                            orderDimValue = dataRow.dim3;
                                            break;
                                        case OrderTypeToDimensionEnum.Dim4:
                                            orderDimValue = dataRow.dim4;
                                            break;
                                        case OrderTypeToDimensionEnum.Dim5:
                                            orderDimValue = dataRow.dim5;
                                            break;
                                        case OrderTypeToDimensionEnum.Dim6:
                                            orderDimValue = dataRow.dim6;
                                            break;
                                        case OrderTypeToDimensionEnum.Dim7:
                                            orderDimValue = dataRow.dim7;
                                            break;
                                        case OrderTypeToDimensionEnum.Dim8:
                                            orderDimValue = dataRow.dim8;
                                            break;
                                        case OrderTypeToDimensionEnum.Dim9:
                                            orderDimValue = dataRow.dim9;
                                            break;
                                        case OrderTypeToDimensionEnum.Dim10:
                                            orderDimValue = dataRow.dim10;
                                            break;
                                    }

                                    // Only positive values are sent; a type the target does not
                                    // know yields an informational message and the order still
                                    // goes out without it.
                                    if ((orderDimValue > 0) && !(tblAssignment.SetAssignmentTypeIDExt(string.Format("{0}", orderDimValue))))
                                    {
                                        OnMessage($"INFO: SpeedyCraft kunne ikke finner Ordretype ID {orderDimValue} fra dimensjon {(int)syncManager.SyncConnectionInfo.OrderTypeToDimension} i SpeedyCraft sin Ordretype tabell.\r\nOrdre vil bli eksportert uten ordretype inntill Ordretypen med id {orderDimValue} er opprettet.");
                                    }
                                }

                                string selgerStr = string.Empty;

                                // The project case worker wins over the seller only with the
                                // contract module, SetSCOrderCaseWorkerFromUniProject on and a
                                // positive value. Example: ProjectCaseWorker null and Manager 12
                                // give "12"; both 0 leave the clerk unchanged.
                                if (
                                    (!syncManager.SyncConnectionInfo.ClientNotUseContractingModule)
                                    && (syncManager.SyncConnectionInfo.SetSCOrderCaseWorkerFromUniProject)
                                    && (dataRow.ProjectCaseWorker != null)
                                    && (dataRow.ProjectCaseWorker > 0)
                                    )
                                {
                                    selgerStr = $"{dataRow.ProjectCaseWorker }";
                                }
                                else if (dataRow.Manager > 0)
                                {
                                    selgerStr = $"{dataRow.Manager}";
                                }

                                // A clerk that cannot be set only produces a warning, and the
                                // order continues.
                                if (!string.IsNullOrWhiteSpace(selgerStr) && (!tblAssignment.SetOfficeClerkIDExt(selgerStr)))
                                {
                                    OnMessage($"Warning on syncronizing order {dataRow.Ordrenr}. Failed to set office clerk {selgerStr}");
                                }

                                // Text fields follow one rule: a blank source value never clears
                                // the target, and a filled target is overwritten only when
                                // UpdateOrdreBeskrivelseInfoInSC is on.
                                if (!string.IsNullOrWhiteSpace(dataRow.Beskrivelse))
                                {
                                    if (tblAssignment.Description == "" ||
                                            syncManager.SyncConnectionInfo.UpdateOrdreBeskrivelseInfoInSC)
                                    {
                                        tblAssignment.Description = dataRow.Beskrivelse;
                                    }
                                }

                                if (!string.IsNullOrWhiteSpace(dataRow.Jobbeskrive))
                                {
                                    if (tblAssignment.JobDescription == "" ||
                                           syncManager.SyncConnectionInfo.UpdateOrdreBeskrivelseInfoInSC)
                                    {
                                        tblAssignment.JobDescription = dataRow.Jobbeskrive;
                                    }
                                }

                                // With SynchronizeFritekstWithFakturakommentar on and Fritekst
                                // filled, the invoice comment is always replaced, whatever the
                                // update setting. Otherwise Message is used under the
                                // fill-if-empty rule; it is Fritekst itself without the contract
                                // module, and the contract's invoice text falling back to Fritekst
                                // with it.
                                if (syncManager.SyncConnectionInfo.SynchronizeFritekstWithFakturakommentar && !string.IsNullOrWhiteSpace(dataRow.Fritekst))
                                {
                                    tblAssignment.InvoiceComment = dataRow.Fritekst;
                                }
                                else
                                {
                                    if (!string.IsNullOrWhiteSpace(dataRow.Message))
                                    {
                                        if (tblAssignment.InvoiceComment == "" ||
                                                syncManager.SyncConnectionInfo.UpdateOrdreBeskrivelseInfoInSC)
                                        {
                                            tblAssignment.InvoiceComment = dataRow.Message;
                                        }
                                    }
                                }

                                // Location and both references fall under UpdateOrdreAnnetInfoInSC
                                // instead of the description setting.
                                if (!string.IsNullOrWhiteSpace(dataRow.Sted))
                                {
                                    if (tblAssignment.Location == "" ||
                                        syncManager.SyncConnectionInfo.UpdateOrdreAnnetInfoInSC)
                                    {
                                        tblAssignment.Location = dataRow.Sted;
                                    }
                                }

                                if (!string.IsNullOrWhiteSpace(dataRow.Ref1))
                                {
                                    if (tblAssignment.OurReferenceCode == "" ||
                                         syncManager.SyncConnectionInfo.UpdateOrdreAnnetInfoInSC)
                                    {
                                        tblAssignment.OurReferenceCode = dataRow.Ref1;
                                    }
                                }

                                if (!string.IsNullOrWhiteSpace(dataRow.Ref2))
                                {
                                    if (tblAssignment.Reference == "" ||
                                        syncManager.SyncConnectionInfo.UpdateOrdreAnnetInfoInSC)
                                    {
                                        tblAssignment.Reference = dataRow.Ref2;
                                    }
                                }

                                // Email prefers the matched contact's address and falls back to
                                // the customer's standard address; when both are blank the
                                // existing email is kept.
                                if(tblAssignment.Email == "" ||
                                    syncManager.SyncConnectionInfo.UpdateOrdreStedKontaktInfoInSC)
                                {
                                    if (!string.IsNullOrWhiteSpace(dataRow.ContactMailAdr))
                                    {
                                        tblAssignment.Email = dataRow.ContactMailAdr;
                                    }
                                    else if (!string.IsNullOrWhiteSpace(dataRow.CustomerMail))
                                    {
                                        tblAssignment.Email = dataRow.CustomerMail;
                                    }
                                }

                                // If either contact phone exists, the customer's own phones are
                                // not used at all, even for the missing one. Example:
                                // ContactPhone1 set and ContactPhone2 blank sets Phone from the
                                // contact and leaves Mobile as it was. The contact name is written
                                // only in this branch.
                                if (!string.IsNullOrWhiteSpace(dataRow.ContactPhone1) || !string.IsNullOrWhiteSpace(dataRow.ContactPhone2))
                                {
                                    if (!string.IsNullOrWhiteSpace(dataRow.ContactPhone1))
                                    {
                                        if (tblAssignment.Phone == "" ||
                                            syncManager.SyncConnectionInfo.UpdateOrdreStedKontaktInfoInSC)
                                        {
                                            tblAssignment.Phone = dataRow.ContactPhone1;
                                        }
                                    }

                                    if (!string.IsNullOrWhiteSpace(dataRow.ContactPhone2))
                                    {
                                        if (tblAssignment.Mobile == "" ||
                                            syncManager.SyncConnectionInfo.UpdateOrdreStedKontaktInfoInSC)
                                        {
                                            tblAssignment.Mobile = dataRow.ContactPhone2;
                                        }
                                    }
                                    if (!string.IsNullOrWhiteSpace(dataRow.ContactName) &&
                                        (tblAssignment.Contact == "" ||
                                        syncManager.SyncConnectionInfo.UpdateOrdreStedKontaktInfoInSC))
                                    {
                                        tblAssignment.Contact = dataRow.ContactName;
                                    }
                                }
                                else
                                {
                                    // No contact phones: the customer's standard phone and mobile
                                    // are used under the same fill-if-empty rule.
                                    if (!string.IsNullOrWhiteSpace(dataRow.Telephone1))
                                    {
                                        if (tblAssignment.Phone == "" ||
                                            syncManager.SyncConnectionInfo.UpdateOrdreStedKontaktInfoInSC)
                                        {
                                            tblAssignment.Phone = dataRow.Telephone1;
                                        }
                                    }

                                    if (!string.IsNullOrWhiteSpace(dataRow.Telephone2))
                                    {
                                        if (tblAssignment.Mobile == "" ||
                                            syncManager.SyncConnectionInfo.UpdateOrdreStedKontaktInfoInSC)
                                        {
                                            tblAssignment.Mobile = dataRow.Telephone2;
                                        }
                                    }
                                }

                                DateTime? projectOrderDatoVal = dataRow.OrdreDato;
                                DateTime? projectOrderStartDatoVal = dataRow.StartDate;

                                // Dates are written for new assignments, or on every run with
                                // UpdateOrdreAnnetInfoInSC on. FromDate comes from the order date
                                // when EnableSetSCOrderStartDateFromUniOrderOrderDate is on,
                                // otherwise from StartDate, which is also the order date without
                                // the contract module. Null dates leave the field unchanged.
                                if (newAssignment || syncManager.SyncConnectionInfo.UpdateOrdreAnnetInfoInSC)
                                {
                                    if (projectOrderDatoVal.HasValue)
                                        tblAssignment.AssignmentDate = projectOrderDatoVal.Value;

                                    if (syncManager.SyncConnectionInfo.EnableSetSCOrderStartDateFromUniOrderOrderDate)
                                    {
                                        if (projectOrderDatoVal.HasValue)
                                            tblAssignment.FromDate = projectOrderDatoVal.Value;
                                    }
                                    else
                                    {
                                        if (projectOrderStartDatoVal.HasValue)
                                            tblAssignment.FromDate = projectOrderStartDatoVal.Value;
                                    }
                                }
                                // With Status 110299 or ms_avsluttet set, the assignment is
                                // completed only when the close setting is on. ToDate is taken
                                // from FinishDate only if the assignment was not already complete.
                                // With the setting off such orders keep their current completion
                                // state.
                                if (dataRow.Status == 110299 || dataRow.ms_avsluttet)
                                {
                                    if (closeWithDateOrderInSCWhenDeletedInUni && !tblAssignment.AssignmentComplete)
                                    {
                                        var projectOrderSluttDatoVal = dataRow.FinishDate;
                                        if (projectOrderSluttDatoVal.HasValue)
                                            tblAssignment.ToDate = projectOrderSluttDatoVal.Value;
                                    }
                                    if (closeWithDateOrderInSCWhenDeletedInUni)
                                        tblAssignment.AssignmentComplete = true;
                                }
                                else
                                {
                                    // Open orders get an initial state only on creation: not
                                    // complete and status ID 1. An existing assignment's
                                    // completion is not reset here.
                                    if (newAssignment)
                                    {
                                        tblAssignment.AssignmentComplete = false;
                                        tblAssignment.SetAssignmentStatusID(1);
                                    }
                                }

                                // Read back after the changes above so the order head records the
                                // state the assignment is saved with.
                                assignmentComplete = tblAssignment.AssignmentComplete;

                                // The site is written when the assignment has neither site name
                                // nor site address, or always with UpdateOrdreStedKontaktInfoInSC
                                // on.
                                if ((tblAssignment.SiteName == "" && tblAssignment.SiteAddress == "") ||
                                    syncManager.SyncConnectionInfo.UpdateOrdreStedKontaktInfoInSC)
                                {
                                    if (!string.IsNullOrWhiteSpace(dataRow.Levering))
                                    {
                                        structAddress = GetAddressStructure(dataRow.Levering);
                                    }

                                    // The parsed delivery address is used when SiteName and
                                    // SiteAddress both came back non-null and at least one of the
                                    // four parts is non-empty; otherwise the customer's address is
                                    // used.
                                    if ((structAddress.SiteName != null) && (structAddress.SiteAddress != null) &&
                                            (structAddress.SiteName != "" || structAddress.SiteAddress != "" || structAddress.SitePostalNumber != "" || structAddress.SitePostalPlace != ""))
                                    {
                                        if (!string.IsNullOrWhiteSpace(structAddress.SiteName))
                                        {
                                            tblAssignment.SiteName = structAddress.SiteName;
                                        }

                                        if (!string.IsNullOrWhiteSpace(structAddress.SiteAddress))
                                        {
                                            tblAssignment.SiteAddress = structAddress.SiteAddress;
                                        }
                                        else
                                        {
                                            // Without a parsed street the site address falls back
                                            // to the parsed site name, then to Sted.
                                            if (!string.IsNullOrWhiteSpace(structAddress.SiteName))
                                            {
                                                tblAssignment.SiteAddress = structAddress.SiteName;
                                            }
                                            else if (!string.IsNullOrWhiteSpace(dataRow.Sted))
                                            {
                                                tblAssignment.SiteAddress = dataRow.Sted;
                                            }
                                        }
                                        if (!string.IsNullOrWhiteSpace(structAddress.SitePostalNumber))
                                        {
                                            tblAssignment.SitePostalNumber = structAddress.SitePostalNumber;
                                        }

                                        if (!string.IsNullOrWhiteSpace(structAddress.SitePostalPlace))
                                        { 
                                            tblAssignment.SitePostalPlace = structAddress.SitePostalPlace;
                                        };
                                    }
                                    else
                                    {
                                        // The customer name is copied as is, even when blank; the
                                        // street uses Address, falling back to Address2.
                                        tblAssignment.SiteName = dataRow.CustomerName;

                                        if (!string.IsNullOrWhiteSpace(dataRow.CustomerAddress))
                                        {
                                            tblAssignment.SiteAddress = dataRow.CustomerAddress;
                                        }
                                        else if (!string.IsNullOrWhiteSpace(dataRow.CustomerAddress2))
                                        { 
                                            tblAssignment.SiteAddress = dataRow.CustomerAddress2;
                                        }
                                        if (!string.IsNullOrWhiteSpace(dataRow.CustomerPostalCode))
                                        {
                                            tblAssignment.SitePostalNumber = dataRow.CustomerPostalCode;
                                        }

                                        if (!string.IsNullOrWhiteSpace(dataRow.CustomerCity))
                                        {
                                            tblAssignment.SitePostalPlace = dataRow.CustomerCity.ToString();
                                        }
                                    }
                                }
                            }

                            // Saved only when the customer link held, so a failed order is not
                            // reported as a success and is retried.
                            if (okStatus)
                            {
                                // Every branch above that continues before this point leaves the
                                // assignment unsaved for this row.
                                okStatus = tblAssignment.Save();

                                if (!okStatus)
                                {
                                    tmpLastErrorMsg += "Crash on save Assignment!";
                                }
                            }

                            // Project linking runs only after a successful save, with
                            // SyncProjectToSCDimension on and a positive dim1.
                            if (okStatus && syncManager.SyncConnectionInfo.SyncProjectToSCDimension && dataRow.dim1 > 0)
                            {
                                string updateProjectMessage = string.Empty;
                                // A project not yet recorded as uploaded cannot be linked. Its
                                // dimension row (DimType 1) gets a fresh LastEdit, and the order
                                // fails although the assignment is already saved. Execute returns
                                // the affected row count; 0 means no such project row and picks
                                // the message asking to verify or change the project.
                                if (dataRow.ProjectExported == null)
                                {
                                    string updateUniProjectByIdSql = @"
UPDATE y..Dimensjon
SET LastEdit = GETDATE()
WHERE DimTall = @DimTall
AND DimType = 1
";
                                    string projectErrorMessage;
                                    using (var conn = syncManager.UniConnectionInfo.OpenConnection())
                                    {
                                        updateProjectMessage = conn.Execute(updateUniProjectByIdSql, new { DimTall = dataRow.dim1 }) > 0 ? "Prosjektet er merket for opplasting for neste synk. Vennligst kjør synken igjen." : "Kunne ikke flagge Prosjekt til oppdatering. Verifiser at prosjektet valgt er gyldig eller bytt prosjekt.";
                                    }

                                    projectErrorMessage =
                                        $"FEIL: Ordre {tblAssignment.AssignmentIDExt} lastet opp men Prosjektnummer {dataRow.dim1} feilet å bli lagt til Dimensjon på orderen da den ikke er eksportert til SpeedyCraft enda. {updateProjectMessage}";

                                    result.Status = SyncHandlerStatus.FAILURE;
                                    result.StatusDescription = projectErrorMessage;
                                    results.Add(result);
                                    continue;
                                }

                                // Links are looked up by LinkTableType 2 and the assignment's
                                // internal ID, not its external ID.
                                SCImpExpNET.CSCDimensionLink tblLink = syncManager.objSCImpExp.CreateDimensionLinkObject();

                                if (!tblLink.Open(string.Format("LinkTableType=2 AND LinkTableId={0}", tblAssignment.AssignmentID), ""))
                                {
                                    string updateLinkCloseErrorMessage = @"FEIL: Kunne ikke koble til tblDimensionLink tabellen i SC databasen";
                                    result.Status = SyncHandlerStatus.FAILURE;
                                    result.StatusDescription = updateLinkCloseErrorMessage;
                                    OnMessage(updateLinkCloseErrorMessage);
                                    results.Add(result);
                                    continue;
                                }

                                bool okProjectnumberOrderDimension = false;
                                // Searches the existing links for one whose dimension ID starts
                                // with "1;". The do-while checks the current link before moving
                                // and stops on the first match, so the cursor stays on it for the
                                // update below.
                                if (tblLink.Count > 0)
                                {
                                    tblLink.MoveFirst();
                                    do
                                    {
                                        string idExt = string.Empty;
                                        tblLink.GetDimensionIDExt(ref idExt);

                                        okProjectnumberOrderDimension = idExt.StartsWith("1;");

                                    } while (!okProjectnumberOrderDimension && tblLink.MoveNext());
                                }
                                if (!okProjectnumberOrderDimension)
                                {
                                    // With no project link yet, one is added with the external ID
                                    // "<order>;1". The return code is mapped to a message, and a
                                    // code not listed leaves okSavingDimensionLink false with an
                                    // empty reason.
                                    int projectDimLink = tblLink.Add(tblAssignment.AssignmentIDExt + ";1", 2, tblAssignment.AssignmentIDExt);
                                    string messageError = string.Empty;

                                    bool okSavingDimensionLink = false;

                                    switch (projectDimLink)
                                    {
                                        case 0:
                                            okSavingDimensionLink = true;
                                            messageError = @"Success";
                                            break;
                                        case -1:
                                            okSavingDimensionLink = false;
                                            messageError = @"Invalid LinkTableType 2";
                                            break;
                                        case -2:
                                            okSavingDimensionLink = false;
                                            messageError = @"Could not find External ID for Order " + tblAssignment.AssignmentIDExt;
                                            break;
                                        case -3:
                                            okSavingDimensionLink = false;
                                            messageError = @"DimensionLinkIDExt already exists. " + tblAssignment.AssignmentIDExt + @";1";
                                            break;
                                    }
                                    // Link failures add a failed result and no history entry, so
                                    // the order is retried.
                                    if (!okSavingDimensionLink)
                                    {
                                        string updateLinkErrorMessage =
                                            @"FEIL: Prøvde å opprette dimensjonslink for ordre " + tblAssignment.AssignmentIDExt + " men feilet. Årsak: " + messageError;
                                        result.Status = SyncHandlerStatus.FAILURE;
                                        result.StatusDescription = updateLinkErrorMessage;
                                        OnMessage(updateLinkErrorMessage);
                                        tblLink.Close();
                                        results.Add(result);
                                        continue;
                                    }
                                }

                                // Points the found or added link at the project as type 1 followed
                                // by dim1, e.g. dim1 4711 gives "1;4711". This runs on every
                                // upload, so a changed project replaces the old value.
                                if (!tblLink.SetDimensionIDExt($"1;{dataRow.dim1}"))
                                {
                                    string updateLinkSavingErrorMessage =
                                        $"FEIL: Kunne ikke lagre prosjekt {dataRow.dim1} som dimensjon på ordre {tblAssignment.AssignmentIDExt}";
                                    result.Status = SyncHandlerStatus.FAILURE;
                                    result.StatusDescription = updateLinkSavingErrorMessage;
                                    OnMessage(updateLinkSavingErrorMessage);
                                    tblLink.Close();
                                    results.Add(result);
                                    continue;
                                }

                                // The link is saved and closed; the order result is then decided
                                // by okStatus below.
                                tblLink.Save();

                                tblLink.Close();
                            }

                            // okStatus is false only from the open, add, customer or save steps.
                            // tmpLastErrorMsg joins their texts, e.g. "Crash on add order!" when
                            // adding failed.
                            if (!okStatus)
                            {
                                result.StatusDescription = "Failed!";
                                syncManager.log.Error($"Prosesserer feilet. Order {dataRow.Ordrenr} ERROR: {tmpLastErrorMsg}");
                                OnMessage($"Prosesserer feilet. Order {dataRow.Ordrenr} ERROR: {tmpLastErrorMsg}");
                            }
                            else
                            {
                                result.Status = SyncHandlerStatus.SUCCESS;
                                OnMessage($"Ordre {dataRow.Ordrenr} lastet opp ok");


                                // Only successes are stamped in registry history, with the upload
                                // time forced.
                                registryHelper.UpdateOrInsertRegistryHistoryItem(dataRow.Ordrenr.ToString(), (int)RegistryHistoryTypes.Order, "1", "", UpdateRegistryHistoryOptions.FORCE_UPDATE_UPLOADED_AT);

                                int extOrdreNo = 0;

                                int intOrdreNo = 0;

                                // Both numbers must be positive before the order head is updated;
                                // a failed parse becomes 0 and skips it.
                                if (!int.TryParse(dataRow.Ordrenr.ToString(), out extOrdreNo)) { extOrdreNo = 0; }

                                if (!int.TryParse(tblAssignment.AssignmentID.ToString(), out intOrdreNo)) { intOrdreNo = 0; }

                                if (extOrdreNo > 0 && intOrdreNo > 0)
                                {
                                    var ordreHeadHelpLib = new OrderHeadHelpLib(syncManager.Connection);

                                    // Stores the completion state against the external and
                                    // internal order numbers; a failure only produces a message,
                                    // and the result stays a success.
                                    okStatus = ordreHeadHelpLib.SetCompletedStatus(assignmentComplete, extOrdreNo, intOrdreNo);

                                    if (!okStatus)
                                    {
                                        OnMessage(string.Format("Error saving OrdreHead table data: {0}", ordreHeadHelpLib.Error));
                                    }
                                }
                            }

                            // Runs for each order that got past the open step, whether it
                            // succeeded or not.
                            if (syncManager.SyncConnectionInfo.EnableMSLogDebuging)
                            {
                                LogAssignmentToMSLog(syncManager, dataRow.Ordrenr, tblAssignment);
                            }
                        }

                        // Common end of a row. Branches that continue earlier add their own
                        // result, and only the skip-update and department branches also send a
                        // progress event.
                        results.Add(result);

                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, numProcessed, numOrders, "Ordre")));
                    }

                    // Reached only on the normal path after all rows.
                    tblAssignment.Close();

                    // Nullable Max ignores rows without LastEdit and yields null when none has
                    // one, which falls back to the current mark. Rows that were skipped or failed
                    // count toward the maximum as well.
                    var newestEdited = "";

                    try
                    {
                        // The next change mark is the newest LastEdit among the orders this run
                        // read, so an order edited meanwhile is read again; it never moves back
                        // before the mark used for this run.
                        newestEdited = HelpFunctions.DateTime2CustomStringFormat(ordreRows.Max(x => x.LastEdit) ?? lastUpdatedDate);
                    }
                    catch (Exception ex)
                    {
                        // If the calculation throws, the mark is left at the incoming value.
                        newestEdited = "";
                        OnMessage("LastEditDateAndTime feilet: " + ex.Message.ToString());
                        syncManager.log.Fatal("LastEditDateAndTime feilet: " + ex.Message.ToString());
                    }

                    if (newestEdited != null && newestEdited != "")
                    {
                        // The string round trip uses HelpFunctions formats, and the mark only
                        // moves forward. Example: mark T with newest LastEdit T+5 min gives T+5
                        // min; a newest value of T-1 min keeps T.
                        DateTime nyOrderLastTime = HelpFunctions.DTString2DateTime2(newestEdited);

                        if (lastModifiedDate < nyOrderLastTime)
                            lastModifiedDate = nyOrderLastTime;
                    }

                    OnMessage("Opplasting av Ordre ferdig.");
                }
            }
            catch (Exception ex)
            {
                // A run-level failure also sets DisableAllHandlersinThisSession on the manager.
                // The mark stays at the incoming value because it is raised only after the loop.
                status = SyncHandlerStatus.FAILURE;
                statusDescription = ex.Message;
                OnMessage(ex.ToString());
                syncManager.log.Fatal(ex.ToString());
                syncManager.DisableAllHandlersinThisSession = true;
            }

            // RecordResults carry per-order outcomes even when Status is FAILURE.
            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = results,
                LastChange = lastModifiedDate
            };
        }

        /// <summary>
        /// Parses free-text delivery text into site name, street, postal number and place through a
        /// late-bound COM object created by ProgID on each call. adr1 becomes SiteName and adr2
        /// SiteAddress. A conversion that reports failure, or any exception, including a ProgID
        /// that is not registered, is logged and returns the struct with nothing copied into it.
        /// </summary>
        private StructAddress GetAddressStructure(string inLevering)
        {
            var structAddress = new StructAddress();

            SpeedyCraftSyncManager syncManager = SyncManager as SpeedyCraftSyncManager;

            try
            {
                dynamic objStructAddress = Activator.CreateInstance(System.Type.GetTypeFromProgID("uf_StructAddressLib.uf_StructAddress"));

                // The COM object gets the connection's US value before converting.
                objStructAddress.us = SyncManager.Connection.US;

                if (!objStructAddress.convertAddress(inLevering))
                {
                    OnMessage("Convert levering: " + inLevering + " to address structure failed!");
                    syncManager.log.Error("Convert levering: " + inLevering + " to address structure failed!");
                }
                else
                {
                    structAddress.SiteName = objStructAddress.adr1;
                    structAddress.SiteAddress = objStructAddress.adr2;
                    structAddress.SitePostalPlace = objStructAddress.city;
                    structAddress.SitePostalNumber = objStructAddress.postalcode;
                }
            }
            catch (Exception ex)
            {
                syncManager.log.Error("Create object uf_StructAddressLib.uf_StructAddress failed! " + ex.ToString());
            }

            return structAddress;
        }

        /// <summary>
        /// Writes the assignment's properties as text to the MS log at INFO level, with the order
        /// number in ExValue1, under the order registry type.
        /// </summary>
        private void LogAssignmentToMSLog(SpeedyCraftSyncManager sm, int orderNr, object assignment)
        {
            string logMsg = ObjectPropertiesParser.GetObjectPropertiesInString(assignment);
            MSLogEntry logMsgEntry = new MSLogEntry { ExValue1 = orderNr, Description = logMsg };

            sm.LogToMSLog(MSLogType.INFO, (int)RegistryHistoryTypes.Order, "Order upload Uni -> Speedycraft", logMsgEntry);
        }
    }
}
