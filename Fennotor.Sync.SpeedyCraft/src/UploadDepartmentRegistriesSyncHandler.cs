/*
 * Copies department rows (DimType 2 in y..Dimensjon) into SpeedyCraft department records and
 * reports one result per row. DoSync returns early when department sync is switched off. Otherwise
 * it runs one query that picks rows edited after the last completed run, rows with no LastEdit,
 * and ids being retried. The rows are read in full through Dapper before any SpeedyCraft call.
 * Each row is then opened by its external id, added if absent, given its name and saved, and its
 * registry history is updated. The newest LastEdit seen becomes the LastChange handed back for the
 * next run.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Dapper;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.SpeedyCraft.History;
using Fennotor.Sync.SpeedyCraft.Utils;
using SCImpExpNET;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IUploadDepartmentRegistriesSyncHandler : ISyncHandler
    {
    }

    public class UploadDepartmentRegistriesSyncHandler : SyncHandler, IUploadDepartmentRegistriesSyncHandler
    {
        /// <summary>
        /// Gets this sync handler's type.
        /// </summary>
        public new const int MyType = 50610;
        public override int Type => MyType;

        #region Constructors
        public UploadDepartmentRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            // Must be the same as in ImportHandler/
            Name = "UploadDepartmentRegistriesSync";
            DisplayName = "Avdeling - Opplasting";
            Description = DisplayName;
        }
        #endregion

        #region Models / data holders
        /// <summary>
        /// Dapper fills these properties by matching the query's column aliases, and leaves a
        /// property at its default when no column matches. LastEdit is nullable because rows
        /// without an edit time are selected too.
        /// </summary>
        public class DepartmentModel
        {
            public int DepartmentNo { get; set; }
            public string Name { get; set; }
            public DateTime? LastEdit { get; set; }
        }
        #endregion

        #region protected methods -------------------------------------------------

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var syncManager = SyncManager as SpeedyCraftSyncManager;

            // This value is both the @LastCompleted query parameter and the LastChange returned
            // when nothing newer is found or the run fails.
            var lastChange = DateTimeUtils.MakeSqlDateValid(args.LastChange);

            var recordResults = new List<SyncRecordResult>();

            var maxLastChange = lastChange;

            // With department sync off, the handler still reports SUCCESS and hands back the
            // incoming LastChange unchanged, so the next enabled run starts from the same point.
            if (!syncManager.SyncConnectionInfo.SynchronizeDepartments)
            {
                OnMessage("Handler ikke aktivert.");
                return new SyncRegisterResult
                {
                    LastChange = lastChange,
                    RecordResults = recordResults,
                    Status = SyncHandlerStatus.SUCCESS,
                    StatusDescription = "Handler ikke aktivert."
                };
                
            }

            // Ids of records that failed earlier are forced into the selection. DefaultIfEmpty(-1)
            // keeps the IN list from being empty, which SQL Server rejects: no retries gives
            // IN(-1), and retries of 5 and 9 give IN(5,9).
            var upsertedRecordIds = args.IncludeIDs.Cast<object>().Select(r => ((SyncFailedRecord)r).ID).DefaultIfEmpty(-1).ToArray();
            // The outer parentheses keep all three alternatives under the DimType = 2 filter;
            // without them an OR would pull in rows of any dimension type.
            var extraRecordsSQL = $"AND (d.LastEdit IS NULL OR (CONVERT(datetime, d.LastEdit, 121) > CONVERT(datetime, @LastCompleted, 121)) OR d.DimTall IN({string.Join(",", upsertedRecordIds)}))";

            var dimensionOverviewSql = $@"
SELECT d.DimTall AS DepartmentNo
	, d.Navn AS Name
    , d.LastEdit
FROM y..Dimensjon AS d
WHERE DimType = 2
{extraRecordsSQL}
";

            try
            {
                List<DepartmentModel> changedDepartments;
                // The connection is disposed right after the query, so ToList materialises the
                // rows first; the uploads below go through SpeedyCraft objects, not this
                // connection.
                using (var connection = syncManager.UniConnectionInfo.OpenConnection())
                {
                    changedDepartments = connection.Query<DepartmentModel>(dimensionOverviewSql, new { LastCompleted = lastChange }).ToList();
                }

                int count = 0;
                int totalCount = changedDepartments.Count;
                foreach (var item in changedDepartments)
                {
                    // Every branch assigns result before continue, and continue inside try still
                    // runs the finally block, so each department reaching the try adds one result,
                    // failed or not.
                    SyncRecordResult result = null;
                    count++;
                    OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, count, totalCount, DisplayName)));
                    try
                    {
                        var objSCDepartment = syncManager.objSCImpExp.CreateDepartmentObject();

                        if (!objSCDepartment.Open($"DepartmentIDExt='{item.DepartmentNo}'", ""))
                        {
                            result = new SyncRecordResult
                            {
                                PK = item.DepartmentNo.ToString(),
                                Status = SyncHandlerStatus.FAILED,
                                StatusDescription = "FEIL: Kunne ikke koble til tblDepartment tabellen i SC databasen"
                            };
                            OnMessage("FEIL: Kunne ikke koble til tblDepartment tabellen i SC databasen");
                            continue;
                        }

                        // Count 0 means no SpeedyCraft department has this external id yet. Add
                        // creates it with the department number as that id, and Save then writes
                        // the Description set below.
                        if (objSCDepartment.Count == 0)
                        {
                            if (!objSCDepartment.Add(item.DepartmentNo.ToString()))
                            {
                                result = new SyncRecordResult
                                {
                                    PK = item.DepartmentNo.ToString(),
                                    Status = SyncHandlerStatus.FAILED,
                                    StatusDescription = $"FEIL: Kunne ikke opprette Avdeling til SC. Prøv igjen senere. Avdelings Id {item.DepartmentNo} - {item.Name}"
                                };
                                OnMessage($"FEIL: Kunne ikke opprette Avdeling til SC. Prøv igjen senere. Avdelings Id {item.DepartmentNo} - {item.Name}");
                                continue;
                            }
                        }

                        objSCDepartment.Description = item.Name;
                        if (!objSCDepartment.Save())
                        {
                            result = new SyncRecordResult
                            {
                                PK = item.DepartmentNo.ToString(),
                                Status = SyncHandlerStatus.FAILED,
                                StatusDescription = $"FEIL: En feil oppstod under lagring av Acdeling til SC. Prøv igjen senere. AvdelingsId {item.DepartmentNo} - {item.Name}"
                            };
                            OnMessage($"FEIL: En feil oppstod under lagring av Acdeling til SC. Prøv igjen senere. AvdelingsId {item.DepartmentNo} - {item.Name}");
                            continue;
                        }

                        // History is written only after a successful Save, so a failed department
                        // gets no history update.
                        RegistryHistoryHelpLib helpLibHistory = new RegistryHistoryHelpLib(syncManager.Connection);
                        helpLibHistory.UpdateOrInsertRegistryHistoryItem(item.DepartmentNo.ToString(),
                            (int)RegistryHistoryTypes.Department,
                            "1",
                            "",
                            UpdateRegistryHistoryOptions.SP_DepartmentEditDateTime);

                        result = new SyncRecordResult
                        {
                            PK = item.DepartmentNo.ToString(),
                            Status = SyncHandlerStatus.SUCCESS
                        };
                        OnMessage($"OK - Opplasting av avdeling {item.DepartmentNo} - {item.Name} er vellykket.");
                    }
                    catch (Exception ex)
                    {
                        result = new SyncRecordResult
                        {
                            PK = item.DepartmentNo.ToString(),
                            Status = SyncHandlerStatus.FAILED,
                            StatusDescription = ex.ToString()
                        };
                    }
                    finally
                    {
                        recordResults.Add(result);
                    }
                }

                // Max over a nullable selector skips null LastEdit values and yields null when all
                // are null or the list is empty; in that case the incoming lastChange is kept.
                // Example: edits on 3 Jan and 5 Jan plus one null give 5 Jan.
                maxLastChange = changedDepartments.Max(x => x.LastEdit) ?? lastChange;
            }
            catch (Exception ex)
            {
                // Reached when the query or connection fails, or when code outside the per-row try
                // throws. LastChange stays at its incoming value, so the same range is read again
                // next time.
                OnMessage($"FEIL: En feil har oppstått under opplasting av avdelinger.\n{ex}");
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.FAILED,
                    StatusDescription = ex.ToString(),
                    RecordResults = recordResults,
                    LastChange = lastChange
                };
            }

            return new SyncRegisterResult
            {
                Status = SyncHandlerStatus.SUCCESS,
                StatusDescription = string.Empty,
                RecordResults = recordResults,
                LastChange = maxLastChange
            };
        }

        #endregion
    }
}
