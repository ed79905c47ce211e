using System;
using System.Data;
using System.IO;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync;
using Xunit;

// The SpeedyCraft store folder is a process-wide setting, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Enterprise.Tests
{
    /// <summary>What the platform hands a manager: a Uni connection, a settings lease and a SpeedyCraft store folder.</summary>
    public sealed class TestHost : ISyncSettingProvider, IDisposable
    {
        public UniStandInConnection Uni { get; } = new UniStandInConnection();
        public string StoreFolder { get; } = Path.Combine(Path.GetTempPath(), "enterprise-tests-" + Guid.NewGuid().ToString("N"));
        public int Locks { get; private set; }

        public TestHost(string storeXml = null, string serverName = "Test")
        {
            Directory.CreateDirectory(StoreFolder);
            Environment.SetEnvironmentVariable("SPEEDYCRAFT_STORE", StoreFolder);
            if (storeXml != null)
                File.WriteAllText(Path.Combine(StoreFolder, serverName + ".xml"), "<SpeedyCraft>" + storeXml + "</SpeedyCraft>");
        }

        public static string Settings(string ip = "127.0.0.1", string serverName = "Test") =>
            "<ConnectionInfo><SpeedyCraftServerName>" + serverName + "</SpeedyCraftServerName><SpeedyCraftDataBaseIP>" + ip
            + "</SpeedyCraftDataBaseIP><SpeedyCraftDataBasePort>1433</SpeedyCraftDataBasePort><SpeedyCraftDataBaseEngine>MSSQL</SpeedyCraftDataBaseEngine></ConnectionInfo>";

        public void GetLock() { Locks++; }

        /// <summary>A table with the given columns (name:Type) and rows.</summary>
        public static DataTable Rows(string columns, params object[][] rows)
        {
            var table = new DataTable();
            foreach (string col in columns.Split(','))
                table.Columns.Add(col.Split(':')[0].Trim(), Type.GetType("System." + col.Split(':')[1].Trim(), true));
            foreach (object[] row in rows)
                table.Rows.Add(row);
            return table;
        }

        /// <summary>The store as saved, read back from its file.</summary>
        public DataSet Store(string serverName = "Test")
        {
            var data = new DataSet();
            data.ReadXml(Path.Combine(StoreFolder, serverName + ".xml"));
            return data;
        }

        public void Dispose()
        {
            Directory.Delete(StoreFolder, true);
        }
    }
}
