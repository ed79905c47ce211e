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
        internal static (List<SyncRegisterResult> Results, List<string> Messages, SpeedyCraftSyncManager Manager) Run(TestHost host, SyncRegisterArgs args, params int[] types)
        {
            var manager = new SpeedyCraftSyncManager(host, host.Uni, TestHost.Settings());
            var messages = new List<string>();
            manager.HandlerMessage += (h, m) => messages.Add(h.Type + ": " + m);
            var results = manager.Sync(new[] { 50 }.Concat(types), t => t == 50 ? null : args);
            return (results, messages, manager);
        }

        internal static DataRow[] Rows(TestHost host, string table) =>
            host.Store().Tables[table]?.Rows.Cast<DataRow>().ToArray() ?? new DataRow[0];

        internal static SyncRegisterArgs Since(DateTime lastChange, params object[] retry) =>
            new SyncRegisterArgs { LastChange = lastChange, IncludeIDs = retry.Select(id => new SyncFailedRecord { ID = id }).ToList() };

        private static readonly DateTime Last = new DateTime(2026, 12, 1);

        // ---------------------------------------------------------------- InitializeSync (50)

        [Fact]
        public void InitializeSync_first_run_logs_versions_and_writes_the_integrity_stamp_on_both_sides()
        {
            using (var host = new TestHost())
            {
                var run = Run(host, null);
                Assert.Equal(SyncHandlerStatus.Initializing, run.Results.Single().Status);
                Assert.NotNull(run.Manager.objSCImpExp);
                Assert.Contains(run.Messages, m => m.Contains("Sync ver. 2.6.0 | Import ver. 2.6.0"));
                Assert.Contains(run.Messages, m => m.Contains("Sync Integrity Successfully initialized."));
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("INSERT INTO t..MSLog") && s.Contains("Lanlerex integration library versions"));
                string stamp = Rows(host, "Setup").Single(r => (string)r["Key"] == "FennotorLanleRexSyncLastDateTime")["Value"].ToString();
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("INSERT INTO t..MSSettings") && s.Contains(stamp));
            }
        }

        [Fact]
        public void InitializeSync_refreshes_equal_stamps_and_stops_the_session_on_different_ones()
        {
            const string store = "<Setup><Key>FennotorLanleRexSyncLastDateTime</Key><Value>01.12.2026 10:00:00.000</Value></Setup>";
            using (var host = new TestHost(store))
            {
                host.Uni.AddAnswer("select top 1 SValue", TestHost.Rows("it:String", new object[] { "01.12.2026 10:00:00.000" }));
                host.Uni.AddAnswer("select count(*) as it from t..MSSettings", TestHost.Rows("it:Int32", new object[] { 1 }));
                var run = Run(host, null);
                Assert.Contains(run.Messages, m => m.Contains("Sync Integrity Successfully checked and refreshed."));
                Assert.False(run.Manager.DisableAllHandlersinThisSession);
                Assert.Contains(host.Uni.StatementLog, s => s.StartsWith("Execute: UPDATE t..MSSettings"));
            }
            using (var host = new TestHost(store))
            {
                host.Uni.AddAnswer("select top 1 SValue", TestHost.Rows("it:String", new object[] { "30.11.2026 08:00:00.000" }));
                var run = Run(host, Since(Last), 50010);
                Assert.Single(run.Results);
                Assert.Equal(SyncHandlerStatus.Failed, run.Results[0].Status);
                Assert.Contains("Probably LanleRex or UNI databases were restored", run.Results[0].StatusDescription);
                Assert.True(run.Manager.DisableAllHandlersinThisSession);
            }
        }

        [Fact]
        public void InitializeSync_with_refused_settings_fails_and_stops_the_session()
        {
            using (var host = new TestHost())
            {
                var manager = new SpeedyCraftSyncManager(host, host.Uni, TestHost.Settings(ip: "not-an-ip"));
                var results = manager.Sync(new[] { 50, 50010 });
                Assert.Single(results);
                Assert.Equal(SyncHandlerStatus.Failed, results[0].Status);
                Assert.Contains("not-an-ip", results[0].StatusDescription);
                Assert.True(manager.DisableAllHandlersinThisSession);
            }
        }

        [Fact]
        public void Manager_offers_the_uni_to_speedycraft_types_and_builds_each_one()
        {
            var manager = new SpeedyCraftSyncManager();
            int[] types = manager.GetSupportedSyncHandlerTypes();
            int[] expected = { 50, 50010, 50020, 50610, 50640, 50030, 50040, 50050, 50060, 50090, 50100, 50110, 50120, 50130, 50140, 50150, 50160,
                50170, 50180, 50190, 50210, 50220, 50560, 50590, 50600, 50230, 50240, 50250, 50260, 50410, 50420 };
            Assert.Empty(expected.Except(types));
            Assert.True(Array.IndexOf(types, 50190) < Array.IndexOf(types, 50210) && Array.IndexOf(types, 50220) < Array.IndexOf(types, 50230));
            foreach (int type in types.Concat(new[] { 50380 }))
                Assert.Equal(type, manager.GetSyncRegisterHandler(type).Type);
            Assert.Throws<SyncHandlerTypeNotSupportedException>(() => manager.GetSyncRegisterHandler(12345));
        }
    }
}
