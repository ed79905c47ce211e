// Working replacement of SpeedyCraft's ImpExp library (not the maker's code): the raw-SQL reader. It runs
// no SQL: like the Uni stand-in, a statement gets the rows of the first answer kept in the store file
// (table GenericAnswer) whose Fragment occurs in its text, case and whitespace ignored.
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SCImpExpNET
{
    /// <summary>Open(sql) → Count, MoveFirst/MoveNext, GetField(column) over the rows of a stored answer.</summary>
    public class CSCGeneric
    {
        private readonly SCStore store;
        private DataRow[] rows = new DataRow[0];
        private int position;

        public CSCGeneric(SCStore store) { this.store = store; }

        public int Count => rows.Length;

        /// <summary>Replaces the result with a copy of the rows of the first matching answer; SQL without an answer gives no rows. Always true.</summary>
        public bool Open(string sql)
        {
            string text = Squeeze(sql);
            DataRow answer = store.Table("GenericAnswer").Rows.Cast<DataRow>()
                .FirstOrDefault(a => Squeeze(a["Fragment"] as string) != "" && text.Contains(Squeeze(a["Fragment"] as string)));
            DataTable result = answer == null ? null : store.Data.Tables[answer["ResultTable"] as string ?? ""];
            rows = result == null ? new DataRow[0] : result.Copy().Rows.Cast<DataRow>().ToArray();
            position = 0;
            return true;
        }

        private static string Squeeze(string s) => Regex.Replace(s ?? "", @"\s+", "").ToLowerInvariant();

        public bool MoveFirst()
        {
            position = 0;
            return rows.Length > 0;
        }

        public bool MoveNext()
        {
            if (position + 1 >= rows.Length) { position = rows.Length; return false; }
            position++;
            return true;
        }

        /// <summary>
        /// The value in the current row, boxed as the callers cast it: columns it, MAXID, EmployeeID,
        /// AssignmentQualityControlID and AttachmentID as Int32, Autostatus as Byte, every other column as
        /// String. null for NULL, an unknown column or no current row.
        /// </summary>
        public object GetField(string column)
        {
            if (position >= rows.Length || !rows[position].Table.Columns.Contains(column ?? "") || rows[position][column] is DBNull)
                return null;
            object value = rows[position][column];
            switch (column.ToLowerInvariant())
            {
                case "it": case "maxid": case "employeeid": case "assignmentqualitycontrolid": case "attachmentid":
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case "autostatus":
                    return Convert.ToByte(value, CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
