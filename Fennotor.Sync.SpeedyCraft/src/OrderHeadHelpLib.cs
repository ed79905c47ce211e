/*
 * Marks an order as completed or not in t..sc_OrdreHead, writing one row keyed by uniOrdreNo that
 * also stores the matching scOrdreNo. SetCompletedStatus first looks up the id of the existing row
 * and passes it to UpdateOrInsert. It reports failure through its bool result and the Error text.
 */
using Fennotor.Connections.USInterop;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Interop.UniV3.UserConnections.ConnectionExtensions;
using Fennotor.Sync.SpeedyCraft.Services;
using Fennotor.Sync.SpeedyCraft.History;
using System;
using System.Collections.Generic;


namespace Fennotor.Sync.SpeedyCraft
{
    public class OrderHeadHelpLib
    {
        IUniClientConnection Connection;
        public string Error { get; protected set; }
        public OrderHeadHelpLib(IUniClientConnection conn)
        {
            Connection = conn;
        }

        public bool SetCompletedStatus(bool CompletedStatus, int uniOrderRef, int scOrderRef)
        {
            Error = "";
            try
            {
                var _ID = 0;
                // Completed is stored as -1 for true and 0 for false.
                var ColumnValues = new Dictionary<string, object>() {
                        { "Completed", (CompletedStatus ? -1 : 0) },
                        { "uniOrdreNo", uniOrderRef },
                        { "scOrdreNo", scOrderRef }
                    };

                // When no row has this uniOrdreNo, -1 is passed on to UpdateOrInsert as the id.
                _ID = Connection.GetSQLDefault<int>("SELECT id FROM t..sc_OrdreHead WHERE uniOrdreNo = @1", -1, uniOrderRef);

                int _OrdreHeadID = Connection.UpdateOrInsert("t..sc_OrdreHead", "id", _ID, ColumnValues);
                // Only -1 from UpdateOrInsert counts as a failed save; any other id is success.
                if (_OrdreHeadID == -1)
                {
                    Error = "Data was not saved!";
                    return false;
                }
                return true;
            }
            catch (Exception e1)
            {
                // Exceptions are not rethrown; the caller gets false and reads the details from
                // Error.
                Error = e1.ToString();
                return false;
            }
        }


    }

}
