/*
 * Refreshes a set of key figures in t..KeyFigures, all under WidgetID '2', that sum up the state
 * of the SpeedyCraft sync. One CSCGeneric query object from the manager's objSCImpExp serves three
 * reads. The first two count hour rows and product rows whose updateinfoext is 2, 51 or 52. The
 * third collects the distinct last names of employees registered on rows with 51 or 52. Each
 * result is written through the manager's Connection as an insert-if-missing followed by an
 * update, and a final step stamps SC_Amounts_LastUpdated with the database time. A failed read
 * logs an error and skips only its own key, while an exception stops the remaining steps and
 * returns Error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fennotor.Interop.UniV3.UserConnections;
using SCImpExpNET;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Sync.SpeedyCraft.History;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Declares no members beyond those of ISyncHandler.
    /// </summary>
    interface IConfirmSynchronizationSyncHandler : ISyncHandler
    {
    }

    /// <summary>
    /// SyncHandler for store all infotaffen info about the sync with SpeedyCraft
    /// </summary>
    internal class ConfirmSynchronizationSyncHandler : SyncHandler, IConfirmSynchronizationSyncHandler
    {

        #region Properties
        /// <summary>
        /// Sync type constant. This value is unique for every sync handler.
        /// </summary>
        public new const int MyType = 50550;
        /// <summary>
        /// Returns MyType, which is declared with new and so hides any base MyType; because Type is
        /// an override, a caller holding a SyncHandler reference still gets 50550.
        /// </summary>
        public override int Type
        {
            get { return MyType; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="syncManager">Reference to parent SyncManager object</param>
        public ConfirmSynchronizationSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "ConfirmSynchronization";
            DisplayName = "Bekrefte Synkronisering";
            Description = "Bekrefte Synkronisering";
        }
        #endregion

        #region Overrides
        /// <summary>
        /// SyncHandler specific method for registry synchronizing
        /// </summary>
        /// <param name="args">Synchronization arguments for started registry synchronization.</param>
        /// <returns>Returns a registry syncronize result as SyncRegisterResult.</returns>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            //Get syncmanager with syncconnectioninfo
            SpeedyCraftSyncManager _SyncManager = this.SyncManager as SpeedyCraftSyncManager;
            //Placeholder for SyncRecordResult
            List<SyncRecordResult> _records = new List<SyncRecordResult>();
            // Stays empty unless the catch stores the exception message, so an Ok result carries
            // an empty description.
            String _statusDescription = "";
            //Find Sync Status
            SyncHandlerStatus syncStatus = SyncHandlerStatus.Ok;
            //Get Start Time
            DateTime _logLastChange = System.DateTime.Now;
            //Init StringBuilder
            StringBuilder _sql = new StringBuilder();


            // Steps run in the order written; an exception at any step skips every later key
            // figure, and figures already sent through Execute are not undone here.
            try
            {
                // The same query object is used for all three reads below; each read calls Open
                // with new SQL and reads its fields before the next Open.
                CSCGeneric myQueryObj = _SyncManager.objSCImpExp.CreateGenericObject();

                // Not synced hours
                // check and set value in infotavle

                if (!myQueryObj.Open(@"select count(0) as it from tblAssignmentService where updateinfoext in (2,51,52) "))
                {
                    OnMessage("Failed get count of not synced hours!");
                    _SyncManager.log.Error("Failed get count of not synced hours!");
                }
                else
                {
                    // The unboxing cast needs GetField to return a boxed Int32; null or any other
                    // type throws and ends in the catch below, skipping the remaining figures.
                    Int32 myCount = (Int32)myQueryObj.GetField("it");
                    // Upsert pattern: the insert runs only when no SC_Hours_NotSynced row exists
                    // for widget '2', and the update then runs in every case, so the row holds the
                    // count either way. String.Format fills both {0} placeholders with the same
                    // count, for example 12 gives SValue '12'.
                    _sql.AppendLine("if (select count(0) from t..KeyFigures where WidgetID = '2' and SKey = 'SC_Hours_NotSynced') = 0");
                    _sql.AppendLine("begin");
                    _sql.AppendLine("insert into t..KeyFigures (SKey,SValue,WidgetID) values ('SC_Hours_NotSynced','{0}','2')");
                    _sql.AppendLine("end");
                    _sql.AppendLine("update t..KeyFigures set SValue = '{0}' where WidgetID = '2' and SKey = 'SC_Hours_NotSynced'");
                    _SyncManager.Connection.Execute(String.Format(_sql.ToString(), myCount));
                }






                // Orderlinjes not syncronized
                // check and set value in infotavle

                _sql.Clear();
                _sql.AppendLine("select count(0) as it from tblAssignmentProduct where updateinfoext in (2,51,52)");
                // With purchase-order import on, rows with OrderItemID = 0 always count, and rows
                // with an order item count only if RegDate is on or after
                // ImportPurchaseOrderProductFromDate. A row with OrderItemID 7 registered before
                // that date is left out. With import off, only OrderItemID = 0 rows count.
                if (_SyncManager.SyncConnectionInfo.ImportPurchaseOrderProducts)
                {
                    // The from-date's string form is concatenated into a cast to datetime, so it
                    // must be text the database can convert, or Open fails and this figure is
                    // skipped.
                    _sql.AppendLine("AND (OrderItemID = 0 OR (OrderItemID > 0 AND RegDate >= cast('" + _SyncManager.SyncConnectionInfo.ImportPurchaseOrderProductFromDate + "' as datetime)))");
                }
                else
                {
                    _sql.AppendLine("AND OrderItemID = 0");
                }


                if (!myQueryObj.Open(_sql.ToString()))
                {
                    OnMessage("Failed get count of not synced order products!");
                    _SyncManager.log.Error("Failed get count of not synced order products!");
                }
                else
                {
                    Int32 myCount = (Int32)myQueryObj.GetField("it");
                    // Cleared again because _sql still holds the select text used for the count.
                    _sql.Clear();
                    _sql.AppendLine("if (select count(0) from t..KeyFigures where WidgetID = '2' and SKey = 'SC_OrderLines_NotSynced') = 0");
                    _sql.AppendLine("begin");
                    _sql.AppendLine("insert into t..KeyFigures (SKey,SValue,WidgetID) values ('SC_OrderLines_NotSynced','{0}','2')");
                    _sql.AppendLine("end");
                    _sql.AppendLine("update t..KeyFigures set SValue = '{0}' where WidgetID = '2' and SKey = 'SC_OrderLines_NotSynced'");
                    _SyncManager.Connection.Execute(String.Format(_sql.ToString(), myCount));
                }




                // Get Employees that must resyncronize PDA's
                // check and set value in infotavle

                String _sqlEmployeesResynchronizePDA = @"
select distinct em.Lastname as EmployeeName from tblEmployee em
inner join tblAssignmentProduct ap on ap.RegEmployeeID = em.EmployeeID
where ap.UpdateInfoExt in (51,52)

UNION

select distinct em.Lastname as EmployeeName from tblEmployee em
inner join tblAssignmentService ah on ah.RegEmployeeID = em.EmployeeID
where ah.UpdateInfoExt in (51,52)
";

                if (!myQueryObj.Open(_sqlEmployeesResynchronizePDA))
                {
                    OnMessage("Failed get what employees must resynchronize PDA's!");
                    _SyncManager.log.Error("Failed get what employees must resynchronize PDA's!");
                }
                else
                {
                    // Built as a comma-separated list, so names A and B give "A,B". It becomes
                    // "none." when the query returns no rows, and stays empty if Count is positive
                    // but MoveFirst fails.
                    String myEmployeeList = "";
                    if (myQueryObj.Count > 0)
                    {
                        if (myQueryObj.MoveFirst())
                        {
                            do
                            {
                                // A comma goes in only before the second and later names; a null
                                // field appends nothing, because ?.ToString() yields null and
                                // concatenating null adds no text.
                                myEmployeeList += (myEmployeeList != "" ? "," : "");
                                myEmployeeList += myQueryObj.GetField("EmployeeName")?.ToString();

                            } while (myQueryObj.MoveNext());
                        }
                    }
                    else
                    {
                        myEmployeeList = "none.";
                    }
                        
                    _sql.Clear();
                    _sql.AppendLine("if (select count(0) from t..KeyFigures where WidgetID = '2' and SKey = 'SC_ResynchronizePDAEmployeeList') = 0");
                    _sql.AppendLine("begin");
                    _sql.AppendLine("insert into t..KeyFigures (SKey,SValue,WidgetID) values ('SC_ResynchronizePDAEmployeeList','{0}','2')");
                    _sql.AppendLine("end");
                    _sql.AppendLine("update t..KeyFigures set SValue = '{0}' where WidgetID = '2' and SKey = 'SC_ResynchronizePDAEmployeeList'");
                    // Only the stored value is cut to 2000 characters and has its single quotes
                    // doubled for the SQL literal; the message below still shows the full,
                    // unquoted list.
                    _SyncManager.Connection.Execute(String.Format(_sql.ToString(), HelpFunctions.TruncateString(myEmployeeList, 2000).Replace("'", "''")));

                    OnMessage("Employees that must resyncronize PDA's: " + myEmployeeList);


                }



                // Update date for Amounts
                _sql.Clear();
                // No String.Format is needed here: getdate() is evaluated by the database, so the
                // stored time is the server's clock rather than the _logLastChange taken at start.
                _sql.AppendLine("if (select count(0) from t..KeyFigures where WidgetID = '2' and SKey = 'SC_Amounts_LastUpdated') = 0");
                _sql.AppendLine("begin");
                _sql.AppendLine("insert into t..KeyFigures (SKey,SValue,WidgetID) values ('SC_Amounts_LastUpdated',getdate(),'2')");
                _sql.AppendLine("end");
                _sql.AppendLine("update t..KeyFigures set SValue = getdate() where WidgetID = '2' and SKey = 'SC_Amounts_LastUpdated'");
                _SyncManager.Connection.Execute(_sql.ToString());



            }
            catch (Exception e)
            {
                // Only the status and logs are set here; unlike the delete handlers, this handler
                // leaves the manager's DisableAllHandlersinThisSession flag unchanged.
                syncStatus = SyncHandlerStatus.Error;
                _statusDescription = e.Message;
                this.OnMessage(e.ToString());
                _SyncManager.log.Fatal(e.ToString());
            }
            finally
            {

            }

            //Return result
            return new SyncRegisterResult
            {
                Status = syncStatus,
                StatusDescription = _statusDescription,
                RecordResults = _records,
                LastChange = _logLastChange
            };



        }

        #endregion
    }
}
