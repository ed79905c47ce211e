/*
 * Records whether an order is completed in the sc_OrdreHead table, keyed by its uniOrdreNo.
 * SetCompletedStatus updates the existing row when one is found and inserts a new one otherwise,
 * returning true on success and leaving a message in Error on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Connections.USInterop;
using Fennotor.Import.Data;

namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Read write sc_OrdreHead table
    /// </summary>
    public class OrderHeadHelpLib
    {
        /// <summary>
        /// Internal reference
        /// </summary>
        private IUniClientConnection Connection;

        /// <summary>
        /// Error message from last operation
        /// </summary>
        public string Error { get; protected set; }

        /// <summary>
        /// Constructor wor OrderHeadHelpLib
        /// </summary>
        /// <param name="conn"></param>
        public OrderHeadHelpLib(IUniClientConnection conn)
        {
            // Every query and statement in this class runs through this connection's US.db object.
            Connection = conn;
        }

        /// <summary>
        /// Update sc_OrdreHead table
        /// </summary>
        /// <param name="CompletedStatus"></param>
        /// <param name="uniOrderRef"></param>
        /// <param name="scOrderRef"></param>
        /// <returns></returns>
        public bool SetCompletedStatus( bool CompletedStatus, int uniOrderRef, int scOrderRef)
        {
            int ReturnValue = -1;
            // Cleared on each call so that Error only describes the latest call.
            Error = "";
            try
            {
                // Completed is stored as -1 for true and 0 for false, so true is written into the
                // SQL as "-1".
                Dictionary<string, object> parameters = new Dictionary<string, object>()
                { { "Completed", CompletedStatus == true ? -1 : 0}, { "uniOrdreNo", uniOrderRef }, { "scOrdreNo", scOrderRef }};

            string sql;
            // update or insert
                dynamic rowId;
                
                // Finds the existing row for this order, and the code treats any result not
                // greater than 0 as no row.
                sql = string.Format("SELECT id as it FROM t..sc_OrdreHead WHERE uniOrdreNo = {0}", uniOrderRef.ToString());
                rowId = Connection.US.db.GetSql(sql, "it", 0);

                if (rowId > 0)
                {
                    // Placeholder {0} is the row id, so the WHERE clause uses the id found above
                    // while all three columns are rewritten.
                    sql = string.Format("update t..sc_OrdreHead set Completed = {1},uniOrdreNo={2},scOrdreNo={3} WHERE id = {0}", rowId, parameters["Completed"].ToString(), parameters["uniOrdreNo"].ToString(), parameters["scOrdreNo"].ToString());
                    if (!Connection.US.db.Execute(sql))
                    {
                        ReturnValue = -1;
                        Error = "Update failed!";
                    }
                    else
                    {
                        ReturnValue = 0;
                    }
                }
                else
                {
                    // The new id is the highest id plus one, or 1 when the table is empty because
                    // isnull turns a missing max into 0; for example, a max id of 41 gives 42.
                    sql = "SELECT isnull(max(id),0)+1 as it FROM t..sc_OrdreHead";
                    // if 0 row's returned then do an insert
                    rowId = Connection.US.db.GetSql(sql, "it", 0);
                    // A non-positive id is reported with the same message as a failed insert.
                    if (rowId > 0)
                    {
                        sql = String.Format("insert into t..sc_OrdreHead(id,Completed,uniOrdreNo,scOrdreNo) values({0}, {1}, {2}, {3})", rowId, parameters["Completed"].ToString(), parameters["uniOrdreNo"].ToString(), parameters["scOrdreNo"].ToString());

                        if (!Connection.US.db.Execute(sql))
                        {
                            ReturnValue = -1;
                            Error = "Insert failed!";
                        }
                        else
                        {
                            ReturnValue = 0;
                        }
                    }
                    else
                    {
                        ReturnValue = -1;
                        Error = "Insert failed!";
                    }
                }
                // ReturnValue starts at -1 and becomes 0 only after a successful Execute.
                if (ReturnValue == -1)
                    return false;
                else
                    return true;
            }
            catch(Exception ex)
            {
                // The full exception text goes into Error, so callers see failures only through
                // the false result and this property.
                Error = ex.ToString();
                return false;
            }
        }

    }
}
