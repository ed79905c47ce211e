/*
 * Pushes order scheduling data into the ImpExp library. DoSync reads changed orders through SQL,
 * writes each order's dates and contact onto its assignment, then creates or updates one schedule
 * for each participant of that assignment. It gets both the SQL connection and the ImpExp object
 * from TransportoppdragSyncManager, so InitializeSyncHandler must have built that object first.
 * Without it the null object throws, and the run is caught as a failure that disables the
 * remaining handlers of the session. The LastChange it returns is the watermark for the next run.
 * Orders listed in IncludeIDs are read again even when their LastEdit is not above that watermark.
 */
using SCImpExpNET;
using System;
using System.Collections.Generic;
using System.Data;

namespace Fennotor.Sync.ValbeLix
{
    /// <summary>
    /// Handler type numbers: the manager maps each value to its handler, and each handler reports
    /// its own value through Type.
    /// </summary>
    public enum RegistryTypes
    {
        // Core
        InitializeSync = 50,
        CreateOrderSchedulerItems = 5000,
    }

    public interface ICreateOrderSchedulerItemsSyncHandler : ISyncHandler
    {
    }

    // 5000
    public class CreateOrderSchedulerItemsSyncHandler : SyncHandler, ICreateOrderSchedulerItemsSyncHandler
    {
        /// <summary>
        /// The value the manager's GetSyncRegisterHandler switches on to build this handler.
        /// </summary>
        public override int Type => (int)RegistryTypes.CreateOrderSchedulerItems;

        public CreateOrderSchedulerItemsSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "CreateOrderSchedulerItemsSync";
            DisplayName = "Laster ordre scheduler registre";
            Description = "Laster ordre scheduler registre";
        }

        /// <summary>
        /// Any exception from the query or the library lands in the outer catch. That catch fails
        /// the whole register but still returns the record results gathered so far and the
        /// watermark as it then stood.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // If SyncManager is another manager type this is null, and its first use inside the
            // try throws into the outer catch.
            TransportoppdragSyncManager syncManager = SyncManager as TransportoppdragSyncManager;

            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            string statusDescription = "";
            SyncHandlerStatus syncHandlerStatus = SyncHandlerStatus.Success;



            DateTime newestLastEdit = DateTime.Now;
            DateTime graceDate = new DateTime(1999, 1, 1, 0, 0, 0);
            // A missing LastChange becomes DateTime.MinValue, so it always falls below the grace
            // date.
            DateTime lastDate = args.LastChange ?? DateTime.MinValue;
            Boolean lastdateUsed = true;

            // Anything older than the grace date turns the LastEdit filter off and starts the
            // watermark at the grace date. A first run therefore reads every exported order, and
            // hands back the grace date if no row comes back.
            if (lastDate < graceDate)
            {
                lastdateUsed = false;
                lastDate = graceDate;
            }
            newestLastEdit = lastDate;

            String sqlstring = "";
            sqlstring += " SELECT ";
            // Each of the four date columns becomes NULL unless isdate accepts the text. The time
            // columns are cast to datetime, and only their time of day is used later.
            sqlstring += " case when isdate(o.Leveringsdato) = 1 then o.Leveringsdato else NULL end StartDate ";
            sqlstring += " ,case when isdate(Userdefined_3) = 1 then cast(cast(Userdefined_3 as time) as datetime) else NULL end StartTime ";
            sqlstring += " ,case when isdate(Userdefined_8) = 1 then cast(cast(Userdefined_8 as date) as datetime) else NULL end EndDate ";
            sqlstring += " , case when isdate(Userdefined_9) = 1 then cast(cast(Userdefined_9 as time) as datetime) else NULL end EndTime ";
            // Contact is the first matching contact name, followed by a space and the phone number
            // of the given type when the left join finds one.
            sqlstring += " ,(select top 1 name + isnull(' ' + p.Phone,'') ";
            sqlstring += " from c..c_Contacts c ";
            sqlstring += " left join c..c_Phone p on c.Namelink = p.NameLink and p.phonetype = '150102' ";
            sqlstring += " where c.Namelink = Userdefined_7) Contact ";
            sqlstring += " ,Ordrenr ";
            sqlstring += " ,o.LastEdit ";
            sqlstring += " FROM c..ORDRE o ";
            sqlstring += " inner join t..sc_OrdreHead oh on o.Ordrenr = oh.uniOrdreNo ";
            // Only orders whose header row has ExportOrderToSC set are read.
            sqlstring += " where oh.ExportOrderToSC <> 0 ";

