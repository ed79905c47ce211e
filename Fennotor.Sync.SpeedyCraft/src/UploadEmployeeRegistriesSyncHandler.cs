/*
 * Uploads employees changed since the last run from the local employee, name, clerk and
 * employee-detail tables into SpeedyCraft, through the employee object the sync manager creates.
 * DoSync builds one SQL query from the stored LastChange and any retry IDs. For each row it opens
 * or adds the matching SpeedyCraft employee, copies name, visibility, clerk flag, contact details
 * and, when enabled, the department, and saves. Each row yields one SyncRecordResult, and saved
 * rows are also written to the registry history. The returned LastChange rises to the newest
 * LastEdit read; an exception fails the run and sets DisableAllHandlersinThisSession.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync;
using Fennotor.Sync.SpeedyCraft;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Adds no members to ISyncHandler; it only gives this handler an interface type of its own.
    /// </summary>
    interface IUploadEmployeeRegistriesSyncHandler : ISyncHandler
    {
    }

    internal class UploadEmployeeRegistriesSyncHandler : SyncHandler, IUploadEmployeeRegistriesSyncHandler
    {


        public UploadEmployeeRegistriesSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "UploadEmployeeRegistriesSync";
            DisplayName = "Ansatte - Opplasting";
            Description = "Ansatte - Opplasting";
        }

        #region ISyncHandler Members

        /// <summary>
        /// The new modifier hides the inherited MyType; Type returns this value, so callers reading
        /// Type through the base class still get 50030.
        /// </summary>
        public new const int MyType = 50030;
        public override int Type
        {
            get { return MyType; }
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // Requires a SpeedyCraftSyncManager: the as cast gives null for any other manager, and
            // the first use of syncManager below then throws.
            var syncManager = SyncManager as SpeedyCraftSyncManager;

            var results = new List<SyncRecordResult>();
            var status = SyncHandlerStatus.Completed;
            var statusDescription = "";

            DateTime newLastSyncDate = DateTime.Now;
            DateTime MinSyncDate = new DateTime(1999, 1, 1, 0, 0, 0, 0);

            //get last changed date
            DateTime SyncDate = args.LastChange != null ? args.LastChange.GetValueOrDefault() : DateTime.MinValue;

            bool UseSyncDate = true;


            //set minimum last sync date. (Some systems has no last sync date..?) ...
            if (SyncDate < MinSyncDate)
            {
                // A missing LastChange becomes DateTime.MinValue and lands here, so the LastEdit
                // condition is left out and every employee is read; the date is raised to the
                // MinSyncDate floor.
                UseSyncDate = false;
                SyncDate = MinSyncDate;
            }

            // The returned LastChange starts at the input date, or at the floor, so a run that
            // reads no rows or throws gives that date back; the DateTime.Now value above is never
            // returned.
            newLastSyncDate = SyncDate;



            var sql ="";
            // Makes the server read ambiguous date strings in this batch as day-month-year.
            sql += "set dateformat dmy; ";
            // One row per joined tl_employee record; the left joins keep employees without a name,
            // Selger or LN_EmployeeDetails row, and several matching Selger or detail rows would
            // repeat the employee.
            sql += @" SELECT emp.EmployeeNumber, cn.Name EmployeeName ";
            sql += @" , ISNULL(emp.dim2, 0) AS employeeDepartment";
            sql += @" ,case when ISNULL(emp.EndDate,0)<>0 then case when emp.EndDate < getdate() then 1 else 0 end else 0 end as CloseStatus ";
            sql += @" ,case when s.Ansatt_nr is null then 0 else 1 end as IsOfficeClerk ";
            // Each subquery takes one standard entry of one phone type for the employee's NameID;
            // with no match the column is null and is copied below as an empty string.
            sql += @" ,(Select top 1 phone from c..c_Phone where phonetype = 150101 and abs(isnull(standard,0)) = 1 and emp.NameID = namelink) phone ";
            sql += @" ,(Select top 1 phone from c..c_Phone where phonetype = 150102 and abs(isnull(standard,0)) = 1 and emp.NameID = namelink) mobil ";
            sql += @" ,(Select top 1 phone from c..c_Phone where phonetype = 150103 and abs(isnull(standard,0)) = 1 and emp.NameID = namelink) fax ";
            sql += @" ,(Select top 1 mailadr from c..c_email where abs(isnull(standard,0)) = 1 and emp.NameID = namelink) mailadr ";
            // ISNULL turns a missing detail row into 0, and abs turns a stored -1 into 1, which
            // hides the employee below.
            sql += @" ,abs(ISNULL(LNED.empstatus,0)) as EmpStatus ";
            sql += @" ,emp.LastEdit ";
            sql += @" FROM c..tl_employee emp left join c..c_name cn on emp.nameid = cn.id ";
            sql += @" left join c..Selger s on s.Ansatt_nr = emp.EmployeeNumber ";
            sql += @" LEFT join y..LN_EmployeeDetails LNED on LNED.EmpNo=emp.EmployeeNumber ";
            sql += @" where 1=1 ";

            // Only employees whose LastEdit is later than SyncDate; both sides are converted with
            // style 121, the literal coming from DateTime2CustomStringFormat.
            if (UseSyncDate)
                sql += @" and (convert(datetime,emp.LastEdit,121)>convert(datetime,'" + HelpFunctions.DateTime2CustomStringFormat(SyncDate) + "',121)) ";

            // Builds a retry list from IDs that parse as long, e.g. "12", "x", "40" gives "12,40";
            // non-numeric IDs are dropped and an all-invalid list adds nothing.
            if (args.IncludeIDs.Count > 0)
            {
                var includedIdString = "";
                foreach (SyncFailedRecord rec in args.IncludeIDs)
                {
                    long id;
                    if (!long.TryParse(rec.ID.ToString(), out id)) continue;
                    if (includedIdString != "") includedIdString += ",";
                    includedIdString += id.ToString();
                }
                // Appended after the date condition, so SQL's AND-before-OR precedence returns
                // these employees even when their LastEdit is older than SyncDate.
                if (includedIdString != "")
                    sql += @" OR emp.EmployeeNumber in (" + includedIdString + ") ";
            }




            try
            {
                //loop all unsynchronized employees
                var tb = syncManager.Connection.ExecuteDataTable(sql);
                // With no rows nothing is reported, results stay empty and LastChange is the input
                // date.
                if (tb != null && tb.Rows.Count > 0)
                {
                    OnMessage("Opplasting av Ansatt startet.");
                    // One employee object and one history helper serve all rows; each row re-opens
                    // the object with its own filter.
                    var employeeObject = syncManager.objSCImpExp.CreateEmployeeObject();
                    var syncHistoryHelpLib = new History.RegistryHistoryHelpLib(syncManager.Connection);

                    var iSyncIndex = 0;
                    var iTotalCount = tb.Rows.Count;

                    foreach (DataRow dr in tb.Rows)
                    {
                        iSyncIndex = iSyncIndex + 1;
                        string sError = "";
                        string sEmployeeNumber = dr["EmployeeNumber"].ToString();
                        string sEmployeeName = dr["EmployeeName"].ToString();

                        // A value that is not an int makes Field<int> throw, which ends the whole
                        // run through the outer catch rather than failing only this row.
                        int EmpStatus = dr.Field<int>("EmpStatus");
                        int IsOfficeClerk = dr.Field<int>("IsOfficeClerk");

                        var employeeDepartment = dr.Field<int>("employeeDepartment");

                        #region must be here.
                        //create a new result object
                        var result = new SyncRecordResult();
                        result.PK = sEmployeeNumber;
                        result.Status = SyncHandlerStatus.Failed;///antar feil. Altså ikke nullstilt opp med kommentarobjektet.

                        #endregion

                        //Update employee

                        bool success = employeeObject.Open("EmployeeIDExt='" + sEmployeeNumber + "'");
                        // Open filters on EmployeeIDExt equal to the local employee number; Count
                        // 0 afterwards means SpeedyCraft has no such employee yet.
                        if (!success)
                        {
                            sError = "Failed open tblEmployee table!";
                        }


                        // Each step runs only while success is still true, so sError holds the message
                        // of the first step that failed.
                        if (success)
                        {
                            //finnes den ansatte?
                            if (employeeObject.Count == 0)
                            {
                                // Adds the employee keyed by the local number, so the next Open
                                // with the same filter finds it.
                                success = employeeObject.Add(sEmployeeNumber);
                                if (!success)
                                {
                                    sError = "Failed add employee!";
                                }
                            }
                        }

                        if (success)
                        {
                            employeeObject.Lastname = sEmployeeName;
                            // EmpStatus 1 hides the employee; any other value, including 0 for a
                            // missing detail row, shows it.
                            employeeObject.ShowRecord = (EmpStatus == 1 ? false : true);
                            employeeObject.IsOfficeClerk = (IsOfficeClerk == 1 ? true : false);
                            employeeObject.Email = dr["mailadr"].ToString();
                            employeeObject.Fax = dr["fax"].ToString();
                            employeeObject.Mobile = dr["mobil"].ToString();
                            employeeObject.Phone = dr["phone"].ToString();

                            //check for avdeling.
                            if (syncManager.SyncConnectionInfo.SynchronizeDepartments && employeeDepartment != 0)
                            {
                                // Department 0 means dim2 was null or 0, and then the department
                                // is not touched.
                                if (!employeeObject.SetDepartmentIDExt(employeeDepartment.ToString()))
                                {
                                    result.PK = sEmployeeNumber;
                                    result.Status = SyncHandlerStatus.Failed;
                                    result.StatusDescription = $"FEIL: Avdeling {employeeDepartment} feiler å bli lagt til ansatt {sEmployeeNumber} - {sEmployeeName}. Avdeling vil bli merket for eksportering for neste synk.";

                                    OnMessage($"FEIL: Avdeling {employeeDepartment} feiler å bli lagt til ansatt {sEmployeeNumber} - {sEmployeeName}. Avdeling vil bli merket for eksportering for neste synk.");

                                    // Sets the matching Dimensjon row's LastEdit to the current
                                    // time, so date-filtered reads of that table see the
                                    // department as changed.
                                    const string sqlUpdateDepartmentCrossReference = @"
UPDATE y..Dimensjon
SET LastEdit = GETDATE()
WHERE DimTall = @DepartmentRef
AND DimType = 2
;";
                                    // Runs on its own connection from UniConnectionInfo, which the
                                    // using block disposes after the update.
                                    using (var conn = syncManager.UniConnectionInfo.OpenConnection()) {
                                        conn.Execute(sqlUpdateDepartmentCrossReference, new { DepartmentRef = employeeDepartment });
                                    }

                                    results.Add(result);
                                    // The employee is not saved; continue also skips the generic
                                    // failure log and the progress event for this row, and its
                                    // result is already added here.
                                    continue;
                                }
                            }




                            // Save writes the fields set above; a failed save leaves the result
                            // Failed with this message.
                            success = employeeObject.Save();
                            if (!success)
                            {
                                sError = "Failed save employee!";
                            }
                        }

                        if (!success)
                        {
                            result.StatusDescription = "Failed!";

                            syncManager.log.Error("Error syncronizing employee ID: " + sEmployeeNumber + " " + sError);
                            OnMessage("Error syncronizing employee ID: " + sEmployeeNumber + " " + sError);
                        }
                        else
                        {
                            // Only a saved employee is marked Completed and written to history
                            // under the Employee type.
                            result.Status = SyncHandlerStatus.Completed;
                            OnMessage("Ansatt " + sEmployeeNumber + " lastet opp ok");

                            //Write Item History
                            syncHistoryHelpLib.UpdateOrInsertRegistryHistoryItem(sEmployeeNumber, (int)RegistryHistoryTypes.Employee, "1", "", History.UpdateRegistryHistoryOptions.AddUpdateSpeedyOrderNr);

                        }
                        // Every row that gets this far adds exactly one result, whether it
                        // succeeded or failed.
                        results.Add(result);

                        //****************************************************
                        //Current Progress 
                        //****************************************************

                        //add to the progress
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, iSyncIndex, iTotalCount, "Ansatt")));
                    }

                    //close table
                    employeeObject.Close();

                    // Moves LastChange up to the newest LastEdit among the rows read, so a row
                    // edited while this run was working stays above it for the next date filter.
                    string sMaxLastEdit = "";
                    try
                    {
                        sMaxLastEdit = HelpFunctions.NewestDateString(tb, "LastEdit");
                    }
                    catch (Exception e)
                    {
                        // Only logged; LastChange then stays at the input date, so the same rows
                        // are read again on the next run.
                        sMaxLastEdit = "";
                        OnMessage("LastEditDateAndTime feilet: " + e.Message.ToString());
                        syncManager.log.Fatal("LastEditDateAndTime feilet: " + e.Message.ToString());
                    }
                    if (sMaxLastEdit != null && sMaxLastEdit != "")
                    {
                        //Use maxlastedit from feedingtable then the other maxlastedit will be overrided
                        //only if maxlastedit is greaterthan current
                        var maxLastEdit = HelpFunctions.DTString2DateTime2(sMaxLastEdit);
                        // LastChange only moves forward: input 08:00 with newest LastEdit 09:30
                        // returns 09:30, but a retry row older than 08:00 cannot lower it.
                        if (newLastSyncDate < maxLastEdit)
                        {
                            newLastSyncDate = maxLastEdit;
                        }
                    }
                    OnMessage("Opplasting av Ansatt ferdig.");
                }
            }

            catch (Exception ex) { status = SyncHandlerStatus.Failed; statusDescription = ex.Message; OnMessage(ex.ToString()); syncManager.log.Fatal(ex.ToString()); syncManager.DisableAllHandlersinThisSession = true; }


            // After an exception Status is Failed with the message, results hold the rows finished
            // before it, and LastChange is still the input date.
            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = results,
                LastChange = newLastSyncDate
            };


        }

        #endregion
    }
}
