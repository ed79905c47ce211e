/*
 * Runs the SpeedyCraft download handlers and their Import* counterparts in one manager session, so
 * rows staged by one handler feed the next. The static constructor loads eight handler types by
 * name into DataImporter.Handlers refs 1 to 8. Host answers the settings and open-year queries the
 * Import* handlers make. Run hooks the manager's events so that, after each handler, newly logged
 * INSERTs into t..Import_Data are parsed into the table returned for every Import_Data query.
 * Tests then check the messages, the Uni statement log, the staged rows and the UpdateInfoExt
 * flags left in SpeedyCraft.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Fennotor.Import.Data;
using Fennotor.Sync;
using Fennotor.Sync.SpeedyCraft;
using Xunit;
using static Enterprise.Tests.SpeedyCraftSyncTests;

namespace Enterprise.Tests
{
    /// <summary>
    /// The SpeedyCraft sync, SpeedyCraft -> Uni: the download handlers stage rows in t..Import_Data,
    /// the Import* handlers hand them through the platform DataImporter to the real 002 handlers.
    /// </summary>
    public class SpeedyCraftDownloadTests
    {
        /// <summary>
        /// GetType is called with throwOnError true, so a missing handler type makes the type
        /// initializer fail instead of leaving a null entry.
        /// </summary>
        static SpeedyCraftDownloadTests()
        {
            // ImportOrderHandler's assembly holds all eight handlers, so it anchors the name
            // lookup.
            var import = typeof(Fennotor.Import.SpeedyCraft.ImportOrderHandler).Assembly;
            // The position in this array fixes each handler's ref, so reordering it changes which
            // handler gets which staged rows.
            string[] handlers = { "ImportOrderHandler", "ImportOrderProductHandler", "ImportCustomerHandler", "ExportUniDocumentHandler",
                "DownloadSCAttachmentHandler", "DownloadSCSchemaHandler", "LocalFileUploadToSCHandler", "ImportOrderNoteHandler" };
            // Index i gives ref i + 1. For example, ImportCustomerHandler at index 2 gets ref 3,
            // ExportUniDocumentHandler at index 3 gets ref 4, and ImportOrderNoteHandler at index
            // 7 gets ref 8.
            for (int i = 0; i < handlers.Length; i++)
                DataImporter.Handlers[i + 1] = import.GetType("Fennotor.Import.SpeedyCraft." + handlers[i], true);
        }

        /// <summary>
        /// Same layout Staged uses in SpeedyCraftDocumentTests; the regex in Run fills these
        /// columns in this order.
        /// </summary>
        private const string Columns = "ID:Int32, Import_SourceRef:Int32, Import_HandlerRef:Int32, Description:String, ExternalID:String, InternalID:String, Data:String, Status:Int32";

        /// <summary>A host whose 002 handlers read the same settings as the manager, in an open year.</summary>
        private static TestHost Host(string store, string settings)
        {
            var host = new TestHost(store);
            // Tests pass the same settings string here and to Run, so the download and import
            // sides see the same options.
            host.Uni.AddAnswer("ConnectionInfo from t..SyncSettings", TestHost.Rows("it:String", new object[] { settings }));
            // The year check of the Import* handlers: the open year is the newest and has data.
            host.Uni.AddAnswer("FROM uniadmin..adm_Client", TestHost.Rows("maxyear:Int32", new object[] { host.Uni.ClientYear }));
            host.Uni.AddAnswer("HasImportedData", TestHost.Rows("HasImportedData:Int32", new object[] { 1 }));
            return host;
        }

        /// <summary>
        /// Runs InitializeSync and the types in one session, as the platform does. After each handler the
        /// rows staged so far (the logged INSERTs into t..Import_Data) are what the import's fetch gets, as
        /// the database would give them: the Uni stand-in evaluates no SQL.
        /// </summary>
        private static (List<SyncRegisterResult> Results, List<string> Messages, DataTable Staged) Run(TestHost host, string settings, params int[] types)
        {
            // staged starts empty and is the table answered for every Import_Data query, so rows
            // added to it later are seen by handlers that run afterwards.
            DataTable staged = TestHost.Rows(Columns);
            host.Uni.AddAnswer("FROM t..Import_Data", staged);
            var manager = new SpeedyCraftSyncManager(host, host.Uni, settings);
            var messages = new List<string>();
            // Each message is prefixed with the handler's type and ': ', the form the asserts
            // match, e.g. '50070: Handler ikke aktivert!'.
            manager.HandlerMessage += (h, m) => messages.Add(h.Type + ": " + m);
            // HandlerFinished fires after each handler, so rows staged by a download are ready
            // before the next type's import reads them.
            manager.HandlerFinished += (h, r) =>
            {
                // Skip(staged.Rows.Count) only holds while staged has exactly one row for each
                // INSERT already logged; every parsed INSERT adds one row.
                foreach (string s in host.Uni.StatementLog.Where(s => s.Contains("INSERT INTO t..Import_Data")).Skip(staged.Rows.Count))
                {
                    // @1 is the source ref, @3 the handler ref, @4 the description, @5 the
                    // external id and @6 the data; @2 is matched but dropped. Singleline lets the
                    // serialized data span lines, and the final greedy group runs to the last ']',
                    // so a bracket inside the data does not cut it short.
                    Match m = Regex.Match(s, @"\[@1=(.*?), @2=.*?, @3=(.*?), @4=(.*?), @5=(.*?), @6=(.*)\]$", RegexOptions.Singleline);
                    // The row gets the next position as ID, a null InternalID and Status 0,
                    // matching the columns the import handlers read.
                    staged.Rows.Add(staged.Rows.Count + 1, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), m.Groups[3].Value, m.Groups[4].Value, null, m.Groups[5].Value, 0);
                }
            };
            // Type 50 is always run first, so Results[0] and the '50:' messages belong to it. The
            // requested types start at Results[1].
            var results = manager.Sync(new[] { 50 }.Concat(types));
            return (results, messages, staged);
        }

        /// <summary>
        /// Joins the whole log with newlines so a substring can be searched across all statements
        /// at once.
        /// </summary>
        private static string Log(TestHost host) => string.Join("\n", host.Uni.StatementLog);

        /// <summary>Employees 7 and 8, customer 10002 in Uni, order 5001 synchronized, and order 23 of a customer Uni doesn't have yet.</summary>
        private const string Orders = "<tblEmployee><EmployeeID>2</EmployeeID><EmployeeIDExt>7</EmployeeIDExt></tblEmployee><tblEmployee><EmployeeID>3</EmployeeID><EmployeeIDExt>8</EmployeeIDExt></tblEmployee>"
            + "<tblCustomer><CustomerID>12</CustomerID><CustomerIDExt>10002</CustomerIDExt></tblCustomer><tblCustomer><CustomerID>14</CustomerID></tblCustomer>"
            + "<tblAssignment><AssignmentID>22</AssignmentID><AssignmentIDExt>5001</AssignmentIDExt><CustomerID>12</CustomerID><EmployeeInChargeID>3</EmployeeInChargeID><Description>Service varmepumpe</Description><UpdateInfoExt>2</UpdateInfoExt></tblAssignment>"
            + "<tblAssignment><AssignmentID>23</AssignmentID><CustomerID>14</CustomerID><Description>Befaring</Description><UpdateInfoExt>1</UpdateInfoExt></tblAssignment>";

        /// <summary>
        /// The id is read from column 0, the first column of each table's rows.
        /// </summary>
        private static int Flag(TestHost host, string table, int id) => Convert.ToInt32(Rows(host, table).Single(r => Convert.ToInt32(r[0]) == id)["UpdateInfoExt"]);

        // ---------------------------------------------------------------- customers (50070, 50530)

        [Fact]
        public void Customers_download_stages_changed_customers_and_import_creates_them_in_uni()
        {
            string settings = With("EnableImportNewOrUpdateCustomerFromSCToUni");
            // Customer 11 is new with flag 1 and no Uni number. Customer 12 is linked to Uni
            // 10002, and 13 points at 777, which Uni lacks. Customer 14 has no flag.
            using (var host = Host("<tblCustomer><CustomerID>11</CustomerID><CompanyLastname>Fjellbygg AS</CompanyLastname><Email>post@fjellbygg.no</Email><Address>Storgata 1</Address><PostalNumber>0155</PostalNumber><PostalPlace>Oslo</PostalPlace><UpdateInfoExt>1</UpdateInfoExt></tblCustomer>"
                + "<tblCustomer><CustomerID>12</CustomerID><CustomerIDExt>10002</CustomerIDExt><CompanyLastname>Rørlegger AS</CompanyLastname><Mobile>90000002</Mobile><UpdateInfoExt>2</UpdateInfoExt></tblCustomer>"
                + "<tblCustomer><CustomerID>13</CustomerID><CustomerIDExt>777</CustomerIDExt><CompanyLastname>Feil kundenr AS</CompanyLastname><UpdateInfoExt>2</UpdateInfoExt></tblCustomer>"
                + "<tblCustomer><CustomerID>14</CustomerID><CompanyLastname>Uendret AS</CompanyLastname></tblCustomer>", settings))
            {
                // Answering 1 tells the customer import that Kontonr 10002 exists, so customer 12
                // is updated. 777 has no answer, so customer 13 fails.
                host.Uni.AddAnswer("from c..DEBITOR where Kontonr = 10002;", TestHost.Rows("it:Int32", new object[] { 1 }));
                // Phone row 301 is found for Kontonr 10002, so customer 12's mobile updates that
                // row instead of adding one.
                host.Uni.AddAnswer("ph.phonetype = 150102 and d.Kontonr = 10002", TestHost.Rows("id:Int32", new object[] { 301 }));

                // Download 50070 stages the customers, then import 50530 reads those rows in the
                // same session.
                var run = Run(host, settings, 50070, 50530);

                // Staged rows come out as 11, 12, 13; customer 14 is not staged.
                Assert.Equal(new[] { "11", "12", "13" }, run.Staged.Rows.Cast<DataRow>().Select(r => (string)r["ExternalID"]));
                Assert.All(Rows(host, "tblCustomer"), r => Assert.Equal(0, Convert.ToInt32(r["UpdateInfoExt"])));
                // Results[2] is 50530, after 50 and 50070.
                Assert.Equal(SyncHandlerStatus.Success, run.Results[2].Status);
                Assert.Contains("50530: Speedycraft -> Uni customer import. ID: 10002 import status - OK.", run.Messages);
                // The description of new row 13 reads 'Ny kunde med Speedy ID: 13', and its
                // failure names the Uni number 777.
                Assert.Contains("50530: Speedycraft -> Uni customer import. Ny kunde med Speedy ID: 13 import status - failed. Error: Customer with ID: 777 not exist in Uni!", run.Messages);
                string log = Log(host);
                // Customer 11 is inserted into c..DEBITOR, and its name and e-mail appear in the
                // log.
                Assert.Contains("INSERT INTO c..DEBITOR (Kontonr, Name) VALUES", log);
                Assert.Contains("Fjellbygg AS", log);
                Assert.Contains("post@fjellbygg.no", log);
                // The phone update goes to row 301 with customer 12's mobile number.
                Assert.Contains(host.Uni.StatementLog, l => l.Contains("c..Telefon") && l.Contains("@1=301") && l.Contains("90000002"));
                // This picks the only import message with 'ID: ' that does not name 10002. Word 7
                // of that message is the new Kontonr: '50530: Speedycraft -> Uni customer import.
                // ID: 10005 ...' splits so that index 7 is '10005'.
                string kontonr = run.Messages.Single(m => m.StartsWith("50530: Speedycraft -> Uni customer import. ID: ") && !m.Contains("10002")).Split(' ')[7];
                // That number is written back to customer 11, the first tblCustomer row.
                Assert.Equal(kontonr, Rows(host, "tblCustomer")[0]["CustomerIDExt"]);
            }
        }

        [Fact]
        public void Customers_switched_off_are_not_downloaded()
        {
            // Default settings leave customer download switched off.
            using (var host = Host("<tblCustomer><CustomerID>11</CustomerID><UpdateInfoExt>1</UpdateInfoExt></tblCustomer>", TestHost.Settings()))
            {
                var run = Run(host, TestHost.Settings(), 50070, 50530);
                // Apart from type 50's messages, the only message is 50070's refusal; 50530 logs
                // nothing because no row was staged.
                Assert.Equal(new[] { "50070: Handler ikke aktivert!" }, run.Messages.Where(m => !m.StartsWith("50:")));
                // Customer 11's flag stays 1, and no statement touches t..Import_Data.
                Assert.Equal(1, Flag(host, "tblCustomer", 11));
                Assert.DoesNotContain("t..Import_Data", Log(host));
            }
        }

        // ---------------------------------------------------------------- orders (50270, 50510)

        [Fact]
        public void Orders_download_stages_new_and_changed_assignments_and_import_writes_the_uni_order_number_back()
        {
            // New order 21 belongs to customer 12 (Uni 10002) with employee 2 (ext 7) as clerk and
            // person in charge. Orders adds 22, already Uni order 5001, and 23, whose customer 14
            // has no Uni number.
            using (var host = Host(Orders + "<tblAssignment><AssignmentID>21</AssignmentID><CustomerID>12</CustomerID><OfficeClerkID>2</OfficeClerkID><EmployeeInChargeID>2</EmployeeInChargeID><Description>Bytte varmtvannsbereder</Description><UpdateInfoExt>1</UpdateInfoExt></tblAssignment>", TestHost.Settings()))
            {
                host.Uni.AddAnswer("from c..DEBITOR where Kontonr = 10002;", TestHost.Rows("it:Int32", new object[] { 1 }));
                // Dim1 4711 of Uni order 5001 is expected back as @5 of the order update.
                host.Uni.AddAnswer("select top 1 dim1 from c..ordre where ordrenr = 5001", TestHost.Rows("dim1:Int32", new object[] { 4711 }));
                host.Uni.AddAnswer("from c..Selger where ansatt_nr", TestHost.Rows("it:Int32", new object[] { 3 }));
                // The next sc_OrdreHead id, 8, is what the insert for order 21 uses.
                host.Uni.AddAnswer("isnull(max(id),0)+1 as it FROM t..sc_OrdreHead", TestHost.Rows("it:Int32", new object[] { 8 }));

                var run = Run(host, TestHost.Settings(), 50270, 50510);

                // Order 23 is skipped at download because customer 14 has no Uni number.
                Assert.Contains("50270: Order customer is not imported yet. Skipping import of order! Check integration settings, does customer download is enabled!", run.Messages);
                Assert.Equal(new[] { "21", "22" }, run.Staged.Rows.Cast<DataRow>().Select(r => (string)r["ExternalID"]));
                Assert.Equal(2, run.Messages.Count(m => m.StartsWith("50510: Speedycraft -> Uni order import.") && m.EndsWith("import status - OK.")));
                // Order 22 updates Uni order 5001 and keeps dim1 4711.
                Assert.Contains(host.Uni.StatementLog, l => l.Contains("UPDATE c..ORDRE") && l.Contains("@1=5001") && l.Contains("@5=4711"));
                // Order 21 becomes a new c..ORDRE row that carries its description and a selgernr1
                // column.
                Assert.Contains(host.Uni.StatementLog, l => l.Contains("INSERT INTO c..ORDRE") && l.Contains("Bytte varmtvannsbereder") && l.Contains("selgernr1"));
                // The sc_OrdreHead row links id 8 with SpeedyCraft order 21, its last value.
                Assert.Contains(host.Uni.StatementLog, l => l.Contains("insert into t..sc_OrdreHead(id,Completed,uniOrdreNo,scOrdreNo) values(8, 0,") && l.EndsWith(", 21)"));
                Assert.Contains("MainParticipant = 1", Log(host));
                // Order 21's new Uni order number is written back to AssignmentIDExt as digits
                // only.
                Assert.Matches(@"^\d+$", (string)Rows(host, "tblAssignment").Single(r => Convert.ToInt32(r["AssignmentID"]) == 21)["AssignmentIDExt"]);
                // Orders 22 and 21 drop to 0, while 23 keeps 1 for a later run.
                Assert.Equal(new[] { 0, 1, 0 }, new[] { 22, 23, 21 }.Select(id => Flag(host, "tblAssignment", id)));
            }
        }

        // ---------------------------------------------------------------- order participants (50290)

        [Fact]
        public void OrderParticipants_download_writes_sc_Participants_and_keeps_those_of_an_unsynchronized_order()
        {
            // A parameterless manager is enough for the type list, so this check runs outside the
            // host.
            int[] types = new SpeedyCraftSyncManager().GetSupportedSyncHandlerTypes();
            Assert.Equal(Array.IndexOf(types, 50270) + 1, Array.IndexOf(types, 50290));
            // Participants 51 and 52 belong to order 22, Uni 5001. Participant 51 is employee 3
            // (ext 8) with Autostatus 9, and 52 is employee 2 (ext 7). Participant 53 belongs to
            // unsynced order 23.
            using (var host = Host(Orders + "<tblAssignmentParticipant><AssignmentParticipantID>51</AssignmentParticipantID><AssignmentID>22</AssignmentID><EmployeeID>3</EmployeeID><Autostatus>9</Autostatus><UpdateInfoExt>1</UpdateInfoExt></tblAssignmentParticipant>"
                + "<tblAssignmentParticipant><AssignmentParticipantID>52</AssignmentParticipantID><AssignmentID>22</AssignmentID><EmployeeID>2</EmployeeID><UpdateInfoExt>2</UpdateInfoExt></tblAssignmentParticipant>"
                + "<tblAssignmentParticipant><AssignmentParticipantID>53</AssignmentParticipantID><AssignmentID>23</AssignmentID><EmployeeID>2</EmployeeID><UpdateInfoExt>1</UpdateInfoExt></tblAssignmentParticipant>", TestHost.Settings()))
            {
                var run = Run(host, TestHost.Settings(), 50290);

                Assert.Equal(SyncHandlerStatus.Ok, run.Results[1].Status);
                // Messages name the Uni employee numbers in participant order, 8 before 7.
                Assert.Equal(new[] { "50290: Ordre 5001 deltagere 8 nedlastet opp ok", "50290: Ordre 5001 deltagere 7 nedlastet opp ok" }, run.Messages.Where(m => m.Contains("deltagere") && m.Contains("ok")));
                // 8 is in charge of the order and finished it (Autostatus 9); 7 is neither.
                Assert.Contains(host.Uni.StatementLog, l => l.Contains("set @EmployeeNo = '8' set @MainParticipant = '1' set @finished = '1' set @ExternalID = '51'"));
                // Participant 52 gets neither the main-participant mark nor the finished mark.
                Assert.Contains(host.Uni.StatementLog, l => l.Contains("set @EmployeeNo = '7' set @MainParticipant = '0' set @finished = '0' set @ExternalID = '52'"));
                DataRow[] participants = Rows(host, "tblAssignmentParticipant");
                // The first two participants get a numeric AssignmentParticipantIDText back.
                Assert.All(participants.Take(2), r => Assert.Matches(@"^\d+$", (string)r["AssignmentParticipantIDText"]));
                // Participants 51 and 52 drop to 0, while 53 keeps 1.
                Assert.Equal(new[] { 0, 0, 1 }, participants.Select(r => Convert.ToInt32(r["UpdateInfoExt"])));
            }
        }

        // ---------------------------------------------------------------- order notes (50570, 50580)

        [Fact]
        public void OrderNotes_download_stages_notes_of_synchronized_orders_and_import_inserts_or_updates_them()
        {
            string settings = With("SyncOrderNotes");
            // Notes 41 (no ext) and 42 (ext 42) belong to order 22; note 43 belongs to unsynced
            // order 23.
            using (var host = Host(Orders + "<tblAssignmentNote><AssignmentNoteID>41</AssignmentNoteID><AssignmentID>22</AssignmentID><Note>Kunden er ikke hjemme før 12</Note><UpdateInfoExt>1</UpdateInfoExt></tblAssignmentNote>"
                + "<tblAssignmentNote><AssignmentNoteID>42</AssignmentNoteID><AssignmentNoteIDExt>42</AssignmentNoteIDExt><AssignmentID>22</AssignmentID><Note>Nøkkel i postkassen</Note><UpdateInfoExt>2</UpdateInfoExt></tblAssignmentNote>"
                + "<tblAssignmentNote><AssignmentNoteID>43</AssignmentNoteID><AssignmentID>23</AssignmentID><Note>Ring før befaring</Note><UpdateInfoExt>1</UpdateInfoExt></tblAssignmentNote>", settings))
            {
                // Download 50570 stages the notes, then import 50580 writes them into c..Notes.
                var run = Run(host, settings, 50570, 50580);

                Assert.Contains("50570: FEIL: SC Ordreid 23 er ikke synkronisert ennå. Nedlasting av SC Ordrenotatid 43 hoppet over", run.Messages);
                // Notes 41 and 42 are staged; note 43 was skipped.
                Assert.Equal(2, run.Staged.Rows.Count);
                // Note 41 is inserted with FK_ID 5001, the Uni number of order 22.
                Assert.Contains(host.Uni.StatementLog, l => l.Contains("INSERT INTO c..Notes") && l.Contains("@FK_ID=5001") && l.Contains("Kunden er ikke hjemme før 12"));
                // Note 42 already has ext 42, so it updates c..Notes row 42 through Dapper instead
                // of inserting.
                Assert.Contains(host.Uni.StatementLog, l => l.StartsWith("Dapper Execute: UPDATE c..Notes") && l.Contains("@ID=42") && l.Contains("Nøkkel i postkassen"));
                Assert.Contains("50580: Speedycraft -> Uni order note import. ID: 42 import status - OK.", run.Messages);
                DataRow[] notes = Rows(host, "tblAssignmentNote");
                // Note 41 gets its new Uni id back as digits.
                Assert.Matches(@"^\d+$", (string)notes[0]["AssignmentNoteIDExt"]);
                // Notes 41 and 42 drop to 0, while 43 keeps 1.
                Assert.Equal(new[] { 0, 0, 1 }, notes.Select(r => Convert.ToInt32(r["UpdateInfoExt"])));
            }
        }

        [Fact]
        public void OrderNotes_switched_off_neither_download_nor_import()
        {
            // Default settings leave order notes switched off.
            using (var host = Host(Orders + "<tblAssignmentNote><AssignmentNoteID>41</AssignmentNoteID><AssignmentID>22</AssignmentID><UpdateInfoExt>1</UpdateInfoExt></tblAssignmentNote>", TestHost.Settings()))
            {
                var run = Run(host, TestHost.Settings(), 50570, 50580);
                // Both 50570 and 50580 refuse, so nothing is staged or imported.
                Assert.Equal(new[] { "50570: Handler ikke aktivert!", "50580: Handler ikke aktivert!" }, run.Messages.Where(m => !m.StartsWith("50:")));
                Assert.Equal(1, Flag(host, "tblAssignmentNote", 41));
            }
        }

        // ---------------------------------------------------------------- order lines (50310, 50520)

        private const string Products = "<tblStorage><StorageID>1</StorageID><StorageIDExt>1</StorageIDExt></tblStorage>"
            + "<tblProduct><ProductID>1</ProductID><ProductIDExt>RØR-15</ProductIDExt></tblProduct><tblProduct><ProductID>2</ProductID><ProductIDExt>ARB</ProductIDExt></tblProduct>";

        [Fact]
        public void OrderLines_download_stages_lines_of_synchronized_orders_and_import_adds_them_to_the_uni_order()
        {
            using (var host = Host(Orders + Products + "<tblAssignmentProduct><AssignmentProductID>31</AssignmentProductID><AssignmentID>22</AssignmentID><ProductID>1</ProductID><StorageID>1</StorageID><ModProductName>Kobberrør 15 mm</ModProductName><Quantity>4</Quantity><ModPriceOut>120</ModPriceOut><PriceModified>1</PriceModified><UpdateInfoExt>2</UpdateInfoExt></tblAssignmentProduct>"
                + "<tblAssignmentProduct><AssignmentProductID>32</AssignmentProductID><AssignmentID>22</AssignmentID><ProductID>2</ProductID><ModProductName>Arbeid</ModProductName><Quantity>2.5</Quantity><UpdateInfoExt>2</UpdateInfoExt></tblAssignmentProduct>"
                + "<tblAssignmentProduct><AssignmentProductID>33</AssignmentProductID><AssignmentID>23</AssignmentID><ProductID>2</ProductID><UpdateInfoExt>2</UpdateInfoExt></tblAssignmentProduct>", TestHost.Settings()))
            {
                // Uni has the product and storage 1. Order_Tracking answers 900, and the count of
                // lines with that tracking id is 1.
                host.Uni.AddAnswer("from c..VARER where varenr", TestHost.Rows("it:Int32", new object[] { 1 }));
                host.Uni.AddAnswer("from c..Lager where ID = 1", TestHost.Rows("it:Int32", new object[] { 1 }));
                host.Uni.AddAnswer("Neste FROM c..[NrSerie] where Navn = 'Ordre_Tracking'", TestHost.Rows("it:Int32", new object[] { 900 }));
                host.Uni.AddAnswer("count(0) as it from c..varelnordre where trackingid", TestHost.Rows("it:Int32", new object[] { 1 }));

                var run = Run(host, TestHost.Settings(), 50310, 50520);

                Assert.Contains("50310: Ordre 23 er ikke synkroniser ennå. Nedlasting Vare Ln Ordre: 33 for import hoppet", run.Messages);
                Assert.Equal(2, run.Messages.Count(m => m.StartsWith("50520: Speedycraft -> Uni order product import.") && m.EndsWith("import status - OK.")));
                Assert.Contains(host.Uni.StatementLog, l => l.Contains("INSERT INTO c..VARELNORDRE") && l.Contains("RØR-15") && l.Contains("Kobberrør 15 mm") && l.Contains("=120"));
                Assert.Contains(host.Uni.StatementLog, l => l.Contains("INSERT INTO c..VARELNORDRE") && l.Contains("=ARB") && l.Contains("=2.5"));
                DataRow[] lines = Rows(host, "tblAssignmentProduct");
                // The first two lines get a numeric AssignmentProductIDExt back.
                Assert.All(lines.Take(2), r => Assert.Matches(@"^\d+$", (string)r["AssignmentProductIDExt"]));
                Assert.Equal(new[] { 0, 0, 2 }, lines.Select(r => Convert.ToInt32(r["UpdateInfoExt"])));
            }
        }

        [Fact]
        public void OrderLines_purchase_order_line_without_Diverse_in_uni_is_reported_and_kept()
        {
            // A SpeedyCraft product without a Uni number must not stand in for the missing 'Diverse'.
            string settings = TestHost.Settings().Replace("</ConnectionInfo>", "<ImportPurchaseOrderProducts>true</ImportPurchaseOrderProducts><ImportPurchaseOrderProductFromDate>2026-01-01</ImportPurchaseOrderProductFromDate></ConnectionInfo>");
            using (var host = Host(Orders + "<tblProduct><ProductID>9</ProductID><ProductName>Bare i SpeedyCraft</ProductName></tblProduct>"
                + "<tblOrderItem><OrderItemID>5</OrderItemID><Price>99</Price><DeliveredQuantity>3</DeliveredQuantity></tblOrderItem>"
                + "<tblAssignmentProduct><AssignmentProductID>34</AssignmentProductID><AssignmentID>22</AssignmentID><OrderItemID>5</OrderItemID><RegDate>2026-12-01T00:00:00</RegDate><UpdateInfoExt>2</UpdateInfoExt></tblAssignmentProduct>", settings))
            {
                var run = Run(host, settings, 50310);
                Assert.Contains("50310: Error download order product 34 ERROR: Error on download purchace order product. Failed get 'Diverse' product from UNI. It is mandatory, when orderline is created via purchase order. AssignmentProductID: 34", run.Messages);
                Assert.Empty(run.Staged.Rows);
                Assert.Equal(2, Flag(host, "tblAssignmentProduct", 34));
            }
        }

        // ---------------------------------------------------------------- confirm synchronization (50550)

        [Fact]
        public void ConfirmSynchronization_writes_the_counts_and_employees_from_speedycraft_to_the_key_figures()
        {
            // Each GenericAnswer maps a SpeedyCraft query fragment to a result table: 3 hours and
            // 1 order line to resend, and the employee names.
            const string answers = "<GenericAnswer><GenericAnswerID>1</GenericAnswerID><Fragment>from tblAssignmentService where updateinfoext in (2,51,52)</Fragment><ResultTable>Hours</ResultTable></GenericAnswer>"
                + "<GenericAnswer><GenericAnswerID>2</GenericAnswerID><Fragment>from tblAssignmentProduct where updateinfoext in (2,51,52)</Fragment><ResultTable>Lines</ResultTable></GenericAnswer>"
                + "<GenericAnswer><GenericAnswerID>3</GenericAnswerID><Fragment>as EmployeeName from tblEmployee</Fragment><ResultTable>Employees</ResultTable></GenericAnswer>"
                + "<Hours><it>3</it></Hours><Lines><it>1</it></Lines>";
            // Two employees are given, one with an apostrophe, to check quoting in the SQL written
            // to Uni.
            using (var host = Host(answers + "<Employees><EmployeeName>Kari</EmployeeName></Employees><Employees><EmployeeName>O'Brien</EmployeeName></Employees>", TestHost.Settings()))
            {
                var run = Run(host, TestHost.Settings(), 50550);
                Assert.Equal(SyncHandlerStatus.Ok, run.Results[1].Status);
                // The message joins the names with a comma and keeps the apostrophe unchanged.
                Assert.Contains("50550: Employees that must resyncronize PDA's: Kari,O'Brien", run.Messages);
                // The counts 3 and 1 come from the Hours and Lines answers and are stored as
                // strings under their keys.
                Assert.Contains(host.Uni.StatementLog, l => l.Contains("values ('SC_Hours_NotSynced','3','2')"));
                Assert.Contains(host.Uni.StatementLog, l => l.Contains("values ('SC_OrderLines_NotSynced','1','2')"));
                // The apostrophe is doubled inside the SQL literal, giving O''Brien.
                Assert.Contains(host.Uni.StatementLog, l => l.Contains("set SValue = 'Kari,O''Brien'"));
                Assert.Contains(host.Uni.StatementLog, l => l.Contains("SKey = 'SC_Amounts_LastUpdated'"));
            }
            // No employee has rows to resend: the dashboard says so.
            using (var host = Host(answers, TestHost.Settings()))
            {
                Run(host, TestHost.Settings(), 50550);
                // The stored value is 'none.', the dot included.
                Assert.Contains(host.Uni.StatementLog, l => l.Contains("values ('SC_ResynchronizePDAEmployeeList','none.','2')"));
            }
        }
    }
}
