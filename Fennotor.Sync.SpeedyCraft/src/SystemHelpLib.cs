/*
 * Checks whether the ERP client year the connection is open on may be used for syncing. It returns
 * "OK", or a Norwegian message naming the first check that fails. CheckYearEndingAndCompleting
 * tests, in order, that the connected year is the client's highest year in uniadmin..adm_Client,
 * that the year is not marked ended, and that it has imported data. GetMaxYearOfCustomer supplies
 * the highest year for the first test.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.SpeedyCraft.Services;
using System;
using System.Data;

namespace Fennotor.Sync.SpeedyCraft
{
    public class SystemHelpLib
    {
        public IUniClientConnection Connection { get; set; }
        public string ErrorMessage = "";

        public SystemHelpLib(IUniClientConnection connection)
        {
            ErrorMessage = "";
            Connection = connection;
        }

        /// <summary>
        /// Reads MAX(year) for the client number and returns 0 when there is no DataTable or no
        /// rows. When no client matches, MAX returns a single NULL row whose text is empty, so
        /// int.Parse throws a FormatException that the caller catches.
        /// </summary>
        private int GetMaxYearOfCustomer(int inClientRef)
        {
            var outMaxYear = "0";

            var _CommandSQLGetMaxYear = @"SELECT MAX(ac.year) maxyear" +
                                            " FROM uniadmin..adm_Client ac" +
                                            " WHERE ac.number = " + inClientRef.ToString() + ";";

            DataTable aDataTable = Connection.ExecuteDataTable(_CommandSQLGetMaxYear);
            if (aDataTable != null && aDataTable.Rows.Count > 0)
            {
                outMaxYear = aDataTable.Rows[0]["maxyear"].ToString();
            }
            return int.Parse(outMaxYear);
        }

        public string CheckYearEndingAndCompleting()
        {
            var outReturnMessage = "";
            var _CheckCurrentYearIsLast = false;

            outReturnMessage = "";
            // The same query text, kept only to be included in the error message when the year
            // lookup throws.
            var _TransForQuery = @"SELECT MAX(ac.year) maxyear" +
                                            " FROM uniadmin..adm_Client ac" +
                                            " WHERE ac.number = " + Connection.ClientNo.ToString() + ";";
            var CurrentClientYear = Connection.ClientYear;
            try
            {
                var MaxClientYear = GetMaxYearOfCustomer(Connection.ClientNo);
                if (MaxClientYear == CurrentClientYear)
                {
                    _CheckCurrentYearIsLast = true;
                }
            }
            catch (Exception e1)
            {
                // The query, the current year and the exception text are joined with | so the
                // message shows what was attempted.
                outReturnMessage = _TransForQuery + "|" + CurrentClientYear.ToString() + "|" + e1.ToString();
                _CheckCurrentYearIsLast = false;
            }

            if (!_CheckCurrentYearIsLast)
            {
                return "Item deaktivert fordi inneværende års tilkobling er annerledes, enn maks året av klienten. " + outReturnMessage;
            }


            var _CheckCurrentYearIsEnded = false;

            outReturnMessage = "";
            try
            {
                // ABS(ISNULL(...)) turns a stored -1 or 1 into 1 and a NULL into 0, and only 1
                // counts as ended. A failing query leaves the year treated as not ended, so this
                // check passes.
                if (Connection.GetSQL<int>("SELECT TOP 1 ABS(ISNULL(s.IsYearEnded,0)) IsYearEnded FROM ty..System s;") == 1)
                {
                    _CheckCurrentYearIsEnded = true;
                }
            }
            catch (Exception e2)
            {
                outReturnMessage = e2.ToString();
                _CheckCurrentYearIsEnded = false;
            }

            if (_CheckCurrentYearIsEnded)
            {
                return "Item deaktivert fordi inneværende år er avsluttet. " + outReturnMessage;
            }


            var _CheckCurrentYearIsSetup = false;

            outReturnMessage = "";
            try
            {
                // Uses the same mapping as above, but here a failing query counts as not set up,
                // so the method returns the setup message with the exception text.
                if (Connection.GetSQL<int>("SELECT TOP 1 ABS(ISNULL(s.HasImportedData,0)) HasImportedData FROM ty..System s;") == 1)
                {
                    _CheckCurrentYearIsSetup = true;
                }
            }
            catch (Exception e2)
            {
                outReturnMessage = e2.ToString();
                _CheckCurrentYearIsSetup = false;
            }

            if (!_CheckCurrentYearIsSetup)
            {
                return "Item deaktivert fordi inneværende år ikke er satt opp og har ikke importert data. Trenger for å fullføre Timereg Oppsett. " + outReturnMessage;
            }


            return "OK";
        }
    }
}
