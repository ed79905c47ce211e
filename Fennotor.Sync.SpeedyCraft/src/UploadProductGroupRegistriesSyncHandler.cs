/*
 * Uploads product groups to SpeedyCraft through the SCImpExp category object. DoSync reads groups
 * from VareGruppe, either those edited since the last watermark or all of them, together with any
 * IDs passed back in IncludeIDs. It opens each group by its external ID, creates it if it is
 * missing, and sets its name and parent before saving it. Each saved group gets a registry history
 * entry of type ProductGroup. The result lists one SyncRecordResult per row and a LastChange value
 * that can only move forward from the date searched from.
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
    interface IUploadProductGroupRegistriesSyncHandler : ISyncHandler
    {
    }

    /// <summary>
    /// Handles the product group upload: the constructor sets the labels shown for it, Type reports
    /// MyType, and DoSync does the work.
    /// </summary>
    class UploadProductGroupRegistriesSyncHandler : SyncHandler, IUploadProductGroupRegistriesSyncHandler
    {
        /// <summary>
        /// The new modifier hides the base class's MyType constant, so this value and the base one
        /// stay separate; the Type override returns this one.
        /// </summary>
        public new const int MyType = 50110;
        public override int Type
        {
            get
            {
                return MyType;
            }
        }

        public UploadProductGroupRegistriesSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            // DisplayName and Description carry the same Norwegian label; Name is a fixed key
            // without spaces.
            Name = "UploadProductGroupRegistriesSync";
            DisplayName = "Varegruppe - Opplasting";
            Description = "Varegruppe - Opplasting";
        }

        /// <summary>
        /// Each row is reported as its own SyncRecordResult. An exception, in or outside the per-row
        /// loop, marks the whole run Failed and disables the remaining handlers for this session.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // The connection, the SCImpExp object and the log are all reached through this cast,
            // so the handler works only with a SpeedyCraftSyncManager.
            SpeedyCraftSyncManager speedyCraftManager = SyncManager as SpeedyCraftSyncManager;

            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            string statusDescription = "";
            SyncHandlerStatus status = SyncHandlerStatus.Success;
            DateTime retLastchange = DateTime.Now;

            // A missing LastChange becomes DateTime.MinValue, which is below 1999-01-01. In that
            // case the date filter is dropped and every group is read, with date_from moved up to
            // that floor. Any LastChange on or after the floor keeps the filter.
            DateTime date_from_top = new DateTime(1999, 1, 1);
            DateTime date_from = args.LastChange.HasValue ? args.LastChange.GetValueOrDefault() : DateTime.MinValue;
            bool useDateSearch = true;

            if (date_from < date_from_top)
            {
                useDateSearch = false;
                date_from = date_from_top;
            }

            // The returned LastChange starts at the date searched from. It only moves forward if
            // the rows read report a later LastEdit, so an empty result keeps the previous
            // watermark.
            retLastchange = date_from;

            string sqlStatement = "";
            sqlStatement += "set dateformat dmy; ";
            // The always-true "1=1" lets the optional date clause start with "and" and the ID
            // clause start with "OR".
            sqlStatement += "SELECT GruppeID, Beskrivelse, ParentGroup, LastEdit FROM c..VareGruppe where 1=1 ";
            if (useDateSearch)
            {
                // The comparison is strictly greater, so a group whose LastEdit equals the stored
                // watermark is not read again.
                sqlStatement += " and (convert(datetime,LastEdit,121)>convert(datetime,'" + HelpFunctions.DateTime2CustomStringFormat(date_from) + "',121)) ";
            }

            List<object> idParameters = new List<object>();
            // Each earlier failed record becomes a numbered parameter in the order given. Three
            // IDs, for example, produce "OR GruppeID in (@1,@2,@3)" with idParameters holding the
            // three IDs as strings. Because AND binds tighter than OR, these groups are read
            // whatever their LastEdit.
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
                    // The parameter name uses the count after Add, so numbering starts at @1 and
                    // matches its position in idParameters.
                    idList += "@" + idParameters.Count;
                }
                sqlStatement += " OR GruppeID in (" + idList + ") ";
            }

            try
            {
                // When the table is null or has no rows, nothing is uploaded, the status stays
                // Success and the watermark stays at date_from.
                DataTable dtExport = speedyCraftManager.Connection.ExecuteDataTable(sqlStatement, idParameters.ToArray());
                if (dtExport != null)
                {
                    if (dtExport.Rows.Count > 0)
                    {
                        this.OnMessage("Opplasting av Vare Gruppe startet.");
                        try
                        {

                            // A single category object serves every row. Each Open repositions it
                            // on one external ID before that row's fields are set.
                            CSCCategory objCategory = speedyCraftManager.objSCImpExp.CreateCategoryObject();
                            RegistryHistoryHelpLib registryHistoryHelpLib = new RegistryHistoryHelpLib(speedyCraftManager.Connection);

                            bool returnValue = false;
                            String errormessage;

                            int currentCount = 0;
                            int totalCount = dtExport.Rows.Count;
                            foreach (DataRow row in dtExport.Rows)
                            {
                                currentCount++;

                                errormessage = "";
                                String groupID = row["GruppeID"].ToString();
                                String description = row["Beskrivelse"].ToString();
                                String parentGroup = row["ParentGroup"].ToString();

                                SyncRecordResult syncRecordResult = new SyncRecordResult();
                                syncRecordResult.PK = groupID;
                                // Each row starts as Failed and switches to Success only after its
                                // save and history update have both been done.
                                syncRecordResult.Status = SyncHandlerStatus.Failed;

                                // Single quotes in the ID are doubled for the filter text, so an
                                // ID written O'B becomes 'O''B'.
                                returnValue = objCategory.Open("CategoryIDExt='" + groupID.Replace("'", "''") + "'");
                                if (returnValue)
                                {
                                    // A Count of zero means no category has this external ID yet,
                                    // so Add creates one. Otherwise the category that was found is
                                    // updated in place.
                                    if (objCategory.Count == 0)
                                    {
                                        returnValue = objCategory.Add(groupID);
                                    }

                                    if (returnValue)
                                    {
                                        objCategory.CategoryName = description;

                                        // A group that names itself or no group as parent is
                                        // uploaded as a top-level category with parent "0".
                                        if (groupID == parentGroup || parentGroup == "")
                                        {
                                            returnValue = objCategory.SetParentCategoryIDExt("0");
                                        }
                                        else
                                        {
                                            returnValue = objCategory.SetParentCategoryIDExt(parentGroup);
                                        }

                                        // A parent that can't be set (e.g. not yet uploaded)
                                        // fails the row without saving, so it is retried.
                                        if (!returnValue)
                                        {
                                            errormessage = "Failed set parent category!";
                                        }
                                        else
                                        {
                                            returnValue = objCategory.Save();
                                            if (!returnValue)
                                            {
                                                errormessage = "Failed save category!";
                                            }
                                        }
                                    }
                                    else
                                    {
                                        errormessage = "Failed add category!";
                                    }
                                }
                                else
                                {
                                    errormessage = "Failed open tblCategory table|";
                                }

                                // A failed row keeps status Failed and gets no registry history
                                // entry. Processing then continues with the next row.
                                if (!returnValue)
                                {
                                    syncRecordResult.StatusDescription = "Failed!";
                                    OnMessage("Error syncronizing category ID: " + groupID + " " + errormessage);
                                }
                                else
                                {
                                    {
                                        syncRecordResult.Status = SyncHandlerStatus.Success;
                                        OnMessage("Vare Gruppe ID: " + groupID + " lastet opp ok");
                                        // The history entry is written only after Save succeeds,
                                        // so it reflects groups that were actually uploaded.
                                        registryHistoryHelpLib.UpdateOrInsertRegistryHistoryItem(groupID, (int)RegistryHistoryTypes.ProductGroup, "1");
                                    }
                                }
                                recordResults.Add(syncRecordResult);
                                // Progress is reported for every row, whether it succeeded or
                                // failed, so currentCount reaches totalCount.
                                OnProgress(new SyncProgressEventArgs(new SyncProgress(0,0,currentCount,totalCount, "Vare Gruppe")));
                            }
                            objCategory.Close();

                            String lastdatetime = "";
                            try
                            {
                                // The new watermark is the newest LastEdit among the rows read
                                // above, so a group edited during the run is selected again. A
                                // failure here leaves the watermark at the search start, so the
                                // same rows are sent again next run.
                                lastdatetime = HelpFunctions.NewestDateString(dtExport, "LastEdit");
                            }
                            catch (Exception ex)
                            {
                                lastdatetime = "";
                                OnMessage("LastEditDateAndTime feilet: " + ex.Message);
                                speedyCraftManager.log.Fatal("LastEditDateAndTime feilet: " + ex.Message);
                            }
                            // An empty or null string leaves the watermark at date_from. A parsed
                            // value replaces it only if it is later. For example, when the only
                            // rows came in through IncludeIDs with an older LastEdit, the
                            // watermark stays at date_from.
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
                        }
                        catch (Exception ex)
                        {
                            // Results for rows handled before the exception stay in recordResults,
                            // and the closing message below is still sent.
                            OnMessage("Fatal: " + ex);
                            status = SyncHandlerStatus.Failed;
                            statusDescription = ex.Message;
                            speedyCraftManager.DisableAllHandlersinThisSession = true;
                        }
                        this.OnMessage("Opplasting av Vare Gruppe ferdig.");
                    }
                }
            }
            catch (Exception syncException)
            {
                status = SyncHandlerStatus.Failed;
                statusDescription = syncException.Message;
                OnMessage(syncException.ToString());
                speedyCraftManager.log.Fatal(syncException.ToString());

                speedyCraftManager.DisableAllHandlersinThisSession = true;
            }

            // LastChange is returned even when the status is Failed. In that case it still holds
            // date_from unless the watermark step had already moved it.
            return new SyncRegisterResult { Status = status, StatusDescription = statusDescription, RecordResults = recordResults, LastChange = retLastchange };
        }
    }
}
