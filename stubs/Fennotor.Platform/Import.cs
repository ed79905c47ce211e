// Stand-in for the Fennotor platform's import layer (Fennotor.Import, Fennotor.Import.Data): the
// members the plug-ins call, not the maker's code. Staged rows live in t..Import_Data and are read
// and written through the Uni connection, so every write shows in the Uni stand-in's statement log.
// The handler-ref table (Import_HandlerRef -> handler class) is the platform's configuration: the
// host fills DataImporter.Handlers, nothing here names a plug-in class.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using IUniClientConnection = Fennotor.Interop.UniV3.UserConnections.IUniClientConnection;

namespace Fennotor.Import
{
    /// <summary>One import handler: the platform fills the properties and calls Validate and DoImport.</summary>
    public interface IImportHandler
    {
        IUniClientConnection Connection { get; set; }
        DataTable ImportData { get; set; }
        string InternalID { get; set; }
        string ExternalID { get; set; }
        string Data { get; set; }
        string Error { get; set; }
        int DataID { get; set; }
        int Import_HandlerRef { get; set; }
        int Import_SourceRef { get; set; }
        bool Validate();
        void ShowDetails();
        bool DoImport();
    }

    /// <summary>
    /// The older importer of staged hour transactions (t..Import_TransMain): FetchData reads the rows
    /// matching Where; Import books each one as an hour transaction in ty..TransMain and writes the
    /// new transaction's ID back (TransMainRef, Status 1), or Status -1 when the booking fails, and
    /// reports the running counts.
    /// </summary>
    public class TransImport
    {
        private const string Columns = "Date, Amount, OrderRef, EmployeeRef, HourActivityRef, Remark, FromTime, ToTime";
        private readonly Fennotor.Connections.Uni.IUniConnectionInfo connectionInfo;
        private DataTable data = new DataTable();

        public TransImport(Fennotor.Connections.Uni.IUniConnectionInfo connectionInfo)
        {
            this.connectionInfo = connectionInfo;
        }

        public List<string> Where { get; set; } = new List<string>();
        public List<Fennotor.Import.Models.Import_TransMain> Rows { get; } = new List<Fennotor.Import.Models.Import_TransMain>();
        public event EventHandler<Fennotor.Import.Data.ImportProgressEventArgs> ImportProgress;

        public void FetchData()
        {
            Rows.Clear();
            string where = Where.Count > 0 ? string.Join(" AND ", Where) : "";
            using (var db = connectionInfo.OpenConnection())
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "SELECT ID, Status, " + Columns + " FROM t..Import_TransMain" + (where != "" ? " WHERE " + where : "") + " ORDER BY ID";
                data = new DataTable();
                using (var reader = cmd.ExecuteReader())
                    data.Load(reader);
            }
            // The Uni stand-in evaluates no SQL, so the same filter is applied to the rows it gives.
            foreach (DataRow r in data.Columns.Contains("Status") ? data.Select(where, "ID") : new DataRow[0])
                Rows.Add(new Fennotor.Import.Models.Import_TransMain { ID = Convert.ToInt32(r["ID"]), Status = Convert.ToInt32(r["Status"]), Data = r });
        }

        /// <summary>Throws FennotorImportException when a row's status can't be written back.</summary>
        public void Import()
        {
            using (var db = connectionInfo.OpenConnection())
            {
                int done = 0, imported = 0, failed = 0;
                foreach (var row in Rows)
                {
                    int transMainRef = 0;
                    try
                    {
                        var columns = Columns.Split(',').Select(c => c.Trim()).Where(c => row.Data.Table.Columns.Contains(c) && !(row.Data[c] is DBNull)).ToList();
                        transMainRef = Convert.ToInt32(Run(db, "INSERT INTO ty..TransMain (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", columns.Select(c => "@" + c))
                            + "); SELECT CAST(SCOPE_IDENTITY() AS INT) AS ID", columns.Select(c => new KeyValuePair<string, object>("@" + c, row.Data[c])), true));
                    }
                    catch (Exception)
                    {
                        transMainRef = 0;
                    }
                    row.Status = transMainRef > 0 ? 1 : -1;
                    try
                    {
                        Run(db, "UPDATE t..Import_TransMain SET Status = @Status, TransMainRef = @TransMainRef WHERE ID = @ID",
                            new[] { new KeyValuePair<string, object>("@Status", row.Status), new KeyValuePair<string, object>("@TransMainRef", transMainRef > 0 ? (object)transMainRef : DBNull.Value), new KeyValuePair<string, object>("@ID", row.ID) }, false);
                    }
                    catch (Exception e)
                    {
                        throw new Fennotor.Import.Data.FennotorImportException("Import_TransMain " + row.ID + ": " + e.Message);
                    }
                    done++;
                    if (row.Status == 1) imported++; else failed++;
                    ImportProgress?.Invoke(this, new Fennotor.Import.Data.ImportProgressEventArgs { RowsProcessed = done, RowsTotal = Rows.Count, RowsImported = imported, RowsFailed = failed });
                }
            }
        }

        private static object Run(System.Data.Common.DbConnection db, string sql, IEnumerable<KeyValuePair<string, object>> parameters, bool scalar)
        {
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (var p in parameters)
                {
                    var parameter = cmd.CreateParameter();
                    parameter.ParameterName = p.Key;
                    parameter.Value = p.Value ?? DBNull.Value;
                    cmd.Parameters.Add(parameter);
                }
                return scalar ? cmd.ExecuteScalar() : cmd.ExecuteNonQuery();
            }
        }
    }
}

