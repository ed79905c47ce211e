/*
 * Reads and saves two export flags kept per order in sc_OrdreHead for the order in OrderRef,
 * through the connection passed in. GetOrderHeadData returns each flag as 0 or 1, plus a bit
 * telling whether it is still null. SaveOrderHeadData writes only the flags that are given. Set
 * OrderRef before calling either method, and read ErrorMessage after a null or false result.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.SpeedyCraftOrderTab.Data.Main;
using System;
using System.Collections.Generic;
using System.Data;
using Fennotor.Interop.UniV3.UserConnections.ConnectionExtensions;

namespace Fennotor.SpeedyCraftOrderTab.Data.Main
{
    public class BSpeedyCraftOrderTab
    {
        public IUniClientConnection Connection { set; get; }
        public int OrderRef { set; get; }

        public string ErrorMessage = "";

        public BSpeedyCraftOrderTab(IUniClientConnection connection)
        {
            Connection = connection;
            ErrorMessage = "";

        }
        public DataTable GetOrderHeadData()
        {
            string sql = "";
            DataTable dataTable = null;
            ErrorMessage = "";
            // abs(isnull(x,0)) turns a stored -1 into 1 and a null into 0, and each Valid column
            // is 1 only when its flag is null. For example, a null flag reads as 0 with Valid 1.
            sql = "select abs(isnull(ExportOrderlinesToSC,0)) ExportOrderlinesToSC, "
                + " case when ExportOrderlinesToSC is null then cast(1 as bit) else cast(0 as bit) end ValidSetExportOrderlinesDefaultOn,"
                + " abs(isnull(ExportOrderToSC,0)) ExportOrderToSC,"
                + " case when ExportOrderToSC is null then cast(1 as bit) else cast(0 as bit) end ValidSetExportOrderToSCOn "
                + " from t..sc_OrdreHead where uniOrdreNo= " + OrderRef + ";";

            try
            {
                dataTable = Connection.ExecuteDataTable(sql);
            }
            catch (Exception ex)
            {
                // When the query fails, the caller gets null and only the exception message.
                dataTable = null;
                ErrorMessage = ex.Message;
            }
            return dataTable;
        }
        public bool SaveOrderHeadData(bool? ExportOrderlinesToSC, bool? ExportOrderToSC)
        {
            ErrorMessage = "";
            try
            {
                // When no dimension row matches the order's Dim1, Id is -1 and the LastEdit stamp
                // is skipped.
                int Id = Connection.GetSQLDefault<int>("SELECT TOP 1 d.ID FROM c..ORDRE o inner join y..Dimensjon d on d.DimTall = o.Dim1 and d.DimType = 1 WHERE o.Ordrenr = @1 ", -1, OrderRef);
                if (Id > 0)
                {
                    Dictionary<string, object> dimensjonCols = new Dictionary<string, object> { { "LastEdit", DateTime.Now } };

                    Connection.UpdateOrInsert("y..Dimensjon", "ID", Id, dimensjonCols);
                }
                Dictionary<string, object> headCols = new Dictionary<string, object>
                {
                    { "uniOrdreNo", OrderRef }
                };
                // True is stored as -1 and false as 0, and a null argument leaves that column out
                // of the write.
                if (ExportOrderlinesToSC != null)  headCols.Add("ExportOrderlinesToSC", ((bool)ExportOrderlinesToSC) ? -1 : 0 );
                if (ExportOrderToSC != null) headCols.Add("ExportOrderToSC", ((bool)ExportOrderToSC) ? -1 : 0 );
                // When no head row exists for the order, id is -1.
                int id = Connection.GetSQLDefault<int>("SELECT id FROM t..sc_OrdreHead WHERE uniOrdreNo = @1 ",-1, OrderRef);
                int result = Connection.UpdateOrInsert("t..sc_OrdreHead", "id", id, headCols);
                if (ExportOrderToSC == true)
                    Connection.Execute($"update ty..TransMain set LastEditDateAndTime = getdate() where OrderRef = {OrderRef}");
                // A result of -1 counts as not saved, even though the TransMain stamp may already
                // have been written.
                if (result == -1)
                {
                    ErrorMessage = "Data was not saved!";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Unlike the read path, this keeps the full exception text, including the stack
                // trace.
                ErrorMessage = ex.ToString();
                return false;
            }
        }
    }
}
