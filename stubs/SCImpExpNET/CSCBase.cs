// Working replacement of SpeedyCraft's ImpExp library (not the maker's code): the cursor that every
// record class shares.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SCImpExpNET
{
    /// <summary>
    /// A cursor over one table of the store. Open selects with a DataTable filter and positions on
    /// the first row; the getters read the current row and keep the last values after Close or a
    /// failed Open. Add makes a new current row that Save adds to the table.
    /// </summary>
    public abstract class CSCBase
    {
        protected readonly SCStore Store;
        protected readonly string TableName;
        protected readonly string IdColumn;
        protected readonly string ExtColumn;
        private DataRow[] rows = new DataRow[0];
        private int position;
        private DataRow current;
        private DataRow lastValues;

        protected CSCBase(SCStore store, string tableName, string idColumn, string extColumn)
        {
            Store = store;
            TableName = tableName;
            IdColumn = idColumn;
            ExtColumn = extColumn;
        }

        protected DataTable Table => Store.Table(TableName);

        protected DataRow Current => current;

        public int Count => rows.Length;
        public bool EOF => current == null || position >= rows.Length;

        /// <summary>
        /// Selects with a DataTable filter after two T-SQL rewrites (LTRIM( → TRIM(, cast('x' as datetime) → 'x');
        /// false when the filter can't be evaluated (e.g. "AssignmentID =''").
        /// </summary>
        public bool Open(string filter, string sort = "")
        {
            Reset();
            try
            {
                string where = Regex.Replace(filter ?? "", @"\bLTRIM\(", "TRIM(", RegexOptions.IgnoreCase);
                where = Regex.Replace(where, @"cast\(\s*('[^']*')\s+as\s+datetime\s*\)", "$1", RegexOptions.IgnoreCase);
                // Without a sort, rows come in id order (like the clustered key of the real table).
                rows = Table.Select(where, string.IsNullOrWhiteSpace(sort) ? IdColumn : sort);
            }
            catch (Exception e) when (e is InvalidExpressionException || e is FormatException || e is ArgumentException || e is InvalidCastException)
            {
                rows = new DataRow[0];
                return false;
            }
            position = 0;
            if (rows.Length > 0)
                SetCurrent(rows[0]);
            return true;
        }

        public bool MoveFirst()
        {
            position = 0;
            if (rows.Length == 0) return false;
            SetCurrent(rows[0]);
            return true;
        }

        public bool MoveNext()
        {
            if (position + 1 >= rows.Length) { position = rows.Length; return false; }
            SetCurrent(rows[++position]);
            return true;
        }

        /// <summary>Ends the cursor and writes changes made by setters without Save; the last row stays readable.</summary>
        public void Close()
        {
            if (Store.Data.HasChanges())
                Store.Save();
            Reset();
        }

        private void Reset()
        {
            rows = new DataRow[0];
            position = 0;
            current = null;
        }

        /// <summary>Clears all properties of the current row so nothing carries into the next Open.</summary>
        public void Clear()
        {
            Close();
            lastValues = null;
        }

        private void SetCurrent(DataRow row)
        {
            current = row;
            lastValues = row;
        }

        /// <summary>Creates a new current row with that external id; Save adds it.</summary>
        public bool Add(string extId)
        {
            DataTable table = Table;
            DataRow row = table.NewRow();
            row[IdColumn] = NextId(table, IdColumn);
            if (ExtColumn != null)
                row[ExtColumn] = extId ?? "";
            if (table.Columns.Contains(TableName.Substring(3) + "IDText"))
                row[TableName.Substring(3) + "IDText"] = extId ?? "";
            if (table.Columns.Contains("ShowRecord")) row["ShowRecord"] = true;
            if (table.Columns.Contains("RegTime")) row["RegTime"] = DateTime.Now;
            if (table.Columns.Contains("RegDate")) row["RegDate"] = DateTime.Now;
            rows = new[] { row };
            position = 0;
            SetCurrent(row);
            return true;
        }

        protected static int NextId(DataTable table, string idColumn)
        {
            return table.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).Select(r => (int)r[idColumn]).DefaultIfEmpty(0).Max() + 1;
        }

        public virtual bool Save()
        {
            if (current == null) return false;
            if (current.RowState == DataRowState.Detached)
                current.Table.Rows.Add(current);
            if (current.Table.Columns.Contains("RowVersion"))
                current["RowVersion"] = DateTime.Now.Ticks;
            Store.Save();
            return true;
        }

        /// <summary>Removes the current row: 0 = deleted, -9 = no current row.</summary>
        public virtual int Delete()
        {
            if (current == null) return -9;
            if (current.RowState != DataRowState.Detached)
                current.Delete();
            current = null;
            lastValues = null;
            Store.Save();
            return 0;
        }

        /// <summary>
        /// The Delete code of the first reference ("table.column") that still holds the current row's id:
        /// -10 for the first, -11 for the second, ...; null entries stand for tables the store does not have.
        /// </summary>
        protected int? Referenced(params string[] references)
        {
            if (current == null) return null;
            object id = current[IdColumn];
            for (int i = 0; i < references.Length; i++)
            {
                string[] r = references[i]?.Split('.');
                if (r != null && Rows(r[0]).Any(row => Equals(row[r[1]], id)))
                    return -10 - i;
            }
            return null;
        }

        /// <summary>The current (or last) row's value; the type's default when there is none. Never throws.</summary>
        protected T Get<T>(string column)
        {
            DataRow row = current ?? lastValues;
            try
            {
                if (row != null && row.RowState != DataRowState.Deleted && row.Table.Columns.Contains(column) && !(row[column] is DBNull))
                    return (T)SCStore.ConvertValue(row[column], typeof(T));
            }
            catch (Exception) { } // a row dropped by a reload of the store file, or a value of another type
            return (T)SCStore.DefaultOf(typeof(T));
        }

        /// <summary>Writes straight into the current row of the shared table.</summary>
        protected void Set(string column, object value)
        {
            if (current != null)
                current[column] = value ?? DBNull.Value;
        }

        /// <summary>Sets the record's own external id, and its IDText where the table has one.</summary>
        protected bool SetOwnExt(string extId)
        {
            if (current == null) return false;
            Set(ExtColumn, extId ?? "");
            if (Table.Columns.Contains(TableName.Substring(3) + "IDText"))
                Set(TableName.Substring(3) + "IDText", extId ?? "");
            return true;
        }

        /// <summary>Stores in column the id of the row of table (tblYyy) whose YyyIDExt is extId; false when there is none.</summary>
        protected bool SetRef(string column, string table, string extId)
        {
            int id = IdByExt(table, extId);
            if (id == 0 || current == null) return false;
            Set(column, id);
            return true;
        }

        /// <summary>Stores an internal id after checking that table has it; 0 clears the reference.</summary>
        protected bool SetId(string column, string table, int id)
        {
            if (current == null || id != 0 && !Rows(table).Any(r => (int)r[table.Substring(3) + "ID"] == id)) return false;
            Set(column, id);
            return true;
        }

        /// <summary>The external id of the row that column refers to, or "" when there is none.</summary>
        protected bool GetRef(string column, string table, ref string extId)
        {
            extId = ExtById(table, Get<int>(column));
            return true;
        }

        /// <summary>The live rows of a table of the store.</summary>
        protected IEnumerable<DataRow> Rows(string table)
        {
            return Store.Table(table).Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted);
        }

        /// <summary>The rows of tblYyy whose YyyIDExt is extId (compared without case); none for an empty id.</summary>
        protected List<DataRow> RowsByExt(string table, string extId)
        {
            string extColumn = table.Substring(3) + "IDExt";
            return string.IsNullOrEmpty(extId) ? new List<DataRow>()
                : Rows(table).Where(r => string.Equals(r[extColumn] as string, extId, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>The id of the row of tblYyy whose YyyIDExt is extId, or 0.</summary>
        protected int IdByExt(string table, string extId)
        {
            DataRow row = RowsByExt(table, extId).FirstOrDefault();
            return row == null ? 0 : (int)row[table.Substring(3) + "ID"];
        }

        /// <summary>The YyyIDExt of the row of tblYyy with that id, or "".</summary>
        protected string ExtById(string table, int id)
        {
            DataRow row = id == 0 ? null : Rows(table).FirstOrDefault(r => (int)r[table.Substring(3) + "ID"] == id);
            return row == null ? "" : row[table.Substring(3) + "IDExt"] as string ?? "";
        }

        /// <summary>A DateTime column as text in that format; false when it holds no date.</summary>
        protected bool GetDateString(string column, ref string value, string format)
        {
            DateTime date = Get<DateTime>(column);
            if (date == DateTime.MinValue) return false;
            value = date.ToString(format, CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>Parses text in that format into a DateTime column; false when it does not parse.</summary>
        protected bool SetDateString(string column, string value, string format)
        {
            DateTime date;
            if (current == null || !DateTime.TryParseExact(value ?? "", format, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return false;
            Set(column, date);
            return true;
        }
    }
}