namespace Fennotor.Import.Models
{
    public class Import_TransMain
    {
        public int ID { get; set; }
        public int Status { get; set; }
        /// <summary>The fetched row, as the importer books it.</summary>
        internal System.Data.DataRow Data { get; set; }
    }
}

namespace Fennotor.Import.Data
{
    /// <summary>Import_Data.Status values; 0 = waiting.</summary>
    public enum ImportStatus : short { Imported = 1, Failed = -1, Skipped = -4 }

    public class FennotorImportException : Exception
    {
        public FennotorImportException(string message) : base(message) { }
    }

    public class ImportProgressEventArgs : EventArgs
    {
        public int RowsProcessed { get; set; }
        public int RowsTotal { get; set; }
        public int RowsImported { get; set; }
        public int RowsFailed { get; set; }
        public int RowsSkipped { get; set; }
    }

    public class ImportDataRowEventArgs : EventArgs
    {
        public int RowID { get; set; }
        public short Status { get; set; }
        public string Error { get; set; }
        public string Description { get; set; }
        public string InternalID { get; set; }
        public string ExternalID { get; set; }
    }

    public static class StringsSerializationMethods
    {
        /// <summary>XML of the object's runtime type (UTF-16 declaration).</summary>
        public static string SerializeToString(object obj)
        {
            var xs = new XmlSerializer(obj.GetType());
            using (var sw = new StringWriter())
            {
                xs.Serialize(sw, obj);
                return sw.ToString();
            }
        }

        /// <summary>Null or blank text gives default(T); text that is not XML of T throws.</summary>
        public static T DeserializeFromString<T>(this string xmlString)
        {
            if (string.IsNullOrWhiteSpace(xmlString)) return default(T);
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(xmlString)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(ms);
        }
    }

    /// <summary>Stages one row in t..Import_Data (status 0) for a later DataImporter run.</summary>
    public class ImportDataItem
    {
        public IUniClientConnection Connection { get; set; }
        public int Import_SourceRef { get; set; }
        public int ImportAgentRef { get; set; }
        public int Import_HandlerRef { get; set; }
        public string Description { get; set; }
        public string ExternalID { get; set; }
        public string m_error { get; protected set; } = "";

