// Working replacement of SpeedyCraft's ImpExp library (not the maker's code): the SpeedyCraft
// database is one DataSet with one DataTable per record type, kept in an XML file.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace SCImpExpNET
{
    /// <summary>
    /// One shared DataSet per store file. Tables are typed by the record classes that use them, so a
    /// hand-written file without a schema loads too. Every Save writes the whole file.
    /// </summary>
    public class SCStore
    {
        private static readonly Dictionary<string, SCStore> stores = new Dictionary<string, SCStore>(StringComparer.OrdinalIgnoreCase);
        public string FilePath { get; }
        public DataSet Data { get; } = new DataSet("SpeedyCraft");
        private DateTime loadedAt;
        private readonly HashSet<string> typed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private SCStore(string path)
        {
            FilePath = path;
            Load();
        }

        /// <summary>The store of a file, reloaded when another process has written it.</summary>
        public static SCStore Get(string path)
        {
            path = Path.GetFullPath(path);
            lock (stores)
            {
                SCStore store;
                if (!stores.TryGetValue(path, out store))
                    stores[path] = store = new SCStore(path);
                else if (File.Exists(path) && File.GetLastWriteTimeUtc(path) > store.loadedAt)
                    store.Load();
                return store;
            }
        }

        private void Load()
        {
            Data.Clear();
            Data.Tables.Clear();
            typed.Clear();
            if (File.Exists(FilePath))
                Data.ReadXml(FilePath, XmlReadMode.Auto);
            loadedAt = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue;
        }

        public void Save()
        {
            Data.AcceptChanges();
            Data.WriteXml(FilePath, XmlWriteMode.WriteSchema);
            loadedAt = File.GetLastWriteTimeUtc(FilePath);
        }

        /// <summary>The table with at least the typed columns of SCSchema; loaded text columns are converted.</summary>
        public DataTable Table(string name)
        {
            DataTable table = Data.Tables[name];
            if (table != null && typed.Contains(name))
                return table;
            table = table ?? Data.Tables.Add(name);
            typed.Add(name);
            foreach (var col in SCSchema.Columns(name))
            {
                DataColumn existing = table.Columns[col.Key];
                if (existing == null)
                    table.Columns.Add(col.Key, col.Value);
                else if (existing.DataType != col.Value)
                {
                    var values = table.Rows.Cast<DataRow>().Select(r => r[existing]).ToList();
                    int ordinal = existing.Ordinal;
                    table.Columns.Remove(existing);
                    table.Columns.Add(col.Key, col.Value).SetOrdinal(ordinal);
                    for (int i = 0; i < values.Count; i++)
                        if (!(values[i] is DBNull || values[i] as string == "" && col.Value != typeof(string)))
                            table.Rows[i][col.Key] = ConvertValue(values[i], col.Value);
                }
                // Rows written without the column (or with an empty element) get the type's default.
                table.Columns[col.Key].DefaultValue = DefaultOf(col.Value);
                foreach (DataRow r in table.Rows)
                    if (r[col.Key] is DBNull)
                        r[col.Key] = DefaultOf(col.Value);
            }
            table.AcceptChanges();
            return table;
        }

        internal static object ConvertValue(object value, Type type)
        {
            if (value == null || value is DBNull) return DefaultOf(type);
            if (type == typeof(bool) && value is string s)
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static object DefaultOf(Type type)
        {
            if (type == typeof(string)) return "";
            if (type == typeof(DateTime)) return DateTime.MinValue;
            return Activator.CreateInstance(type);
        }
    }
}
