// The example host: does the integration platform's part and no more. It reads a sample folder
// (settings.xml = the sync settings' ConnectionInfo, uni-answers.xml = the Uni stand-in's answers, and
// the SpeedyCraft store file), creates the real manager with the stand-in connection, runs the given
// handler types (InitializeSync first, as the platform does; all supported types when none are
// given), and prints each handler's messages, progress and result, the Uni statement log and the
// SpeedyCraft store afterwards. The mode "import" runs the platform's import of the staged rows in
// t..Import_Data instead, and prints each row's result. The sample folder is copied first, so it
// stays as it is.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync;

namespace Example
{
    class SettingsLease : ISyncSettingProvider
    {
        public void GetLock() { }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Bruk: Example.exe <valbelix|speedycraft|import> <eksempelmappe> [handlertype ...]");
                return 2;
            }
            string work = Path.Combine(Path.GetTempPath(), "enterprise-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            foreach (string file in Directory.GetFiles(args[1]))
                File.Copy(file, Path.Combine(work, Path.GetFileName(file)));
            Environment.SetEnvironmentVariable("SPEEDYCRAFT_STORE", work);

            var uni = new UniStandInConnection();
            uni.LoadAnswers(Path.Combine(work, "uni-answers.xml"));
            // The platform's handler table: which import handler takes the staged rows of each handler ref.
            Assembly import = typeof(Fennotor.Import.SpeedyCraft.ImportOrderHandler).Assembly;
            string[] importHandlers = { "ImportOrderHandler", "ImportOrderProductHandler", "ImportCustomerHandler", "ExportUniDocumentHandler",
                "DownloadSCAttachmentHandler", "DownloadSCSchemaHandler", "LocalFileUploadToSCHandler", "ImportOrderNoteHandler", "ImportOrderObject" };
            for (int i = 0; i < importHandlers.Length; i++)
                Fennotor.Import.Data.DataImporter.Handlers[i + 1] = import.GetType("Fennotor.Import.SpeedyCraft." + importHandlers[i], true);
            switch (args[0])
            {
                case "valbelix": Sync(new Fennotor.Sync.ValbeLix.TransportoppdragSyncManager(new SettingsLease(), uni, Settings(work)), args); break;
                case "speedycraft": Sync(new Fennotor.Sync.SpeedyCraft.SpeedyCraftSyncManager(new SettingsLease(), uni, Settings(work)), args); break;
                case "import": Import(uni); break;
                default: Console.WriteLine("Ukjent manager: " + args[0]); return 2;
            }

            Console.WriteLine("--- Uni statement log ---");
            uni.StatementLog.ForEach(Console.WriteLine);
            foreach (string file in Directory.GetFiles(work, "*.xml").Where(f => !new[] { "settings.xml", "uni-answers.xml" }.Contains(Path.GetFileName(f))))
            {
                Console.WriteLine("--- SpeedyCraft store " + Path.GetFileName(file) + " ---");
                var store = new DataSet();
                store.ReadXml(file);
                foreach (DataTable table in store.Tables)
                    foreach (DataRow row in table.Rows)
                        Console.WriteLine(table.TableName + ": " + string.Join(", ", table.Columns.Cast<DataColumn>()
                            .Where(c => !(row[c] is DBNull) && !new[] { "", "0", "False" }.Contains(row[c].ToString()) && !(row[c] is DateTime m && m == DateTime.MinValue))
                            .Select(c => c.ColumnName + "=" + (row[c] is DateTime d ? d.ToString("yyyy-MM-dd HH:mm") : row[c]))));
            }
            Directory.Delete(work, true);
            return 0;
        }

        static string Settings(string work) => File.ReadAllText(Path.Combine(work, "settings.xml"));

        static void Sync(SyncManager manager, string[] args)
        {
            List<int> types = args.Skip(2).Select(int.Parse).ToList();
            if (types.Count > 0 && types[0] != 50)
                types.Insert(0, 50);

            manager.HandlerMessage += (h, m) => Console.WriteLine("[" + h.Type + " " + h.DisplayName + "] " + m);
            manager.HandlerProgress += (h, p) => Console.WriteLine("[" + h.Type + " " + h.DisplayName + "] progress " + p.RecordIndex + "/" + p.RecordCount + " " + p.Text);
            manager.HandlerFinished += (h, r) =>
            {
                Console.WriteLine("[" + h.Type + " " + h.DisplayName + "] result " + r.Status + " \"" + r.StatusDescription + "\" LastChange=" + r.LastChange?.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                foreach (SyncRecordResult rec in r.RecordResults ?? new List<SyncRecordResult>())
                    Console.WriteLine("    record " + rec.PK + ": " + rec.Status + " " + rec.StatusDescription);
            };
            manager.Sync(types.Count > 0 ? types : null);
            if (manager.DisableAllHandlersinThisSession)
                Console.WriteLine("Resten av økten er stoppet (DisableAllHandlersinThisSession).");
        }

        /// <summary>The platform's import run: every waiting row of t..Import_Data goes to the handler registered for its ref.</summary>
        static void Import(UniStandInConnection uni)
        {
            var importer = new Fennotor.Import.Data.DataImporter { Connection = uni };
            importer.RowImported += (s, e) => Console.WriteLine("[Import_Data " + e.RowID + "] handler ref " + importer.CurrentData.Select("ID = " + e.RowID)[0]["Import_HandlerRef"]
                + ", ExternalID " + e.ExternalID + ": " + (Fennotor.Import.Data.ImportStatus)e.Status + " InternalID=" + e.InternalID + " Error=\"" + e.Error.Trim() + "\"");
            importer.FetchData();
            importer.Import();
        }
    }
}
