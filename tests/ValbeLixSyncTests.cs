/*
 * Tests that run TransportoppdragSyncManager against a TestHost, which answers its Uni queries
 * with canned rows and holds the SpeedyCraft XML store the manager reads and saves. Each test
 * loads the store, registers query answers, runs Sync and then checks the handler results, the
 * store as read back from its file, or the handler messages. Results come back in the order of the
 * types passed. Types 50 and then 5000 are run, and the 5000 result is read at index 1. The last
 * test shows that running 5000 alone fails and stops the session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fennotor.Sync;
using Fennotor.Sync.ValbeLix;
using Xunit;

namespace Enterprise.Tests
{
    public class ValbeLixSyncTests
    {
        /// <summary>
        /// AddAnswer keys the order rows on this fragment of the order statement the manager sends.
        /// </summary>
        private const string OrderQuery = "inner join t..sc_OrdreHead oh on o.Ordrenr = oh.uniOrdreNo";
        /// <summary>
        /// Columns in the name:Type form TestHost.Rows expects, with each type resolved as
        /// System.&lt;Type&gt;. The order fixes where each value sits in a row array: start date,
        /// start time, end date, end time, contact, order number and last edit.
        /// </summary>
        private const string Columns = "StartDate:DateTime, StartTime:DateTime, EndDate:DateTime, EndTime:DateTime, Contact:String, Ordrenr:Int32, LastEdit:DateTime";
        /// <summary>
        /// Assignment 1 (ext 1001) has employees E7 and E9 as participants, and assignment 2 (ext
        /// 1002) has only E9. The one existing schedule, 1002E9, shows the key pattern: the order's
        /// AssignmentIDExt followed by the employee's EmployeeIDExt.
        /// </summary>
        private const string Store =
            "<tblAssignment><AssignmentID>1</AssignmentID><AssignmentIDExt>1001</AssignmentIDExt></tblAssignment>"
            + "<tblAssignment><AssignmentID>2</AssignmentID><AssignmentIDExt>1002</AssignmentIDExt></tblAssignment>"
            + "<tblEmployee><EmployeeID>1</EmployeeID><EmployeeIDExt>E7</EmployeeIDExt></tblEmployee>"
            + "<tblEmployee><EmployeeID>2</EmployeeID><EmployeeIDExt>E9</EmployeeIDExt></tblEmployee>"
            + "<tblAssignmentParticipant><AssignmentParticipantID>1</AssignmentParticipantID><AssignmentID>1</AssignmentID><EmployeeID>1</EmployeeID><ShowRecord>true</ShowRecord></tblAssignmentParticipant>"
            + "<tblAssignmentParticipant><AssignmentParticipantID>2</AssignmentParticipantID><AssignmentID>1</AssignmentID><EmployeeID>2</EmployeeID><ShowRecord>true</ShowRecord></tblAssignmentParticipant>"
            + "<tblAssignmentParticipant><AssignmentParticipantID>3</AssignmentParticipantID><AssignmentID>2</AssignmentID><EmployeeID>2</EmployeeID><ShowRecord>true</ShowRecord></tblAssignmentParticipant>"
            + "<tblSchedule><ScheduleID>1</ScheduleID><ScheduleIDExt>1002E9</ScheduleIDExt><AssignmentID>2</AssignmentID><EmployeeID>2</EmployeeID></tblSchedule>";

        /// <summary>
        /// Builds a fresh manager for each call. The args delegate hands the given args only to
        /// type 5000 and null to every other type.
        /// </summary>
        private static List<SyncRegisterResult> Run(TestHost host, string settings, SyncRegisterArgs args = null, params int[] types)
        {
            var manager = new TransportoppdragSyncManager(host, host.Uni, settings);
            return manager.Sync(types, t => t == 5000 ? args : null);
        }

        [Fact]
        public void InitializeSync_with_refused_settings_fails_and_stops_the_session()
        {
            using (var host = new TestHost())
            {
                // The IP setting is not an address, so initialization is refused.
                var manager = new TransportoppdragSyncManager(host, host.Uni, TestHost.Settings(ip: "ikke-en-ip"));
                // With no types given, only the initialization result comes back.
                var results = manager.Sync();
                Assert.Single(results);
                Assert.Equal(SyncHandlerStatus.Failure, results[0].Status);
                Assert.Contains("ikke-en-ip", results[0].StatusDescription);
                Assert.True(manager.DisableAllHandlersinThisSession);
                Assert.Null(manager.objSCImpExp);
            }
        }

        /// <summary>
        /// Order 1001 joins the date part of StartDate with the time part of StartTime, so the
        /// assignment runs from 07:30 on the start day to 16:00 on the end day.
        /// </summary>
        [Fact]
        public void CreateOrderSchedulerItems_updates_orders_and_one_schedule_per_participant()
        {
            using (var host = new TestHost(Store))
            {
                host.Uni.AddAnswer(OrderQuery, TestHost.Rows(Columns,
                    new object[] { new DateTime(2026, 12, 14), new DateTime(1900, 1, 1, 7, 30, 0), new DateTime(2026, 12, 15), new DateTime(1900, 1, 1, 16, 0, 0), "Kari 9123", 1001, new DateTime(2026, 12, 12) },
                    new object[] { new DateTime(2026, 12, 16), new DateTime(1900, 1, 1, 8, 0, 0), DBNull.Value, DBNull.Value, "Per", 1002, new DateTime(2026, 12, 13, 9, 15, 0, 123) },
                    new object[] { new DateTime(2026, 12, 17), DBNull.Value, DBNull.Value, DBNull.Value, "Ola", 1003, DBNull.Value }));
                // An order edited while the run works is newer than every row read.
                host.Uni.AddAnswer("MAX(CONVERT(VARCHAR(23),LastEdit,121)) from c..Ordre", TestHost.Rows("it:String", new object[] { "2026-12-13 11:00:00.000" }));

                // LastChange must be the newest LastEdit among the rows read, the 09:15:00.123
                // row, with its milliseconds kept. The later 11:00 value from the MAX query must
                // not be used.
                var results = Run(host, TestHost.Settings(), null, 50, 5000);

                SyncRegisterResult result = results[1];
                Assert.Equal(SyncHandlerStatus.Success, result.Status);
                Assert.Equal(new DateTime(2026, 12, 13, 9, 15, 0, 123), result.LastChange);
                // 1003 has no assignment in SpeedyCraft and is skipped without a record result.
                Assert.Equal(new object[] { "1001", "1002" }, result.RecordResults.Select(r => r.PK));
                Assert.All(result.RecordResults, r => Assert.Equal(SyncHandlerStatus.Success, r.Status));

                DataSet store = host.Store();
                DataRow order = store.Tables["tblAssignment"].Select("AssignmentIDExt='1001'")[0];
                Assert.Equal(new DateTime(2026, 12, 14, 7, 30, 0), order["FromDate"]);
                Assert.Equal(new DateTime(2026, 12, 15, 16, 0, 0), order["ToDate"]);
                Assert.Equal("Kari 9123", order["OurReferenceCode"]);
                DataTable schedule = store.Tables["tblSchedule"];
                // Order 1001 gets new entries 1001E7 and 1001E9. Order 1002's entry for E9 already
                // exists, so there are three rows in all and no duplicate.
                Assert.Equal(new[] { "1001E7", "1001E9", "1002E9" }, schedule.Rows.Cast<DataRow>().Select(r => (string)r["ScheduleIDExt"]).OrderBy(s => s));
                // The existing entry is updated, with the end falling back to the start.
                DataRow existing = schedule.Select("ScheduleIDExt='1002E9'")[0];
                Assert.Equal(new DateTime(2026, 12, 16, 8, 0, 0), existing["StartTime"]);
                Assert.Equal(existing["StartTime"], existing["EndTime"]);
            }
        }

        [Fact]
        public void CreateOrderSchedulerItems_retries_IncludeIDs_and_keeps_the_watermark_when_nothing_is_read()
        {
            using (var host = new TestHost(Store))
            {
                // Formatted with style 121 in the statement, as the matched text below shows.
                var watermark = new DateTime(2026, 12, 1, 10, 0, 0);
                // Only the statement that holds both the watermark filter and the retried ids gets rows.
                host.Uni.AddAnswer("convert(datetime,'2026-12-01 10:00:00.000',121)) OR o.Ordrenr in ('1001','9''9')",
                    TestHost.Rows(Columns, new object[] { new DateTime(2026, 12, 14), DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, 1001, new DateTime(2026, 11, 20) }));
                // The id 9'9 has its quote doubled in the in-list. It matches no row, so only 1001
                // yields a record result.
                var args = new SyncRegisterArgs { LastChange = watermark, IncludeIDs = { new SyncFailedRecord { ID = "1001" }, new SyncFailedRecord { ID = "9'9" } } };

                SyncRegisterResult retried = Run(host, TestHost.Settings(), args, 50, 5000)[1];
                Assert.Equal("1001", retried.RecordResults.Single().PK);
                // The retried order was edited before the watermark: the watermark stays.
                Assert.Equal(watermark, retried.LastChange);

                // With no retried ids, the statement no longer matches the answer, so no rows are
                // read and the watermark is returned unchanged.
                SyncRegisterResult empty = Run(host, TestHost.Settings(), new SyncRegisterArgs { LastChange = watermark }, 50, 5000)[1];
                Assert.Empty(empty.RecordResults);
                Assert.Equal(watermark, empty.LastChange);
            }
        }

        [Fact]
        public void CreateOrderSchedulerItems_fails_an_order_whose_participant_is_unknown_and_stops_on_errors()
        {
            // Assignment 1's second participant is pointed at employee 5, which has no tblEmployee
            // row.
            using (var host = new TestHost(Store.Replace("<AssignmentID>1</AssignmentID><EmployeeID>2</EmployeeID>", "<AssignmentID>1</AssignmentID><EmployeeID>5</EmployeeID>")))
            {
                // Every value but the order number is null, so the row carries no dates, contact
                // or edit time.
                host.Uni.AddAnswer(OrderQuery, TestHost.Rows(Columns, new object[] { DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, 1001, DBNull.Value }));
                var messages = new List<string>();
                var manager = new TransportoppdragSyncManager(host, host.Uni, TestHost.Settings());
                manager.HandlerMessage += (h, m) => messages.Add(m);

                SyncRegisterResult result = manager.Sync(new[] { 50, 5000 })[1];
                Assert.Equal(SyncHandlerStatus.Failure, result.RecordResults.Single().Status);
                // The failure is reported through HandlerMessage, and the text is matched only by
                // its start.
                Assert.Contains(messages, m => m.StartsWith("Failed update scheduler for Order 1001 Employee  Failed set scheduler employee"));

                // Without InitializeSync there is no library object: the handler fails and stops the session.
                var fresh = new TransportoppdragSyncManager(host, host.Uni, TestHost.Settings());
                // Only type 5000 is run, with no initialization step before it.
                Assert.Equal(SyncHandlerStatus.Failure, fresh.Sync(new[] { 5000 })[0].Status);
                Assert.True(fresh.DisableAllHandlersinThisSession);
            }
        }
    }
}
