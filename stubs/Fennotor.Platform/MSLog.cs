// Stand-in for Fennotor.Common.Utils.MSLog (the platform's audit log in t..MSLog) and
// Fennotor.Sync.GlobalSettings (t..MSSettings): the members the SpeedyCraft sync calls. Both work
// through the Uni connection, so every entry shows in the stand-in's statement log. Not the maker's code.
using System;
using IUniClientConnection = Fennotor.Interop.UniV3.UserConnections.IUniClientConnection;

namespace Fennotor.Common.Utils.MSLog
{
    public enum MSLogType { Normal = 0, Info = 1, INFO = 1, Information = 1, Process = 2, Delete = 3, ErrorOrAuditTrail = 4 }
    public enum MSLogOperation { Insert = 1, Update = 2, Delete = 3 }
    public enum MSActionTypeEnum { Insert = 1, Update = 2, Delete = 3 }

    public class MSLogEntry
    {
        public int? ExValue1 { get; set; }
        public int? ExValue2 { get; set; }
        public decimal? ExValue3 { get; set; }
        public string ExValue4 { get; set; }
        public string Description { get; set; }
    }

    public class MSLog
    {
        private readonly IUniClientConnection connection;
        public MSLog(IUniClientConnection connection, int agentId, string version)
        {
            this.connection = connection;
            AgentId = agentId;
            Version = version;
        }

        public int AgentId { get; }
        public string Version { get; }

        /// <summary>Writes one row of t..MSLog; false when the database refuses it.</summary>
        public bool Write(MSLogType type, int registerType, int operation, string message, MSLogEntry entry, bool flag = false)
        {
            entry = entry ?? new MSLogEntry();
            return connection.Execute("INSERT INTO t..MSLog (LogType, RegisterType, Operation, Message, Description, ExValue1, ExValue2, ExValue3, ExValue4, Workstation, agentid) "
                + "VALUES (@1, @2, @3, @4, @5, @6, @7, @8, @9, @10, @11)",
                (int)type, registerType, operation, message, entry.Description, entry.ExValue1, entry.ExValue2, entry.ExValue3, entry.ExValue4, Environment.MachineName, AgentId) > 0;
        }
    }
}

namespace Fennotor.Sync
{
    /// <summary>Key/value settings of the client in t..MSSettings (SKey, SValue).</summary>
    public class GlobalSettings
    {
        private readonly IUniClientConnection connection;
        public GlobalSettings(IUniClientConnection connection) { this.connection = connection; }

        /// <summary>The value of the key, "" when there is none.</summary>
        public string GetMSSettings(string key)
        {
            return connection.GetSQLDefault<string>("select top 1 SValue as it from t..MSSettings where LOWER(SKey)=LOWER(@1)", "", key) ?? "";
        }

        /// <summary>"1" when the key has a row, else "0".</summary>
        public string CheckMSSettings(string key)
        {
            return connection.GetSQLDefault<int>("select count(*) as it from t..MSSettings where LOWER(SKey)=LOWER(@1)", 0, key) > 0 ? "1" : "0";
        }

        public bool SetMSSettings(string key, string value)
        {
            return connection.Execute("UPDATE t..MSSettings SET SValue = @2, TimeStamp = GETDATE() WHERE LOWER(SKey)=LOWER(@1)", key, value) > 0;
        }

        public bool AddMSSettings(string key, string value)
        {
            return connection.Execute("INSERT INTO t..MSSettings (SKey, SValue, TimeStamp, Enabled) VALUES (@1, @2, GETDATE(), 1)", key, value) > 0;
        }
    }
}

// Platform namespaces that the SpeedyCraft sync imports but takes nothing from.
namespace Fennotor.Interop.UniV3.Tables { internal static class SpeedyCraftSyncTablesNamespace { } }
namespace Fennotor.Sync.Profiles { internal static class SpeedyCraftSyncProfilesNamespace { } }
namespace Fennotor.Sync.MSLog { internal static class SpeedyCraftSyncMSLogNamespace { } }
namespace Fennotor.Sync.History { internal static class SpeedyCraftSyncHistoryNamespace { } }
namespace Fennotor.Sync.MiscSync { internal static class SpeedyCraftSyncMiscSyncNamespace { } }
namespace Fennotor.SC { internal static class SpeedyCraftSyncSCNamespace { } }
namespace Fennotor.Connections.SpeedyCraft.SQL { internal static class SpeedyCraftSyncSQLNamespace { } }
namespace Fennotor.Connections.Exceptions { internal static class SpeedyCraftSyncExceptionsNamespace { } }
namespace Fennotor.Connections.Helpers { internal static class SpeedyCraftSyncConnectionHelpersNamespace { } }
namespace Fennotor.Connections.Uni.Extensions { internal static class SpeedyCraftSyncUniExtensionsNamespace { } }
namespace Fennotor.Connections.Uni.Utility { internal static class SpeedyCraftSyncUniUtilityNamespace { } }
namespace Fennotor.Connections.Uni.Helpers.Parameterized.Dapper { internal static class SpeedyCraftSyncParameterizedDapperNamespace { } }