            if (lastdateUsed)
            {
                // Both sides are compared as style 121 text, the layout
                // DateTime2CustomStringFormat writes. An order whose LastEdit equals the watermark
                // exactly is not read again.
                sqlstring = sqlstring + " and (convert(datetime,o.LastEdit,121)>convert(datetime,'" + HelpFunctions.DateTime2CustomStringFormat(lastDate) + "',121)) ";
            }

            if (args.IncludeIDs.Count > 0)
            {
                String ordre = "";
                foreach (SyncFailedRecord r in args.IncludeIDs)
                {
                    if (ordre != "")
                    {
                        ordre += ",";
                    }
                    // Single quotes are doubled and each ID is quoted and comma-joined, so the IDs
                    // 12 and O'1 become '12','O''1'.
                    ordre += "'" + r.ID.ToString().Replace("'", "''") + "'";
                }

                sqlstring = sqlstring + " OR o.Ordrenr in (" + ordre + ") "; // Ta også med de ikke opplastede ordre på nytt
            }

            try
            {
                // A null or empty table skips all work: no messages, no record results, and the
                // watermark stays at the incoming value.
                DataTable dt = syncManager.Connection.ExecuteDataTable(sqlstring);
                if (dt != null && dt.Rows.Count > 0)
                {
                    OnMessage("Opplasting av ordre scheduler startet.");
                    // One assignment object and one schedule object serve every row; each Open
                    // call reloads them by filter.
                    CSCAssignment objAssignment = syncManager.objSCImpExp.CreateAssignmentObject();
                    CSCSchedule objSchedule = syncManager.objSCImpExp.CreateScheduleObject();
                    String error = "";
                    int recordcount = 0;
                    int antallrecords = dt.Rows.Count;
                    foreach (DataRow row in dt.Rows)
                    {
                        recordcount++;
                        error = "";
                        string skrevetOrdrenr = row["Ordrenr"].ToString();
                        var recordResult = new SyncRecordResult();
                        recordResult.PK = skrevetOrdrenr;
                        recordResult.Status = SyncHandlerStatus.Failure;

                        // Opens the assignment whose external ID is the order number.
                        bool opened = objAssignment.Open("AssignmentIDExt='" + skrevetOrdrenr + "'", "");
                        if (!opened) { error = "Failed open tblAssignment table!"; }

                        // A row whose assignment opens but has Count 0 gets no record result. It
                        // is still counted for progress. A failed Open is recorded as a Failure.
                        if (!opened || objAssignment.Count != 0)
                        {
                            if (opened)
                            {
                                DateTime? ordreStartDate = row.Field<DateTime?>("StartDate");
                                DateTime? ordreStartTime = row.Field<DateTime?>("StartTime");
                                DateTime? ordreEndDate = row.Field<DateTime?>("EndDate");
                                DateTime? ordreEndTime = row.Field<DateTime?>("EndTime");
                                // Missing values fall back to now, and a missing end copies the
                                // start. With no StartDate, a StartTime of 08:30 and no end
                                // values, both FromDate and ToDate become today at 08:30.
                                if (!ordreStartDate.HasValue) { ordreStartDate = DateTime.Now; }
                                if (!ordreStartTime.HasValue) { ordreStartTime = DateTime.Now; }
                                if (!ordreEndDate.HasValue) { ordreEndDate = ordreStartDate; }
                                if (!ordreEndTime.HasValue) { ordreEndTime = ordreStartTime; }
                                // The date part comes from the date column and the time of day
                                // from the time column.
                                ordreStartDate = ordreStartDate.Value.Date + ordreStartTime.Value.TimeOfDay;
                                ordreEndDate = ordreEndDate.Value.Date + ordreEndTime.Value.TimeOfDay;
                                objAssignment.FromDate = ordreStartDate.Value;
                                objAssignment.ToDate = ordreEndDate.Value;
                                objAssignment.OurReferenceCode = row.Field<string>("Contact");

                                // opened now carries the Save result; a failed save leaves the
                                // record at Failure and skips the schedules.
                                opened = objAssignment.Save();
                                if (!opened) { error = "Failed save order!"; }
                                if (!opened)
                                {
                                    recordResult.StatusDescription = "Failed!";
                                    OnMessage("Error update order ID: " + skrevetOrdrenr + " " + error);

                                }
                                else
                                {
                                    recordResult.Status = SyncHandlerStatus.Success;
                                    OnMessage("Ordre " + skrevetOrdrenr + " updated - OK");
                                }


                                if (opened)
                                {
                                    String ExtCode = "";
                                    recordResult.Status = SyncHandlerStatus.Success;


                                    // ParticipantGetFirst and ParticipantGetNext fill ExtCode by
                                    // ref. An assignment with no participants leaves the record at
                                    // Success with no schedule written.
                                    if (objAssignment.ParticipantGetFirst(ref ExtCode))
                                    {
                                        do
                                        {
                                            // The schedule key joins order number and participant
                                            // code, so order 1234 with participant E7 gives
                                            // 1234E7.
                                            String scheduleExtId = skrevetOrdrenr + ExtCode;
                                            opened = objSchedule.Open("ScheduleIDExt ='" + scheduleExtId + "'", "");
                                            if (!opened) { error = "Failed open tblSchedule table " + scheduleExtId; }
                                            if (opened)
                                            {
                                                // A new schedule is added, then linked to the order
                                                // and the participant. An existing schedule keeps
                                                // its links and only has its times rewritten.
                                                if (objSchedule.Count == 0)
                                                {
                                                    opened = objSchedule.Add(scheduleExtId);
                                                    if (!opened) { error = error + "Crash on add scheduler " + scheduleExtId; }
                                                    if (opened)
                                                    {
                                                        // Tilordne
                                                        opened = objSchedule.SetAssignmentIDExt(skrevetOrdrenr);
                                                        if (!opened) { error = "Failed set scheduler order " + skrevetOrdrenr; }
                                                        if (opened)
                                                        {
                                                            opened = objSchedule.SetEmployeeIDExt(ExtCode);
                                                            if (!opened) { error = "Failed set scheduler employee " + ExtCode; }
                                                        }
                                                    }
                                                }
                                                if (opened)
                                                {
                                                    // Start and end come from the assignment dates just
                                                    // saved, so schedule and assignment carry the same
                                                    // times.
                                                    objSchedule.StartTime = ordreStartDate.Value;
                                                    objSchedule.EndTime = ordreEndDate.Value;
                                                    opened = objSchedule.Save();
                                                    if (!opened) { error = error + "Crash on save scheduler" + scheduleExtId; }
                                                }
                                            }
                                            // One failing participant marks the whole record
                                            // Failure, and later participants that succeed do not
                                            // reset it.
                                            if (!opened)
                                            {
                                                recordResult.StatusDescription = "Failed!";
                                                recordResult.Status = SyncHandlerStatus.Failure;
                                                OnMessage("Failed update scheduler for Order " + skrevetOrdrenr + " Employee " + ExtCode + " " + error);
                                            }
                                            else
                                            {
                                                OnMessage("Created/updated scheduler for Order " + skrevetOrdrenr + " Employee " + ExtCode + " ok");
                                            }

                                        } while (objAssignment.ParticipantGetNext(ref ExtCode));
                                    }


                                }
                            }
                            recordResults.Add(recordResult);
                            // recordcount counts every row read, including skipped ones, so the
                            // third of ten rows reports 3 of 10.
                            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, recordcount, antallrecords, "Ordre scheduler")));
                        }
                    }
                    objAssignment.Close();
                    String LastEditDateAndTime = "";

                    try
                    {
                        // The new watermark is the newest LastEdit among the rows read, so an
                        // order edited while this run was working stays above it. This runs only
                        // when at least one row came back.
                        LastEditDateAndTime = HelpFunctions.NewestDateString(dt, "LastEdit");
                    }
                    catch (Exception ex)
                    {
                        // With no string the watermark stays at the incoming value.
                        LastEditDateAndTime = "";
                        OnMessage("LastEditDateAndTime feilet: " + ex.Message.ToString());
                    }
                    if (LastEditDateAndTime != null && LastEditDateAndTime != "")
                    {
                        // A string that does not parse comes back as DateTime(1,1,1), which the
                        // following check leaves below the watermark.
                        DateTime newlastedit = HelpFunctions.DTString2DateTime2(LastEditDateAndTime);
                        // The watermark only moves forward.
                        if (newestLastEdit < newlastedit)
                        {
                            newestLastEdit = newlastedit; // Finner nyeste LastEdit blant ordrene som ble lest
                        }
                    }
                    OnMessage("Opplasting av ordre scheduler ferdig.");
                }
            }
            catch (Exception ex)
            {
                syncHandlerStatus = SyncHandlerStatus.Failure;
                statusDescription = ex.Message;
                OnMessage(ex.ToString());
                // This is the same session flag InitializeSyncHandler sets when the library object
                // cannot be built.
                syncManager.DisableAllHandlersinThisSession = true;
            }

            // LastChange is the incoming watermark (or the grace date), raised to the newest
            // LastEdit read when that is later.
            return new SyncRegisterResult
            {
                Status = syncHandlerStatus,
                StatusDescription = statusDescription,
                RecordResults = recordResults,
                LastChange = newestLastEdit
            };
        }
    }
}
