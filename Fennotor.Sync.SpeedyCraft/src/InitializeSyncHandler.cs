/*
 * Prepares a sync session. It initializes logging, creates the LanleRex import/export library
 * object, records library versions for this machine and lists those logged by other workstations.
 * It then checks an integrity timestamp kept in both the LanleRex setup and the Uni MS settings.
 * Failures in library creation or in the integrity step return Failed and set
 * DisableAllHandlersinThisSession on the shared manager, while a failure while gathering versions
 * is only reported. A passing run returns an empty record list.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Dapper;
using System.Linq;

namespace Fennotor.Sync.SpeedyCraft
{
    interface IInitializeSyncHandler : ISyncHandler
    {
    }

    class InitializeSyncHandler : SyncHandler, IInitializeSyncHandler
    {
        
        public new const int MyType = 50;
        public override int Type
        {
            get { return MyType; }   // set to none functional type
        }

        public InitializeSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "InitializeSync";
            DisplayName = "Initialiser Synkronisering";
            Description = "Initialiser Synkronisering...";
        }


        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            SpeedyCraftSyncManager sm = this.SyncManager as SpeedyCraftSyncManager;






            // This must run first, since the later failure paths write to sm.log.
            sm.InitLogObject();     // initialize log files


            #region create scimpexp object and check it

            // When creation fails, sm.m_error carries the reason. The run sets
            // DisableAllHandlersinThisSession and returns before the version and integrity steps.
            if (!sm.CreateSCImpExpLib())
            {
                string errorMessage = "LanleRex ImpExp library object creation failed: " + sm.m_error;
                sm.log.Error(errorMessage);
                this.OnMessage(errorMessage);
                
                sm.DisableAllHandlersinThisSession = true;
                List<SyncRecordResult> empty = new List<SyncRecordResult>();
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Failed,
                    StatusDescription = errorMessage,
                    RecordResults = empty,
                    LastChange = DateTime.Now
                };
            }
            // A non-empty m_error after a successful creation is logged as an error and shown, but
            // the run continues.
            if (sm.m_error != "")
            {
                sm.log.Error(sm.m_error);
                this.OnMessage(sm.m_error);
            }
   


            #endregion


            #region Get Version Information (libraries vs current machine) and store in Mslog


            // Any failure in this region is only shown as a message; the integrity check still
            // runs.
            try
            {

                string SyncVersion = "";
                string ImportVersion = "";

                var sys = new Fennotor.Sync.SpeedyCraft.SystemInformation();
                SyncVersion = sys.LibraryVersion();
                ImportVersion = new Fennotor.Import.SpeedyCraft.SystemInformation().LibraryVersion();

                string sVersion = "Sync ver. " + SyncVersion + " | Import ver. " + ImportVersion;


                this.OnMessage("Current machine: " + Environment.MachineName + " " + sVersion);
                sm.log.Debug(sVersion);

                var entry = new Fennotor.Common.Utils.MSLog.MSLogEntry();
                entry.Description = "Machine=" + Environment.MachineName + ",UniUserID=" + sm.Connection.UniUserID + ",Version=" + sVersion;

                // This machine's version line is written to MSLog first, so the query below also
                // returns it.
                sm.objMSLog.Write(Fennotor.Common.Utils.MSLog.MSLogType.Process, 0, 3, "Lanlerex integration library versions", entry);


                // For each distinct Workstation with agentid 800, the query picks the Description
                // of its most recent entry (highest id) with this message, giving one line per
                // workstation.
                string sqlAllVersions = " select (SELECT top 1 Description FROM t..[MSLog] where Message = 'Lanlerex integration library versions' and Workstation = servers.Workstation and agentid = 800 order by id desc) SyncVersion ";
                       sqlAllVersions +=" from (SELECT distinct [Workstation] FROM t..[MSLog] where agentid = 800 ) as servers ";

                foreach (string installedSyncVersion in sm.Connection.GetList<string>(sqlAllVersions))
                {
                    this.OnMessage(installedSyncVersion);
                }



            }
            catch (Exception ex)
            {
                this.OnMessage("Failed to get version of libries: " + ex.ToString());
            }

            #endregion





            #region Validate Integrity with MS Settings Table V2.5.8
            
            try
            {
                GlobalSettings gs = new GlobalSettings(sm.Connection);
                string keyName = "FennotorLanleRexSyncLastDateTime";
                string StrSetupValue = "";
                string MslogDataValue = "";
                string sDateTimeNow = "";
                DateTime dddNow = new DateTime();
                dddNow = System.DateTime.Now;
                System.Globalization.DateTimeFormatInfo dfiMonthDayPattern = new System.Globalization.DateTimeFormatInfo();
                // ToString("m") formats with MonthDayPattern, so replacing that pattern makes "m"
                // yield a day.month.year timestamp down to milliseconds. The same string is
                // written to both stores and compared on the next run.
                dfiMonthDayPattern.MonthDayPattern = "dd.MM.yyyy HH:mm:ss.fff"; // "dd.MM.yyyy HH:mm:ss" (Language dependent)
                sDateTimeNow = dddNow.ToString("m", dfiMonthDayPattern);
                StrSetupValue = sm.objSCImpExp.GetSetupValue(keyName).Trim(); // Integrity value on LanleRex Setup
                MslogDataValue = gs.GetMSSettings(keyName).Trim();            // Integrity value on Uni MSSetting

                // Only when both stores are empty is this treated as a first run. If just one is
                // empty the values differ and the failure branch is taken; for example, a LanleRex
                // value with an empty Uni value stops the sync.
                if (StrSetupValue == "" && MslogDataValue == "")
                {
                    // First time : OK
                    sm.objSCImpExp.SetSetupValue(keyName, sDateTimeNow);
                    // A "1" from CheckMSSettings updates the existing key; any other answer adds
                    // it.
                    if ("1" == gs.CheckMSSettings(keyName))
                        gs.SetMSSettings(keyName, sDateTimeNow);
                    else
                        gs.AddMSSettings(keyName, sDateTimeNow);

                    this.OnMessage("Sync Integrity Successfully initialized.");
                }
                else
                {
                    // The LanleRex value is written and read back before the Uni value. If the run
                    // fails between the two writes, the stores no longer match and the next run
                    // takes the failure branch.
                    if (StrSetupValue == MslogDataValue)
                    {
                        // integrity check: OK                       
                        // inform to SC Setup
                        sm.objSCImpExp.SetSetupValue(keyName, sDateTimeNow);
                        // check saved value
                        string StrSetupValueSaved = sm.objSCImpExp.GetSetupValue(keyName);
                        // A mismatch on read-back throws, which lands in the catch below.
                        if (sDateTimeNow != StrSetupValueSaved)
                        {
                            throw new System.Exception("LanleRex Sync date did not save propperly. Please verify SpeeyCraft database is online and try again.");
                        }
                        // inform to Uni Setup
                        gs.SetMSSettings(keyName, sDateTimeNow);

                        this.OnMessage("Sync Integrity Successfully checked and refreshed.");

                    }
                    else
                    {
                        // integrity check: FAILED
                        string sTemp3 = "Sync Integrity checked: Failed. Sync stopped. Probably LanleRex or UNI databases were restored from backup. Please contact Support";
                        sTemp3 += "\nLanleRex Setup Value = " + StrSetupValue;
                        sTemp3 += "\nUni Setup Value = " + MslogDataValue;
                        this.OnMessage(sTemp3);
                        sm.DisableAllHandlersinThisSession = true;

                        return new SyncRegisterResult() { Status = SyncHandlerStatus.Failed, StatusDescription = sTemp3, RecordResults = new List<SyncRecordResult>(), LastChange = DateTime.Now };
                    }
                }


            }
            catch (Exception ex)
            {
                // Any exception in the integrity block, including the read-back mismatch, fails
                // the run and sets DisableAllHandlersinThisSession, just as an integrity mismatch
                // does.
                string sTemp2 = "Sync Integrity Check Fatal Error: " + ex.ToString();
                this.OnMessage(sTemp2);
                sm.DisableAllHandlersinThisSession = true;

                return new SyncRegisterResult() { Status = SyncHandlerStatus.Failed, StatusDescription = sTemp2, RecordResults = new List<SyncRecordResult>(), LastChange = DateTime.Now };
            }

            #endregion





            List<SyncRecordResult> results = new List<SyncRecordResult>();
            string statusDescription = "";
            // A passing run reports Initializing rather than Success.
            SyncHandlerStatus status = SyncHandlerStatus.Initializing;
            DateTime lastChange = DateTime.Now;

            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = results,
                LastChange = lastChange
            };
        }

    }
}
