/*
 * Mirrors dimensions of type 1 from y..Dimensjon into SpeedyCraft as a two-level tree. There is
 * one type record keyed DimType{n} and, under it, one record per dimension keyed {type};{number}.
 * When the feature is switched off, DoSync clears the UseDimension setup value and returns.
 * Otherwise it selects rows edited since the last run plus retried ids, or every row when the
 * stored time is too old. For each row it makes sure UseDimension contains ;Assignment;, writes
 * the type record when the type differs from the previous row's, then opens, adds if absent and
 * saves the dimension. Registry history is updated after each successful save, and the newest
 * LastEdit moves LastChange forward.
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
    interface IUploadDimensionRegistriesSyncHandler : ISyncHandler
    {
    }

    public class UploadDimensionRegistriesSyncHandler : SyncHandler, IUploadDimensionRegistriesSyncHandler
    {
        /// <summary>
        /// Gets this sync handler's type.
        /// </summary>
        public new const int MyType = 50640;
        public override int Type => MyType;

        #region Constructors
        public UploadDimensionRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            // Must be the same as in ImportHandler/
            Name = "UploadDimensjonRegistriesSync";
            DisplayName = "Dimensjoner - Opplasting";
            Description = DisplayName;
        }
        #endregion

        #region Models / data holders
        public class DimensjonTypeModel
        {
            public int Id { get; set; }
            public string name { get; set; }
        }

        /// <summary>
        /// Dapper fills these from the matching column aliases in the overview query. Ended arrives
        /// as ISNULL(d.Ended, 0), so a NULL in the table reads as not ended.
        /// </summary>
        public class DimensjonModel
        {
            public int Id { get; set; }
            public int DimType { get; set; }
            public string DimTypeName { get; set; }
            public int DimTall { get; set; }
            public string Name { get; set; }
            public int? ParentDimTall { get; set; }
            public DateTime LastEdit { get; set; }
            public bool Ended { get; set; }
        }
        #endregion

        #region protected methods -------------------------------------------------

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var syncManager = SyncManager as SpeedyCraftSyncManager;

            var lastChange = DateTimeUtils.MakeSqlDateValid(args.LastChange);

            var recordResults = new List<SyncRecordResult>();

            var maxLastChange = lastChange;
        
            var firstLastChange = new DateTime(2000, 1, 1, 0, 0, 0, 0);
            // A stored time of 1 Jan 2000 or earlier switches off the date and retry filter built
            // below, so the run uploads every type-1 dimension.
            var useLastChange = firstLastChange < lastChange; //When error in UNI

            // When the setting is off, any non-empty UseDimension value is cleared. A failure
            // while clearing is reported only in the message; the result is still SUCCESS with
            // LastChange unchanged.
            if (!syncManager.SyncConnectionInfo.SyncProjectToSCDimension)
            {
                try
                {
                    var value = syncManager.objSCImpExp.GetSetupValue("UseDimension");
                    if (!string.IsNullOrEmpty(value))
                    {
                        syncManager.objSCImpExp.SetSetupValue("UseDimension", string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    var message = $"Handler ikke aktivert. En feil oppstod under forsøk å deaktivere dimensjoner i SpeedyCraft {ex}";
                    OnMessage(message);
                    return new SyncRegisterResult
                    {
                        LastChange = lastChange,
                        RecordResults = recordResults,
                        Status = SyncHandlerStatus.SUCCESS,
                        StatusDescription = message
                    };
                }
                OnMessage("Handler ikke aktivert.");
                return new SyncRegisterResult
                {
                    LastChange = lastChange,
                    RecordResults = recordResults,
                    Status = SyncHandlerStatus.SUCCESS,
                    StatusDescription = "Handler ikke aktivert."
                };
            }

            string extraRecordsSQL = string.Empty;
            if (useLastChange)
            {
                // Retried ids are matched on d.Id, the same value used as PK in the record
                // results. DefaultIfEmpty(-1) keeps the IN list non-empty, e.g. IN(-1) when
                // nothing failed before. On a full upload no retry list is needed, because every
                // row is selected anyway.
                var upsertedRecordIds = args.IncludeIDs.Cast<object>().Select(r => ((SyncFailedRecord)r).ID).DefaultIfEmpty(-1).ToArray();
                // Parenthesised as in the department upload, so retried ids keep the DimType and
                // DimTall filters.
                extraRecordsSQL = $"AND ((CONVERT(datetime, d.LastEdit, 121) > CONVERT(datetime, @LastCompleted, 121)) OR d.Id IN({string.Join(",", upsertedRecordIds)}))";
            }

            // DimTypeName and ParentDimTall come from correlated subqueries, and rows with DimTall
            // 0 are left out. ORDER BY keeps rows of one type together, which the type-change
            // check in the loop relies on to handle the type record once per run of that type.
            var dimensionOverviewSql = $@"
SET DATEFORMAT dmy;
SELECT d.Id
, d.DimType
, (SELECT TOP 1 Navn FROM y..Dimensjonstype AS dt1 WHERE dt1.ID = d.DimType) AS DimTypeName
, d.DimTall
, d.Navn AS Name
, (SELECT TOP 1 DimTall FROM y..Dimensjon AS d1 WHERE d1.ID = d.ParentID) AS ParentDimTall
, d.LastEdit
, ISNULL(d.Ended, 0) AS Ended
FROM y..Dimensjon AS d
WHERE d.dimType = 1
AND DimTall <> 0
{extraRecordsSQL}
ORDER BY d.DimType
";
            try
            {
                List<DimensjonModel> dimensionsToSync;
                // The connection is disposed right after the query, so the rows are materialised
                // with ToList before any SpeedyCraft call.
                using (var connection = syncManager.UniConnectionInfo.OpenConnection())
                {
                    dimensionsToSync = connection.Query<DimensjonModel>(dimensionOverviewSql, new { LastCompleted = lastChange }).ToList();
                }
                
                int count = 0;
                int totalCount = dimensionsToSync.Count;
                // Holds the type of the last row whose type record was handled. It starts at 0,
                // which no selected row has, so the first row always goes through the type branch.
                // Example: types 1, 1, 1 enter that branch only on the first row.
                int DimType = 0;

                foreach (DimensjonModel item in dimensionsToSync)
                {
                    // The result starts as FAILED, so each continue below only has to set the
                    // description; the finally block adds it whichever path is taken.
                    var result = new SyncRecordResult
                    {
                        PK = item.Id,
                        Status = SyncHandlerStatus.FAILED,
                        StatusDescription = string.Empty
                    };

                    count++;

                    try
                    {
                        // UseDimension must contain ;Assignment;. An empty value becomes
                        // ;Assignment;, X; becomes X;Assignment; and X becomes X;Assignment;, so
                        // the entry is always bounded by semicolons. The check runs for every row,
                        // but once the value contains the entry nothing is written.
                        var value = syncManager.objSCImpExp.GetSetupValue("UseDimension");
                        if (string.IsNullOrEmpty(value))
                        {
                            syncManager.objSCImpExp.SetSetupValue("UseDimension", ";Assignment;");
                        } 
                        else if (!value.Contains(";Assignment;"))
                        {
                            if (value.EndsWith(";"))
                            {
                                syncManager.objSCImpExp.SetSetupValue("UseDimension", value + "Assignment;");
                            }
                            else
                            {
                                syncManager.objSCImpExp.SetSetupValue("UseDimension", value + ";Assignment;");
                            }
                        }

                        // One object serves first the type record and then the dimension record of
                        // this row; Close is called after each successful save, before the object
                        // is reopened with the next filter.
                        var objSCDimension = syncManager.objSCImpExp.CreateDimensionObject();

                        if (DimType != item.DimType)
                        {
                            // The type record's external id is DimType followed by the type
                            // number, e.g. DimType1. The same string is set below as the parent of
                            // every dimension of that type.
                            if (!objSCDimension.Open($"DimensionIdExt='DimType{item.DimType}'", ""))
                            {
                                var error = "FEIL: Kunne ikke koble til tblDimension tabellen i SC databasen";
                                result.Status = SyncHandlerStatus.FAILED;
                                result.StatusDescription = error;
                                OnMessage(error ?? "");
                                continue;
                            }

                            if (objSCDimension.Count == 0)
                            {
                                if (!objSCDimension.Add($"DimType{item.DimType}"))
                                {
                                    var error = $"FEIL: Kunne ikke opprette dimensjonstype til SC. Prøv igjen senere. Dimensjonstype {item.DimType} - {item.DimTypeName}";
                                    result.Status = SyncHandlerStatus.FAILED;
                                    result.StatusDescription = error;
                                    OnMessage(error);
                                    continue;
                                }
                            }

                            // Save DimType
                            DimType = item.DimType;
                            objSCDimension.Description = item.DimTypeName;
                            objSCDimension.DimensionIDText = item.DimType.ToString();
                            // Type records are saved with PassiveDimension 1 and dimension records
                            // with 0, both with SubSelectMax 1.
                            objSCDimension.PassiveDimension = 1;
                            objSCDimension.SubSelectMax = 1;
                            // The query selects only DimType 1, so this branch is always taken
                            // here.
                            if (item.DimType == 1)
                            {
                                objSCDimension.UseOnAssignment = true;
                            }

                            if (!objSCDimension.Save())
                            {
                                var error = $"FEIL: En feil oppstod under lagring av dimensjonstype til SC. Prøv igjen senere. Dimensjonstype {item.DimType} - {item.DimTypeName}";
                                result.Status = SyncHandlerStatus.FAILED;
                                result.StatusDescription = error;
                                OnMessage(error);
                                continue;
                            }

                            objSCDimension.Close();

                            var helpLibHistory = new RegistryHistoryHelpLib(syncManager.Connection);
                            // The type's history entry is keyed by the same DimType{n} string used
                            // as its external id.
                            helpLibHistory.UpdateOrInsertRegistryHistoryItem($"DimType{item.DimType}",
                                (int)RegistryHistoryTypes.Dimension,
                                "1",
                                "",
                                UpdateRegistryHistoryOptions.SP_DimensionEditDateTime);

                            OnMessage($"OK - Opplasting av Dimensjonstype {item.DimType} - {item.DimTypeName} var vellykket!");
                        }

                        // Save Dimension
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, count, totalCount, DisplayName)));
                        // A dimension's external id joins type and number with a semicolon: type 1
                        // and DimTall 420 give 1;420, while DimensionIDText gets only 420.
                        if (!objSCDimension.Open($"DimensionIdExt='{item.DimType};{item.DimTall}'", ""))
                        {
                            var error = "FEIL: Kunne ikke koble til tblDimension tabellen i SC databasen";
                            result.Status = SyncHandlerStatus.FAILED;
                            result.StatusDescription = error;
                            OnMessage(error ?? "");
                            continue;
                        }

                        if (objSCDimension.Count == 0)
                        {
                            if (!objSCDimension.Add($"{item.DimType};{item.DimTall}"))
                            {
                                var error = $"FEIL: Kunne ikke opprette dimensjon record til SC. Prøv igjen senere. Dimensjonstype {item.DimTypeName} - {item.DimTall} - {item.Name}";
                                result.Status = SyncHandlerStatus.FAILED;
                                result.StatusDescription = error;
                                OnMessage(error);
                                continue;
                            }
                        }

                        // Save dimension
                        objSCDimension.Description = item.Name;
                        objSCDimension.DimensionIDText = item.DimTall.ToString();

                        objSCDimension.PassiveDimension = 0;
                        // ShowRecord is the inverse of Ended.
                        objSCDimension.ShowRecord = !item.Ended;
                        objSCDimension.SubSelectMax = 1;
                        // Links the dimension under its type record by that record's external id,
                        // such as DimType1.
                        objSCDimension.SetParentDimensionIDExt($"DimType{item.DimType}");
                        if (item.DimType == 1)
                        {
                            objSCDimension.UseOnAssignment = true;
                        }

                        if (!objSCDimension.Save())
                        {
                            var error = $"FEIL: En feil oppstod under lagring av dimensjonstype til SC. Prøv igjen senere. Dimensjonstype {item.DimType} - {item.DimTypeName}";
                            result.Status = SyncHandlerStatus.FAILED;
                            result.StatusDescription = error;
                            OnMessage(error);
                            continue;
                        }

                        objSCDimension.Close();

                        var helpLibHistory2 = new RegistryHistoryHelpLib(syncManager.Connection);
                        // Unlike the type record, this history entry goes through the two-key
                        // variant, with DimTall and DimType passed separately rather than as the
                        // combined 1;420 string.
                        helpLibHistory2.UpdateOrInsertRegistryHistoryItem2(item.DimTall.ToString(), item.DimType.ToString(),
                            (int)RegistryHistoryTypes.Dimension,
                            "1",
                            "",
                            UpdateRegistryHistoryOptions.SP_DimensionEditDateTime);

                        result.Status = SyncHandlerStatus.SUCCESS;
                        result.StatusDescription = string.Empty;
                        OnMessage($"OK - Opplasting av {item.DimTypeName} {item.DimTall} - {item.Name} var vellykket!");
                    }
                    catch (Exception ex)
                    {
                        // An exception replaces the prefilled result, keeping the Id as PK and
                        // storing the full exception text.
                        result = new SyncRecordResult
                        {
                            PK = item.Id,
                            Status = SyncHandlerStatus.FAILED,
                            StatusDescription = ex.ToString()
                        };
                    }
                    finally
                    {
                        recordResults.Add(result);
                    }
                }
                if (dimensionsToSync.Count > 0)
                {
                    // LastEdit is not nullable, so Max would throw on an empty list; the count
                    // check above prevents that.
                    var tmpMax = dimensionsToSync.Max(x => x.LastEdit);
                    // LastChange never moves backwards: with lastChange 10 Mar and a batch whose
                    // newest edit is 8 Mar, for example only retried rows, 10 Mar is kept.
                    maxLastChange = tmpMax > lastChange ? tmpMax : lastChange;
                }
            }
            catch (Exception ex)
            {
                // Reached when the query fails or code outside the per-row try throws. LastChange
                // stays at its incoming value, so the same range is selected again next time.
                OnMessage($"FEIL: En feil har oppstått under opplasting av dimensjoner.\n{ex}");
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
                LastChange = maxLastChange,
                RecordResults = recordResults,
                Status = SyncHandlerStatus.SUCCESS,
                StatusDescription = string.Empty
            };
        }
        #endregion
    }
}
