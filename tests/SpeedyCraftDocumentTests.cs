/*
 * Runs the document side of the SpeedyCraft sync end to end. Each test builds a TestHost from
 * SpeedyCraft table XML, registers answers for Uni queries on host.Uni before calling Run, and
 * then checks three things: the messages, host.Uni.StatementLog, and the UpdateInfoExt flags left
 * in the SpeedyCraft tables. The static constructor puts the four 002 handler types at refs 4 to 7
 * of DataImporter.Handlers. Staged gives the Import* handlers rows carrying those same refs. Flag
 * reads one row's flag back by id, which is how a test tells a handled row from one left for a
 * later run.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Fennotor.Import.Data;
using Fennotor.Import.SpeedyCraft;
using Fennotor.Import.SpeedyCraft.Model;
using Fennotor.Sync;
using Xunit;
using static Enterprise.Tests.SpeedyCraftSyncTests;

namespace Enterprise.Tests
{
    /// <summary>
    /// SpeedyCraft -> Uni hours, forms and attachments, and the documents the order tab queues for
    /// SpeedyCraft, run through the real manager; staged rows go through the real 002 handler.
    /// </summary>
    public class SpeedyCraftDocumentTests
    {
        /// <summary>
        /// DataImporter.Handlers is static and shared by every test in the process.
        /// SpeedyCraftDownloadTests puts the same four types at refs 4 to 7, so the map agrees
        /// whichever static constructor runs first.
        /// </summary>
        static SpeedyCraftDocumentTests()
        {
            // Ref 4 handles the rows staged for type 50540 and ref 7 those for type 50541. Refs 6
            // and 5 serve 50543 and 50544, as the InlineData pairs below show.
            DataImporter.Handlers[4] = typeof(ExportUniDocumentHandler);
            DataImporter.Handlers[5] = typeof(DownloadSCAttachmentHandler);
            DataImporter.Handlers[6] = typeof(DownloadSCSchemaHandler);
            DataImporter.Handlers[7] = typeof(LocalFileUploadToSCHandler);
        }

        /// <summary>
        /// Order 1 carries the numeric accounting number 5001 and is the synchronized order. Order
        /// 2's AssignmentIDExt, SC2, is not a number, so the handlers treat it as not yet
        /// synchronized; that is what the 'Ordre 2 ... er ikke synkroniser' messages report.
        /// </summary>
        private const string Orders = "<tblAssignment><AssignmentID>1</AssignmentID><AssignmentIDExt>5001</AssignmentIDExt><AssignmentIDText>5001</AssignmentIDText></tblAssignment>"
            + "<tblAssignment><AssignmentID>2</AssignmentID><AssignmentIDExt>SC2</AssignmentIDExt></tblAssignment>";

        // An order whose accounting number is numeric but no Uni (int) order number.
        private const string BigOrder = "<tblAssignment><AssignmentID>3</AssignmentID><AssignmentIDExt>3000000000</AssignmentIDExt></tblAssignment>";

        /// <summary>
        /// Builds one hour of the given order with a fixed date, 7.5 hours and a comment.
        /// UpdateInfoExt gets the given flag. The ext defaults to empty, meaning no Uni transaction
        /// number is recorded on the hour yet.
        /// </summary>
        private static string Hour(int id, int order, int flag, string ext = "") =>
            "<tblAssignmentService><AssignmentServiceID>" + id + "</AssignmentServiceID><AssignmentServiceIDExt>" + ext + "</AssignmentServiceIDExt><AssignmentID>" + order
            + "</AssignmentID><ServiceDate>2026-12-10T00:00:00</ServiceDate><Quantity>7.5</Quantity><ServiceComment>Montering</ServiceComment><ShowRecord>true</ShowRecord><UpdateInfoExt>" + flag + "</UpdateInfoExt></tblAssignmentService>";

        /// <summary>
        /// Builds a quality form owned by the order through OwnerID. Every form has
        /// QualityControlID 1 and starts with flag 1, so a form whose flag drops to 0 was handled
        /// by the run.
        /// </summary>
        private static string Form(int id, int order) =>
            "<tblAssignmentQualityControl><AssignmentQualityControlID>" + id + "</AssignmentQualityControlID><OwnerID>" + order + "</OwnerID><QualityControlID>1</QualityControlID><SchemaType>0</SchemaType><UpdateInfoExt>1</UpdateInfoExt></tblAssignmentQualityControl>";

        /// <summary>An attachment of the order, or with a form id, of that quality form (OwnerType 3).</summary>
        private static string Attachment(int id, int order, int form = 0) =>
            "<tblAttachment><AttachmentID>" + id + "</AttachmentID><AssignmentID>" + order + "</AssignmentID><OwnerID>" + (form > 0 ? form : order) + "</OwnerID><OwnerType>" + (form > 0 ? 3 : 1) + "</OwnerType><FileName>bilde" + id
            + ".jpg</FileName><FileData>YmlsZGU=</FileData><IsOnServer>true</IsOnServer><UpdateInfoExt>1</UpdateInfoExt></tblAttachment>";

        /// <summary>
        /// Single throws if the id is missing or repeated, so a wrong fixture fails the test
        /// instead of reading another row's flag.
        /// </summary>
        private static int Flag(TestHost host, string table, string idColumn, int id) =>
            Convert.ToInt32(Rows(host, table).Single(r => Convert.ToInt32(r[idColumn]) == id)["UpdateInfoExt"]);

        /// <summary>Gives the Uni stand-in the staged rows as t..Import_Data holds them (source 0, the host's).</summary>
        private static void Staged(TestHost host, params (int HandlerRef, string ExternalId, object Model)[] rows)
        {
            // Has the same column layout as t..Import_Data, so the import handlers read these rows
            // as if the database had returned them.
            var table = TestHost.Rows("ID:Int32, Import_SourceRef:Int32, Import_HandlerRef:Int32, Description:String, ExternalID:String, InternalID:String, Data:String, Status:Int32");
            // ID is the row count plus one, so rows get 1, 2, … in the order passed. The UPDATE
            // asserts in the export tests end in @4=1 and @4=2 because of this. InternalID stays
            // null, Status is 0, and Data is the model serialized to a string.
            foreach (var r in rows)
                table.Rows.Add(table.Rows.Count + 1, 0, r.HandlerRef, "test", r.ExternalId, null, StringsSerializationMethods.SerializeToString(r.Model), 0);
            // Both answers go to the same host and are read during the run, so Staged has to be
            // called before Run.
            host.Uni.AddAnswer("ConnectionInfo from t..SyncSettings", TestHost.Rows("it:String", new object[] { TestHost.Settings() }));
            // host.Uni evaluates no SQL, so every query containing this fragment gets the whole
            // table, whatever its WHERE clause.
            host.Uni.AddAnswer("FROM t..Import_Data", table);
        }

        // ---------------------------------------------------------------- Hours (50330, 50343, 50347, 50245)

        [Fact]
        public void DownloadHours_skips_unsynced_orders_and_clears_hours_already_staged()
        {
            // Hours 11 and 13 belong to synced order 1 and hour 16 to unsynced order 2; all three
            // start with flag 2.
            using (var host = new TestHost(Orders + Hour(11, 1, 2) + Hour(13, 1, 2) + Hour(16, 2, 2)))
            {
                // Answering 1 for the lookup on ImportExternalID 13 marks hour 13 as already
                // staged, so the handler skips it and clears its flag.
                host.Uni.AddAnswer("ISNULL(ImportExternalID,0) = 13", TestHost.Rows("it:Int32", new object[] { 1 }));
                var run = Run(host, null, 50330);

                // The double space after 'Ordre 2' is part of the handler's message and must match
                // exactly.
                Assert.Contains(run.Messages, m => m == "50330: Ordre 2  er ikke synkroniser ennå. Nedlasting timer: 16 for import hoppet");
                Assert.Contains(run.Messages, m => m == "50330: Hour record already is imported, skipping it! AssignmentServiceID: 13");
                // Hour 11 keeps flag 2 because its staging rolled back, hour 13 drops to 0 as
                // already imported, and hour 16 keeps 2 because its order is unsynced.
                Assert.Equal(new[] { 2, 0, 2 }, new[] { 11, 13, 16 }.Select(id => Flag(host, "tblAssignmentService", "AssignmentServiceID", id)));
                // The new hour is staged inside a transaction; its fields go through GetCommand's sealed
                // SqlCommand, which has no server here, so the row is rolled back and the hour keeps its flag.
                Assert.Contains(host.Uni.StatementLog, s => s.StartsWith("GetSQLDefault: DECLARE @XID INT; INSERT INTO t..Import_TransMain(ImportAgentRef,AdmUserRef,RegDate) VALUES (800,"));
                Assert.Contains(host.Uni.StatementLog, s => s.StartsWith("GetCommand: UPDATE t..Import_TransMain SET EditDate = @_FEditDate, Status = @_FStatus, ImportExternalID = @_FImportExternalID, Date = @_FDate, Amount = @_FAmount, OrderRef"));
                // A ROLLBACK as the last logged statement shows nothing reached Uni after the
                // failed staging, not even a flag update for hour 11.
                Assert.Equal("Transaction: ROLLBACK", host.Uni.StatementLog.Last());
                // Only the prefix is compared, so the exception text after 'Error: ' can be
                // anything.
                Assert.Contains(run.Messages, m => m.StartsWith("50330: Timer 11 nedlastet for import feilet. Error: "));
            }
            // The GenericAnswer row makes any SpeedyCraft query containing 'as MAXID' return the
            // MaxId table, whose single row holds 950.
            using (var host = new TestHost(Orders + Hour(11, 1, 2)
                + "<GenericAnswer><GenericAnswerID>1</GenericAnswerID><Fragment>as MAXID</Fragment><ResultTable>MaxId</ResultTable></GenericAnswer><MaxId><MAXID>950</MAXID></MaxId>"))
            {
                // SpeedyCraft already holds hour id 950 while Uni's TransMain is at 900: Uni's id is raised to 950.
                host.Uni.AddAnswer("SELECT MAX(ID) FROM ty..TransMain", TestHost.Rows("it:Int32", new object[] { 900 }));
                // The run result is not kept, because only the statement log matters in this case.
                Run(host, null, 50330);
                // The statement is matched whole, so the INSERT must carry exactly ID 950 and no
                // other column.
                Assert.Contains("Execute: INSERT INTO ty..TransMain (ID) VALUES (950)", host.Uni.StatementLog);
            }
        }

        /// <summary>
        /// Covers three cases: waiting hours booked from t..Import_TransMain, a run refused because
        /// a newer year exists, and a run stopped by a failing status write.
        /// </summary>
        [Fact]
        public void ImportTransmain_books_the_waiting_hours_and_writes_their_transaction_back()
        {
            using (var host = new TestHost())
            {
                OpenYear(host);
                // Row 901 (status 0) and row 902 (status -1) are the ones to book. Row 880 has
                // status 1 and must be left alone, which the last assert checks.
                host.Uni.AddAnswer("SELECT ID, Status, Date", TestHost.Rows("ID:Int32, Status:Int32, Date:DateTime, Amount:Decimal, OrderRef:String, EmployeeRef:String, HourActivityRef:String, Remark:String",
                    new object[] { 901, 0, new DateTime(2026, 12, 10), 7.5m, "5001", "7", "10", "Montering" },
                    new object[] { 902, -1, new DateTime(2026, 12, 11), 2m, "5001", "8", "10", "Reise" },
                    new object[] { 880, 1, new DateTime(2026, 12, 1), 1m, "5001", "7", "10", "Ferdig" }));
                var run = Run(host, null, 50343);

                Assert.Contains("50343: Timer ikke importert: 2", run.Messages);
                Assert.Contains("50343: Antall importerte timer: 2", run.Messages);
                // booked keeps log order, so booked[0] is the first hour, 901, with 7.5 hours on
                // order 5001.
                var booked = host.Uni.StatementLog.Where(s => s.Contains("INSERT INTO ty..TransMain")).ToList();
                Assert.Equal(2, booked.Count);
                Assert.Contains("@Amount=7.5, @OrderRef=5001, @EmployeeRef=7, @HourActivityRef=10, @Remark=Montering", booked[0]);
                // Each booked row gets status 1 and its new TransMainRef written back through
                // Dapper. A count of exactly 2 matches the two booked rows.
                Assert.Equal(2, host.Uni.StatementLog.Count(s => s.StartsWith("Dapper Execute: UPDATE t..Import_TransMain SET Status = @Status, TransMainRef = @TransMainRef WHERE ID = @ID  [@Status=1, @TransMainRef=")));
                Assert.DoesNotContain(host.Uni.StatementLog, s => s.EndsWith("@ID=880]"));
            }
            using (var host = new TestHost())
            {
                // maxyear is one past the client's year, so the open year is not the newest and
                // the handler stops before reading any hours.
                host.Uni.AddAnswer("FROM uniadmin..adm_Client", TestHost.Rows("maxyear:Int32", new object[] { host.Uni.ClientYear + 1 }));
                var run = Run(host, null, 50343);
                Assert.Equal(SyncHandlerStatus.Failed, run.Results[1].Status);
                // Last() is used because the stop message comes after any messages the handler
                // logged earlier.
                Assert.StartsWith("50343: Handler har stoppet! Grunnet: Item deaktivert", run.Messages.Last());
            }
            using (var host = new TestHost())
            {
                // The import stops when a row's status can't be written back: the run is reported failed.
                OpenYear(host);
                // A single row, 901 with status 0, is enough to reach the status write-back.
                host.Uni.AddAnswer("SELECT ID, Status, Date", TestHost.Rows("ID:Int32, Status:Int32, Date:DateTime, Amount:Decimal", new object[] { 901, 0, new DateTime(2026, 12, 10), 7.5m }));
                // The third argument makes the status UPDATE fail with 'Tidsavbrudd'. The handler
                // turns that into a StatusDescription prefixed with the table and the row id 901.
                host.Uni.AddAnswer("UPDATE t..Import_TransMain SET Status", null, "Tidsavbrudd");
                var run = Run(host, null, 50343);
                Assert.Equal(SyncHandlerStatus.Failed, run.Results[1].Status);
                Assert.Equal("Import_TransMain 901: Tidsavbrudd", run.Results[1].StatusDescription);
            }
        }

        /// <summary>
        /// Types 50347 and 50245 are expected to give the same write-back, so one body checks both.
        /// </summary>
        [Theory]
        [InlineData(50347)]
        [InlineData(50245)]
        public void ConfirmHourDownload_writes_the_transaction_number_or_IGN_back_to_speedycraft(int type)
        {
            // Four hours of order 1, all with flag 0. Hours 14 and 17 have no ext, 15 has the
            // non-numeric ext SC15, and 18 already holds 5000.
            using (var host = new TestHost(Orders + Hour(14, 1, 0) + Hour(15, 1, 0, "SC15") + Hour(17, 1, 0) + Hour(18, 1, 0, "5000")))
            {
                // Hour 14 has TransMainRef 5101 in Import_TransMain, so 5101 is expected in both
                // its AssignmentServiceIDExt and its AssignmentServiceIDText.
                host.Uni.AddAnswer("ISNULL(TransMainRef,0) as it from t..Import_TransMain where ImportAgentRef=800 and ISNULL(ImportExternalID,0) = 14", TestHost.Rows("it:Int32", new object[] { 5101 }));
                // Hour 15 gets status -3, and its expected ext is IGN15, that is, IGN followed by
                // the hour id, instead of a transaction number.
                host.Uni.AddAnswer("CAST(ISNULL(Status,0) as INTEGER) as it from t..Import_TransMain where ImportAgentRef=800 and ISNULL(ImportExternalID,0) = 15", TestHost.Rows("it:Int32", new object[] { -3 }));
                var run = Run(host, null, type);

                // Keyed by AssignmentServiceID so each hour's ext can be read by id.
                var hours = Rows(host, "tblAssignmentService").ToDictionary(r => (int)r["AssignmentServiceID"]);
                // Hour 17 stays empty because no answer exists for it, and hour 18 keeps its
                // existing 5000.
                Assert.Equal(new[] { "5101", "IGN15", "", "5000" }, new[] { 14, 15, 17, 18 }.Select(id => hours[id]["AssignmentServiceIDExt"].ToString()));
                Assert.Equal("5101", hours[14]["AssignmentServiceIDText"]);
                // The hour not yet imported is left for a later run, with the handler's message.
                Assert.Contains(run.Messages, m => m.Contains("AssignmentServiceID:17 ERROR: Hour record is not imported to uni yet!"));
                // The registry history insert for 5101 is matched on its exact parameter tail,
                // which ends with an empty @4.
                Assert.Contains(host.Uni.StatementLog, s => s.Contains("INSERT INTO t..SpeedyCraftRegistryHistory") && s.EndsWith("[@1=5101, @2=11, @3=1, @4=]"));
            }
        }

        // ---------------------------------------------------------------- Forms and attachments (59373/50543, 59374/50544)

        [Fact]
        public void AutoDownloadSchema_queues_forms_of_synced_orders_and_keeps_the_others()
        {
            // Form 30 belongs to BigOrder, forms 31 and 32 to order 1, form 33 to unsynced order
            // 2, and form 34 to order 99, which has no row at all. The single tblQualityControl
            // row gives QualityControlID 1 its description.
            using (var host = new TestHost(Orders + BigOrder + "<tblQualityControl><QualityControlID>1</QualityControlID><QualityControlDescription>Sjekkliste</QualityControlDescription></tblQualityControl>"
                + Form(30, 3) + Form(31, 1) + Form(32, 1) + Form(33, 2) + Form(34, 99)))
            {
                var run = Run(host, With("AutomaticDownloadSpeedyCraftSchema"), null, 59373);

                // Each form queued for import is logged as one Execute INSERT into t..Import_Data,
                // and two are expected: forms 31 and 32.
                var staged = host.Uni.StatementLog.Where(s => s.StartsWith("Execute: INSERT INTO t..Import_Data")).ToList();
                Assert.Equal(2, staged.Count);
                // @3 is the handler ref of the staged row. 6 is the ref the static constructor
                // maps to DownloadSCSchemaHandler.
                Assert.All(staged, s => Assert.Contains("@3=6, @4=SpeedyCraft -> Uni Schema download (auto).", s));
                // Carriage returns are stripped so the indented model XML matches whatever newline
                // the serializer wrote. staged[1] is form 32, queued after 31.
                Assert.Contains("<DocID>32</DocID>\n  <OrderNr>5001</OrderNr>\n  <FileName>Ordre 5001</FileName>", staged[1].Replace("\r", ""));
                // Forms 31 and 32 drop to 0 once queued, while 30, 33 and 34 keep 1 for a later
                // run.
                Assert.Equal(new[] { 1, 0, 0, 1, 1 }, new[] { 30, 31, 32, 33, 34 }.Select(id => Flag(host, "tblAssignmentQualityControl", "AssignmentQualityControlID", id)));
                // An order number beyond int range is skipped like one not yet synchronized; the run goes on.
                Assert.Contains("59373: Ordre 3 er ikke synkroniser ennå. Nedlasting Vare Ln Ordre: 30 for import hoppet", run.Messages);
                // A form whose order is gone is reported and not queued under the previous form's order.
                Assert.Contains("59373: Error syncronizing order 99 skjema ERROR: Failed open order!", run.Messages);
            }
        }

        [Fact]
        public void AutoDownloadAttachment_queues_attachments_and_keeps_one_whose_order_is_gone()
        {
            // Attachments 41 and 45 belong to order 1, and 42 to form 31 of order 1. Attachment 43
            // belongs to BigOrder, 44 to missing order 99, and 46 to form 77, which does not
            // exist.
            using (var host = new TestHost(Orders + BigOrder + Form(31, 1) + Attachment(41, 1) + Attachment(42, 1, 31) + Attachment(43, 3) + Attachment(44, 99) + Attachment(45, 1) + Attachment(46, 1, 77)))
            {
                var run = Run(host, With("AutomaticDownloadSpeedyCraftAttachment"), null, 59374);

                var staged = host.Uni.StatementLog.Where(s => s.StartsWith("Execute: INSERT INTO t..Import_Data")).ToList();
                // Each staged INSERT is reduced to its @5 value, the external id. The sequence
                // must therefore be exactly 41, 42, 45, in that order; any other row shows up as
                // its full text and breaks the comparison.
                Assert.Equal(new[] { "@5=41", "@5=42", "@5=45" }, staged.Select(s => s.Contains("@5=41,") ? "@5=41" : s.Contains("@5=42,") ? "@5=42" : s.Contains("@5=45,") ? "@5=45" : s));
                // Form attachment 42 is also filed under 5001, reached through form 31's OwnerID.
                Assert.All(staged, s => Assert.Contains("<OrderNr>5001</OrderNr>", s));
                // The queued attachments 41, 42 and 45 drop to 0, and all the others keep 1.
                Assert.Equal(new[] { 0, 0, 1, 1, 0, 1 }, new[] { 41, 42, 43, 44, 45, 46 }.Select(id => Flag(host, "tblAttachment", "AttachmentID", id)));
                Assert.Contains("59374: Ordre 3 er ikke synkroniser ennå. Nedlasting vedlegg: 43 for import hoppet", run.Messages);
                Assert.Contains("59374: Error syncronizing order 99 vedlegg bilde44.jpg ERROR: Failed open order!", run.Messages);
                // An attachment of a form that is gone is not queued under the previous form's order.
                Assert.Contains("59374: Error syncronizing order  vedlegg bilde46.jpg ERROR:  Open AssignmentQualityControl failed! Failed open order!", run.Messages);
            }
        }

        /// <summary>
        /// Each pair ties an import type to the ref of the row it stages: 50543 with ref 6 for
        /// schemas, and 50544 with ref 5 for attachments.
        /// </summary>
        [Theory]
        [InlineData(50543, 6)]
        [InlineData(50544, 5)]
        public void ImportSchemaAndAttachment_stop_at_the_temp_folder_check(int type, int handlerRef)
        {
            using (var host = new TestHost(Orders))
            {
                OpenYear(host);
                // The model type follows the ref: ref 5 gets an SCAttachmentModel and ref 6 an
                // SCSchemaModel. Both point at form 31 of order 5001.
                Staged(host, (handlerRef, "31", handlerRef == 5 ? (object)new SCAttachmentModel { DocID = 31, OrderNr = 5001 } : new SCSchemaModel { DocID = 31, OrderNr = 5001 }));
                var run = Run(host, null, type);
                // The write-permission check reads Windows ACLs, which Mono does not support: the run
                // stops in its own message before the 002 handler gets the row.
                Assert.Equal(type + ": Temporary directory do not have permissions to write! Path: " + Path.GetTempPath(), run.Messages.Last());
                // The handler reports Success even though it stopped at the folder check, so only
                // the message shows the stop.
                Assert.Equal(SyncHandlerStatus.Success, run.Results[1].Status);
                // No UPDATE of t..Import_Data appears, so the staged row is left exactly as it
                // was.
                Assert.DoesNotContain(host.Uni.StatementLog, s => s.Contains("UPDATE t..Import_Data"));
            }
        }

        // ---------------------------------------------------------------- Attachments and quality documents, direct (50370, 50350)

        [Fact]
        public void DownloadAttachment_files_attachments_in_uni_and_skips_those_without_order()
        {
            // Same attachment set as the auto test, except that 43 belongs to unsynced order 2
            // instead of BigOrder.
            using (var host = new TestHost(Orders + Form(31, 1) + Attachment(41, 1) + Attachment(42, 1, 31) + Attachment(43, 2) + Attachment(44, 99) + Attachment(45, 1) + Attachment(46, 1, 77)))
            {
                var run = Run(host, null, 50370);

                // Each attachment filed in Uni is one INSERT into c..Dok, and three are expected:
                // 41, 42 and 45.
                var docs = host.Uni.StatementLog.Where(s => s.StartsWith("Execute: INSERT INTO c..Dok")).ToList();
                Assert.Equal(3, docs.Count);
                // In docs[0], attachment 41's file path is the temp folder plus its name and its
                // bytes go as @4. Order 5001 fills both @5 and @6.
                Assert.Contains("[@1=bilde41.jpg, @2= , @3=" + Path.GetTempPath() + "bilde41.jpg, @4=System.Byte[], @5=5001, @6=5001, @7=]", docs[0]);
                // Filed attachments drop to 0, while 43, 44 and 46 keep 1.
                Assert.Equal(new[] { 0, 0, 1, 1, 0, 1 }, new[] { 41, 42, 43, 44, 45, 46 }.Select(id => Flag(host, "tblAttachment", "AttachmentID", id)));
                Assert.Contains("50370: Error syncronizing order 99 vedlegg bilde44.jpg ERROR: Failed open order!", run.Messages);
                // An attachment of a form that is gone is not filed under the previous form's order.
                Assert.Contains("50370: Error syncronizing order  vedlegg bilde46.jpg ERROR:  Open AssignmentQualityControl failed! Failed open order!", run.Messages);
                // The file written to the temp folder no longer exists after the run, so the
                // handler removes what it wrote there.
                Assert.False(File.Exists(Path.GetTempPath() + "bilde41.jpg"));
            }
        }

        [Fact]
        public void DownloadQualityDocument_needs_speedycrafts_form_renderer()
        {
            // Form 31 belongs to synced order 1 and form 33 to unsynced order 2.
            using (var host = new TestHost(Orders + Form(31, 1) + Form(33, 2)))
            {
                var run = Run(host, null, 50350);
                // SCAssignmentDocument (SpeedyCraft's PDF renderer) is not here: the form keeps its flag.
                Assert.Contains(run.Messages, m => m.StartsWith("50350: Error syncronizing order 5001 skjema ") && m.EndsWith("ERROR: Failed. SCAssignmentDocument not installed!"));
                Assert.Contains("50350: Ordre 2 er ikke synkroniser ennå. Nedlasting skjema: 33 for import hoppet", run.Messages);
                // Neither form is cleared: 31 fails on the missing renderer and 33 is skipped.
                Assert.Equal(new[] { 1, 1 }, new[] { 31, 33 }.Select(id => Flag(host, "tblAssignmentQualityControl", "AssignmentQualityControlID", id)));
            }
        }

        // ---------------------------------------------------------------- Order-tab documents (50540, 50541)

        [Fact]
        public void ExportUniDocument_hands_the_queued_documents_to_the_export_handler()
        {
            using (var host = new TestHost(Orders))
            {
                OpenYear(host);
                // Uni documents 7 and 8, each with its own 'from c..Dok where ID=' answer, so each
                // staged row finds its file path.
                host.Uni.AddAnswer("from c..Dok where ID=7", TestHost.Rows("ID:Int32, FilePath:String, Description:String, FileName:String", new object[] { 7, @"C:\Dok\tilbud.pdf", "Tilbud", "tilbud.pdf" }));
                host.Uni.AddAnswer("from c..Dok where ID=8", TestHost.Rows("ID:Int32, FilePath:String, Description:String, FileName:String", new object[] { 8, @"C:\Dok\bilde.jpg", "Bilde", "bilde.jpg" }));
                // Row 1 asks for document 7 on order 5001. Row 2 asks for document 8 on order
                // 5999, for which SpeedyCraft has no order.
                Staged(host, (4, "7", new UniDocumentModel { DocID = 7, OrderNr = 5001, FileName = "tilbud.pdf", Description = "Tilbud" }),
                    (4, "8", new UniDocumentModel { DocID = 8, OrderNr = 5999, FileName = "bilde.jpg", Description = "Bilde" }));
                var run = Run(host, null, 50540);
                // uDokLib.uDok is created by ProgID, which Mono can't activate: no file reaches SpeedyCraft,
                // and the row fails so it is tried again; so does the one whose order SpeedyCraft lacks.
                Assert.Contains("50540: test ID: 7 export status - failed. Error: Error syncronizing Attachment 7 File not found.", run.Messages);
                // A failed row gets status -1 and the error text. @4 is the Import_Data id Staged
                // assigned, 1 for document 7.
                Assert.Contains(host.Uni.StatementLog, s => s.StartsWith("Execute: UPDATE t..Import_Data") && s.EndsWith("[@1=-1, @2=NULL, @3=Error syncronizing Attachment 7 File not found., @4=1]"));
                // Document 8's error text ends after a space, with no cause given.
                Assert.Contains(host.Uni.StatementLog, s => s.StartsWith("Execute: UPDATE t..Import_Data") && s.EndsWith("[@1=-1, @2=NULL, @3=Error syncronizing Attachment 8 , @4=2]"));
                // No tblAttachment table exists in the store after the run, so nothing was added
                // for either document.
                Assert.Null(host.Store().Tables["tblAttachment"]);
            }
        }

        [Fact]
        public void LocalFileUpload_attaches_the_queued_local_files_to_the_order()
        {
            // A real file is written so the upload has bytes to read. Its name becomes row 1's
            // FileName and its full path row 1's Description.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "tegning");
            using (var host = new TestHost(Orders))
            {
                OpenYear(host);
                // Row 2's Description is a path that does not exist.
                Staged(host, (7, "1", new UniDocumentModel { OrderNr = 5001, FileName = Path.GetFileName(file), Description = file }),
                    (7, "2", new UniDocumentModel { OrderNr = 5001, FileName = "borte.pdf", Description = "/finnes/ikke/borte.pdf" }));
                var run = Run(host, null, 50541);

                // Only the existing file yields an attachment row, owned by order 1 through
                // OwnerID.
                DataRow attachment = Rows(host, "tblAttachment").Single();
                Assert.Equal(1, attachment["OwnerID"]);
                Assert.Equal(Path.GetFileName(file), attachment["FileName"]);
                // Row 2 is marked with 'File not found.', and its Import_Data id 2 appears as @4.
                Assert.Contains(host.Uni.StatementLog, s => s.EndsWith("@3=Error upload local file to SC Attachment borte.pdf File not found., @4=2]"));
                // Two 'upload status - OK.' messages are expected, one for each staged row.
                Assert.Equal(2, run.Messages.Count(m => m.StartsWith("50541: test ID: ") && m.EndsWith("upload status - OK.")));
            }
            // The file is deleted outside the using block, after the host is disposed.
            File.Delete(file);
        }
    }
}
