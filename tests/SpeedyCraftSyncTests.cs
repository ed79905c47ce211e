/*
 * Drives SpeedyCraftSyncManager end to end against a TestHost. Each test seeds the host's store
 * with XML rows and registers answers on host.Uni, matched by text the issued statement contains.
 * It then runs InitializeSync (type 50) before one or two handler types, and checks the store
 * tables, the per-record results, the messages and host.Uni.StatementLog. Several upload tests
 * check that LastChange follows the newest row actually read, not the table-wide MAX answer, and
 * that history rows carry the handler's TypeRef. Delete tests check that a record still referenced
 * by another table is hidden rather than removed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fennotor.Sync;
using Fennotor.Sync.SpeedyCraft;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>The SpeedyCraft sync, Uni -> SpeedyCraft, run through the real manager as the platform does.</summary>
    public class SpeedyCraftSyncTests
    {
        /// <summary>Runs InitializeSync and then the types; the args go to every type but 50.</summary>
        internal static (List<SyncRegisterResult> Results, List<string> Messages, SpeedyCraftSyncManager Manager) Run(TestHost host, SyncRegisterArgs args, params int[] types) =>
            Run(host, TestHost.Settings(), args, types);

        /// <summary>The test settings with the given switches on.</summary>
        internal static string With(params string[] switches) =>
            TestHost.Settings().Replace("</ConnectionInfo>", string.Concat(switches.Select(s => "<" + s + ">true</" + s + ">")) + "</ConnectionInfo>");

        /// <summary>
        /// Shared by every Run overload and most tests: it builds a fresh manager per call, so no
        /// handler state leaks between runs. It returns the manager too, so a test can inspect its
        /// session flags and the import object.
        /// </summary>
        internal static (List<SyncRegisterResult> Results, List<string> Messages, SpeedyCraftSyncManager Manager) Run(TestHost host, string settings, SyncRegisterArgs args, params int[] types)
        {
            // host serves as the platform host and host.Uni as the database side; settings is the
            // ConnectionInfo XML that switches handlers on or off.
            var manager = new SpeedyCraftSyncManager(host, host.Uni, settings);
            var messages = new List<string>();
            // Each message is prefixed with the handler type and ": ", so a test can assert an
            // exact line such as "50560: " followed by the handler's text.
            manager.HandlerMessage += (h, m) => messages.Add(h.Type + ": " + m);
            // Type 50 always runs first and gets null args, while every other type gets the same
            // args object. As a result, Results[0] is InitializeSync and Results[1] is the first
            // requested type; a failed 50 leaves Results with one entry.
            var results = manager.Sync(new[] { 50 }.Concat(types), t => t == 50 ? null : args);
            return (results, messages, manager);
        }

        /// <summary>
        /// The null-conditional yields an empty array when the table was never created in the
        /// store, so a test can assert Empty after a delete without the table existing.
        /// </summary>
        internal static DataRow[] Rows(TestHost host, string table) =>
            host.Store().Tables[table]?.Rows.Cast<DataRow>().ToArray() ?? new DataRow[0];

        /// <summary>The history row (IDRef, TypeRef) was deleted.</summary>
        internal static void HistoryDeleted(TestHost host, string idRef, int typeRef) =>
            Assert.Contains(host.Uni.StatementLog, s => s.StartsWith("Execute: DELETE FROM t..SpeedyCraftRegistryHistory WHERE IDRef = @1 AND TypeRef = @2") && s.EndsWith("[@1=" + idRef + ", @2=" + typeRef + "]"));

        /// <summary>
        /// Each retry id becomes a SyncFailedRecord in IncludeIDs. Ids of any type are allowed, so
        /// a test can mix numbers and strings; the retry test passes a non-numeric "x" on purpose.
        /// </summary>
        internal static SyncRegisterArgs Since(DateTime lastChange, params object[] retry) =>
            new SyncRegisterArgs { LastChange = lastChange, IncludeIDs = retry.Select(id => new SyncFailedRecord { ID = id }).ToList() };

        /// <summary>
        /// The one LastChange cut used by the upload tests. Rows with a later LastEdit are picked
        /// up by the date filter, while older rows reach a handler only through the retry list.
        /// </summary>
        private static readonly DateTime Last = new DateTime(2026, 12, 1);

        // ---------------------------------------------------------------- InitializeSync (50)

        [Fact]
        public void InitializeSync_first_run_logs_versions_and_writes_the_integrity_stamp_on_both_sides()
        {
            // With an empty store there is no stamp yet, so InitializeSync takes the first-run
            // path and creates one.
            using (var host = new TestHost())
            {
                // No types follow 50 and the args are null, so Results holds exactly
                // InitializeSync's result.
                var run = Run(host, null);
                Assert.Equal(SyncHandlerStatus.Initializing, run.Results.Single().Status);
                // A successful first run must leave the import object created on the manager.
                Assert.NotNull(run.Manager.objSCImpExp);
                Assert.Contains(run.Messages, m => m.Contains("Sync ver. 2.6.0 | Import ver. 2.6.0"));
                Assert.Contains(run.Messages, m => m.Contains("Sync Integrity Successfully initialized."));
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("INSERT INTO t..MSLog") && s.Contains("Lanlerex integration library versions"));
                // The stamp written to the store's Setup table is read back so the next assertion
                // can prove the same value went into MSSettings on the database side.
                string stamp = Rows(host, "Setup").Single(r => (string)r["Key"] == "FennotorLanleRexSyncLastDateTime")["Value"].ToString();
                // Both sides must hold an identical stamp, because the next run compares them to
                // detect a restored database.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("INSERT INTO t..MSSettings") && s.Contains(stamp));
            }
        }

        [Fact]
        public void InitializeSync_refreshes_equal_stamps_and_stops_the_session_on_different_ones()
        {
            // The stamp already sits in the store's Setup table, so InitializeSync takes the
            // compare path instead of the first-run path.
            const string store = "<Setup><Key>FennotorLanleRexSyncLastDateTime</Key><Value>01.12.2026 10:00:00.000</Value></Setup>";
            using (var host = new TestHost(store))
            {
                // The database side reports the same stamp string as the store, so the compare
                // succeeds.
                host.Uni.AddAnswer("select top 1 SValue", TestHost.Rows("it:String", new object[] { "01.12.2026 10:00:00.000" }));
                // The count answer of 1 tells InitializeSync that a settings row exists, so it
                // updates that row rather than inserting one.
                host.Uni.AddAnswer("select count(*) as it from t..MSSettings", TestHost.Rows("it:Int32", new object[] { 1 }));
                // An equal stamp keeps the session enabled and refreshes the stamp with an UPDATE,
                // checked below.
                var run = Run(host, null);
                Assert.Contains(run.Messages, m => m.Contains("Sync Integrity Successfully checked and refreshed."));
                Assert.False(run.Manager.DisableAllHandlersinThisSession);
                Assert.Contains(host.Uni.StatementLog, s => s.StartsWith("Execute: UPDATE t..MSSettings"));
            }
            // A second host with the same store isolates the mismatch case from the equal-stamp
            // case above.
            using (var host = new TestHost(store))
            {
                // Here the database side returns a different stamp than the store holds, the
                // mismatch that ends the session.
                host.Uni.AddAnswer("select top 1 SValue", TestHost.Rows("it:String", new object[] { "30.11.2026 08:00:00.000" }));
                // Type 50010 is requested but must never run, because a failed InitializeSync
                // disables every handler for the session.
                var run = Run(host, Since(Last), 50010);
                // Single proves 50010 produced no result at all, not just a failed one.
                Assert.Single(run.Results);
                Assert.Equal(SyncHandlerStatus.Failed, run.Results[0].Status);
                Assert.Contains("Probably LanleRex or UNI databases were restored", run.Results[0].StatusDescription);
                // The flag is the manager-wide switch that keeps the remaining handlers from
                // running in this session.
                Assert.True(run.Manager.DisableAllHandlersinThisSession);
            }
        }

        [Fact]
        public void InitializeSync_with_refused_settings_fails_and_stops_the_session()
        {
            using (var host = new TestHost())
            {
                // Settings builds the test ConnectionInfo with a malformed IP, which
                // InitializeSync rejects before any stamp work.
                var manager = new SpeedyCraftSyncManager(host, host.Uni, TestHost.Settings(ip: "not-an-ip"));
                // This overload of Sync takes no args factory; the rejection stops the run before
                // 50010 is reached.
                var results = manager.Sync(new[] { 50, 50010 });
                Assert.Single(results);
                Assert.Equal(SyncHandlerStatus.Failed, results[0].Status);
                // The description echoes the refused value so it can be found in the sync log.
                Assert.Contains("not-an-ip", results[0].StatusDescription);
                Assert.True(manager.DisableAllHandlersinThisSession);
            }
        }

        [Fact]
        public void Manager_offers_the_uni_to_speedycraft_types_and_builds_each_one()
        {
            // The parameterless constructor is enough to list and build handlers; no host or
            // settings are needed for that.
            var manager = new SpeedyCraftSyncManager();
            int[] types = manager.GetSupportedSyncHandlerTypes();
            // The expected list only has to be contained in the supported types. Extra types are
            // allowed, since Except checks one direction only.
            int[] expected = { 50, 50010, 50020, 50610, 50640, 50030, 50040, 50050, 50060, 50090, 50100, 50110, 50120, 50130, 50140, 50150, 50160,
                50170, 50180, 50190, 50210, 50220, 50560, 50590, 50600, 50230, 50240, 50250, 50260, 50410, 50420 };
            Assert.Empty(expected.Except(types));
            // Order matters: orders (50190) must run before order participants (50210), and
            // participant deletes (50220) before order lines (50230), so the rows they link to
            // already exist.
            Assert.True(Array.IndexOf(types, 50190) < Array.IndexOf(types, 50210) && Array.IndexOf(types, 50220) < Array.IndexOf(types, 50230));
            // 50380 is built through GetSyncRegisterHandler even though the expected list does not
            // include it; every built handler must report the type it was asked for.
            foreach (int type in types.Concat(new[] { 50380 }))
                Assert.Equal(type, manager.GetSyncRegisterHandler(type).Type);
            // Unknown type numbers raise a dedicated exception instead of returning null.
            Assert.Throws<SyncHandlerTypeNotSupportedException>(() => manager.GetSyncRegisterHandler(12345));
        }

        // ---------------------------------------------------------------- hour types (50010, 50020)

        [Fact]
        public void UploadHourTypes_adds_new_services_updates_present_ones_and_writes_history()
        {
            // The store already has service 10 with an old description, so the run must update
            // that row rather than add a second one.
            using (var host = new TestHost("<tblService><ServiceID>1</ServiceID><ServiceIDExt>10</ServiceIDExt><ServiceDescription>Gammel</ServiceDescription><ShowRecord>true</ShowRecord></tblService>"))
            {
                // Activity 10 is active and newly edited; activity 11 is inactive, and its
                // LastEdit lies before Last, so only the retry list brings it in.
                host.Uni.AddAnswer("from t..Activities where 1=1", TestHost.Rows("ActivityID:Int32, ActivityName:String, NotActive:Int32, LastEdit:DateTime",
                    new object[] { 10, "Montasje", 0, new DateTime(2026, 12, 13, 9, 30, 0) }, new object[] { 11, "Reise", 1, new DateTime(2026, 11, 2) }));
                // An activity edited while the run works: LastChange stays at the newest row read, below it.
                host.Uni.AddAnswer("from t..Activities", TestHost.Rows("it:String", new object[] { "2026-12-13 10:00:00.000" }));
                // Retry id 11 goes into IncludeIDs, so the statement selects it besides the rows
                // past Last.
                var run = Run(host, Since(Last, 11), 50010);

                // Index 1 is 50010, because index 0 is always InitializeSync.
                var result = run.Results[1];
                Assert.Equal(SyncHandlerStatus.Completed, result.Status);
                Assert.All(result.RecordResults, r => Assert.Equal(SyncHandlerStatus.Completed, r.Status));
                // LastChange is the newest LastEdit among the rows read (activity 10), not the
                // later table-wide value from the MAX answer. An activity edited during the run is
                // therefore picked up next time.
                Assert.Equal(new DateTime(2026, 12, 13, 9, 30, 0), result.LastChange);
                var services = Rows(host, "tblService");
                Assert.Equal(2, services.Length);
                Assert.Equal("Montasje", services.Single(r => (string)r["ServiceIDExt"] == "10")["ServiceDescription"]);
                // NotActive = 1 on activity 11 maps to ShowRecord false in the store, so the
                // service is hidden rather than skipped.
                Assert.Equal(false, services.Single(r => (string)r["ServiceIDExt"] == "11")["ShowRecord"]);
                // Services use TypeRef 1 in the history table, the same value the hour-type delete
                // test passes to HistoryDeleted.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("t..SpeedyCraftRegistryHistory") && s.Contains("@1=11, @2=1,"));
                // At least one history write carries an UploadedAt value and is not a GetSQL log
                // line.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("GetSQL") == false && s.Contains("UploadedAt"));
            }
        }

        /// <summary>
        /// A record-level failure must not fail the whole handler or reach the history table.
        /// </summary>
        [Fact]
        public void UploadHourTypes_reports_a_service_it_cannot_open_as_failed_and_keeps_it_out_of_history()
        {
            using (var host = new TestHost())
            {
                // ActivityID is typed as a string here so an id with a quote can reach the
                // handler.
                host.Uni.AddAnswer("from t..Activities where 1=1", TestHost.Rows("ActivityID:String, ActivityName:String, NotActive:Int32",
                    new object[] { "2'4", "Feil id", 0 }, new object[] { "20", "Service", 0 }));
                var run = Run(host, Since(Last), 50010);

                var records = run.Results[1].RecordResults;
                // PK keeps the id as read, so the failed record is found by the quoted string.
                Assert.Equal(SyncHandlerStatus.Failed, records.Single(r => (string)r.PK == "2'4").Status);
                Assert.Equal(SyncHandlerStatus.Completed, records.Single(r => (string)r.PK == "20").Status);
                Assert.Contains(run.Messages, m => m.Contains("Error syncronizing service 2'4 Failed open tblService table!"));
                // Because the service was never written, no history parameter set may name it, or
                // later runs would skip it.
                Assert.DoesNotContain(host.Uni.StatementLog, s => s.Contains("@1=2'4"));
                // Only the valid activity 20 ends up as a service.
                Assert.Single(Rows(host, "tblService"));
            }
        }

        [Fact]
        public void DeleteHourTypes_removes_services_gone_from_uni_and_hides_those_that_hours_use()
        {
            // Service 13 is referenced by an hour row in tblAssignmentService, so deleting it
            // would orphan that hour.
            const string store =
                "<tblService><ServiceID>1</ServiceID><ServiceIDExt>12</ServiceIDExt><ShowRecord>true</ShowRecord></tblService>"
                + "<tblService><ServiceID>2</ServiceID><ServiceIDExt>13</ServiceIDExt><ShowRecord>true</ShowRecord></tblService>"
                + "<tblAssignmentService><AssignmentServiceID>1</AssignmentServiceID><ServiceID>2</ServiceID></tblAssignmentService>";
            using (var host = new TestHost(store))
            {
                // The answer lists every activity the history table holds that the left join no
                // longer finds in the activity table: 12 and 13 are in the store, while 14 exists
                // only in history.
                host.Uni.AddAnswer("left join t..Activities a on a.ActivityID = srh.IDRef", TestHost.Rows("ActivityID:String", new object[] { "12" }, new object[] { "13" }, new object[] { "14" }));
                // Delete handlers take null args; they work from the history table, not from a
                // change date.
                var run = Run(host, null, 50020);

                // This handler reports Ok where the upload handlers report other members. Each
                // handler sets its own SyncHandlerStatus value, so assertions must use the one
                // that handler sets.
                Assert.Equal(SyncHandlerStatus.Ok, run.Results[1].Status);
                var services = Rows(host, "tblService");
                Assert.Equal("13", services.Single()["ServiceIDExt"]);
                // Service 13 survives hidden because an hour uses it; service 12 was removed
                // outright.
                Assert.Equal(false, services.Single()["ShowRecord"]);
                Assert.Contains(run.Messages, m => m.Contains("Håndtering ID: 13 - OK"));
                // History is cleared for all three ids, including 14, which had no store row, so
                // none of them is reported again.
                foreach (string id in new[] { "12", "13", "14" })
                    HistoryDeleted(host, id, 1);
                // The delete is also written to the database-side log with its own text.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("Timeart deleted in SpeedyCraft"));
            }
        }

        // ---------------------------------------------------------------- departments, dimensions, employees (50610, 50640, 50030, 50040)

        [Fact]
        public void UploadDepartments_sends_dimension_2_rows_when_switched_on_and_only_then()
        {
            // Without the SynchronizeDepartments switch, the handler returns at once with the
            // inactive-handler description and does nothing.
            using (var host = new TestHost())
                Assert.Equal("Handler ikke aktivert.", Run(host, Since(Last), 50610).Results[1].StatusDescription);
            // Department 20 already exists with an old description, to prove an update happens in
            // place.
            using (var host = new TestHost("<tblDepartment><DepartmentID>1</DepartmentID><DepartmentIDExt>20</DepartmentIDExt><Description>Gammel</Description></tblDepartment>"))
            {
                // Department 21 has a null LastEdit; the handler must still accept it.
                host.Uni.AddAnswer("FROM y..Dimensjon AS d WHERE DimType = 2", TestHost.Rows("DepartmentNo:Int32, Name:String, LastEdit:DateTime",
                    new object[] { 20, "Service", new DateTime(2026, 12, 10) }, new object[] { 21, "Prosjekt", DBNull.Value }));

                // With switches the XML ConnectionInfo element, so the same handler is now active.
                var run = Run(host, With("SynchronizeDepartments"), Since(Last), 50610);
                Assert.Equal(SyncHandlerStatus.SUCCESS, run.Results[1].Status);
                var departments = Rows(host, "tblDepartment");
                // Row order shows department 20 was updated in place and department 21 appended.
                Assert.Equal(new[] { "Service", "Prosjekt" }, departments.Select(r => (string)r["Description"]));
                // Departments are written to history with TypeRef 16 and an UploadedAt value.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("t..SpeedyCraftRegistryHistory") && s.Contains("UploadedAt") && s.Contains("@1=21, @2=16,"));
            }
        }

        [Fact]
        public void UploadDimensions_writes_the_type_header_and_each_project_with_history_keyed_by_number_and_type()
        {
            using (var host = new TestHost())
            {
                // Two projects of dimension type 1. The second has ended and names the first as
                // its parent.
                host.Uni.AddAnswer("FROM y..Dimensjon AS d WHERE d.dimType = 1", TestHost.Rows("Id:Int32, DimType:Int32, DimTypeName:String, DimTall:Int32, Name:String, ParentDimTall:Int32, LastEdit:DateTime, Ended:Boolean",
                    new object[] { 1, 1, "Prosjekt", 4711, "Kontorbygg", DBNull.Value, new DateTime(2026, 12, 10), false },
                    new object[] { 2, 1, "Prosjekt", 4712, "Avsluttet", 4711, new DateTime(2026, 12, 11), true }));
                // SyncProjectToSCDimension turns the handler on; retry id 9 matches no row and
                // must not break the run.
                var run = Run(host, With("SyncProjectToSCDimension"), Since(Last, 9), 50640);

                Assert.Equal(SyncHandlerStatus.SUCCESS, run.Results[1].Status);
                var dims = Rows(host, "tblDimension");
                // A header row for the dimension type comes first. Project rows get the key
                // "DimType;DimTall", so 4711 of type 1 becomes "1;4711".
                Assert.Equal(new[] { "DimType1", "1;4711", "1;4712" }, dims.Select(r => (string)r["DimensionIDExt"]));
                // Ended = true on project 4712 hides its dimension row.
                Assert.Equal(false, dims[2]["ShowRecord"]);
                // Project 4711 has no parent in the source, so it hangs under the type header row.
                Assert.Equal(dims[0]["DimensionID"], dims[1]["ParentDimensionID"]);
                // The store's UseDimension setting must list Assignment between semicolons once
                // project dimensions are on.
                Assert.Contains(";Assignment;", host.Store().Tables["Setup"].Rows.Cast<DataRow>().Single(r => (string)r["Key"] == "UseDimension")["Value"].ToString());
                // The project rows are keyed by (DimTall, DimType): the lookup now uses IDRef2 too.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("WHERE IDRef = @1 AND IDRef2 = @2 AND TypeRef = @3") && s.Contains("@1=4712, @2=1, @3=17,") && s.Contains("UploadedAt"));
            }
        }

        [Fact]
        public void UploadEmployees_adds_employees_with_contact_data_and_department()
        {
            // Department 20 exists in the store with ID 1; department 99 does not.
            using (var host = new TestHost("<tblDepartment><DepartmentID>1</DepartmentID><DepartmentIDExt>20</DepartmentIDExt></tblDepartment>"))
            {
                // Employee 7 has full contact data, employee 8 has department 0 and EmpStatus 1,
                // and employee 9 points at the missing department 99.
                host.Uni.AddAnswer("FROM c..tl_employee emp", TestHost.Rows("EmployeeNumber:Int32, EmployeeName:String, employeeDepartment:Int32, CloseStatus:Int32, IsOfficeClerk:Int32, phone:String, mobil:String, fax:String, mailadr:String, EmpStatus:Int32, LastEdit:DateTime",
                    new object[] { 7, "Kari Nordmann", 20, 0, 1, "22334455", "91234567", "", "kari@firma.no", 0, new DateTime(2026, 12, 12, 8, 0, 0) },
                    new object[] { 8, "Ola Berg", 0, 0, 0, "", "", "", "", 1, new DateTime(2026, 12, 2) },
                    new object[] { 9, "Per Hansen", 99, 0, 0, "", "92345678", "", "", 0, new DateTime(2026, 12, 3) }));
                // An employee edited while the run works is newer than every row read.
                host.Uni.AddAnswer("from c..tl_Employee", TestHost.Rows("it:String", new object[] { "2026-12-12 09:00:00.000" }));
                // SynchronizeDepartments is on, which this test needs for the department link and
                // the touch of department 99.
                var run = Run(host, With("SynchronizeDepartments"), Since(Last), 50030);

                // LastChange is employee 7's LastEdit, the newest row read, below the MAX answer
                // an hour later.
                Assert.Equal(new DateTime(2026, 12, 12, 8, 0, 0), run.Results[1].LastChange);

                var employees = Rows(host, "tblEmployee");
                // Employee 9 is left out because its department link failed; employee 8 is added
                // even with department 0.
                Assert.Equal(new[] { "7", "8" }, employees.Select(r => (string)r["EmployeeIDExt"]));
                // The failure is kept per record, so the handler still completes the other
                // employees.
                Assert.Equal(SyncHandlerStatus.Failed, run.Results[1].RecordResults.Single(r => (string)r.PK == "9").Status);
                Assert.Contains(run.Messages, m => m.Contains("FEIL: Avdeling 99 feiler å bli lagt til ansatt 9 - Per Hansen"));
                DataRow kari = employees.Single(r => (string)r["EmployeeIDExt"] == "7");
                Assert.Equal("Kari Nordmann", kari["Lastname"]);
                Assert.Equal("91234567", kari["Mobile"]);
                Assert.Equal("kari@firma.no", kari["Email"]);
                // The integer flag 1 becomes a boolean true in the store.
                Assert.Equal(true, kari["IsOfficeClerk"]);
                // Department number 20 is resolved to the store's DepartmentID 1 through
                // DepartmentIDExt.
                Assert.Equal(1, kari["DepartmentID"]);
                // EmpStatus 1 on employee 8 leads to ShowRecord false.
                Assert.Equal(false, employees.Single(r => (string)r["EmployeeIDExt"] == "8")["ShowRecord"]);
                // Department 99 is not in SpeedyCraft: the dimension is touched so it is sent again.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("UPDATE y..Dimensjon") && s.Contains("99"));
                // Employees use TypeRef 3 in the history table.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("t..SpeedyCraftRegistryHistory") && s.Contains("@1=7, @2=3,"));
            }
        }

        [Fact]
        public void DeleteEmployees_removes_employees_gone_from_uni_and_hides_one_in_charge_of_an_order()
        {
            // Employee 8 (ID 2) is EmployeeInChargeID of an assignment, so it cannot be removed.
            const string store =
                "<tblEmployee><EmployeeID>1</EmployeeID><EmployeeIDExt>7</EmployeeIDExt><ShowRecord>true</ShowRecord></tblEmployee>"
                + "<tblEmployee><EmployeeID>2</EmployeeID><EmployeeIDExt>8</EmployeeIDExt><ShowRecord>true</ShowRecord></tblEmployee>"
                + "<tblAssignment><AssignmentID>1</AssignmentID><AssignmentIDExt>1001</AssignmentIDExt><EmployeeInChargeID>2</EmployeeInChargeID></tblAssignment>";
            using (var host = new TestHost(store))
            {
                // Both employees show up as gone from the source in the history left join.
                host.Uni.AddAnswer("left join c..tl_Employee emp on emp.EmployeeNumber = srh.IDRef", TestHost.Rows("EmployeeNumber:String", new object[] { "7" }, new object[] { "8" }));
                var run = Run(host, null, 50040);

                var employees = Rows(host, "tblEmployee");
                Assert.Equal("8", employees.Single()["EmployeeIDExt"]);
                Assert.Equal(false, employees.Single()["ShowRecord"]);
                // Only employee 7 is checked here, with TypeRef 3.
                HistoryDeleted(host, "7", 3);
            }
        }

        // ---------------------------------------------------------------- customers, suppliers, product groups, storages

        private const string CustomerColumns = "CustomerID:String, CompanyLastname:String, OrganizationNumber:String, Address:String, Address2:String, PostalNumber:String, PostalPlace:String, Phone:String, Mobile:String, Fax:String, Email:String, ContactFirstname:String, Sist_oppdatert:DateTime, Kommentar:String, Ikke_Aktiv:Int32, DownloadedAt:DateTimeOffset";

        [Fact]
        public void UploadCustomers_sends_changed_customers_and_skips_one_just_downloaded_from_speedycraft()
        {
            using (var host = new TestHost())
            {
                // Customer 10002 has Ikke_Aktiv = 1; customer 10003 carries a DownloadedAt, which
                // marks it as having come from the store side.
                host.Uni.AddAnswer("from c..DEBITOR, c..c_name", TestHost.Rows(CustomerColumns,
                    new object[] { "10001", "Byggmester AS", "987654321", "Storgata 1", "", "0150", "Oslo", "22000000", "90000000", "", "post@bygg.no", "Kari", new DateTime(2026, 12, 10), "Ring først", 0, DBNull.Value },
                    new object[] { "10002", "Rørlegger AS", "", "Vei 2", "", "5003", "Bergen", "", "", "", "", "", new DateTime(2026, 12, 11), "", 1, DBNull.Value },
                    new object[] { "10003", "Fra SpeedyCraft AS", "", "", "", "", "", "", "", "", "", "", new DateTime(2026, 12, 9), "", 0, new DateTimeOffset(2026, 12, 9, 12, 0, 0, TimeSpan.Zero) }));
                // A customer edited while the run goes on: the change mark stays at the newest customer read.
                host.Uni.AddAnswer("Sist_oppdatert,121)) from c..DEBITOR", TestHost.Rows("it:String", new object[] { "2026-12-20 08:00:00.000" }));
                // SynchronizeCustomerNotes lets Kommentar be copied into the store's Notes field.
                var run = Run(host, With("SynchronizeCustomerNotes"), Since(Last), 50050);
                // LastChange is customer 10002's Sist_oppdatert, the newest row read, not the
                // later table-wide answer.
                Assert.Equal(new DateTime(2026, 12, 11), run.Results[1].LastChange);

                var customers = Rows(host, "tblCustomer");
                // 10003 is skipped, so it is neither added nor written to history and is not sent
                // back to where it came from.
                Assert.Equal(new[] { "10001", "10002" }, customers.Select(r => (string)r["CustomerIDExt"]));
                DataRow first = customers[0];
                Assert.Equal("Byggmester AS", first["CompanyLastname"]);
                Assert.Equal("987654321", first["OrganizationNumber"]);
                Assert.Equal("Oslo", first["PostalPlace"]);
                Assert.Equal("Kari", first["ContactFirstname"]);
                Assert.Equal("Ring først", first["Notes"]);
                // Ikke_Aktiv = 1 hides customer 10002 instead of leaving it out.
                Assert.Equal(false, customers[1]["ShowRecord"]);
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("t..SpeedyCraftRegistryHistory") && s.Contains("@1=10001, @2=12,"));
                // No statement at all carries 10003 as @1, so the skip happens before any history
                // write.
                Assert.DoesNotContain(host.Uni.StatementLog, s => s.Contains("@1=10003"));
            }
        }

        [Fact]
        public void DeleteCustomers_removes_customers_gone_from_uni_and_hides_one_used_by_an_order()
        {
            const string store =
                "<tblCustomer><CustomerID>1</CustomerID><CustomerIDExt>10001</CustomerIDExt><ShowRecord>true</ShowRecord></tblCustomer>"
                + "<tblCustomer><CustomerID>2</CustomerID><CustomerIDExt>10002</CustomerIDExt><ShowRecord>true</ShowRecord></tblCustomer>"
                + "<tblAssignment><AssignmentID>1</AssignmentID><AssignmentIDExt>1001</AssignmentIDExt><CustomerID>2</CustomerID></tblAssignment>";
            using (var host = new TestHost(store))
            {
                // Both customers are gone from the source; 10002 is still the customer of
                // assignment 1001.
                host.Uni.AddAnswer("left join c..DEBITOR d on d.KontoNr = srh.IDRef", TestHost.Rows("CustomerID:String", new object[] { "10001" }, new object[] { "10002" }));
                var run = Run(host, null, 50060);
                var customers = Rows(host, "tblCustomer");
                Assert.Equal("10002", customers.Single()["CustomerIDExt"]);
                Assert.Equal(false, customers.Single()["ShowRecord"]);
                // Customers use TypeRef 12 in the history table.
                HistoryDeleted(host, "10001", 12);
            }
        }

        [Fact]
        public void UploadSuppliers_and_DeleteSuppliers()
        {
            using (var host = new TestHost("<tblSupplier><SupplierID>1</SupplierID><SupplierIDExt>30009</SupplierIDExt><ShowRecord>true</ShowRecord></tblSupplier>"))
            {
                // Rows for the upload handler 50090; the next answer serves the delete handler
                // 50100.
                host.Uni.AddAnswer("from c..KREDITOR kr", TestHost.Rows("Kontonr:String, Name:String, sist_oppdatert:DateTime", new object[] { "30001", "Ahlsell", new DateTime(2026, 12, 9) }, new object[] { "30002", "Onninen", new DateTime(2026, 12, 10) }));
                // Supplier 30009 exists only in the store and history, so the delete handler
                // removes it.
                host.Uni.AddAnswer("left join c..KREDITOR k on k.Kontonr = srh.IDRef", TestHost.Rows("SupplierID:String", new object[] { "30009" }));
                // A supplier edited while the run works: LastChange stays at the newest row read, below it.
                host.Uni.AddAnswer("from c..KREDITOR", TestHost.Rows("it:String", new object[] { "2026-12-11 10:00:00.000" }));
                // Two handlers run in order, so Results[1] is the upload and Results[2] the
                // delete.
                var run = Run(host, Since(Last), 50090, 50100);

                // LastChange follows the newest supplier read, below the MAX answer.
                Assert.Equal(new DateTime(2026, 12, 10), run.Results[1].LastChange);

                Assert.Equal(new[] { "Ahlsell", "Onninen" }, Rows(host, "tblSupplier").Select(r => (string)r["SupplierDescription"]));
                // Supplier history rows carry both DownloadedAt and UploadedAt, under TypeRef 2.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("@1=30002, @2=2,") && s.Contains("DownloadedAt") && s.Contains("UploadedAt"));
                HistoryDeleted(host, "30009", 2);
            }
        }

        [Fact]
        public void UploadProductGroups_links_parents_and_DeleteProductGroups_hides_a_group_in_use()
        {
            // Category USED is linked from product P1, so the delete must hide it; OLD is free to
            // remove.
            const string store =
                "<tblCategory><CategoryID>1</CategoryID><CategoryIDExt>OLD</CategoryIDExt><ShowRecord>true</ShowRecord></tblCategory>"
                + "<tblCategory><CategoryID>2</CategoryID><CategoryIDExt>USED</CategoryIDExt><ShowRecord>true</ShowRecord></tblCategory>"
                + "<tblProduct><ProductID>1</ProductID><ProductIDExt>P1</ProductIDExt><CategoryID>2</CategoryID></tblProduct>";
            using (var host = new TestHost(store))
            {
                // A group edited during the run has a LastEdit past the rows read; VVS-R's parent is not in SpeedyCraft.
                host.Uni.AddAnswer("MAX(CONVERT(VARCHAR(23),LastEdit,121)) from c..VareGruppe", TestHost.Rows("it:String", new object[] { "2026-12-12 08:00:00.000" }));
                // EL is a top group, EL-K is its child, and VVS-R names a parent VVS that the
                // store does not have.
                host.Uni.AddAnswer("FROM c..VareGruppe where 1=1", TestHost.Rows("GruppeID:String, Beskrivelse:String, ParentGroup:String, LastEdit:DateTime",
                    new object[] { "EL", "Elektro", "", new DateTime(2026, 12, 10) }, new object[] { "EL-K", "Kabel", "EL", new DateTime(2026, 12, 11) },
                    new object[] { "VVS-R", "Rør", "VVS", new DateTime(2026, 12, 10) }));
                // The delete answer lists both old categories as gone from the source.
                host.Uni.AddAnswer("left join c..VareGruppe vg", TestHost.Rows("GruppeID:String", new object[] { "OLD" }, new object[] { "USED" }));
                var run = Run(host, Since(Last), 50110, 50120);

                var groups = Rows(host, "tblCategory");
                // OLD was removed and USED kept; EL and EL-K were appended and VVS-R was never
                // added.
                Assert.Equal(new[] { "USED", "EL", "EL-K" }, groups.Select(r => (string)r["CategoryIDExt"]));
                // groups[0] is USED, hidden because a product still uses it.
                Assert.Equal(false, groups[0]["ShowRecord"]);
                // EL-K is linked by the store's CategoryID of EL, so the parent must be written
                // before the child in the same run.
                Assert.Equal(groups[1]["CategoryID"], groups[2]["ParentCategoryID"]);
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("@1=EL-K, @2=4,"));
                // A missing parent fails just that group, without any history write.
                Assert.Equal(SyncHandlerStatus.Failed, run.Results[1].RecordResults.Single(r => (string)r.PK == "VVS-R").Status);
                Assert.DoesNotContain(host.Uni.StatementLog, s => s.Contains("@1=VVS-R,"));
                // LastChange is EL-K's LastEdit, the newest row read, even though VVS-R failed.
                Assert.Equal(new DateTime(2026, 12, 11), run.Results[1].LastChange);
                HistoryDeleted(host, "OLD", 4);
            }
        }

        [Fact]
        public void UploadProductGroups_an_exception_while_uploading_fails_the_run_and_stops_the_session()
        {
            using (var host = new TestHost())
            {
                // A single group is enough to make the upload report progress.
                host.Uni.AddAnswer("FROM c..VareGruppe where 1=1", TestHost.Rows("GruppeID:String, Beskrivelse:String, ParentGroup:String", new object[] { "EL", "Elektro", "" }));
                var manager = new SpeedyCraftSyncManager(host, host.Uni, TestHost.Settings());
                // Throwing from the HandlerProgress event stands for a fault while uploading; only
                // 50110 throws.
                manager.HandlerProgress += (h, p) => { if (h.Type == 50110) throw new InvalidOperationException("Lost connection"); };
                // The args factory gives 50 null and both other types the same Since(Last) args.
                var results = manager.Sync(new[] { 50, 50110, 50120 }, t => t == 50 ? null : Since(Last));

                Assert.Equal(SyncHandlerStatus.Failed, results[1].Status);
                // Two results means 50120 never ran after 50110 failed.
                Assert.Equal(2, results.Count);
            }
        }

        [Fact]
        public void UploadStorages_first_run_adds_storage_0_and_retry_ids_keep_the_query_valid()
        {
            using (var host = new TestHost())
            {
                host.Uni.AddAnswer("MAX(CONVERT(VARCHAR(23),LastEdit,121)) from c..Lager", TestHost.Rows("it:String", new object[] { "2026-12-12 08:00:00.000" }));
                host.Uni.AddAnswer("from c..Lager", TestHost.Rows("ID:Int32, Navn:String, LastEdit:DateTime",
                    new object[] { 0, "Uspesifisert lager", DBNull.Value }, new object[] { 1, "Hovedlager", new DateTime(2026, 12, 11) }, new object[] { 2, "Bil 1", new DateTime(2026, 12, 10) }));
                // No LastChange is set, so the run behaves like a first run. The collection
                // initializer adds to the IncludeIDs list the args object already holds.
                var run = Run(host, new SyncRegisterArgs { IncludeIDs = { new SyncFailedRecord { ID = 2 } } }, 50130);

                // This handler reports Success, spelled in its own case.
                Assert.Equal(SyncHandlerStatus.Success, run.Results[1].Status);
                // The newest storage read, not the newer table-wide maximum.
                Assert.Equal(new DateTime(2026, 12, 11), run.Results[1].LastChange);
                // Storage 0 has a null LastEdit and is still added, before 1 and 2.
                Assert.Equal(new[] { "0", "1", "2" }, Rows(host, "tblStorage").Select(r => (string)r["StorageIDExt"]));
                // Storages use TypeRef 5 in the history table; retry id 2 is written like the
                // rest.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("@1=2, @2=5,"));
            }
        }

        [Fact]
        public void DeleteStorages_removes_a_storage_gone_from_uni()
        {
            using (var host = new TestHost("<tblStorage><StorageID>1</StorageID><StorageIDExt>3</StorageIDExt><ShowRecord>true</ShowRecord></tblStorage>"))
            {
                // Storage 3 is gone from the source and has no stock rows, so it is removed.
                host.Uni.AddAnswer("left join c..Lager l on l.ID = srh.IDRef", TestHost.Rows("ID:String", new object[] { "3" }));
                // The run's result is not needed; the store and statement log show the effect.
                Run(host, null, 50140);
                Assert.Empty(Rows(host, "tblStorage"));
                HistoryDeleted(host, "3", 5);
            }
        }

        // ---------------------------------------------------------------- products, product suppliers, stock

        private const string ProductColumns = "ProductID:String, ProductName:String, EANCode:String, Unit:String, CategoryID:String, PriceOut:String, status:Int32, StandartSupplier:String, VariousFlag:Int32, LastEdit:DateTime, DownloadedAt:DateTimeOffset";
        /// <summary>
        /// One category, supplier and storage, each with store ID 1, that the product,
        /// product-supplier and stock tests resolve against.
        /// </summary>
        private const string Registers =
            "<tblCategory><CategoryID>1</CategoryID><CategoryIDExt>10</CategoryIDExt></tblCategory>"
            + "<tblSupplier><SupplierID>1</SupplierID><SupplierIDExt>30001</SupplierIDExt></tblSupplier>"
            + "<tblStorage><StorageID>1</StorageID><StorageIDExt>1</StorageIDExt></tblStorage>";

        [Fact]
        public void UploadProducts_sends_products_with_group_and_supplier_and_skips_one_downloaded_after_its_last_edit()
        {
            using (var host = new TestHost(Registers))
            {
                // K-100 links to category 10 and supplier 30001. U-200 has a non-zero status and
                // no links. S-300 was downloaded after its last edit.
                host.Uni.AddAnswer("FROM c..Varer as vr", TestHost.Rows(ProductColumns,
                    new object[] { "K-100", "Kabel 3x1,5", "7041234567890", "m", "10", "25", 0, "30001", 0, new DateTime(2026, 12, 10), DBNull.Value },
                    new object[] { "U-200", "Utgått bryter", "", "stk", "", "99", 280101, "", 0, new DateTime(2026, 12, 10), DBNull.Value },
                    new object[] { "S-300", "Fra SpeedyCraft", "", "stk", "", "10", 0, "", 0, new DateTime(2026, 12, 11), new DateTimeOffset(2026, 12, 11, 12, 0, 0, TimeSpan.Zero) }));
                // A product edited during the run has a LastEdit past the rows read.
                host.Uni.AddAnswer("MAX(CONVERT(VARCHAR(23),LastEdit,121)) from c..Varer", TestHost.Rows("it:String", new object[] { "2026-12-12 08:00:00.000" }));
                // The Registers seed must be present for the category and supplier lookups to
                // resolve.
                var run = Run(host, Since(Last), 50150);

                var products = Rows(host, "tblProduct");
                // S-300 is skipped because its DownloadedAt is after its LastEdit; U-200 is added
                // even without a category or supplier.
                Assert.Equal(new[] { "K-100", "U-200" }, products.Select(r => (string)r["ProductIDExt"]));
                Assert.Equal("Kabel 3x1,5", products[0]["ProductName"]);
                Assert.Equal("7041234567890", products[0]["EANCode"]);
                // PriceOut arrives as the string "25" and is stored as a float.
                Assert.Equal(25f, products[0]["PriceOut"]);
                Assert.Equal(1, products[0]["CategoryID"]);
                // The default supplier 30001 resolves to the store's SupplierID 1.
                Assert.Equal(1, products[0]["DefaultSupplierID"]);
                // The status value on U-200 leads to ShowRecord false.
                Assert.Equal(false, products[1]["ShowRecord"]);
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("@1=K-100, @2=6,"));
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("c..VareKreditor") && s.Contains("K-100"));
                // The skipped product appears in no statement at all.
                Assert.DoesNotContain(host.Uni.StatementLog, s => s.Contains("S-300"));
                // LastChange equals S-300's LastEdit, so a row skipped as downloaded still counts
                // as read.
                Assert.Equal(new DateTime(2026, 12, 11), run.Results[1].LastChange);
            }
        }

        [Fact]
        public void DeleteProducts_removes_a_product_gone_from_uni_and_hides_one_with_stock()
        {
            // Product B-2 has a stock row, so the delete must hide it; A'1 carries a quote in its
            // id.
            const string store = "<tblProduct><ProductID>1</ProductID><ProductIDExt>A'1</ProductIDExt><ShowRecord>true</ShowRecord></tblProduct>"
                + "<tblProduct><ProductID>2</ProductID><ProductIDExt>B-2</ProductIDExt><ShowRecord>true</ShowRecord></tblProduct>"
                + "<tblStock><StockID>1</StockID><StockIDExt>5</StockIDExt><ProductID>2</ProductID><StorageID>1</StorageID></tblStock>";
            using (var host = new TestHost(store))
            {
                // Both products are reported gone from the source.
                host.Uni.AddAnswer("left join c..VARER v on v.Varenr", TestHost.Rows("ProductID:String", new object[] { "A'1" }, new object[] { "B-2" }));
                Run(host, null, 50160);
                var products = Rows(host, "tblProduct");
                // A'1 was removed; B-2 stays hidden because stock still points at it.
                Assert.Equal("B-2", products.Single()["ProductIDExt"]);
                Assert.Equal(false, products.Single()["ShowRecord"]);
                // A quote in the id goes to the history delete as it was stored.
                HistoryDeleted(host, "A'1", 6);
            }
        }

        [Fact]
        public void UploadProductSuppliers_links_product_and_supplier_and_touches_a_product_missing_in_speedycraft()
        {
            using (var host = new TestHost(Registers + "<tblProduct><ProductID>1</ProductID><ProductIDExt>K-100</ProductIDExt></tblProduct>"))
            {
                host.Uni.AddAnswer("MAX(CONVERT(VARCHAR(23),oppdatert_dato,121)) from c..VareKreditor", TestHost.Rows("it:String", new object[] { "2026-12-12 08:00:00.000" }));
                // Link 501 joins known product K-100 to supplier 30001. Link 502 names product
                // X-999, which the store lacks.
                host.Uni.AddAnswer("from c..VareKreditor vk", TestHost.Rows("ProductSupplierID:String, ProductID:String, SupplierID:String, PriceInNet:String, PriceIn:String, oppdatert_dato:DateTime",
                    new object[] { "501", "K-100", "30001", "12", "15", new DateTime(2026, 12, 10) }, new object[] { "502", "X-999", "30001", "1", "2", new DateTime(2026, 12, 11) }));
                var run = Run(host, Since(Last), 50170);

                var links = Rows(host, "tblProductSupplier");
                // Only link 501 reaches the store; string prices become floats.
                Assert.Equal("501", links.Single()["ProductSupplierIDExt"]);
                Assert.Equal(12f, links.Single()["PriceInNet"]);
                Assert.Equal(15f, links.Single()["PriceIn"]);
                // The link with the unknown product fails on its own.
                Assert.Equal(SyncHandlerStatus.Failed, run.Results[1].RecordResults.Single(r => (string)r.PK == "502").Status);
                // A statement naming X-999 and c..VARER is issued, so that product is sent again
                // on a later run.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("c..VARER") && s.Contains("X-999"));
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("@1=501, @2=7,"));
                // A link edited during the run is past the rows read and stays above the watermark.
                Assert.Equal(new DateTime(2026, 12, 11), run.Results[1].LastChange);
            }
        }

        [Fact]
        public void DeleteProductSuppliers_removes_a_link_gone_from_uni()
        {
            using (var host = new TestHost("<tblProductSupplier><ProductSupplierID>1</ProductSupplierID><ProductSupplierIDExt>503</ProductSupplierIDExt></tblProductSupplier>"))
            {
                // Link 503 is gone from the source; product-supplier history uses TypeRef 7.
                host.Uni.AddAnswer("left join c..VareKreditor vk on vk.ID = srh.IDRef", TestHost.Rows("ProductSupplierID:String", new object[] { "503" }));
                Run(host, null, 50180);
                Assert.Empty(Rows(host, "tblProductSupplier"));
                HistoryDeleted(host, "503", 7);
            }
        }

        [Fact]
        public void UploadStock_adds_stock_rows_and_touches_a_storage_missing_in_speedycraft()
        {
            using (var host = new TestHost(Registers + "<tblProduct><ProductID>1</ProductID><ProductIDExt>K-100</ProductIDExt></tblProduct>"))
            {
                // A row edited during the run has a LastEdit past the rows read.
                host.Uni.AddAnswer("MAX(CONVERT(VARCHAR(23),LastEdit,121)) from c..VareLager", TestHost.Rows("it:String", new object[] { "2026-12-12 08:00:00.000" }));
                // Row 801 is in storage 1, which the store knows; row 802 is in storage 9, which
                // it does not.
                host.Uni.AddAnswer("FROM (SELECT ID,Vareident,lager", TestHost.Rows("StockID:Int32, StorageID:Int32, Product:String, Quantity:Decimal, LastEdit:DateTime",
                    new object[] { 801, 1, "K-100", 7m, new DateTime(2026, 12, 10) }, new object[] { 802, 9, "K-100", 2m, new DateTime(2026, 12, 11) }));
                var run = Run(host, Since(Last), 50410);

                var stock = Rows(host, "tblStock");
                // Only the row with a known storage is stored; the decimal quantity becomes a
                // float.
                Assert.Equal("801", stock.Single()["StockIDExt"]);
                Assert.Equal(7f, stock.Single()["Quantity"]);
                // The missing storage is touched through its LastEdit in c..Lager so it is sent
                // again.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("c..Lager") && s.Contains("LastEdit"));
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("@1=801, @2=13,"));
                // LastChange is row 802's date, although that row was not stored.
                Assert.Equal(new DateTime(2026, 12, 11), run.Results[1].LastChange);
            }
        }

        [Fact]
        public void DeleteStock_removes_a_stock_row_gone_from_uni()
        {
            using (var host = new TestHost("<tblStock><StockID>1</StockID><StockIDExt>803</StockIDExt></tblStock>"))
            {
                // Stock row 803 is gone from the source; stock uses TypeRef 13.
                host.Uni.AddAnswer("left join c..VareLager vl on vl.ID = srh.IDRef", TestHost.Rows("ID:String", new object[] { "803" }));
                Run(host, null, 50420);
                Assert.Empty(Rows(host, "tblStock"));
                HistoryDeleted(host, "803", 13);
            }
        }

        // ---------------------------------------------------------------- orders (50190)

        private const string OrderColumns = "Ordrenr:Int32, dim1:Int32, dim2:Int32, Kundenr:Int32, Manager:Int32, Status:Int32, Beskrivelse:String, Jobbeskrive:String, Deres_Ref:String, Sted:String, Telephone1:String, OrdreDato:DateTime, StartDate:DateTime, FinishDate:DateTime, ms_avsluttet:Boolean, CustomerName:String, LastEdit:DateTime, DownloadedAt:DateTimeOffset, ProjectExported:DateTimeOffset";
        /// <summary>
        /// Customers 10001 and 10002 get store IDs 1 and 2; employees 7 and 8 get IDs 1 and 2, each
        /// with a PocketPCID.
        /// </summary>
        private const string OrderRegisters =
            "<tblCustomer><CustomerID>1</CustomerID><CustomerIDExt>10001</CustomerIDExt></tblCustomer>"
            + "<tblCustomer><CustomerID>2</CustomerID><CustomerIDExt>10002</CustomerIDExt></tblCustomer>"
            + "<tblEmployee><EmployeeID>1</EmployeeID><EmployeeIDExt>7</EmployeeIDExt><PocketPCID>1</PocketPCID></tblEmployee>"
            + "<tblEmployee><EmployeeID>2</EmployeeID><EmployeeIDExt>8</EmployeeIDExt><PocketPCID>2</PocketPCID></tblEmployee>";

        /// <summary>
        /// Shared order rows: 1001 is complete, 1002 is minimal with null dates, 1003 points at
        /// customer 99999, which the store lacks, and 1004 carries a DownloadedAt.
        /// </summary>
        internal static void OrderAnswer(TestHost host) =>
            host.Uni.AddAnswer("LEFT JOIN t..SpeedyCraftRegistryHistory AS rh ON o.Ordrenr = rh.IDRef", TestHost.Rows(OrderColumns,
                new object[] { 1001, 0, 0, 10001, 0, 0, "Nytt sikringsskap", "Bytt skap i kjeller", "Kari", "Storgata 1", "22000000", new DateTime(2026, 12, 10), new DateTime(2026, 12, 14), new DateTime(2026, 12, 15), false, "Byggmester AS", new DateTime(2026, 12, 10), DBNull.Value, DBNull.Value },
                new object[] { 1002, 0, 0, 10002, 0, 0, "Lekkasje", "", "", "", "", new DateTime(2026, 12, 11), DBNull.Value, DBNull.Value, false, "Rørlegger AS", new DateTime(2026, 12, 11), DBNull.Value, DBNull.Value },
                new object[] { 1003, 0, 0, 99999, 0, 0, "Ukjent kunde", "", "", "", "", new DateTime(2026, 12, 11), DBNull.Value, DBNull.Value, false, "", new DateTime(2026, 12, 11), DBNull.Value, DBNull.Value },
                new object[] { 1004, 0, 0, 10001, 0, 0, "Hentet fra SpeedyCraft", "", "", "", "", new DateTime(2026, 12, 9), DBNull.Value, DBNull.Value, false, "", new DateTime(2026, 12, 9), new DateTimeOffset(2026, 12, 9, 12, 0, 0, TimeSpan.Zero), DBNull.Value }));

        [Fact]
        public void UploadOrders_creates_assignments_for_the_customer_and_fails_an_order_whose_customer_is_not_in_speedycraft()
        {
            using (var host = new TestHost(OrderRegisters))
            {
                OrderAnswer(host);
                // An order edited while the run goes on: the change mark stays at the newest order read.
                host.Uni.AddAnswer("LastEdit,121)) from c..ORDRE", TestHost.Rows("it:String", new object[] { "2026-12-20 08:00:00.000" }));
                // LastChange follows the newest order read, below the MAX answer for an order
                // edited during the run.
                var run = Run(host, Since(Last), 50190);
                Assert.Equal(new DateTime(2026, 12, 11), run.Results[1].LastChange);

                var orders = Rows(host, "tblAssignment");
                // Only 1001 and 1002 become assignments; 1003 fails and 1004 is skipped.
                Assert.Equal(new[] { "1001", "1002" }, orders.Select(r => (string)r["AssignmentIDExt"]));
                Assert.Equal("Nytt sikringsskap", orders[0]["Description"]);
                Assert.Equal("Bytt skap i kjeller", orders[0]["JobDescription"]);
                // Customer numbers resolve through CustomerIDExt to store IDs 1 and 2.
                Assert.Equal(1, orders[0]["CustomerID"]);
                Assert.Equal(2, orders[1]["CustomerID"]);
                var records = run.Results[1].RecordResults;
                // This handler marks a record failure with the FAILURE member.
                Assert.Equal(SyncHandlerStatus.FAILURE, records.Single(r => (string)r.PK == "1003").Status);
                // A downloaded order gets no record result at all, unlike a failed one.
                Assert.DoesNotContain(records, r => (string)r.PK == "1004");
                Assert.Contains(run.Messages, m => m.Contains("Order 1003 ERROR: Crash on add customer 99999 to order!"));
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("@1=1001, @2=8,") && s.Contains("UploadedAt"));
                // The failed order must not get a history row, or it would not be retried.
                Assert.DoesNotContain(host.Uni.StatementLog, s => s.Contains("@1=1003, @2=8,"));
                // The upload also writes to t..sc_OrdreHead on the database side.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("t..sc_OrdreHead"));
            }
        }

        // ---------------------------------------------------------------- order participants (50210, 50220)

        private const string OneOrder = "<tblAssignment><AssignmentID>1</AssignmentID><AssignmentIDExt>1001</AssignmentIDExt><ShowRecord>true</ShowRecord></tblAssignment>";

        [Fact]
        public void UploadOrderParticipants_adds_each_employee_once_with_a_history_row_per_pair()
        {
            using (var host = new TestHost(OrderRegisters + OneOrder))
            {
                host.Uni.AddAnswer("MAX(CONVERT(VARCHAR(23),LastEdit,121)) from t..sc_Participants", TestHost.Rows("it:String", new object[] { "2026-12-12 08:00:00.000" }));
                // Participants of order 1001: employees 7 (main), 8, and 9, which the store lacks.
                // Order 1009 does not exist in the store at all.
                host.Uni.AddAnswer("from t..sc_Participants p where", TestHost.Rows("uni_ordrenr:Int32, EmployeeNo:Int32, MainParticipant:Int32, finished:Int32, ID:Int32, LastEdit:DateTime",
                    new object[] { 1001, 7, 1, 0, 1, new DateTime(2026, 12, 10) }, new object[] { 1001, 8, 0, 0, 2, new DateTime(2026, 12, 11) },
                    new object[] { 1001, 9, 0, 0, 3, new DateTime(2026, 12, 10) }, new object[] { 1009, 7, 0, 0, 4, new DateTime(2026, 12, 10) }));
                var run = Run(host, Since(Last), 50210);

                var participants = Rows(host, "tblAssignmentParticipant");
                // Employees 7 and 8 are added once each, as store IDs 1 and 2.
                Assert.Equal(new[] { 1, 2 }, participants.Select(r => (int)r["EmployeeID"]));
                Assert.All(participants, p => Assert.Equal(1, p["AssignmentID"]));
                // The main participant, employee 7, becomes the assignment's EmployeeInChargeID 1.
                Assert.Equal(1, Rows(host, "tblAssignment").Single()["EmployeeInChargeID"]);
                var records = run.Results[1].RecordResults;
                // PK is the participant row ID. Row 3 fails because employee 9 is unknown.
                Assert.Equal(SyncHandlerStatus.Error, records.Single(r => (string)r.PK == "3").Status);
                // Row 4 fails because order 1009 is unknown; this handler uses the Error member.
                Assert.Equal(SyncHandlerStatus.Error, records.Single(r => (string)r.PK == "4").Status);
                Assert.Contains(run.Messages, m => m.Contains("Order 1001 deltagere 9 ERROR: Employee not found in SpeedyCraft!"));
                Assert.Contains(run.Messages, m => m.Contains("Order 1009 deltagere 7 ERROR: Order not found in SpeedyCraft!"));
                // A participant edited during the run is past the rows read and stays above the watermark.
                Assert.Equal(new DateTime(2026, 12, 11), run.Results[1].LastChange);
                // History is keyed by order and employee, IDRef then IDRef2, with TypeRef 9 in @3.
                foreach (string employee in new[] { "7", "8" })
                    Assert.Contains(host.Uni.StatementLog, s => s.Contains("IDRef2 = @2") && s.Contains("@1=1001, @2=" + employee + ", @3=9,"));
                // The source participant rows are updated with their ExternalID after the upload.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("Update t..sc_Participants set ExternalID"));
            }
        }

        [Fact]
        public void DeleteOrderParticipants_removes_a_participant_gone_from_uni()
        {
            string store = OrderRegisters + OneOrder
                + "<tblAssignmentParticipant><AssignmentParticipantID>1</AssignmentParticipantID><AssignmentID>1</AssignmentID><EmployeeID>2</EmployeeID><ShowRecord>true</ShowRecord></tblAssignmentParticipant>";
            using (var host = new TestHost(store))
            {
                // The history table still pairs order 1001 with employees 8 and 7, and the source
                // no longer has either pair.
                host.Uni.AddAnswer("select IDRef uni_ordrenr,IDRef2 EmployeeNo from t..SpeedycraftRegistryHistory srh", TestHost.Rows("uni_ordrenr:String, EmployeeNo:String", new object[] { "1001", "8" }, new object[] { "1001", "7" }));
                var run = Run(host, null, 50220);

                // Gone from the order, or marked "Skal fjernes" (8) for the devices.
                Assert.DoesNotContain(Rows(host, "tblAssignmentParticipant"), r => Convert.ToInt32(r["Autostatus"]) != 8);
                // The pair with employee 8 had a store row; its history is cleared with TypeRef 9.
                Assert.Contains(host.Uni.StatementLog, s => s.StartsWith("Execute: DELETE FROM t..SpeedyCraftRegistryHistory WHERE IDRef = @1 AND IDRef2 = @2") && s.Contains("@1=1001, @2=8, @3=9]"));
                // Employee 7 never was a participant: that is the wanted end state, so its row goes too.
                Assert.Contains(host.Uni.StatementLog, s => s.StartsWith("Execute: DELETE FROM t..SpeedyCraftRegistryHistory WHERE IDRef = @1 AND IDRef2 = @2") && s.Contains("@1=1001, @2=7, @3=9]"));
            }
        }

        // ---------------------------------------------------------------- order notes (50560, 50590, 50600)

        private static void NoteAnswer(TestHost host) =>
            host.Uni.AddAnswer("FROM c..Notes AS n", TestHost.Rows("NoteId:Int32, OrderRef:Int32, Message:String, LastEdit:DateTime, DownloadedAt:DateTimeOffset",
                new object[] { 501, 1001, "Ring kunden før oppmøte", new DateTime(2026, 12, 10), DBNull.Value },
                new object[] { 502, 1001, "Nøkkel i postkassen", new DateTime(2026, 12, 10), DBNull.Value },
                new object[] { 503, 1009, "Ordre ikke sendt", new DateTime(2026, 12, 10), DBNull.Value }));

        /// <summary>
        /// The same three notes are used twice: once with the switch off, once with it on.
        /// </summary>
        [Fact]
        public void UploadOrderNotes_adds_notes_to_their_order_and_touches_an_order_missing_in_speedycraft()
        {
            using (var host = new TestHost(OneOrder))
            {
                NoteAnswer(host);
                // Without SyncOrderNotes the handler only reports that it is inactive.
                var off = Run(host, Since(Last), 50560);
                // The message is matched in full, including the "50560: " prefix Run adds.
                Assert.Contains("50560: Handler ikke aktivert!", off.Messages);
                Assert.Empty(Rows(host, "tblAssignmentNote"));
            }
            using (var host = new TestHost(OneOrder))
            {
                NoteAnswer(host);
                // SyncOrderNotes is required for this handler to do any work.
                var run = Run(host, With("SyncOrderNotes"), Since(Last), 50560);

                var notes = Rows(host, "tblAssignmentNote");
                // Notes 501 and 502 belong to order 1001; note 503's order 1009 is not in the
                // store.
                Assert.Equal(new[] { "501", "502" }, notes.Select(r => (string)r["AssignmentNoteIDExt"]));
                Assert.Equal("Ring kunden før oppmøte", notes[0]["Note"]);
                Assert.All(notes, n => Assert.Equal(1, n["AssignmentID"]));
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("@1=502, @2=15,"));
                // The missing order 1009 is touched in c..ORDRE so it is sent again and its note
                // can follow.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("c..ORDRE") && s.Contains("1009"));
                // Note 503 gets no history row under TypeRef 15, so it is tried again later.
                Assert.DoesNotContain(host.Uni.StatementLog, s => s.Contains("@1=503, @2=15,"));
            }
        }

        [Fact]
        public void DeleteLocalOrderNotes_removes_a_note_deleted_in_uni()
        {
            using (var host = new TestHost(OneOrder + "<tblAssignmentNote><AssignmentNoteID>1</AssignmentNoteID><AssignmentNoteIDExt>504</AssignmentNoteIDExt><AssignmentID>1</AssignmentID><ShowRecord>true</ShowRecord></tblAssignmentNote>"))
            {
                // The answer's id column is typed Int32 here, yet HistoryDeleted still finds the
                // id as text.
                host.Uni.AddAnswer("LEFT JOIN c..Notes AS n ON n.ID = srh.IDRef", TestHost.Rows("OrderNoteId:Int32", new object[] { 504 }));
                // The delete also needs SyncOrderNotes; null args as for other deletes.
                Run(host, With("SyncOrderNotes"), null, 50590);
                Assert.Empty(Rows(host, "tblAssignmentNote"));
                HistoryDeleted(host, "504", 15);
            }
        }

        [Fact]
        public void DeleteRemoteOrderNotes_deletes_in_uni_the_notes_hidden_in_speedycraft_and_keeps_the_row_version()
        {
            // Note 505 is hidden in the store and carries row version 42.
            using (var host = new TestHost(OneOrder + "<tblAssignmentNote><AssignmentNoteID>1</AssignmentNoteID><AssignmentNoteIDExt>505</AssignmentNoteIDExt><AssignmentID>1</AssignmentID><ShowRecord>false</ShowRecord><RowVersion>42</RowVersion></tblAssignmentNote>"))
            {
                var run = Run(host, With("SyncOrderNotes"), null, 50600);
                // A hidden store note is deleted on the database side by its NoteId.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("DELETE c..Notes") && s.Contains("@NoteId=505"));
                HistoryDeleted(host, "505", 15);
                // The stored row version is saved in the SpeedyCraftRowVersion setting.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("SpeedyCraftRowVersion") && s.Contains("42"));
                Assert.Contains(run.Messages, m => m.Contains("Behandling av notat med ID 505 - OK"));
            }
        }

        [Fact]
        public void DeleteRemoteOrderNotes_keeps_the_row_version_below_a_note_whose_delete_failed()
        {
            // Format slots: {0} the store ID, {1} the external note ID, {2} the row version.
            const string note = "<tblAssignmentNote><AssignmentNoteID>{0}</AssignmentNoteID><AssignmentNoteIDExt>{1}</AssignmentNoteIDExt><AssignmentID>1</AssignmentID><ShowRecord>false</ShowRecord><RowVersion>{2}</RowVersion></tblAssignmentNote>";
            // Notes 505 (version 42) and 506 (version 43) are both hidden in the store.
            using (var host = new TestHost(OneOrder + string.Format(note, 1, 505, 42) + string.Format(note, 2, 506, 43)))
            {
                // The first note's delete fails once; the second note, with the higher row version, succeeds.
                var failing = host.Uni.AddAnswer("DELETE c..Notes", null, "Tidsavbrudd");
                // The manager is built directly so a HandlerMessage handler can react during the
                // run.
                var manager = new SpeedyCraftSyncManager(host, host.Uni, With("SyncOrderNotes"));
                // Once the failure message for 505 appears, the failing answer is removed, so only
                // that first delete fails.
                manager.HandlerMessage += (h, m) => { if (m.Contains("505 - Feilet")) host.Uni.Answers.Remove(failing); };
                // The args factory returns null for every type, as deletes need no change date.
                manager.Sync(new[] { 50, 50600 }, t => null);
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("@NoteId=506"));
                // Note 506 was deleted, yet the saved version is 41, one below failed note 505's
                // 42 rather than 43. Note 505 therefore comes up again next run.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("SpeedyCraftRowVersion") && s.EndsWith("@VersionNumber=41]"));
            }
        }

        // ---------------------------------------------------------------- order lines and hours (50230, 50240, 50250, 50260)

        private const string OrderAndRegisters = OrderRegisters + OneOrder + Registers
            + "<tblProduct><ProductID>1</ProductID><ProductIDExt>K-100</ProductIDExt></tblProduct>"
            + "<tblService><ServiceID>1</ServiceID><ServiceIDExt>10</ServiceIDExt></tblService>";

        private static void LineAnswer(TestHost host) =>
            host.Uni.AddAnswer("from c..VareLnordre vl", TestHost.Rows("TrackingID:Int32, ModProductName:String, ProductIDText:String, StorageID:String, Quantity:Int32, ModPriceOut:Int32, AssignmentIDExt:Int32, DownloadedAt:DateTimeOffset, LastEdit:DateTime",
                new object[] { 7001, "Kabel 3x1,5 (kunde)", "K-100", "1", 3, 25, 1001, DBNull.Value, new DateTime(2026, 12, 10) },
                new object[] { 7002, "Ukjent vare", "X-999", "1", 1, 10, 1001, DBNull.Value, new DateTime(2026, 12, 10) }));

        [Fact]
        public void UploadOrderLines_adds_lines_to_the_order_and_touches_a_product_missing_in_speedycraft()
        {
            using (var host = new TestHost(OrderAndRegisters))
            {
                LineAnswer(host);
                // Without ExportOrderProductsToSC the handler reports itself inactive in its
                // status description.
                var off = Run(host, Since(Last), 50230);
                Assert.Contains("ikke aktivert", off.Results[1].StatusDescription);
            }
            using (var host = new TestHost(OrderAndRegisters))
            {
                LineAnswer(host);
                // A line edited while the run works is newer than every row read.
                host.Uni.AddAnswer("from c..VARELNORDRE", TestHost.Rows("it:String", new object[] { "2026-12-11 10:00:00.000" }));
                // The switch is on; the registers, order and product are seeded.
                var run = Run(host, With("ExportOrderProductsToSC"), Since(Last), 50230);

                // LastChange is the newest line read, below the MAX answer.
                Assert.Equal(new DateTime(2026, 12, 10), run.Results[1].LastChange);

                DataRow line = Rows(host, "tblAssignmentProduct").Single();
                Assert.Equal("7001", line["AssignmentProductIDExt"]);
                Assert.Equal("Kabel 3x1,5 (kunde)", line["ModProductName"]);
                Assert.Equal(1, line["AssignmentID"]);
                Assert.Equal(1, line["ProductID"]);
                Assert.Equal(3f, line["Quantity"]);
                Assert.Equal(25f, line["ModPriceOut"]);
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("@1=7001, @2=10,"));
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("c..VARER") && s.Contains("X-999"));
                // Only "not Success" is asserted for the line with the unknown product.
                Assert.NotEqual(SyncHandlerStatus.Success, run.Results[1].RecordResults.Single(r => (string)r.PK == "7002").Status);
            }
        }

        [Fact]
        public void DeleteOrderLines_removes_a_line_gone_from_uni()
        {
            using (var host = new TestHost(OrderAndRegisters + "<tblAssignmentProduct><AssignmentProductID>1</AssignmentProductID><AssignmentProductIDExt>7003</AssignmentProductIDExt><AssignmentID>1</AssignmentID><ProductID>1</ProductID></tblAssignmentProduct>"))
            {
                host.Uni.AddAnswer("left join c..VareLnordre vl on vl.TrackingID = srh.IDRef", TestHost.Rows("TrackingID:String", new object[] { "7003" }));
                Run(host, With("ExportOrderProductsToSC"), null, 50240);
                Assert.Empty(Rows(host, "tblAssignmentProduct"));
                HistoryDeleted(host, "7003", 10);
            }
        }

        /// <summary>
        /// Answers for the year check that hour handlers run first: the open year equals the host's
        /// ClientYear, and imported data is reported present.
        /// </summary>
        internal static void OpenYear(TestHost host)
        {
            // maxyear equal to ClientYear is what lets the hour handlers go on.
            host.Uni.AddAnswer("FROM uniadmin..adm_Client", TestHost.Rows("maxyear:Int32", new object[] { host.Uni.ClientYear }));
            host.Uni.AddAnswer("HasImportedData", TestHost.Rows("HasImportedData:Int32", new object[] { 1 }));
        }

        [Fact]
        public void UploadHours_adds_hours_to_the_order_and_touches_an_order_missing_in_speedycraft()
        {
            using (var host = new TestHost(OrderAndRegisters))
            {
                OpenYear(host);
                // Hour 9001 links activity 10, employee 7 and order 1001 with a time span; hour
                // 9002 names order 1009, which the store lacks.
                host.Uni.AddAnswer("from ty..TransMain tm", TestHost.Rows("ID:Int32, ActivitiesRef:Int32, Amount:Int32, Date:DateTime, OrderRef:Int32, Remarks:String, tl_EmployeeRef:Int32, ExternalID:String, FromTime:DateTime, ToTime:DateTime, DownloadedAt:DateTimeOffset, LastEdit:DateTime",
                    new object[] { 9001, 10, 4, new DateTime(2026, 12, 14), 1001, "Montering", 7, "", new DateTime(2026, 12, 14, 8, 0, 0), new DateTime(2026, 12, 14, 12, 0, 0), DBNull.Value, new DateTime(2026, 12, 14) },
                    new object[] { 9002, 10, 2, new DateTime(2026, 12, 14), 1009, "Feil ordre", 7, "", DBNull.Value, DBNull.Value, DBNull.Value, new DateTime(2026, 12, 14) }));
                // An hour edited while the run works is newer than every row read.
                host.Uni.AddAnswer("from ty..TransMain", TestHost.Rows("it:String", new object[] { "2026-12-14 10:00:00.000" }));
                // ExportHoursToSC switches the hour upload on.
                var run = Run(host, With("ExportHoursToSC"), Since(Last), 50250);

                Assert.Equal(new DateTime(2026, 12, 14), run.Results[1].LastChange);

                DataRow hour = Rows(host, "tblAssignmentService").Single();
                Assert.Equal("9001", hour["AssignmentServiceIDExt"]);
                Assert.Equal(1, hour["AssignmentID"]);
                Assert.Equal(1, hour["ServiceID"]);
                Assert.Equal(1, hour["EmployeeID"]);
                Assert.Equal(4f, hour["Quantity"]);
                // The start time is stored as "HH:mm" taken from FromTime.
                Assert.Equal("08:00", hour["ServiceStartTime"]);
                Assert.Equal("Montering", hour["ServiceComment"]);
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("@1=9001, @2=11,"));
                // The missing order is touched with @1=1009 so it is sent again before its hour.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("UPDATE c..ORDRE") && s.Contains("@1=1009"));
                Assert.Contains(run.Messages, m => m.Contains("FEIL: Ordrenr: 1009 finnes ikke SpeedyCraft"));
            }
        }

        [Fact]
        public void UploadHours_stops_when_the_year_check_fails()
        {
            using (var host = new TestHost(OrderAndRegisters))
            {
                // A maxyear one above ClientYear makes the year check fail before any hour is
                // read.
                host.Uni.AddAnswer("FROM uniadmin..adm_Client", TestHost.Rows("maxyear:Int32", new object[] { host.Uni.ClientYear + 1 }));
                var run = Run(host, With("ExportHoursToSC"), Since(Last), 50250);
                // A failed year check fails the whole handler, and no hour reaches the store.
                Assert.Equal(SyncHandlerStatus.Failed, run.Results[1].Status);
                Assert.Empty(Rows(host, "tblAssignmentService"));
            }
        }

        [Fact]
        public void DeleteHours_removes_an_hour_gone_from_uni()
        {
            using (var host = new TestHost(OrderAndRegisters + "<tblAssignmentService><AssignmentServiceID>1</AssignmentServiceID><AssignmentServiceIDExt>9003</AssignmentServiceIDExt><AssignmentID>1</AssignmentID><EmployeeID>1</EmployeeID><ServiceID>1</ServiceID><ShowRecord>true</ShowRecord></tblAssignmentService>"))
            {
                // The delete handler needs the same year-check answers as the upload.
                OpenYear(host);
                // Hour 9003 is gone from the source; hours use TypeRef 11.
                host.Uni.AddAnswer("left join ty..TransMain tm on tm.ID = srh.IDRef", TestHost.Rows("ID:String", new object[] { "9003" }));
                Run(host, With("ExportHoursToSC"), null, 50260);
                Assert.Empty(Rows(host, "tblAssignmentService"));
                HistoryDeleted(host, "9003", 11);
            }
        }

        [Fact]
        public void UploadHourTypes_retries_the_numeric_failed_ids_with_the_date_filter()
        {
            using (var host = new TestHost())
            {
                // The answer matches only a statement that carries both the date filter and the retry list.
                host.Uni.AddAnswer("'2026-12-01 00:00:00.000',121)) OR ActivityID in (11,12)", TestHost.Rows("ActivityID:Int32, ActivityName:String, NotActive:Int32", new object[] { 11, "Reise", 0 }));
                // Retry ids mix numbers and a string; only numeric ids may go into the ActivityID
                // list.
                var run = Run(host, Since(Last, 11, "x", 12), 50010);
                // The single row returned is reported with its id as text.
                Assert.Equal("11", (string)run.Results[1].RecordResults.Single().PK);
                Assert.Equal("11", Rows(host, "tblService").Single()["ServiceIDExt"]);
            }
        }
    }
}
