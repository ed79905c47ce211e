/*
 * Checks the Uni writes of the order tab classes against TestHost's logged statements. Each logged
 * parameterised statement ends with its bound values as "[@1=…, @2=…]", and that is what most
 * assertions match. BSpeedyCraftOrderTab reads and saves the head flags of one order, which is set
 * through OrderRef. OrderHeadHelpLib writes finish dates, participants and head fields for an
 * order number passed to it. Lookups that get no registered answer fall back to -1 or to no value,
 * and several tests depend on that.
 */
using System;
using System.Data;
using System.Linq;
using Fennotor.SpeedyCraftOrderTab.Data.Main;
using Fennotor.SpeedyCraftOrderTab.UI.Main;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>The order tab's Uni writers: 003's BSpeedyCraftOrderTab and 004's OrderHeadHelpLib.</summary>
    public class OrderTabTests
    {
        /// <summary>
        /// This is the fragment of the lookup that finds an order's dimension row; its ID is
        /// stamped on save.
        /// </summary>
        private const string DimQuery = "FROM c..ORDRE o inner join y..Dimensjon d";
        /// <summary>
        /// This is the fragment of the lookup that finds the existing head row for an order number.
        /// </summary>
        private const string HeadQuery = "SELECT id FROM t..sc_OrdreHead WHERE uniOrdreNo";

        /// <summary>
        /// SingleOrDefault returns null when no statement touches the table and throws when more
        /// than one does, so it also asserts that a table is written at most once.
        /// </summary>
        private static string Write(TestHost host, string table)
        {
            return host.Uni.StatementLog.SingleOrDefault(s => s.Contains(table));
        }

        [Fact]
        public void GetOrderHeadData_reads_the_flags_of_the_order_and_gives_null_when_the_query_fails()
        {
            using (var host = new TestHost())
            {
                host.Uni.AddAnswer("from t..sc_OrdreHead where uniOrdreNo= 1001;", TestHost.Rows(
                    "ExportOrderlinesToSC:Int32, ValidSetExportOrderlinesDefaultOn:Boolean, ExportOrderToSC:Int32, ValidSetExportOrderToSCOn:Boolean",
                    new object[] { 1, false, 0, true }));
                var tab = new BSpeedyCraftOrderTab(host.Uni) { OrderRef = 1001 };

                DataRow row = tab.GetOrderHeadData().Rows[0];
                Assert.Equal(1, row["ExportOrderlinesToSC"]);
                Assert.Equal(true, row["ValidSetExportOrderToSCOn"]);

                // The third argument makes the query fail with that message, and GetOrderHeadData
                // then returns null instead of a table.
                host.Uni.AddAnswer("from t..sc_OrdreHead where uniOrdreNo= 1002;", null, "Invalid object name");
                tab.OrderRef = 1002;
                Assert.Null(tab.GetOrderHeadData());
            }
        }

        [Fact]
        public void SaveOrderHeadData_stamps_the_dimension_and_updates_the_head_row_leaving_a_null_flag_out()
        {
            using (var host = new TestHost())
            {
                host.Uni.AddAnswer(DimQuery, TestHost.Rows("ID:Int32", new object[] { 7 }));
                host.Uni.AddAnswer(HeadQuery, TestHost.Rows("id:Int32", new object[] { 3 }));
                var tab = new BSpeedyCraftOrderTab(host.Uni) { OrderRef = 1001 };

                // The first flag, true, is written as -1 in ExportOrderlinesToSC. The second flag
                // is null, so ExportOrderToSC is left out of the update and the transport is not
                // touched.
                Assert.True(tab.SaveOrderHeadData(true, null));

                // The dimension with ID 7 gets a LastEdit timestamp. Only the year prefix is
                // matched, because the value is the current time.
                Assert.Matches(@"UPDATE y\.\.Dimensjon SET LastEdit = @2 .*\[@1=7, @2=\d{4}-", Write(host, "y..Dimensjon"));
                string head = Write(host, "t..sc_OrdreHead");
                Assert.EndsWith("[@1=3, @2=1001, @3=-1]", head);
                Assert.Contains("SET uniOrdreNo = @2, ExportOrderlinesToSC = @3 WHERE", head);
                Assert.DoesNotContain("ExportOrderToSC", head);
                Assert.Null(Write(host, "ty..TransMain"));
            }
        }

        [Fact]
        public void SaveOrderHeadData_without_dimension_or_head_row_inserts_the_row_and_touches_the_transport_when_exported()
        {
            using (var host = new TestHost())
            {
                var tab = new BSpeedyCraftOrderTab(host.Uni) { OrderRef = 1001 };

                // Here false is written as 0 and true as -1. The true second flag also causes the
                // TransMain timestamp update.
                Assert.True(tab.SaveOrderHeadData(false, true));

                // Both lookups fall back to -1: no dimension is stamped and the head row is inserted.
                Assert.Null(Write(host, "y..Dimensjon"));
                Assert.EndsWith("[@1=-1, @2=1001, @3=0, @4=-1]", Write(host, "t..sc_OrdreHead"));
                Assert.Equal("Execute: update ty..TransMain set LastEditDateAndTime = getdate() where OrderRef = 1001", Write(host, "ty..TransMain"));
            }
        }

        [Fact]
        public void SaveOrderHeadData_reports_a_failed_head_write_after_the_transport_update()
        {
            using (var host = new TestHost())
            {
                // Only the head update fails; the TransMain update is still logged, so the
                // transport write does not depend on the head write succeeding.
                host.Uni.AddAnswer("UPDATE t..sc_OrdreHead SET", null, "Timeout expired");
                var tab = new BSpeedyCraftOrderTab(host.Uni) { OrderRef = 1001 };

                Assert.False(tab.SaveOrderHeadData(null, true));

                Assert.Equal("Data was not saved!", tab.ErrorMessage);
                Assert.NotNull(Write(host, "ty..TransMain"));
            }
        }

        [Fact]
        public void Head_row_writers_update_the_orders_row_or_insert_one()
        {
            using (var host = new TestHost())
            {
                host.Uni.AddAnswer(HeadQuery + " = @1", TestHost.Rows("id:Int32", new object[] { 3 }));
                var lib = new OrderHeadHelpLib(host.Uni);

                // The parameters trace as head row 3, true written as -1, order 1001 and value 55.
                Assert.True(lib.SetCompletedStatus(true, 1001, 55));
                Assert.EndsWith("[@1=3, @2=-1, @3=1001, @4=55]", host.Uni.StatementLog.Last());

                // With the answers cleared, the head lookup falls back to -1 and a null manager is
                // written as 0.
                host.Uni.Answers.Clear();
                Assert.True(lib.SetOrdreHeadSaksbehandler(1001, null));
                Assert.Contains("SET manager = @2, uniOrdreNo = @3", host.Uni.StatementLog.Last());
                Assert.EndsWith("[@1=-1, @2=0, @3=1001]", host.Uni.StatementLog.Last());
            }
        }

        [Fact]
        public void SetUOOrderFinishDate_keeps_the_date_part_and_clears_the_column_for_no_date()
        {
            using (var host = new TestHost())
            {
                var lib = new OrderHeadHelpLib(host.Uni);

                // The time of day is cut off, so the afternoon value is written as the date at
                // midnight. A null date is written as NULL.
                Assert.True(lib.SetUOOrderFinishDate(1001, new DateTime(2026, 5, 20, 14, 30, 0)));
                Assert.True(lib.SetUOOrderFinishDate(1001, null));

                Assert.Contains("UPDATE c..ORDRE SET finishedDate = @2 WHERE OrdreNr = @ID", host.Uni.StatementLog[0]);
                Assert.EndsWith("[@1=1001, @2=2026-05-20 00:00:00.000]", host.Uni.StatementLog[0]);
                Assert.EndsWith("[@1=1001, @2=NULL]", host.Uni.StatementLog[1]);
            }
        }

        [Theory]
        [InlineData("2026-05-10", "2026-05-20 00:00:00.000")]
        [InlineData("2026-06-01", "2026-06-01 00:00:00.000")]
        [InlineData(null, "2026-05-20 00:00:00.000")]
        public void SetUOProjectFinishDate_never_moves_the_project_date_earlier(string projectDate, string written)
        {
            using (var host = new TestHost())
            {
                // Dim1 40 is the project, which is the OrderContract ID that gets updated.
                host.Uni.AddAnswer("Select top 1 o.Dim1 as it from c..ORDRE o where o.OrdreNr = 1001", TestHost.Rows("it:Int32", new object[] { 40 }));
                host.Uni.AddAnswer("from c..ordercontract p where p.ID = 40", TestHost.Rows("it:DateTime", new object[] { projectDate == null ? (object)DBNull.Value : DateTime.Parse(projectDate) }));
                var lib = new OrderHeadHelpLib(host.Uni);

                // The value written is the later of the project's current finish date and the date
                // part of the order's date. A missing project date takes the order's date.
                Assert.True(lib.SetUOProjectFinishDate(1001, new DateTime(2026, 5, 20, 14, 30, 0)));

                Assert.Contains("UPDATE c..OrderContract SET finishdate = @2 WHERE ID = @ID", Assert.Single(host.Uni.StatementLog));
                Assert.EndsWith("[@1=40, @2=" + written + "]", host.Uni.StatementLog[0]);
            }
        }

        [Fact]
        public void SetUOProjectFinishDate_writes_nothing_without_a_project_or_a_date()
        {
            using (var host = new TestHost())
            {
                host.Uni.AddAnswer("where o.OrdreNr = 1002", TestHost.Rows("it:Int32", new object[] { 0 }));
                var lib = new OrderHeadHelpLib(host.Uni);

                // Order 1001 has no Dim1 answer, order 1002 has Dim1 0, and the third call has no
                // date. In all three cases nothing is written, yet each call still returns true.
                Assert.True(lib.SetUOProjectFinishDate(1001, new DateTime(2026, 5, 20)));
                Assert.True(lib.SetUOProjectFinishDate(1002, new DateTime(2026, 5, 20)));
                Assert.True(lib.SetUOProjectFinishDate(1001, null));

                Assert.Empty(host.Uni.StatementLog);
            }
        }

        [Fact]
        public void SetOrdreHeadEmployeeInCharge_replaces_the_participants_and_reports_the_database_error()
        {
            using (var host = new TestHost())
            {
                var lib = new OrderHeadHelpLib(host.Uni);

                // The apostrophe is doubled inside the SQL literal. The delete and the re-insert
                // of the participants run as one logged statement.
                Assert.True(lib.SetOrdreHeadEmployeeInCharge(1001, "O'Neil"));
                string sql = Assert.Single(host.Uni.StatementLog);
                Assert.Contains("set @uni_ordrenr = 1001 set @employeeincharge = 'O''Neil' delete from t..sc_Participants where uni_ordrenr = @uni_ordrenr", sql);
                Assert.Contains(",MainParticipant = 1", sql);

                host.Uni.AddAnswer("delete from t..sc_Participants", null, "Violation of PRIMARY KEY");
                // A null employee is written as '0'. The database message is put into Error after
                // the fixed prefix, and the call returns false.
                Assert.False(lib.SetOrdreHeadEmployeeInCharge(1001, null));
                Assert.Equal("Failed save in t..sc_Participants SQL: Violation of PRIMARY KEY", lib.Error);
                Assert.Contains("set @employeeincharge = '0'", host.Uni.StatementLog.Last());
            }
        }
    }
}
