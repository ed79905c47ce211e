/*
 * Writes order data through an IUniClientConnection: the completion flag and manager on the
 * order's sc_OrdreHead row, the order's finish date, the linked project's finish date and the
 * order's main participant. Each method returns true on success and false on failure, with the
 * reason in Error. The first four methods clear Error before they run, catch any exception and
 * store its full text. A result of -1 from UpdateOrInsert counts as a failed save. The methods
 * share only the connection and Error, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Interop.UniV3.UserConnections.ConnectionExtensions;

namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public class OrderHeadHelpLib
    {
        private IUniClientConnection Connection = null;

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
                // The completion flag is written as -1 for true and 0 for false; both order
                // numbers are written as well, so an inserted row carries them.
                var updateValues = new Dictionary<string, object>()
                {
                    { "Completed", (CompletedStatus ? -1 : 0) },
                    { "uniOrdreNo", uniOrderRef },
                    { "scOrdreNo", scOrderRef }
                };

                // Looks up the order's sc_OrdreHead row, with -1 given as the default, and that id
                // tells UpdateOrInsert which row to write.
                int scOrderHeadId = Connection.GetSQLDefault<int>($"SELECT id FROM t..sc_OrdreHead WHERE uniOrdreNo = @1", -1, uniOrderRef);
                int saveResult = Connection.UpdateOrInsert("t..sc_OrdreHead", "id", scOrderHeadId, updateValues);
                if (saveResult == -1)
                {
                    Error = "Save OrdreHead data failed!!";
                    return false;
                }
            }
            catch (Exception ex)
            {
                Error = ex.ToString();
                return false;
            }
            return true;
        }

        public bool SetUOOrderFinishDate(int uniOrderRef, DateTime? finishDate)
        {
            Error = "";

            try
            {
                var updateValues = new Dictionary<string, object>();

                if (finishDate.HasValue)
                {
                    // Only the date part is stored, so any time of day on finishDate is dropped.
                    updateValues.Add("finishedDate", finishDate.Value.Date);
                }
                else
                {
                    // A null finishDate writes DBNull, which clears the column.
                    updateValues.Add("finishedDate", DBNull.Value);
                }

                // The row is keyed on OrdreNr in c..ORDRE, so uniOrderRef must be that order's
                // number.
                int saveResult = Connection.UpdateOrInsert("c..ORDRE", "OrdreNr", uniOrderRef, updateValues);
                if (saveResult == -1)
                {
                    Error = "Save order date failed!";
                    return false;
                }
            }
            catch (Exception ex)
            {
                Error = ex.ToString();
                return false;
            }
            return true;
        }

        public bool SetUOProjectFinishDate(int OrderNr, DateTime? projectFinishDate)
        {
            Error = "";

            try
            {
                // When no date is given, or OrderNr is zero or negative, nothing is written and
                // the method still returns true.
                if (projectFinishDate.HasValue && OrderNr > 0)
                {
                    // The order's Dim1 gives the project ID used as the OrderContract key; a
                    // missing or non-positive value also ends the method with true and no write.
                    int? projectNr = Connection.GetSQL<int?>($"Select top 1 o.Dim1 as it from c..ORDRE o where o.OrdreNr = {OrderNr} ");
                    if (projectNr.HasValue && projectNr > 0)
                    {
                        // The stored finish date never moves earlier: stored on the 20th and given
                        // the 15th, the 20th is written back; given the 25th, the 25th is written;
                        // with no stored date, the new date is used.
                        DateTime? latestFinishDate = Connection.GetSQL<DateTime?>($"Select top 1 p.FinishDate as it from c..ordercontract p where p.ID = {projectNr} ");
                        //only update if projectFinishDate is greater then latest finishdate
                        if (latestFinishDate.HasValue)
                        {
                            if (projectFinishDate.Value.Date > latestFinishDate.Value.Date)
                            {
                                latestFinishDate = projectFinishDate.Value.Date;
                            }
                        }
                        else
                        {
                            latestFinishDate = projectFinishDate.Value.Date;
                        }

                        var updateValues = new Dictionary<string, object>()
                        {
                            { "finishdate", latestFinishDate.Value.Date }
                        };

                        int saveResult =
                            Connection.UpdateOrInsert("c..OrderContract", "ID", projectNr.Value, updateValues);
                        if (saveResult == -1)
                        {
                            Error = "Save project data failed!";
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Error = ex.ToString();
                return false;
            }
            return true;
        }

        public bool SetOrdreHeadSaksbehandler(int OrderNr, string employeeNr)
        {
            Error = "";

            try
            {
                // A null employeeNr is stored as "0"; the order number is included so that an
                // inserted row is linked to the order.
                var updateValues = new Dictionary<string, object>()
                {
                    { "manager", employeeNr ?? "0" },
                    { "uniOrdreNo", OrderNr }
                };

                // Uses the same sc_OrdreHead lookup as SetCompletedStatus, with -1 as the default
                // id.
                int scOrderHeadId = Connection.GetSQLDefault<int>($"SELECT id FROM t..sc_OrdreHead WHERE uniOrdreNo = @1", -1, OrderNr);
                int saveResult = Connection.UpdateOrInsert("t..sc_OrdreHead", "id", scOrderHeadId, updateValues);
                if (saveResult == -1)
                {
                    Error = "Save OrdreHead manager failed!!";
                    return false;
                }
            }
            catch (Exception ex)
            {
                Error = ex.ToString();
                return false;
            }
            return true;
        }

        public bool SetOrdreHeadEmployeeInCharge(int OrderNr, string employeeNr)
        {
            // Builds one batch that removes every participant row for the order, then adds a
            // single row for the given employee marked MainParticipant = 1.
            string sql = " Declare @ID int, @uni_ordrenr int,@employeeincharge varchar(10) ";
            sql += " set @uni_ordrenr = {0} ";
            sql += " set @employeeincharge = '{1}' ";

            sql += " delete from t..sc_Participants where uni_ordrenr =  @uni_ordrenr ";
            // The new ID is the table's largest ID plus one, or 1 when the table is empty; the row
            // is inserted with only its ID and then filled by the update that follows.
            sql += " set @ID = isnull((select max(ID) from t..sc_Participants),0) + 1 ";
            sql += " insert into t..sc_Participants (ID) values (@ID) ";
            sql += " update t..sc_Participants set ID = @ID ";
            sql += " ,uni_ordrenr =  @uni_ordrenr ";
            sql += " ,EmployeeNo = @employeeincharge ";
            sql += " ,MainParticipant = 1 ";
            sql += "  where ID = @ID ";

            // {0} becomes the order number and {1} the employee number inside quotes; single
            // quotes in it are doubled so they stay part of the literal, and null becomes "0".
            sql = String.Format(sql, OrderNr, (employeeNr ?? "0").Replace("'", "''"));

            // A result of -1 from Execute counts as failure, and Error then carries the database
            // layer's own message.
            if (Connection.Execute(sql) == -1)
            {
                this.Error = "Failed save in t..sc_Participants SQL: " + this.Connection.US.db.m_error;
                return false;
            }

            return true;
        }
    }
}
