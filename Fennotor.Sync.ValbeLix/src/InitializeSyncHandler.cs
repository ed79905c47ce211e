/*
 * Prepares the session by having the manager build the ImpExp library object that later handlers
 * use. On failure it logs the builder's error, sets the session flag that disables the remaining
 * handlers, and returns a failed result. It reports no records either way and stamps LastChange
 * with the current time.
 */
using System;
using System.Collections.Generic;

namespace Fennotor.Sync.ValbeLix
{
    interface IInitializeSyncHandler : ISyncHandler
    {
    }

    // 50
    class InitializeSyncHandler : SyncHandler, IInitializeSyncHandler
    {
        public override int Type => (int)RegistryTypes.InitializeSync;

        public InitializeSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "InitializeSync";
            DisplayName = "Initialiser Synkronisering";
            Description = "Initialiser Synkronisering...";
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            TransportoppdragSyncManager syncManager = SyncManager as TransportoppdragSyncManager;

            // CreateSCImpExpLib keeps an existing object, so a second call on the same manager
            // returns true without rebuilding it.
            if (!syncManager.CreateSCImpExpLib())
            {
                String errorMsg = "SpeedyCraft ImpExp library object creation failed: " + syncManager.m_error;
                OnMessage(errorMsg);
                syncManager.DisableAllHandlersinThisSession = true;
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.Failure,
                    StatusDescription = errorMsg,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = DateTime.Now
                };
            }
            else
            {
                if (syncManager.m_error != "")
                {
                    OnMessage(syncManager.m_error);
                }
            }
            return new SyncRegisterResult
            {
                Status = SyncHandlerStatus.Success,
                StatusDescription = "",
                RecordResults = new List<SyncRecordResult>(),
                LastChange = DateTime.Now
            };
        }
    }
}
