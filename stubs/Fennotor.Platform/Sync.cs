// Stand-in for the Fennotor platform's sync base (Fennotor.Sync): the members that the plug-ins
// call, and the public run method a host uses. Not the maker's code.
using System;
using System.Collections.Generic;
using IUniClientConnection = Fennotor.Interop.UniV3.UserConnections.IUniClientConnection;

namespace Fennotor.Sync
{
    /// <summary>Lease on the sync settings row; GetLock renews it during long runs.</summary>
    public interface ISyncSettingProvider
    {
        void GetLock();
    }

    public interface ISyncManager
    {
        IUniClientConnection Connection { get; }
    }

    public interface ISyncHandler
    {
        int Type { get; }
        string Name { get; }
        string DisplayName { get; }
        string Description { get; }
        SyncRegisterResult Sync(SyncRegisterArgs args);
        event EventHandler<SyncMessageEventArgs> Message;
        event EventHandler<SyncProgressEventArgs> Progress;
    }

    public class SyncMessageEventArgs : EventArgs
    {
        public SyncMessageEventArgs(string message) { Message = message; }
        public string Message { get; }
    }

    public abstract class SyncManager : ISyncManager
    {
        protected SyncManager() { }

        protected SyncManager(ISyncSettingProvider syncSettingProvider, IUniClientConnection connection, string connectionInfo)
        {
            SettingProvider = syncSettingProvider;
            Connection = connection;
            ConnectionInfo = connectionInfo;
        }

        public IUniClientConnection Connection { get; set; }
        public string ConnectionInfo { get; set; }
        public ISyncSettingProvider SettingProvider { get; set; }
        public bool DisableAllHandlersinThisSession { get; set; }
        public int ImportSourceRef { get; set; }

        /// <summary>Raised for every message, progress and result of the session's handlers.</summary>
        public event Action<ISyncHandler, string> HandlerMessage;
        public event Action<ISyncHandler, SyncProgress> HandlerProgress;
        public event Action<ISyncHandler, SyncRegisterResult> HandlerFinished;

        public abstract int[] GetSupportedSyncHandlerTypes();
        public abstract ISyncHandler GetSyncRegisterHandler(int type);
        protected virtual bool SyncStarting() { return true; }

        /// <summary>
        /// One session: SyncStarting once, then each handler type in the given order (all supported
        /// types when none are given) until a handler disables the rest of the session.
        /// </summary>
        public List<SyncRegisterResult> Sync(IEnumerable<int> types = null, Func<int, SyncRegisterArgs> argsFor = null)
        {
            var results = new List<SyncRegisterResult>();
            DisableAllHandlersinThisSession = false;
            if (!SyncStarting())
                return results;
            foreach (int type in types ?? GetSupportedSyncHandlerTypes())
            {
                if (DisableAllHandlersinThisSession)
                    break;
                ISyncHandler handler = GetSyncRegisterHandler(type);
                handler.Message += (s, e) => HandlerMessage?.Invoke(handler, e.Message);
                handler.Progress += (s, e) => HandlerProgress?.Invoke(handler, e.Progress);
                SyncRegisterResult result = handler.Sync(argsFor?.Invoke(type) ?? new SyncRegisterArgs());
                HandlerFinished?.Invoke(handler, result);
                results.Add(result);
            }
            return results;
        }
    }

    public abstract class SyncHandler : ISyncHandler
    {
        protected SyncHandler(ISyncManager syncManager) { SyncManager = syncManager; }

        public abstract int Type { get; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public ISyncManager SyncManager { get; private set; }

        public event EventHandler<SyncMessageEventArgs> Message;
        public event EventHandler<SyncProgressEventArgs> Progress;

        public SyncRegisterResult Sync(SyncRegisterArgs args) { return DoSync(args ?? new SyncRegisterArgs()); }
        protected abstract SyncRegisterResult DoSync(SyncRegisterArgs args);
        protected void OnMessage(string message) { Message?.Invoke(this, new SyncMessageEventArgs(message)); }
        protected void OnProgress(SyncProgressEventArgs e) { Progress?.Invoke(this, e); }
    }

    public class SyncRegisterArgs
    {
        public DateTime? LastChange { get; set; }
        public List<SyncFailedRecord> IncludeIDs { get; set; } = new List<SyncFailedRecord>();
    }

    public class SyncFailedRecord
    {
        public object ID { get; set; }
    }

    public class SyncRegisterResult
    {
        public SyncHandlerStatus Status { get; set; }
        public string StatusDescription { get; set; }
        public List<SyncRecordResult> RecordResults { get; set; }
        public DateTime? LastChange { get; set; }
    }

    public class SyncRecordResult
    {
        public object PK { get; set; }
        public SyncHandlerStatus Status { get; set; }
        public string StatusDescription { get; set; }
    }

    /// <summary>Failures are negative.</summary>
    public enum SyncHandlerStatus
    {
        Initializing = 0, Ok = 1, OK = 2, Success = 3, SUCCESS = 4, Completed = 5, Finished = 6,
        Failed = -1, FAILED = -2, Failure = -3, FAILURE = -4, Fail = -5, Error = -6, Fatal = -7, AbortedByError = -8
    }

    public class SyncProgress
    {
        public SyncProgress(int registerIndex, int registerCount, int recordIndex, int recordCount, string text)
        {
            RegisterIndex = registerIndex; RegisterCount = registerCount; RecordIndex = recordIndex; RecordCount = recordCount; Text = text;
        }
        public int RegisterIndex { get; }
        public int RegisterCount { get; }
        public int RecordIndex { get; }
        public int RecordCount { get; }
        public string Text { get; }
    }

    public class SyncProgressEventArgs : EventArgs
    {
        public SyncProgressEventArgs(SyncProgress progress) { Progress = progress; }
        public SyncProgress Progress { get; }
    }

    public class SyncHandlerTypeNotSupportedException : Exception { }
}