        /// <summary>Inserts the serialised model with the item's current properties; false with m_error on failure.</summary>
        public bool AddToImportData(object data)
        {
            m_error = "";
            try
            {
                string sql = "INSERT INTO t..Import_Data (Import_SourceRef, ImportAgentRef, Import_HandlerRef, Description, ExternalID, Data, Status, RegDate) "
                    + "VALUES (@1, @2, @3, @4, @5, @6, 0, GETDATE())";
                if (Connection.Execute(sql, Import_SourceRef, ImportAgentRef, Import_HandlerRef, Description, ExternalID, StringsSerializationMethods.SerializeToString(data)) < 0)
                {
                    m_error = "Kunne ikke lagre importdata (t..Import_Data).";
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                m_error = e.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Reads the staged rows (status 0 or -1) that match AdditionalFilter and hands each one to a new
    /// instance of the handler registered for its Import_HandlerRef; the row gets status 1 or -1,
    /// the handler's InternalID and Error.
    /// </summary>
    public class DataImporter
    {
        /// <summary>The platform's handler table: Import_HandlerRef -> IImportHandler class.</summary>
        public static Dictionary<int, Type> Handlers { get; } = new Dictionary<int, Type>();

        public IUniClientConnection Connection { get; set; }
        public List<string> AdditionalFilter { get; set; } = new List<string>();
        public DataTable CurrentData { get; private set; } = new DataTable();
        public event EventHandler<ImportDataRowEventArgs> RowImported;
        public event EventHandler<ImportProgressEventArgs> ImportProgress;

        public void FetchData()
        {
            var filters = new List<string> { "Status IN (0, -1)" };
            filters.AddRange(AdditionalFilter ?? new List<string>());
            string where = string.Join(" AND ", filters);
            DataTable rows = Connection.ExecuteDataTable("SELECT ID, Import_SourceRef, ImportAgentRef, Import_HandlerRef, Description, ExternalID, InternalID, Data, Status "
                + "FROM t..Import_Data WHERE " + where + " ORDER BY ID") ?? new DataTable();
            // The Uni stand-in evaluates no SQL, so the same filter is applied to the rows it gives.
            CurrentData = rows.Columns.Count == 0 ? rows : rows.Select(where, "ID").CopyToDataTableOrEmpty(rows);
            ImportProgress?.Invoke(this, new ImportProgressEventArgs { RowsTotal = CurrentData.Rows.Count });
        }

        public void Import()
        {
            int done = 0, imported = 0, failed = 0;
            foreach (DataRow row in CurrentData.Rows)
            {
                int handlerRef = Convert.ToInt32(row["Import_HandlerRef"]);
                Type type;
                if (!Handlers.TryGetValue(handlerRef, out type))
                    throw new FennotorImportException("Ingen importhandler er registrert for Import_HandlerRef " + handlerRef + ".");
                var handler = (Fennotor.Import.IImportHandler)Activator.CreateInstance(type, true);
                handler.Connection = Connection;
                handler.ImportData = CurrentData;
                handler.DataID = Convert.ToInt32(row["ID"]);
                handler.Data = row["Data"] as string;
                handler.ExternalID = Text(row, "ExternalID");
                handler.InternalID = Text(row, "InternalID");
                handler.Import_HandlerRef = handlerRef;
                handler.Import_SourceRef = row.Table.Columns.Contains("Import_SourceRef") && !(row["Import_SourceRef"] is DBNull) ? Convert.ToInt32(row["Import_SourceRef"]) : 0;
                handler.Error = "";
                bool ok;
                try
                {
                    ok = handler.Validate() && handler.DoImport();
                }
                catch (Exception e)
                {
                    ok = false;
                    handler.Error = e.Message;
                }
                var status = ok ? ImportStatus.Imported : ImportStatus.Failed;
                Connection.Execute("UPDATE t..Import_Data SET Status = @1, InternalID = @2, Error = @3, ImportDate = GETDATE() WHERE ID = @4",
                    (short)status, handler.InternalID, handler.Error ?? "", handler.DataID);
                done++;
                if (ok) imported++; else failed++;
                RowImported?.Invoke(this, new ImportDataRowEventArgs
                {
                    RowID = handler.DataID, Status = (short)status, Error = handler.Error ?? "", InternalID = handler.InternalID,
                    ExternalID = handler.ExternalID, Description = Text(row, "Description")
                });
                ImportProgress?.Invoke(this, new ImportProgressEventArgs { RowsProcessed = done, RowsTotal = CurrentData.Rows.Count, RowsImported = imported, RowsFailed = failed });
            }
        }

        private static string Text(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) && !(row[column] is DBNull) ? Convert.ToString(row[column]) : null;
        }
    }

    internal static class DataRowArrayExtensions
    {
        public static DataTable CopyToDataTableOrEmpty(this DataRow[] rows, DataTable shape)
        {
            DataTable table = shape.Clone();
            foreach (DataRow r in rows)
                table.ImportRow(r);
            return table;
        }
    }
}

namespace Fennotor.Import.Data.Interface { internal static class ImportDataInterfaceNamespace { } }
namespace Fennotor.Import.Data.UniV3.Products { internal static class ImportDataProductsNamespace { } }
namespace Fennotor.Connections.Uni.Extensions { internal static class ImportUniExtensionsNamespace { } }
namespace Fennotor.Common.Utils.Logging { internal static class ImportLoggingNamespace { } }
