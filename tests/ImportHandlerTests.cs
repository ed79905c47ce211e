/*
 * Runs the 002 import handlers end to end against TestHost's Uni connection, which answers queries
 * by registered text fragments and logs every statement it runs. Each test builds a host from a
 * SpeedyCraft store XML and optional settings. It stages model rows with Stage, runs the
 * DataImporter for one handler ref with Run, and then checks the row statuses and errors, the
 * statement log, and the store tables the handler wrote back. Stage has to come before Run,
 * because the fetch reads the Import_Data answer table that Stage appends to. The static
 * constructor fills DataImporter.Handlers once for the class, so every Run can find its handler by
 * ref.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fennotor.Import.Data;
using Fennotor.Import.SpeedyCraft;
using Fennotor.Import.SpeedyCraft.Model;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// The 002 import handlers as the platform runs them: a row staged in t..Import_Data, fetched by
    /// the DataImporter and handed to the handler registered for its Import_HandlerRef.
    /// </summary>
    public class ImportHandlerTests
    {
        /// <summary>The platform's handler table, as the example host fills it (refs 1..8 as the producers stage them; 9 = the web-store order).</summary>
        static ImportHandlerTests()
        {
            DataImporter.Handlers[1] = typeof(ImportOrderHandler);
            // This handler type is looked up by its full name in the assembly that holds
            // ImportCustomerHandler, not taken with typeof. The true argument makes GetType throw
            // when the name is absent, which fails the type initializer and with it every test in
            // this class.
            DataImporter.Handlers[2] = typeof(ImportCustomerHandler).Assembly.GetType("Fennotor.Import.SpeedyCraft.ImportOrderProductHandler", true);
            DataImporter.Handlers[3] = typeof(ImportCustomerHandler);
            DataImporter.Handlers[4] = typeof(ExportUniDocumentHandler);
            DataImporter.Handlers[5] = typeof(DownloadSCAttachmentHandler);
            DataImporter.Handlers[6] = typeof(DownloadSCSchemaHandler);
            DataImporter.Handlers[7] = typeof(LocalFileUploadToSCHandler);
            DataImporter.Handlers[8] = typeof(ImportOrderNoteHandler);
            DataImporter.Handlers[9] = typeof(ImportOrderObject);
        }

        /// <summary>
        /// These are Name:Type pairs for the Import_Data answer table. Their order must match the
        /// order of the values Stage passes to Rows.Add: ID, source, handler, description, external
        /// ID, internal ID, serialized data, status.
        /// </summary>
        private const string Columns = "ID:Int32, Import_SourceRef:Int32, Import_HandlerRef:Int32, Description:String, ExternalID:String, InternalID:String, Data:String, Status:Int32";

        /// <summary>
        /// With no settings argument the host gets TestHost.Settings(). The ConnectionInfo query
        /// answers one row carrying the settings XML in column it, and the Import_Data fetch
        /// answers a table that starts empty and grows with each Stage call.
        /// </summary>
        private static TestHost Host(string store, string settings = null)
        {
            var host = new TestHost(store);
            host.Uni.AddAnswer("ConnectionInfo from t..SyncSettings", TestHost.Rows("it:String", new object[] { settings ?? TestHost.Settings() }));
            host.Uni.AddAnswer("FROM t..Import_Data", TestHost.Rows(Columns));
            return host;
        }

        /// <summary>
        /// The extra elements are put just before the closing ConnectionInfo tag, so they become
        /// the last children of the default settings. If the default settings had no such tag,
        /// Replace would change nothing and the extra flags would be silently dropped.
        /// </summary>
        private static string Settings(string extra) => TestHost.Settings().Replace("</ConnectionInfo>", extra + "</ConnectionInfo>");

        /// <summary>Stages the model as the producers do, and gives the row to the Uni stand-in's answer for the fetch.</summary>
        private static void Stage(TestHost host, int handlerRef, string externalId, object model, string internalId = null)
        {
            // Import_SourceRef 1 matches the "Import_SourceRef = 1" filter in Run; without it, Run
            // would fetch none of the staged rows.
            var item = new Fennotor.Import.SpeedyCraft.ImportDataItem { Connection = host.Uni, Import_SourceRef = 1, ImportAgentRef = 800, Import_HandlerRef = handlerRef, Description = "test", ExternalID = externalId };
            // The item's m_error is the assertion message, so a failed staging shows the
            // producer's own reason.
            Assert.True(item.AddToImportData(model), item.m_error);
            // This picks the answer whose Fragment is exactly the text Host registered. It throws
            // when the host was not built through Host.
            DataTable rows = host.Uni.Answers.First(a => a.Fragment == "FROM t..Import_Data").Rows;
            // The ID is the current row count plus one, so the first staged row gets 1 and the
            // second gets 2. Status 0 is the value each staged row starts with, and the Data
            // column holds the same serialization that the producer stored.
            rows.Rows.Add(rows.Rows.Count + 1, 1, handlerRef, "test", externalId, internalId, StringsSerializationMethods.SerializeToString(model), 0);
        }

        /// <summary>
        /// Results are collected in the order RowImported fires. The tests index rows[0] and
        /// rows[1] on the assumption that this is the order in which the rows were staged.
        /// </summary>
        private static List<ImportDataRowEventArgs> Run(TestHost host, int handlerRef)
        {
            var results = new List<ImportDataRowEventArgs>();
            // The two filters narrow the fetch to source 1 and the one handler ref under test, so
            // rows staged for other refs are never imported.
            var importer = new DataImporter { Connection = host.Uni, AdditionalFilter = new List<string> { "Import_SourceRef = 1", "Import_HandlerRef = " + handlerRef } };
            importer.RowImported += (s, e) => results.Add(e);
            // FetchData loads the staged rows, and Import then hands each of them to its handler;
            // calling them the other way round would import nothing.
            importer.FetchData();
            importer.Import();
            return results;
        }

        /// <summary>
        /// The statements are joined with newlines, so a single Contains check can match text from
        /// any logged statement.
        /// </summary>
        private static string Log(TestHost host) => string.Join("\n", host.Uni.StatementLog);

        [Fact]
        public void ImportCustomer_creates_uni_customers_and_writes_the_number_back_to_speedycraft()
        {
            // Customer 11 already has an external ID and customer 12 has an empty one. The final
            // assertion shows that both end up with the new Uni numbers.
            using (var host = Host("<tblCustomer><CustomerID>11</CustomerID><CustomerIDExt>SC11</CustomerIDExt></tblCustomer>"
                + "<tblCustomer><CustomerID>12</CustomerID><CustomerIDExt></CustomerIDExt></tblCustomer>"))
            {
                Stage(host, 3, "11", new CustomerModel { Name = "Fjellbygg AS", MVANr = "987654321", AddressObject = new AddressModel { Address = "Storgata 1", Postal_code = "0155", City = "Oslo" }, Email = new EmailModel { mailadr = "post@fjellbygg.no" } });
                Stage(host, 3, "12", new CustomerModel { Name = "Per Hansen", PhoneObject = new PhoneModel { Phone = "22334455" }, ContactObject = new ContactModel { Name = "Per" } });

                // No DEBITOR count answer is registered and neither model sets Kontonr, so both
                // rows go down the path that creates a new customer.
                var rows = Run(host, 3);

                Assert.All(rows, r => Assert.Equal((short)ImportStatus.Imported, r.Status));
                string log = Log(host);
                // Only Kontonr, Name and mvanr appear in the header insert. The email and phone
                // checks below show that those details are written in other statements.
                Assert.Contains("INSERT INTO c..DEBITOR (Kontonr, Name, mvanr) VALUES", log);
                Assert.Contains("Fjellbygg AS", log);
                Assert.Contains("post@fjellbygg.no", log);
                Assert.Contains("22334455", log);
                Assert.Contains("INSERT INTO t..SpeedyCraftRegistryHistory", log);
                DataTable customers = host.Store().Tables["tblCustomer"];
                // The store rows keep their document order, so the first InternalID lands on
                // customer 11 and the second on customer 12. Customer 11's earlier value is
                // overwritten.
                Assert.Equal(new[] { rows[0].InternalID, rows[1].InternalID }, customers.Rows.Cast<DataRow>().Select(r => (string)r["CustomerIDExt"]));
            }
        }

        [Fact]
        public void ImportCustomer_with_an_unknown_account_number_fails_validation()
        {
            using (var host = Host(""))
            {
                // Kontonr 777 is set, but no count answer is registered for it, so validation
                // rejects the row before any DEBITOR statement runs. The error is trimmed because
                // the handler's message can carry surrounding whitespace.
                Stage(host, 3, "11", new CustomerModel { Kontonr = 777, Name = "X" });
                var row = Run(host, 3).Single();
                Assert.Equal((short)ImportStatus.Failed, row.Status);
                Assert.Equal("Customer with ID: 777 not exist in Uni!", row.Error.Trim());
                Assert.DoesNotContain("c..DEBITOR", Log(host));
            }
        }

        [Fact]
        public void ImportCustomer_that_cannot_be_linked_in_speedycraft_leaves_no_customer_in_uni()
        {
            using (var host = Host(""))
            {
                // Here the store is empty, so the customer is created in Uni but cannot be found
                // in SpeedyCraft afterwards.
                Stage(host, 3, "11", new CustomerModel { Name = "Fjellbygg AS", AddressObject = new AddressModel { Address = "Storgata 1" } });
                var row = Run(host, 3).Single();
                Assert.Equal("Failed to open speedycraft customer: 11", row.Error);
                // The header and details are rolled back, so a retry does not make a second customer.
                Assert.Equal(new[] { "Transaction: BEGIN TRANSACTION", "Transaction: ROLLBACK" }, host.Uni.StatementLog.Where(s => s.StartsWith("Transaction")));
            }
        }

        [Fact]
        public void ImportOrder_creates_project_and_order_and_links_the_assignment()
        {
            using (var host = Host("<tblAssignment><AssignmentID>21</AssignmentID><AssignmentIDExt></AssignmentIDExt></tblAssignment>"
                + "<tblAssignment><AssignmentID>22</AssignmentID><AssignmentIDExt></AssignmentIDExt></tblAssignment>"))
            {
                // A count of 1 for account 20001 makes the customer check pass for both orders.
                host.Uni.AddAnswer("select count(0) from c..DEBITOR where Kontonr = 20001", TestHost.Rows("it:Int32", new object[] { 1 }));
                Stage(host, 1, "21", new OrderModel { kundenr = 20001, kommentarer = "Bytte varmtvannsbereder", Ordredato = new DateTime(2026, 12, 1), IsMainOrderInSpeedy = true, EmployeeInCharge = 7 });
                // SkipProjectOnOrderImport keeps this order from creating a project, so exactly
                // one OrderContract insert is expected, and it comes from the first order.
                Stage(host, 1, "22", new OrderModel { kundenr = 20001, kommentarer = "Service", SkipProjectOnOrderImport = true });

                var rows = Run(host, 1);

                Assert.All(rows, r => Assert.Equal((short)ImportStatus.Imported, r.Status));
                string log = Log(host);
                Assert.Single(host.Uni.StatementLog.Where(s => s.Contains("INSERT INTO c..OrderContract")));
                Assert.Contains("Bytte varmtvannsbereder", log);
                // The order date shows up in the log in day.month.year form with dots.
                Assert.Contains("01.12.2026", log);
                Assert.Contains("t..OrderLink", log);
                Assert.Contains("t..sc_Participants", log);
                Assert.Contains("INSERT INTO t..Reporting_SC_Order", log);
                DataTable assignments = host.Store().Tables["tblAssignment"];
                // Each assignment's external ID becomes the InternalID of its row, which is the
                // Uni order number.
                Assert.Equal(new[] { rows[0].InternalID, rows[1].InternalID }, assignments.Rows.Cast<DataRow>().Select(r => (string)r["AssignmentIDExt"]));
            }
        }

        [Fact]
        public void ImportOrder_keeps_the_status_the_order_brings()
        {
            using (var host = Host("<tblAssignment><AssignmentID>21</AssignmentID></tblAssignment>"))
            {
                host.Uni.AddAnswer("select count(0) from c..DEBITOR where Kontonr = 20001", TestHost.Rows("it:Int32", new object[] { 1 }));
                Stage(host, 1, "21", new OrderModel { kundenr = 20001, kommentarer = "Klar til fakturering", status = 12, SkipProjectOnOrderImport = true });
                var row = Run(host, 1).Single();
                Assert.Equal((short)ImportStatus.Imported, row.Status);
                // The logged update uses the row's InternalID as Ordrenr. This shows that
                // InternalID is the Uni order number and that status 12 is written without change.
                Assert.Contains("US.db.Execute: update c..ORDRE set Status=12 where Ordrenr=" + row.InternalID, host.Uni.StatementLog);
            }
        }

        [Fact]
        public void ImportOrder_for_a_customer_not_in_uni_fails_without_saving()
        {
            using (var host = Host(""))
            {
                // Customer 99 has no count answer, so validation fails and no ORDRE statement is
                // ever logged.
                Stage(host, 1, "21", new OrderModel { kundenr = 99 });
                var row = Run(host, 1).Single();
                Assert.Equal("Customer with ID: 99 not exist in Uni!", row.Error.Trim());
                Assert.DoesNotContain("c..ORDRE", Log(host));
            }
        }

        [Fact]
        public void ImportOrder_project_close_date_and_end_date_go_to_one_column()
        {
            // Both flags are set, so the end date and the project close date each want to set the
            // project's finish date.
            using (var host = Host("<tblAssignment><AssignmentID>21</AssignmentID></tblAssignment>",
                Settings("<UpdateProjectStartEndDateOnImport>true</UpdateProjectStartEndDateOnImport><EnableSetProjectCloseDateFromOrderCloseDateInSpeedycraft>true</EnableSetProjectCloseDateFromOrderCloseDateInSpeedycraft>")))
            {
                host.Uni.AddAnswer("select count(0) from c..DEBITOR where Kontonr = 20001", TestHost.Rows("it:Int32", new object[] { 1 }));
                // EndDateTime and ProjectFinishDate differ, and only the ProjectFinishDate value
                // is expected in the contract statement.
                Stage(host, 1, "21", new OrderModel { ordrenr = 5001, dim1 = 5001, kundenr = 20001, kommentarer = "Prosjekt", IsMainOrderInSpeedy = true, EndDateTime = new DateTime(2026, 12, 20), ProjectFinishDate = new DateTime(2026, 12, 31) });

                Assert.Equal((short)ImportStatus.Imported, Run(host, 1).Single().Status);
                string contract = host.Uni.StatementLog.Single(s => s.Contains("c..OrderContract"));
                // The case-insensitive count of "FinishDate =" must be exactly one, so the column
                // is assigned once and not once for each flag.
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(contract, "FinishDate =", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Cast<object>());
                Assert.Contains("2026-12-31", contract);
            }
        }

        [Fact]
        public void ImportOrderProduct_adds_order_lines_and_links_the_assignment_products()
        {
            using (var host = Host("<tblAssignmentProduct><AssignmentProductID>31</AssignmentProductID><AssignmentProductIDExt></AssignmentProductIDExt></tblAssignmentProduct>"
                + "<tblAssignmentProduct><AssignmentProductID>32</AssignmentProductID><AssignmentProductIDExt>17</AssignmentProductIDExt></tblAssignmentProduct>"))
            {
                // These answers make product and stock 1 exist, put the Ordre_Tracking series at
                // 900, and report that each tracking ID is already present in varelnordre.
                host.Uni.AddAnswer("from c..VARER where varenr", TestHost.Rows("it:Int32", new object[] { 1 }));
                host.Uni.AddAnswer("from c..Lager where ID = 1", TestHost.Rows("it:Int32", new object[] { 1 }));
                host.Uni.AddAnswer("Neste FROM c..[NrSerie] where Navn = 'Ordre_Tracking'", TestHost.Rows("it:Int32", new object[] { 900 }));
                host.Uni.AddAnswer("count(0) as it from c..varelnordre where trackingid", TestHost.Rows("it:Int32", new object[] { 1 }));
                Stage(host, 2, "31", new OrderProductModel { ordrenr = 5001, varenr = "RØR-15", varetekst = "Kobberrør 15 mm", antall = 4, pris = 120, lager = 1 });
                // This line has no lager, so it takes the path that does not query stock.
                Stage(host, 2, "32", new OrderProductModel { ordrenr = 5001, varenr = "ARB", varetekst = "Arbeid", antall = 2.5, pris = 650 });

                var rows = Run(host, 2);

                Assert.All(rows, r => Assert.Equal((short)ImportStatus.Imported, r.Status));
                string log = Log(host);
                // Both rows add an order line, including row 32, which is already linked in
                // SpeedyCraft.
                Assert.Equal(2, host.Uni.StatementLog.Count(s => s.Contains("INSERT INTO c..VARELNORDRE")));
                Assert.Contains("Kobberrør 15 mm", log);
                Assert.Contains("RØR-15", log);
                DataTable lines = host.Store().Tables["tblAssignmentProduct"];
                // The already linked line keeps its tracking id.
                Assert.Equal(new[] { rows[0].InternalID, "17" }, lines.Rows.Cast<DataRow>().Select(r => (string)r["AssignmentProductIDExt"]));
            }
        }

        [Fact]
        public void ImportOrderProduct_checks_order_product_and_the_tracking_series()
        {
            // Assignment product 31 already holds tracking ID 950. A GenericAnswer entry in the
            // store maps the fragment "as MAXID" to a MaxId table with 950.
            using (var host = Host("<tblAssignmentProduct><AssignmentProductID>31</AssignmentProductID><AssignmentProductIDExt>950</AssignmentProductIDExt></tblAssignmentProduct>"
                + "<GenericAnswer><GenericAnswerID>1</GenericAnswerID><Fragment>as MAXID</Fragment><ResultTable>MaxId</ResultTable></GenericAnswer><MaxId><MAXID>950</MAXID></MaxId>"))
            {
                // This model has no ordrenr and an unknown varenr. Both messages show up in the
                // one Error, because validation collects every problem before it fails.
                Stage(host, 2, "31", new OrderProductModel { varenr = "FINNES-IKKE" });
                var row = Run(host, 2).Single();
                Assert.Contains("OrdreNr is missing!", row.Error);
                Assert.Contains("Product with ID: FINNES-IKKE not exist in Uni!", row.Error);

                // SpeedyCraft already holds tracking id 950 while Uni's series is at 900: pushing the
                // series needs the uniSync COM object (ProgID), which Mono can't create.
                host.Uni.AddAnswer("from c..VARER where varenr", TestHost.Rows("it:Int32", new object[] { 1 }));
                host.Uni.AddAnswer("Neste FROM c..[NrSerie] where Navn = 'Ordre_Tracking'", TestHost.Rows("it:Int32", new object[] { 900 }));
                // Clearing the staged rows leaves only the next Stage call for the fetch, which
                // keeps Single valid on the second run.
                host.Uni.Answers.First(a => a.Fragment == "FROM t..Import_Data").Rows.Clear();
                // With ordrenr set and the product answered, validation passes. The failure then
                // comes from the tracking series step, before any order line is written.
                Stage(host, 2, "31", new OrderProductModel { ordrenr = 5001, varenr = "RØR-15" });
                row = Run(host, 2).Single();
                Assert.Equal((short)ImportStatus.Failed, row.Status);
                Assert.DoesNotContain("c..VARELNORDRE", Log(host));
            }
        }

        [Fact]
        public void ImportOrderNote_inserts_new_notes_and_updates_known_ones()
        {
            using (var host = Host("<tblAssignmentNote><AssignmentNoteID>41</AssignmentNoteID><AssignmentNoteIDExt></AssignmentNoteIDExt></tblAssignmentNote>"))
            {
                // A note with no ID becomes an insert. FK_ID 5001 is the order it hangs on.
                Stage(host, 8, "41", new OrderNoteModel { FK_ID = 5001, FK_Type = "ordre.ordrenr", Title = "SC", Message = "Kunden er ikke hjemme før 12", Dato = new DateTime(2026, 12, 2) });
                // A note already in Uni: the producer sets its ID, not the row's InternalID.
                Stage(host, 8, "42", new OrderNoteModel { ID = 42, FK_ID = 5001, Title = "SC", Message = "Nøkkel i postkassen" });

                var rows = Run(host, 8);

                Assert.All(rows, r => Assert.Equal((short)ImportStatus.Imported, r.Status));
                Assert.Contains("INSERT INTO c..Notes", Log(host));
                // The known note is updated by its ID, 42, with the new message, through the
                // Dapper path.
                Assert.Contains(host.Uni.StatementLog, s => s.StartsWith("Dapper Execute: UPDATE c..Notes") && s.Contains("@ID=42") && s.Contains("Nøkkel i postkassen"));
                Assert.Equal("42", rows[1].InternalID);
                // One registry history statement is logged for each imported note.
                Assert.Equal(2, host.Uni.StatementLog.Count(s => s.Contains("t..SpeedyCraftRegistryHistory")));
                DataRow note = host.Store().Tables["tblAssignmentNote"].Rows[0];
                Assert.Equal(rows[0].InternalID, note["AssignmentNoteIDExt"]);
                // Store note 41 gets the new InternalID in both its Ext and its Text columns.
                Assert.Equal(rows[0].InternalID, note["AssignmentNoteIDText"]);
            }
        }

        [Fact]
        public void ImportOrderNote_without_order_number_fails()
        {
            using (var host = Host(""))
            {
                // FK_ID is not set, which is why the error reads "OrdreNr is missing!".
                Stage(host, 8, "41", new OrderNoteModel { Message = "x" });
                Assert.Equal("OrdreNr is missing!", Run(host, 8).Single().Error.Trim());
            }
        }

        [Theory]
        [InlineData(5)]
        [InlineData(6)]
        public void DownloadSC_handlers_stop_at_the_temp_folder(int handlerRef)
        {
            // The folder does not exist, so the handler stops before it does any download work.
            using (var host = Host("", Settings("<TemporaryImportFileFolder>/finnes/ikke</TemporaryImportFileFolder>")))
            {
                Stage(host, handlerRef, "51", handlerRef == 5 ? (object)new SCAttachmentModel { DocID = 51 } : new SCSchemaModel { DocID = 51 });
                var row = Run(host, handlerRef).Single();
                Assert.Equal((short)ImportStatus.Failed, row.Status);
                // The handler appends a backslash to the configured folder, so "/finnes/ikke"
                // turns up in the error as "/finnes/ikke\".
                Assert.Equal(@"Temporary directory not exist: /finnes/ikke\", row.Error);
            }
            // With the system temp folder the write-permission check reads Windows ACLs, which Mono
            // does not support, so the handler stops there.
            using (var host = Host(""))
            {
                Stage(host, handlerRef, "51", handlerRef == 5 ? (object)new SCAttachmentModel { DocID = 51 } : new SCSchemaModel { DocID = 51 });
                Assert.StartsWith("Temporary directory do not have permissions to write!", Run(host, handlerRef).Single().Error);
            }
        }

        [Fact]
        public void ImportOrderObject_creates_the_web_store_order_and_links_it_in_speedycraft()
        {
            using (var host = Host("<tblEAWebStoreOrder><OrderID>61</OrderID></tblEAWebStoreOrder>"))
            {
                host.Uni.AddAnswer("select count(0) from c..DEBITOR where Kontonr = 30001", TestHost.Rows("it:Int32", new object[] { 1 }));
                // The ACCITEM answer supplies product group 10, sales group 20 and cost price
                // 55.00, all of which show up in the USPSTANDARD call.
                host.Uni.AddAnswer("FROM ACCITEM WHERE NUMM", TestHost.Rows("PRODGROUP:String, SALESGROUP:String, COSTPRICE:String", new object[] { "10", "20", "55.00" }));
                Stage(host, 9, "61", new WebStoreModel.OrderModel
                {
                    Kontonr = 30001, Name = "Kari Nordmann", Address = "Lia 3", Postal_code = "3800", City = "Bø", OrderDate = new DateTime(2026, 12, 3),
                    Lines = { new WebStoreModel.OrderLine { LineNo = 10, ItemVariantCode = "VV-200", Description = "Varmtvannsbereder", Quantity = "1.00", NetwithoutVat = "8990.00", Price = new WebStoreModel.LinePrice { Price = "8990.00" } } }
                });
                // A shop order that SpeedyCraft doesn't have is rolled back.
                Stage(host, 9, "63", new WebStoreModel.OrderModel { Kontonr = 30001, Name = "Kari Nordmann" });

                var rows = Run(host, 9);

                Assert.Equal((short)ImportStatus.Imported, rows[0].Status);
                Assert.Equal("Failed to open speedycraft EAWebStoreOrder: 63", rows[1].Error);
                // The last transaction statement is the rollback of order 63, which comes after
                // order 61 has been committed.
                Assert.Equal("Transaction: ROLLBACK", host.Uni.StatementLog.Last(s => s.StartsWith("Transaction")));
                string log = Log(host);
                Assert.Contains("Kari Nordmann", log);
                // Product group 10 and sales group 20 are separate fields.
                Assert.Contains("EXEC USPSTANDARD 'SPEEDYCRAFT','1',VV-200^1.00^30001,N^0^10^20^^^^^55.00", log);
                Assert.Contains("VV-200", log);
                // When it succeeds, the handler writes a non-empty Spostr back to store order 61.
                Assert.NotEqual("", (string)host.Store().Tables["tblEAWebStoreOrder"].Rows[0]["Spostr"]);
            }
        }

        [Fact]
        public void ImportOrderObject_rolls_back_an_order_with_a_line_it_cannot_save()
        {
            using (var host = Host("<tblEAWebStoreOrder><OrderID>61</OrderID></tblEAWebStoreOrder><tblEAWebStoreOrder><OrderID>62</OrderID></tblEAWebStoreOrder>"))
            {
                host.Uni.AddAnswer("select count(0) from c..DEBITOR where Kontonr = 30001", TestHost.Rows("it:Int32", new object[] { 1 }));
                // An item that ACCITEM doesn't have, and an empty line (no text, no item).
                Stage(host, 9, "61", new WebStoreModel.OrderModel { Kontonr = 30001, Name = "Kari Nordmann", Lines = { new WebStoreModel.OrderLine { LineNo = 10, ItemVariantCode = "UKJENT", Quantity = "1.00", NetwithoutVat = "100.00" } } });
                Stage(host, 9, "62", new WebStoreModel.OrderModel { Kontonr = 30001, Name = "Kari Nordmann", Lines = { new WebStoreModel.OrderLine { LineNo = 20, Quantity = "0" } } });

                var rows = Run(host, 9);

                Assert.All(rows, r => Assert.Equal((short)ImportStatus.Failed, r.Status));
                // Substring(13) strips the "Transaction: " prefix. Each failed order gets its own
                // BEGIN and ROLLBACK pair, so the first order's failure does not stop the second
                // from running.
                Assert.Equal(new[] { "BEGIN TRANSACTION", "ROLLBACK", "BEGIN TRANSACTION", "ROLLBACK" }, host.Uni.StatementLog.Where(s => s.StartsWith("Transaction")).Select(s => s.Substring(13)));
            }
        }

        [Fact]
        public void ImportOrderObject_creates_an_unknown_customer_from_the_order()
        {
            // The store knows customer 30002, but no DEBITOR count answer is registered for it, so
            // the order handler treats it as a new Uni customer.
            using (var host = Host("<tblCustomer><CustomerID>30002</CustomerID></tblCustomer><tblEAWebStoreOrder><OrderID>62</OrderID></tblEAWebStoreOrder>"))
            {
                Stage(host, 9, "62", new WebStoreModel.OrderModel { Kontonr = 30002, Name = "Ola Nordmann", City = "Bø", Email = "ola@example.no" });

                var row = Run(host, 9).Single();

                // The customer handler gets the order's customer fields, not the order itself.
                Assert.Contains("INSERT INTO c..DEBITOR (Kontonr, Name) VALUES", Log(host));
                Assert.Contains("Ola Nordmann", Log(host));
                Assert.Contains("ola@example.no", Log(host));
                Assert.Equal((short)ImportStatus.Imported, row.Status);
            }
        }

        [Fact]
        public void ImportOrderObject_with_only_existing_customers_fails_for_an_unknown_account()
        {
            // OnlyExistingCustomers makes an unknown account a failure, where it would otherwise
            // cause a customer to be created.
            using (var host = Host("<tblEAWebStoreOrder><OrderID>62</OrderID></tblEAWebStoreOrder>", Settings("<OnlyExistingCustomers>true</OnlyExistingCustomers>")))
            {
                Stage(host, 9, "62", new WebStoreModel.OrderModel { Kontonr = 30002, Name = "Ola Nordmann" });
                var row = Run(host, 9).Single();
                Assert.Equal((short)ImportStatus.Failed, row.Status);
                Assert.Equal("Could not create/update customer in Uni!", row.Error);
                Assert.DoesNotContain("c..ORDRE", Log(host));
            }
        }
    }
}
