/*
 * Shows one local order's linked assignment from a remote job system in a WPF window and lets the
 * user manage it. It shows status, texts, dates, participants and documents, and lets the user set
 * export flags, change participants and the person in charge, and open documents or queue them for
 * import. Setting CurrentOrderId drives the flow: it runs Setup, which reads integration settings,
 * loads the assignment through LoadDataFromSC and then the export checkboxes through
 * SetupUniControls, and it starts a background poll that reruns Setup once the order appears as
 * synced. Handlers that touch the remote side build a fresh SCImpExp object from SCMainSettings,
 * and most end by calling LoadDataFromSC so the grids show the new remote state. OrderLoadedOkay
 * gates the dialogs, the document download and the admin menu.
 */
using GeneralListLib;
using Fennotor.Import.Data;
using Fennotor.Import.SpeedyCraft;
using Fennotor.Import.SpeedyCraft.Model;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.Client;
using Fennotor.SpeedyCraftOrderTab.Data.Main;
using NSSCImpExpLibBuilder;
using SCImpExpNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public partial class MainGuiWindow : Window
    {

        /// <summary>
        /// Local order number; -1 means no order. Most handlers act only when it is above 0, and
        /// the document handlers only when it is above -1.
        /// </summary>
        int conf_CurrentOrderId = -1;
        /// <summary>
        /// AssignmentID of the remote assignment found for the current order. It is reset to -1
        /// whenever a new order is set and filled in by LoadDataFromSC. cbExportOrder_Click reads
        /// it to refuse unchecking the export box.
        /// </summary>
        int conf_CurrentSCOrderId = -1;
        /// <summary>
        /// Import source id stored by OrderDocumentDownload_Click and read by
        /// SaveAttachmentDataToSC and SaveSchemaDataToSC. It must therefore be set before those two
        /// run.
        /// </summary>
        int conf_ImportSourceRef = -1;

        /// <summary>
        /// Set to true only at the end of a successful LoadDataFromSC and to false when no remote
        /// assignment matches. It stops the auto-refresh loop and gates the detail,
        /// new-participant, document and admin handlers.
        /// </summary>
        private bool OrderLoadedOkay = false;

        /// <summary>
        /// Created once, on the first Setup, and reused across orders; Setup only updates its
        /// OrderRef. ErrorMessage holds the text of its last failed call, which the message boxes
        /// here show.
        /// </summary>
        private BSpeedyCraftOrderTab objData;

        /// <summary>
        /// Filled by Setup. SetupExportAllOrderLinesCheckbox, SetupExportOrderCheckbox and
        /// p_SaveData read it without a null check, so Setup must have run first.
        /// </summary>
        private SCMainSettings SCSyncSettings;

        /// <summary>
        /// Must be assigned before CurrentOrderId, because the setter calls Setup, which builds the
        /// settings and objData from this connection.
        /// </summary>
        public IUniClientConnection Connection { get; set; }

        /// <summary>
        /// Write-only; the order number can only be pushed in, and each assignment triggers a full
        /// reload.
        /// </summary>
        public int CurrentOrderId
        {
            // Resets the remote id, reloads synchronously through Setup and then restarts polling.
            // For example, setting 1234 for an order not yet synced shows the not-synced banner.
            // The poll then checks every 10 seconds and reruns Setup once both sync markers exist.
            set { conf_CurrentOrderId = value; conf_CurrentSCOrderId = -1; Setup(); RunAutoRefresh(); }
        }

        /// <summary>
        /// Cancels the poll of the previous order. It is replaced on every new order and cancelled
        /// in Window_Unloaded.
        /// </summary>
        private CancellationTokenSource _autoRefreshCancellationTokenSource;

        public MainGuiWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Forces a measure and arrange pass at the window's new Width and Height, so the layout
        /// matches the new size at once.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Size size = new(Width, Height);
            this.Measure(size);
            this.Arrange(new Rect(new Point(0, 0), size));
        }

        /// <summary>
        /// Persists both checkbox states at once; the export-order box is written too, not just
        /// this one.
        /// </summary>
        private void cbEksporterAlleOrderlinjer_Click(object sender, RoutedEventArgs e)
        {
            p_SaveData();
        }

        /// <summary>
        /// Disables the detail controls and text fields first, so they stay off unless the load
        /// below succeeds. A missing settings record throws out of Setup into whoever called it:
        /// the CurrentOrderId setter, or the dispatcher callback queued by the poll. For an order
        /// id of 0 or less, only the settings and objData are prepared.
        /// </summary>
        public void Setup()
        {
            DisableDetailsButton();
            EnabledOrderFormFields(false);

            SCSyncSettings = new SCMainSettings(Connection);
            if (SCSyncSettings.Setting == null) throw new Exception("Failed get speedycraft integration settings");

            if (objData == null) objData = new BSpeedyCraftOrderTab(Connection);

            if (conf_CurrentOrderId > 0)
            {
                // OrderRef must point at the current order before the head data is read or written
                // by LoadDataFromSC and SetupUniControls.
                objData.OrderRef = conf_CurrentOrderId;
                // LoadDataFromSC may itself write the order-export flag when the assignment
                // exists. SetupUniControls runs after it and reads the head data afterwards.
                LoadDataFromSC();
                SetupUniControls();
            }
        }

        /// <summary>
        /// First resets both export boxes to unchecked and disabled with a light border, so a
        /// missing order leaves them inert. For a real order it takes the flags from the first
        /// head-data row and passes them to the two checkbox setups. When the table has no rows the
        /// four flags stay null, and both setups take their settings-driven default branch.
        /// </summary>
        private void SetupUniControls()
        {
            cbEksporterAlleOrderlinjer.IsChecked = false;
            cbEksporterAlleOrderlinjer.IsEnabled = false;

            cbExportOrder.IsChecked = false;
            cbExportOrder.IsEnabled = false;

            ExportBorder.BorderBrush = System.Windows.Media.Brushes.LightGray;

            if (conf_CurrentOrderId > 0)
            {
                ExportBorder.BorderBrush = System.Windows.Media.Brushes.DarkGray;

                bool? ValidSetExportOrderlinesDefaultOn = null;
                bool? ExportOrderlinesToSC = null;

                bool? ValidSetExportOrderToSCOn = null;
                bool? ExportOrderToSC = null;

                // A null table means the read failed. Then neither checkbox is set up, and a
                // message appears only if objData reported an error text.
                DataTable dt = objData.GetOrderHeadData();

                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        // Only the first row counts; the loop breaks after reading it.
                        foreach (DataRow dr in dt.Rows)
                        {
                            ValidSetExportOrderlinesDefaultOn = dr.Field<bool>("ValidSetExportOrderlinesDefaultOn");
                            // The two export columns are integers, and only 1 maps to true. For
                            // example, a stored 0 or 2 both leave the box unchecked.
                            ExportOrderlinesToSC = ((int)dr["ExportOrderlinesToSC"] == 1 ? true : false);
                            ValidSetExportOrderToSCOn = dr.Field<bool>("ValidSetExportOrderToSCOn");
                            ExportOrderToSC = ((int)dr["ExportOrderToSC"] == 1 ? true : false);
                            break;
                        }
                    }

                    // Called even for an empty table, with all four flags null.
                    SetupExportAllOrderLinesCheckbox(ValidSetExportOrderlinesDefaultOn, ExportOrderlinesToSC);

                    SetupExportOrderCheckbox(ValidSetExportOrderToSCOn, ExportOrderToSC);
                }
                else
                {
                    if (objData.ErrorMessage != "")
                    {
                        _ = MessageBox.Show("SpeedyCraft Tab ERROR: " + objData.ErrorMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Leaves the order-lines box disabled unless the settings allow exporting order products.
        /// With both flags known and the valid-set flag true, the box is checked and saved only
        /// when the settings enable default-on. With the valid-set flag false, the box mirrors the
        /// stored flag. Unknown flags follow the same default-on rule. For example, valid-set true
        /// with default-on disabled leaves the box unchecked from the reset and saves nothing.
        /// </summary>
        private void SetupExportAllOrderLinesCheckbox(bool? ValidSetExportOrderlinesDefaultOn, bool? ExportOrderlinesToSC)
        {
            if (SCSyncSettings.Setting.ExportOrderProductsToSC)
            {
                cbEksporterAlleOrderlinjer.IsEnabled = true;

                if (ValidSetExportOrderlinesDefaultOn != null && ExportOrderlinesToSC != null)
                {
                    if ((bool)ValidSetExportOrderlinesDefaultOn)
                    {
                        if (SCSyncSettings.Setting.EnableSetExportOrderProductsDefaultOn)
                        {
                            cbEksporterAlleOrderlinjer.IsChecked = true;
                            // Only the first argument carries a value, so this call writes just
                            // the order-lines flag.
                            objData.SaveOrderHeadData(true, null);
                        }
                    }
                    else
                    {
                        // IsChecked is a bool?, so the stored flag is assigned directly.
                        cbEksporterAlleOrderlinjer.IsChecked = ExportOrderlinesToSC;
                    }
                }
                else
                {
                    if (SCSyncSettings.Setting.EnableSetExportOrderProductsDefaultOn)
                    {
                        cbEksporterAlleOrderlinjer.IsChecked = true;
                        objData.SaveOrderHeadData(true, null);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the order-lines box, this one is enabled for every loaded order regardless of
        /// settings. It follows the same decision table, using the settings flag
        /// EnableSetExportOrderDefaultOn.
        /// </summary>
        private void SetupExportOrderCheckbox(bool? ValidSetExportOrderToSCOn, bool? ExportOrderToSC)
        {
            cbExportOrder.IsEnabled = true;

            if (ValidSetExportOrderToSCOn != null && ExportOrderToSC != null)
            {
                if ((bool)ValidSetExportOrderToSCOn)
                {
                    if (SCSyncSettings.Setting.EnableSetExportOrderDefaultOn)
                    {
                        cbExportOrder.IsChecked = true;
                        // Only the second argument carries a value, so only the order-export flag
                        // is written.
                        objData.SaveOrderHeadData(null, true);
                    }
                }
                else
                {
                    cbExportOrder.IsChecked = ExportOrderToSC;
                }
            }
            else
            {
                if (SCSyncSettings.Setting.EnableSetExportOrderDefaultOn)
                {
                    cbExportOrder.IsChecked = true;
                    objData.SaveOrderHeadData(null, true);
                }
            }
        }

        /// <summary>
        /// Writes both checkbox states to the order head. The order-lines value is sent only when
        /// the settings enable that export; otherwise null goes in its place. Failures are reported
        /// in a message box, and the method returns true in every case.
        /// </summary>
        public bool p_SaveData()
        {
            if (conf_CurrentOrderId > 0)
            {
                bool? eksporterAlleOrderlinjerInUni = null;

                if (SCSyncSettings.Setting.ExportOrderProductsToSC)
                {
                    // The cast needs IsChecked to hold a value. The setup methods only ever assign
                    // true, false or a non-null stored flag.
                    eksporterAlleOrderlinjerInUni = (bool)cbEksporterAlleOrderlinjer.IsChecked;
                }

                if (!objData.SaveOrderHeadData(eksporterAlleOrderlinjerInUni, (bool)cbExportOrder.IsChecked))
                {
                    _ = MessageBox.Show("SpeedyCraft Tab ERROR: " + objData.ErrorMessage);
                }
            }

            return true;
        }

        /// <summary>
        /// Starts a polling loop for the current order and returns immediately. The local async
        /// function runs on the caller's context, so its Connection query and the dispatcher call
        /// happen between delays on that thread.
        /// </summary>
        private void RunAutoRefresh()
        {
            // Stops the loop of the previous order before a new one starts.
            _autoRefreshCancellationTokenSource?.Cancel();

            _autoRefreshCancellationTokenSource = new CancellationTokenSource();

            // Captured locally, so each loop watches its own token even after the field is
            // replaced for the next order.
            var cancellationToken = _autoRefreshCancellationTokenSource.Token;
            
            // The task is not awaited; the loop keeps running in the background until it breaks or
            // finishes its runs.
            RunAutoRefreshTimer();

            async Task RunAutoRefreshTimer()
            {
                const int tenSecondsInMilliseconds = 10 * 1000;

                // 30 checks with a 10-second delay after each give roughly five minutes of polling
                // at most.
                int numberOfRuns = 30;

                for (int i = 0; i < numberOfRuns; i++)
                {
                    // Cancellation is checked only at the top of each pass. A loop already inside
                    // Task.Delay exits when that delay ends.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // No polling when the first load already succeeded or there is no order.
                    if (OrderLoadedOkay || conf_CurrentOrderId <= 0)
                    {
                        // Load "at" quick while window is loading
                        break;
                    }

                    // Counts the order's rows in the head table and its history entries with
                    // TypeRef 8. The ISNULL wrappers turn a missing value into -1, which the
                    // checks below treat as absent.
                    var orderHeadStatus = Connection.GetDict(@"
SELECT
  ISNULL((SELECT COUNT(0) FROM t..sc_OrdreHead WHERE uniOrdreNo = @1), -1) AS OrderHeadExists,
  ISNULL((SELECT COUNT(0) FROM t..SpeedycraftRegistryHistory WHERE TypeRef = 8 AND IDRef = @1), -1) AS RegistryHistoryExists;
", this.conf_CurrentOrderId);

                    // Both counts must be positive before the reload. A head row without a history
                    // entry keeps the loop waiting.
                    if ((int)orderHeadStatus["OrderHeadExists"] > 0)
                    {
                        if ((int)orderHeadStatus["RegistryHistoryExists"] > 0)
                        {
                            // Load after Speedycraft sync done
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Queued on the dispatcher, after which the loop breaks at once.
                                // Setup does not restart polling, so this reload happens at most
                                // once per order.
                                Setup();
                            }));

                            break;
                        }
                    }

                    // Waits after each unsuccessful check, including the first.
                    await Task.Delay(tenSecondsInMilliseconds);
                }
            }
        }

        /// <summary>
        /// Clears both grids, the banner and every text field first, so data of a previous order
        /// never lingers. It then connects through SCImpExp and builds the status lookup. Next it
        /// opens the assignment whose external id equals the order number. On a match it fills
        /// texts, dates, status, participants and documents, then sets OrderLoadedOkay and enables
        /// the details. With no match it shows the not-synced banner and disables them. Any
        /// exception is shown with its full text.
        /// </summary>
        public void LoadDataFromSC()
        {
            datagridDeltakere.ItemsSource = new List<AssignmentParticipantItem>();

            datagridDocuments.ItemsSource = new List<DocumentItem>();
            ClearTopMessage();
            tbAssignmentStatus.Text = "";
            tbKommentar.Text = "";
            tbJobbeskrivelse.Text = "";
            tbFakturakomm.Text = "";
            tbStartDato.Text = "";
            tbStoppDato.Text = "";

            // Settings are read fresh here rather than taken from SCSyncSettings, and a failure is
            // shown in the top banner instead of thrown.
            SCMainSettings SCSetting = new SCMainSettings(Connection);
            if (SCSetting.Setting == null)
            {
                ShowTopMessage(SCSetting.Error);
                return;
            }

            SCImpExpLibBuilder LBuilder = new SCImpExpLibBuilder();
            // A null result means the connection object could not be built; the builder's ERROR
            // text explains why.
            CSCImpExpNET SCImpExp = LBuilder.CreateSCImpExpObject(SCSetting.Setting.SpeedyCraftDataBaseIP, SCSetting.Setting.SpeedyCraftDataBasePort, SCSetting.Setting.SpeedyCraftDataBaseEngine, SCSetting.Setting.SpeedyCraftServerName);
            if (SCImpExp == null)
            {
                ShowTopMessage(LBuilder.ERROR);
                return;
            }

            try
            {
                CSCAssignmentStatus oAssignmentStatus = SCImpExp.CreateAssignmentStatusObject();
                // Only status rows with ShowRecord=1 are loaded.
                if (!oAssignmentStatus.Open("ShowRecord=1", ""))
                {
                    _ = MessageBox.Show("Error on open AssignmentStatus table!");
                }
                else
                {
                    // Rebuilt on every load. It serves only as the lookup from status id to
                    // description below.
                    AssignmentStatusList = new List<AssignmentStatusItem>();
                    if (oAssignmentStatus.Count > 0)
                    {
                        // The Count check and MoveFirst/MoveNext cursor leave the list empty for
                        // an empty table.
                        if (oAssignmentStatus.MoveFirst() == true)
                        {
                            do
                            {
                                bool isComplete = oAssignmentStatus.AssignmentComplete;

                                AssignmentStatusList.Add(new AssignmentStatusItem(oAssignmentStatus.AssignmentStatusID, oAssignmentStatus.Description, isComplete));
                            } while (oAssignmentStatus.MoveNext() == true);
                        }
                    }

                    oAssignmentStatus.Close();
                }

                //Sjekk om tblAssignment finnes
                int SCAssignmentID = 0;
                CSCAssignment oAssignment = SCImpExp.CreateAssignmentObject();
                // Kept as text for the document file names built further down.
                string AssignmentIDExt = conf_CurrentOrderId.ToString();
                // The remote assignment is found by its external id. For example, order 1234 gives
                // the filter AssignmentIDExt='1234'.
                if (!oAssignment.Open("AssignmentIDExt='" + conf_CurrentOrderId.ToString() + "'", ""))
                {
                    _ = MessageBox.Show("Error on open order table!");
                }
                else
                {
                    // Get Status
                    if (oAssignment.Count > 0)
                    {
                        // As soon as a remote assignment exists, the order-export flag is written
                        // on. cbExportOrder_Click then refuses to clear it.
                        objData.SaveOrderHeadData(null, true);

                        // Only the first matching assignment is used.
                        if (oAssignment.MoveFirst() == true)
                        {
                            SCAssignmentID = oAssignment.AssignmentID;
                            // Remembered for cbExportOrder_Click; it stays -1 when no assignment
                            // matched.
                            conf_CurrentSCOrderId = SCAssignmentID;

                            //Hovedbeskrivelse
                            tbKommentar.Text = oAssignment.Description;

                            //Fakturakommentar
                            tbFakturakomm.Text = oAssignment.InvoiceComment;

                            //Jobbeskrivelse
                            tbJobbeskrivelse.Text = oAssignment.JobDescription;

                            string outValueFrom = "";
                            string outValueTo = "";
                            // Each date box stays empty when its getter returns false.
                            if (oAssignment.GetFromDateString(ref outValueFrom, "dd.MM.yyyy HH:mm:ss") == true)
                            {
                                tbStartDato.Text = outValueFrom;
                            }
                            if (oAssignment.GetToDateString(ref outValueTo, "dd.MM.yyyy HH:mm:ss") == true)
                            {
                                tbStoppDato.Text = outValueTo;
                            }

                            //Status
                            try
                            {
                                // FindIndex gives -1 for an unknown status id. Indexing with -1
                                // then throws, the empty catch swallows it, and the status box
                                // stays blank.
                                int varAssignmentStatus = oAssignment.AssignmentStatusID;
                                var index = AssignmentStatusList.FindIndex(e => e.AssignmentStatusID == varAssignmentStatus);
                                tbAssignmentStatus.Text = AssignmentStatusList[index].Description;
                            }
                            catch { }

                            //..Deltakere, read from tblAssignmentParticipants
                            CSCGeneric oAssignmentParticipant = SCImpExp.CreateGenericObject();
                            string SQLAssignmentParticipant = "";
                            // Lists visible participants with their employee number and name,
                            // formatted as "Lastname Firstname". A CASE turns each status code
                            // into a text label, and rows are sorted by status and then name.
                            SQLAssignmentParticipant = string.Format(@"select tblAssignmentParticipant.EmployeeID,
                                                    tblEmployee.EmployeeIDExt,
                                                    (COALESCE(tblEmployee.Lastname, '') + ' ' + COALESCE(tblEmployee.Firstname, '')) AS Employee,
                                                    tblAssignmentParticipant.Autostatus
                                                    ,case tblAssignmentParticipant.Autostatus
                                                        when 0 then 'Tildelt'
                                                        when 1 then 'Synkronisert'
                                                        when 2 then 'Sett på'
                                                        when 3 then 'I arbeid'
                                                        when 5 then 'Aktiv, åpnet'
                                                        when 6 then 'Aktiv, i arbeid'
                                                        when 8 then 'Skal fjernes'
                                                        when 9 then 'Ferdig'
                                                        else 'Ukjent' end as StatusName
                                                    from tblAssignmentParticipant
                                                    inner join tblEmployee on (tblEmployee.EmployeeID = tblAssignmentParticipant.EmployeeID)
                                                    where tblAssignmentParticipant.ShowRecord=1 and tblAssignmentParticipant.AssignmentID = {0}
                                                    ORDER BY Autostatus,Employee ", SCAssignmentID);
                            if (!oAssignmentParticipant.Open(SQLAssignmentParticipant))
                            {
                                _ = MessageBox.Show("Generic failed");
                            }
                            else
                            {

                                // Read once per load. A participant is ticked as in charge only
                                // when this id is above 0 and equals theirs, so 0 means nobody is
                                // in charge.
                                int EmployeeInChargeID = oAssignment.EmployeeInChargeID;

                                AssignmentParticipantList = new List<AssignmentParticipantItem>();

                                if (oAssignmentParticipant.Count > 0)
                                {
                                    if (oAssignmentParticipant.MoveFirst() == true)
                                    {
                                        do
                                        {
                                            // These casts must match the column types: int for
                                            // EmployeeID, string for the text fields, byte for
                                            // Autostatus. A mismatch throws and ends up in the
                                            // outer catch.
                                            int EmployeeID = (int)oAssignmentParticipant.GetField("EmployeeID");
                                            string EmployeeIDExt = (string)oAssignmentParticipant.GetField("EmployeeIDExt");
                                            string Employee = (string)oAssignmentParticipant.GetField("Employee");
                                            byte Autostatus = (byte)oAssignmentParticipant.GetField("Autostatus");

                                            string StatusName = (string)oAssignmentParticipant.GetField("StatusName");

                                            bool inChargeChecked = false;
                                            if ((EmployeeInChargeID > 0) && (EmployeeInChargeID == EmployeeID))
                                            {
                                                inChargeChecked = true;
                                            }

                                            AssignmentParticipantList.Add(new AssignmentParticipantItem(EmployeeID, EmployeeIDExt, Employee, Autostatus, StatusName, inChargeChecked));

                                        } while (oAssignmentParticipant.MoveNext() == true);
                                    }

                                    // Bound only when rows exist; otherwise the grid keeps the
                                    // empty list set at the top of the method.
                                    datagridDeltakere.ItemsSource = AssignmentParticipantList;
                                }
                            }

                            //Setter opp DocumentsTable
                            DocumentList = new List<DocumentItem>();

                            CSCGeneric oSchema = SCImpExp.CreateGenericObject();
                            string SQLSchema = "";
                            // Reads the assignment's quality-control forms with SchemaType 0,
                            // oldest first. The registration time is formatted with SQL Server
                            // styles 104 and 108, giving a date and a time joined by a space.
                            SQLSchema = string.Format(@"select AQC.AssignmentQualityControlID,
                                                    ISNULL(AQC.AssignmentQualityControlDescription,'') AssignmentQualityControlDescription,
                                                    ISNULL(CONVERT(varchar,AQC.RegTime,104)+' '+CONVERT(varchar,AQC.RegTime,108),'') RegTimeSTR,
                                                    ISNULL(QC.QualityControlDescription,'') QualityControlDescription
                                                     FROM tblAssignmentQualityControl AQC
                                                     LEFT join tblQualityControl QC on QC.QualityControlID=AQC.QualityControlID
                                                     WHERE AQC.OwnerID={0} and AQC.SchemaType=0
                                                     ORDER BY AQC.RegTime", SCAssignmentID);
                            if (!oSchema.Open(SQLSchema))
                            {
                                _ = MessageBox.Show("Generic failed");
                            }
                            else
                            {
                                if (oSchema.Count > 0)
                                {
                                    if (oSchema.MoveFirst() == true)
                                    {
                                        do
                                        {
                                            int AssignmentQualityControlID = (int)oSchema.GetField("AssignmentQualityControlID");
                                            string AssignmentQualityControlDescription = (string)oSchema.GetField("AssignmentQualityControlDescription");
                                            string RegTimeSTR = (string)oSchema.GetField("RegTimeSTR");
                                            string QualityControlDescription = (string)oSchema.GetField("QualityControlDescription");
                                            // For example, control name "Check", description "Room
                                            // 1" and time "T" give "Check Room 1 (T)". With an
                                            // empty control name, Trim removes the leading space
                                            // and leaves "Room 1 (T)".
                                            string DocDescription = string.Format("{0} {1} ({2})", QualityControlDescription, AssignmentQualityControlDescription, RegTimeSTR).Trim();
                                            // For example, order 1234 with description "Room 1"
                                            // gives "Ordre 1234 Room 1.pdf".
                                            string DocFileName = string.Format("Ordre {0} {1}.pdf", AssignmentIDExt, AssignmentQualityControlDescription);
                                            // The "Skjema" tag is matched by exact string in the
                                            // open, command and download handlers to pick the form
                                            // path.
                                            DocumentList.Add(new DocumentItem(AssignmentQualityControlID, DocDescription, DocFileName, "Skjema"));

                                        } while (oSchema.MoveNext() == true);
                                    }
                                }
                            }

                            CSCGeneric oAttachment = SCImpExp.CreateGenericObject();
                            string SQLAttachment = "";
                            // Reads visible attachments owned either by one of this assignment's
                            // forms (OwnerType 3) or by the assignment itself (OwnerType 1).
                            // Form-owned rows also get the form's control name and its description
                            // with time, sorted by owner type and then time.
                            SQLAttachment = string.Format(@"
                                    SELECT A1.AttachmentID,
                                    ISNULL(A1.Description,'') Description,
                                    ISNULL(A1.FileName,'') FileName,
                                    CASE A1.OwnerType WHEN 3 THEN
                                    ISNULL((select top 1 QC1.QualityControlDescription from tblQualityControl QC1
                                    left join tblAssignmentQualityControl AQC1 on  QC1.QualityControlID=AQC1.QualityControlID
                                    where AQC1.AssignmentQualityControlID=A1.OwnerID),'')
                                    ELSE '' END as SchemaSC
                                    ,A1.RegTime
                                    ,CASE A1.OwnerType WHEN 3 THEN
                                    ISNULL( (select top 1 ISNULL(AGC2.AssignmentQualityControlDescription,'')+' ('+CONVERT(varchar,AGC2.RegTime,104)+' '+CONVERT(varchar,AGC2.RegTime,108)+')' from tblAssignmentQualityControl AGC2
                                    where AGC2.AssignmentQualityControlID=A1.OwnerID
                                    ),'')
                                    ELSE '' END as QCDecription
                                    FROM tblAttachment A1
                                    WHERE ((A1.OwnerID IN (select AQC1.AssignmentQualityControlID from tblAssignmentQualityControl AQC1 where AQC1.OwnerID={0}) AND A1.OwnerType = 3)
                                    OR (A1.OwnerID = {1} AND A1.OwnerType = 1)) AND A1.ShowRecord=1
                                    ORDER BY A1.OwnerType, A1.RegTime", SCAssignmentID, SCAssignmentID);
                            if (!oAttachment.Open(SQLAttachment))
                            {
                                _ = MessageBox.Show("Generic failed");
                            }
                            else
                            {
                                if (oAttachment.Count > 0)
                                {
                                    if (oAttachment.MoveFirst() == true)
                                    {
                                        do
                                        {
                                            int AttachmentID = (int)oAttachment.GetField("AttachmentID");
                                            string Description = (string)oAttachment.GetField("Description");
                                            string FileName = (string)oAttachment.GetField("FileName");
                                            string SchemaSC = (string)oAttachment.GetField("SchemaSC");
                                            string QCDecription = (string)oAttachment.GetField("QCDecription");
                                            // For example, a form-owned row gives "Check Room 1
                                            // (T) photo". An assignment-owned row has two empty
                                            // prefixes, so " photo" with leading spaces trims to
                                            // "photo".
                                            string DocDescription = string.Format("{0} {1} {2}", SchemaSC, QCDecription, Description).Trim();

                                            // The "Vedlegg" tag routes the row to the attachment
                                            // viewer and the attachment import.
                                            DocumentList.Add(new DocumentItem(AttachmentID, DocDescription, FileName, "Vedlegg"));

                                        } while (oAttachment.MoveNext() == true);
                                    }
                                }
                            }

                            // Bound even when empty, replacing the list set at the top.
                            datagridDocuments.ItemsSource = DocumentList;
                            // Reached only when the assignment cursor could move to its first row.
                            OrderLoadedOkay = true;
                            EnableDetailsButton();
                        }
                    }
                    else
                    {
                        // No remote assignment carries this external id yet.
                        OrderLoadedOkay = false;
                        EnabledOrderFormFields(false);
                        ShowTopMessage("Ordren er ikke synkronisert til SpeedyCraft");
                        DisableDetailsButton();
                    }
                }

                // Closed after both the found and not-found branches.
                oAssignment.Close();
            }
            catch (Exception ex)
            {
                // Shows the whole exception, including its stack trace.
                MessageBox.Show("Load data fatal error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Reloads the remote data and then reapplies the checkbox logic. objData is created here
        /// in case Setup never ran.
        /// </summary>
        private void OrderHeaderRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadDataFromSC();
            if (conf_CurrentOrderId > 0)
            {
                if (objData == null) objData = new BSpeedyCraftOrderTab(Connection);
                SetupUniControls();
            }
        }

        /// <summary>
        /// Parses with the current culture's rules and returns null for any text DateTime.TryParse
        /// rejects, including null.
        /// </summary>
        public static DateTime? StringToDate(string inValue)
        {
            DateTime parsedDT;
            if (DateTime.TryParse(inValue, out parsedDT))
            {
                return parsedDT;
            }

            return null;
        }

        /// <summary>
        /// Toggles the three assignment text boxes together.
        /// </summary>
        private void EnabledOrderFormFields(bool status)
        {
            tbKommentar.IsEnabled = status;
            tbFakturakomm.IsEnabled = status;
            tbJobbeskrivelse.IsEnabled = status;
        }

        /// <summary>
        /// Hides the banner and empties it, so an old message is not shown again.
        /// </summary>
        private void ClearTopMessage()
        {
            TopMessage.Visibility = Visibility.Hidden;
            TopMessage.IsEnabled = false;
            TopMessage.Content = "";
        }

        /// <summary>
        /// Sets the text before making the banner visible.
        /// </summary>
        private void ShowTopMessage(string message)
        {
            TopMessage.Content = message;
            TopMessage.Visibility = Visibility.Visible;
            TopMessage.IsEnabled = true;
        }

        /// <summary>
        /// Enables the same four controls that DisableDetailsButton turns off: the details button,
        /// the two tabs and the admin button.
        /// </summary>
        private void EnableDetailsButton()
        {
            //Task 18015
            OrderHeaderDetails.IsEnabled = true;
            tabResponsible.IsEnabled = true;
            tabDocuments.IsEnabled = true;
            OpenSpeedyCraftAdmin.IsEnabled = true;
        }

        private void DisableDetailsButton()
        {
            OrderHeaderDetails.IsEnabled = false;
            tabResponsible.IsEnabled = false;
            tabDocuments.IsEnabled = false;
            OpenSpeedyCraftAdmin.IsEnabled = false;
        }

        //Task 18015
        public List<AssignmentStatusItem> AssignmentStatusList { get; set; }
        /// <summary>
        /// These lists are replaced on each load. The participant and document lists become the
        /// grids' ItemsSource, so Include ticks made in a grid land on these objects.
        /// </summary>
        public List<AssignmentParticipantItem> AssignmentParticipantList { get; set; }
        public List<DocumentItem> DocumentList { get; set; }

        /// <summary>
        /// Opens the details dialog only for a loaded order, then reloads after it closes. The
        /// selected tab is forced back to the first one before and after each step.
        /// </summary>
        private void OrderHeaderDetails_Click(object sender, RoutedEventArgs e)
        {
            if (OrderLoadedOkay)
            {
                DetailsWindow detailsWindow = new DetailsWindow
                {
                    Connection = Connection,
                    CurrentOrderId = conf_CurrentOrderId
                };

                //..fix focus bug
                tabMain.SelectedIndex = 0;
                detailsWindow.Setup();
                tabMain.SelectedIndex = 0;
                // ShowDialog blocks until the dialog closes, so the reload below sees any changes
                // made in it.
                detailsWindow.ShowDialog();
                //..fix focus bug
                tabMain.SelectedIndex = 0;
                LoadDataFromSC();
                //..fix focus bug
                tabMain.SelectedIndex = 0;
            }
        }

        //Task 18015 - Deltakere start
        private void OrderParticipantAdd_Click(object sender, RoutedEventArgs e)
        {
            datagridDeltakere.Focus();
            // After a load this is the participant list or the empty list set at the top of
            // LoadDataFromSC.
            List<AssignmentParticipantItem> participantList = datagridDeltakere.ItemsSource as List<AssignmentParticipantItem>;

            List<AssignmentParticipantChanged> AssignmentParticipantChangedList = new();

            // Queues only ticked participants whose status is 8 or 9, asking for status 0. For
            // example, ticked rows with statuses 3 and 8 queue just the second one.
            foreach (AssignmentParticipantItem p in participantList)
            {
                if (p.Include)
                {
                    if (p.Autostatus == 8 || p.Autostatus == 9)
                    {
                        AssignmentParticipantChangedList.Add(new AssignmentParticipantChanged(p.EmployeeID, 0));
                    }
                }
            }

            // Saves only when something was queued, but always reloads.
            if (AssignmentParticipantChangedList.Count > 0) SaveChangesOfParticipantsToSC(AssignmentParticipantChangedList);
            LoadDataFromSC();
        }

        /// <summary>
        /// Queues ticked participants not already at status 8 or 9 for status 8, the value
        /// SaveChangesOfParticipantsToSC treats as removal.
        /// </summary>
        private void OrderParticipantDel_Click(object sender, RoutedEventArgs e)
        {
            datagridDeltakere.Focus();
            List<AssignmentParticipantItem> participantList = datagridDeltakere.ItemsSource as List<AssignmentParticipantItem>;

            List<AssignmentParticipantChanged> AssignmentParticipantChangedList = new();

            foreach (AssignmentParticipantItem p in participantList)
            {
                if (p.Include && p.Autostatus != 8 && p.Autostatus != 9)
                {
                    AssignmentParticipantChangedList.Add(new AssignmentParticipantChanged(p.EmployeeID, 8));
                }
            }

            // As with adding, the reload runs even when nothing changed.
            if (AssignmentParticipantChangedList.Count > 0) SaveChangesOfParticipantsToSC(AssignmentParticipantChangedList);
            LoadDataFromSC();
        }
        /// <summary>
        /// Opens the assignment by the order's external id and applies each queued change. Status 8
        /// removes the participant, status 0 adds them, and any other value is ignored. All changes
        /// are then saved with one Save at the end.
        /// </summary>
        private void SaveChangesOfParticipantsToSC(List<AssignmentParticipantChanged> AssignmentParticipantChangedList)
        {
            SCMainSettings SCSetting = new SCMainSettings(Connection);
            if (SCSetting.Setting == null)
            {
                _ = MessageBox.Show(SCSetting.Error);
                return;
            }

            if (SCSetting.Setting == null)
            {
                MessageBox.Show(SCSetting.Error);
                return;
            }

            SCImpExpLibBuilder LBuilder = new SCImpExpLibBuilder();
            CSCImpExpNET SCImpExp = LBuilder.CreateSCImpExpObject(SCSetting.Setting.SpeedyCraftDataBaseIP, SCSetting.Setting.SpeedyCraftDataBasePort, SCSetting.Setting.SpeedyCraftDataBaseEngine, SCSetting.Setting.SpeedyCraftServerName);
            if (SCImpExp == null)
            {
                _ = MessageBox.Show(LBuilder.ERROR);
                return;
            }

            try
            {

                CSCAssignment oAssignment = SCImpExp.CreateAssignmentObject();
                if (!oAssignment.Open("AssignmentIDExt='" + conf_CurrentOrderId.ToString() + "'", ""))
                {
                    _ = MessageBox.Show("Error on open order table!");
                }
                else
                {
                    if (oAssignment.Count > 0)
                    {
                        // Changes build up on the open assignment object. The early return below
                        // skips the final Save, so every change of the batch is discarded,
                        // including those applied earlier in this loop.
                        foreach (AssignmentParticipantChanged p in AssignmentParticipantChangedList)
                        {
                            if (p.Autostatus == 8)
                            {
                                oAssignment.ParticipantRemove(p.EmployeeID);
                            }
                            if (p.Autostatus == 0)
                            {
                                // -1 is an exception while assigning; the changes must not be saved.
                                if (oAssignment.ParticipantAdd(p.EmployeeID) == -1)
                                {
                                    _ = MessageBox.Show("Legg til Deltaker feilet. Ansatt har ingen mobil enhet!", "Advarsel");
                                    return;
                                }
                            }
                        }

                        // A single save covers every add and remove of the batch.
                        if (!oAssignment.Save())
                        {
                            _ = MessageBox.Show("Crash on save Assignment!");
                        }
                    }
                    else
                    {
                        // Shown when no remote assignment matches the order.
                        _ = MessageBox.Show("Ordren er ikke synkronisert til SpeedyCraft");
                    }
                }
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Opens the add-participant dialog owned by this window, for a loaded order only. The
        /// participants tab is reselected around each step and the data is reloaded after the
        /// dialog closes.
        /// </summary>
        private void OrderParticipantNew_Click(object sender, RoutedEventArgs e)
        {
            if (OrderLoadedOkay)
            {
                AddParticipant addParticipant = new AddParticipant
                {
                    Owner = this,
                    Connection = Connection,
                    CurrentOrderId = conf_CurrentOrderId
                };
                addParticipant.Setup();
                //..Bug fix => focus on "Deltakere" instead of "Ordre"
                tabMain.SelectedIndex = 1;
                addParticipant.ShowDialog();
                //..Bug fix => focus on "Deltakere" instead of "Ordre"
                tabMain.SelectedIndex = 1;
                LoadDataFromSC();
                //..Bug fix => focus on "Deltakere" instead of "Ordre"
                tabMain.SelectedIndex = 1;
            }
        }

        /// <summary>
        /// Handles the in-charge checkbox in a participant row. The tick state after the click
        /// decides whether that employee becomes or stops being in charge, and the grid is then
        /// reloaded.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckBox chk = (CheckBox)sender;

                // The participant is the row of the clicked box: the nearest parent whose
                // DataContext is a participant (the box itself holds only the cell value).
                DependencyObject row = chk;
                while (row != null && !((row as FrameworkElement)?.DataContext is AssignmentParticipantItem)) row = System.Windows.Media.VisualTreeHelper.GetParent(row);
                AssignmentParticipantItem selectedParticipant = (row as FrameworkElement)?.DataContext as AssignmentParticipantItem;
                // Value throws when IsChecked is null, which the empty catch swallows.
                bool state = chk.IsChecked.Value;
                // If no ancestor carried a participant, selectedParticipant is null here. The
                // access then throws and the catch skips both the save and the reload.
                SaveEmployeeInChargeToSC(selectedParticipant.EmployeeID, state);
                LoadDataFromSC();
            }
            catch { }
        }

        /// <summary>
        /// Sets or clears the in-charge employee on the remote assignment and saves it. After a
        /// successful save it copies that employee's external id into the local order head.
        /// </summary>
        private void SaveEmployeeInChargeToSC(int inEmployeeID, bool inStatus)
        {
            SCMainSettings SCSetting = new SCMainSettings(Connection);
            if (SCSetting.Setting == null)
            {
                _ = MessageBox.Show(SCSetting.Error);
                return;
            }

            if (SCSetting.Setting == null)
            {
                MessageBox.Show(SCSetting.Error);
                return;
            }

            SCImpExpLibBuilder LBuilder = new SCImpExpLibBuilder();
            CSCImpExpNET SCImpExp = LBuilder.CreateSCImpExpObject(SCSetting.Setting.SpeedyCraftDataBaseIP, SCSetting.Setting.SpeedyCraftDataBasePort, SCSetting.Setting.SpeedyCraftDataBaseEngine, SCSetting.Setting.SpeedyCraftServerName);
            if (SCImpExp == null)
            {
                _ = MessageBox.Show(LBuilder.ERROR);
                return;
            }

            try
            {

                CSCAssignment oAssignment = SCImpExp.CreateAssignmentObject();
                if (!oAssignment.Open("AssignmentIDExt='" + conf_CurrentOrderId.ToString() + "'", ""))
                {
                    _ = MessageBox.Show("Error on open order table!");
                }
                else
                {
                    if (oAssignment.Count > 0)
                    {
                        if (inStatus)
                        {
                            // The assignment holds a single in-charge id. For example, ticking
                            // employee 7 while 5 is in charge replaces 5 with 7.
                            oAssignment.SetEmployeeInChargeID(inEmployeeID);
                        }
                        else
                        {
                            // Unticking writes 0, the value LoadDataFromSC reads as nobody in
                            // charge.
                            oAssignment.SetEmployeeInChargeID(0);
                        }

                        if (!oAssignment.Save())
                        {
                            _ = MessageBox.Show("Crash on save Assignment!");
                        }
                        else
                        {
                            OrderHeadHelpLib LibOrderHeadHelpLib = new OrderHeadHelpLib(Connection);
                            string inString = "";
                            // The local head is updated only when the external id could be read;
                            // otherwise it is left as it was.
                            if (oAssignment.GetEmployeeInChargeIDExt(ref inString))
                            {
                                if (!LibOrderHeadHelpLib.SetOrdreHeadEmployeeInCharge(conf_CurrentOrderId, inString))
                                {
                                    _ = MessageBox.Show(string.Format("Error saving OrdreHead table data: {0}", LibOrderHeadHelpLib.Error));
                                }
                            }
                        }
                    }
                    else
                    {
                        _ = MessageBox.Show("Ordren er ikke synkronisert til SpeedyCraft");
                    }
                }
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message);
            }
        }

        //Task 18015 - Deltakere end
        //Task 18015 - Dokumenter start
        private void OrderDocumentNew_Click(object sender, RoutedEventArgs e)
        {
            // Needs a loaded order and a valid import source. Without a source this handler does
            // nothing, while the download handler warns instead. The documents tab is reselected
            // around the dialog, and the data is reloaded after it closes.
            if (OrderLoadedOkay)
            {
                if (conf_CurrentOrderId > -1)
                {
                    int eImportSourceRef = GetImportSourceRef();

                    if (eImportSourceRef > -1)
                    {
                        AddDocument dc = new AddDocument
                        {
                            Owner = this,
                            Connection = Connection,
                            ImportSourceRef = eImportSourceRef,
                            CurrentOrderId = conf_CurrentOrderId
                        };
                        dc.Setup();
                        tabMain.SelectedIndex = 2;
                        dc.ShowDialog();
                        tabMain.SelectedIndex = 2;
                        LoadDataFromSC();
                        tabMain.SelectedIndex = 2;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first Import_Source id for sync type 10007 whose settings row is an enabled
        /// SyncSettings entry of the same type, or -1 when none is found. Without an ORDER BY, the
        /// database decides which row TOP 1 returns when several match.
        /// </summary>
        private int GetImportSourceRef()
        {
            int outValue = -1;//=> -1 become value not found!

            string SQL = @"select TOP 1 ID from t..Import_Source where SyncTypeRef=10007 and SyncSettingsRef in (select TOP 1 ID from t..SyncSettings where SyncTypeRef=10007 and Enable=1)";

            DataTable dt = Connection.ExecuteDataTable(SQL);

            if ((dt != null) && (dt.Rows.Count > 0))
            {
                object[] row = dt.Rows[0].ItemArray;
                if (row != null)
                {
                    // The first column must be an int. A value of 0 or below keeps the result at
                    // -1.
                    int foundImportSourceRef = (int)row[0];
                    if ((foundImportSourceRef != null) && (foundImportSourceRef > 0))
                    {
                        outValue = foundImportSourceRef;//=>Everything ok
                    }
                }
            }

            return outValue;
        }

        private void OrderDocumentOpen_Click(object sender, RoutedEventArgs e)
        {
            // The selected item is looked up in the source list, so a sorted grid still opens the
            // row the user chose.
            if (datagridDocuments.SelectedIndex > -1)
            {
                List<DocumentItem> attList = datagridDocuments.ItemsSource as List<DocumentItem>;
                int selectedRow = attList.IndexOf(datagridDocuments.SelectedItem as DocumentItem);
                // The doc type decides the viewer. Only the form path reloads the data after
                // viewing.
                string attDocType = attList[selectedRow].DocType.Trim();
                int attID = attList[selectedRow].DocumentID;

                if (attDocType == "Vedlegg")
                {
                    ShowAttachment(attID);
                }

                if (attDocType == "Skjema")
                {
                    ShowSchema(attID);
                    LoadDataFromSC();
                }
            }
        }

        /// <summary>
        /// Opens the attachment row by id and lets the library display it. A nonzero return code is
        /// shown as an error, and the attachment object is closed afterwards.
        /// </summary>
        private void ShowAttachment(int inID)
        {
            SCMainSettings SCSetting = new SCMainSettings(Connection);
            if (SCSetting.Setting == null)
            {
                MessageBox.Show(SCSetting.Error);
                return;
            }

            if (SCSetting.Setting == null)
            {
                MessageBox.Show(SCSetting.Error);
                return;
            }

            SCImpExpLibBuilder LBuilder = new SCImpExpLibBuilder();
            CSCImpExpNET SCImpExp = LBuilder.CreateSCImpExpObject(SCSetting.Setting.SpeedyCraftDataBaseIP, SCSetting.Setting.SpeedyCraftDataBasePort, SCSetting.Setting.SpeedyCraftDataBaseEngine, SCSetting.Setting.SpeedyCraftServerName);
            if (SCImpExp == null)
            {
                MessageBox.Show(LBuilder.ERROR);
                return;
            }

            try
            {

                CSCAttachment oAttachment = SCImpExp.CreateAttachmentObject();
                // The id is quoted into the filter, for example AttachmentID='42'.
                if (!oAttachment.Open("AttachmentID='" + inID.ToString() + "'", ""))
                {
                    _ = MessageBox.Show("Error on open attachment table!");
                }
                else
                {
                    if (oAttachment.Count > 0)
                    {
                        int result = oAttachment.ShowAttachment();
                        if (result != 0)
                        {
                            _ = MessageBox.Show(string.Format("SpeedyCraft Show Attachment crashed with code: {0}", result.ToString()));
                        }
                    }
                    else
                    {
                        _ = MessageBox.Show("Attachment not found");
                    }

                    oAttachment.Close();
                }
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Works like ShowAttachment for a quality-control form: it opens it by id, shows it,
        /// reports a nonzero code and closes it.
        /// </summary>
        private void ShowSchema(int inID)
        {
            SCMainSettings SCSetting = new SCMainSettings(Connection);
            if (SCSetting.Setting == null)
            {
                MessageBox.Show(SCSetting.Error);
                return;
            }

            if (SCSetting.Setting == null)
            {
                MessageBox.Show(SCSetting.Error);
                return;
            }

            SCImpExpLibBuilder LBuilder = new SCImpExpLibBuilder();
            CSCImpExpNET SCImpExp = LBuilder.CreateSCImpExpObject(SCSetting.Setting.SpeedyCraftDataBaseIP, SCSetting.Setting.SpeedyCraftDataBasePort, SCSetting.Setting.SpeedyCraftDataBaseEngine, SCSetting.Setting.SpeedyCraftServerName);
            if (SCImpExp == null)
            {
                MessageBox.Show(LBuilder.ERROR);
                return;
            }

            try
            {

                CSCAssignmentQualityControl oAQC = SCImpExp.CreateAssignmentQualityControlObject();
                if (!oAQC.Open("AssignmentQualityControlID='" + inID.ToString() + "'", ""))
                {
                    _ = MessageBox.Show("Error on open AssignmentQualityControl table!");
                }
                else
                {
                    if (oAQC.Count > 0)
                    {
                        int result = oAQC.ShowSchema();
                        if (result != 0)
                        {
                            _ = MessageBox.Show(string.Format("SpeedyCraft Show Schema crashed with code: {0}", result.ToString()));
                        }
                    }
                    else
                    {
                        _ = MessageBox.Show("oAssignmentQualityControl not found");
                    }

                    oAQC.Close();
                }
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Builds a new context menu on every right-click from the UIElement[] stored in the window
        /// resource CheckContextItems. It attaches the menu to the document grid that raised the
        /// event.
        /// </summary>
        private void datagridDocuments_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Xceed.Wpf.DataGrid.DataGridControl dataGrid = sender as Xceed.Wpf.DataGrid.DataGridControl;

            var CtxMenu = new ContextMenu
            {
                ItemsSource = new CompositeCollection()
                {
                    new CollectionContainer
                    {
                        // If the resource is missing or is not a UIElement array, the as-cast
                        // yields null and the menu has no items.
                        Collection = Resources["CheckContextItems"] as UIElement[],
                    }
                }
            };

            dataGrid.ContextMenu = CtxMenu;
        }

        /// <summary>
        /// Sets CanExecute to true only when no parameter is passed. Otherwise it leaves the
        /// default of false, so the command stays disabled.
        /// </summary>
        private void DetailsCommand_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            if (e.Parameter == null)
            {
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Same routing as OrderDocumentOpen_Click, reached through the command instead of the
        /// button.
        /// </summary>
        private void DetailsCommand_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (datagridDocuments.SelectedIndex > -1)
            {
                List<DocumentItem> attList = datagridDocuments.ItemsSource as List<DocumentItem>;
                int selectedRow = attList.IndexOf(datagridDocuments.SelectedItem as DocumentItem);
                string attDocType = attList[selectedRow].DocType.Trim();
                int attID = attList[selectedRow].DocumentID;

                if (attDocType == "Vedlegg")
                {
                    ShowAttachment(attID);
                }

                if (attDocType == "Skjema")
                {
                    ShowSchema(attID);
                    LoadDataFromSC();
                }
            }
        }

        /// <summary>
        /// For a loaded order with a valid import source, it asks for confirmation, with No as the
        /// default. It then queues every ticked document for import by type, starts a sync if
        /// anything was queued, and reloads. Answering No changes nothing and skips the reload.
        /// </summary>
        private void OrderDocumentDownload_Click(object sender, RoutedEventArgs e)
        {
            if (OrderLoadedOkay)
            {
                if (conf_CurrentOrderId > -1)
                {
                    int eImportSourceRef = GetImportSourceRef();

                    if (eImportSourceRef > -1)
                    {
                        // Stored first, because both queueing methods read this field rather than
                        // taking a parameter.
                        conf_ImportSourceRef = eImportSourceRef;

                        bool doUniSync = false;
                        bool doneOne = false;
                        List<UniDocSelected> attUniDocSelected = new();
                        List<UniDocSelected> schUniDocSelected = new();

                        if (MessageBox.Show(string.Format("Synkronirere markerte dokumenter til UNI?"), "Advarsel", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                        {
                            doUniSync = true;
                        }

                        //Task 18015
                        if (doUniSync)
                        {
                            List<DocumentItem> docList = datagridDocuments.ItemsSource as List<DocumentItem>;

                            foreach (DocumentItem doc in docList)
                            {
                                if (doc.Include)
                                {
                                    // No Trim is needed here: the tags are the exact literals
                                    // LoadDataFromSC assigns.
                                    if (doc.DocType == "Vedlegg")
                                    {
                                        attUniDocSelected.Add(new UniDocSelected(doc.DocumentID, doc.Description, doc.FileName));
                                    }

                                    if (doc.DocType == "Skjema")
                                    {
                                        schUniDocSelected.Add(new UniDocSelected(doc.DocumentID, doc.Description, doc.FileName));
                                    }

                                }
                            }

                            if (attUniDocSelected.Count > 0)
                            {
                                SaveAttachmentDataToSC(attUniDocSelected);
                                doneOne = true;
                            }
                            if (schUniDocSelected.Count > 0)
                            {
                                SaveSchemaDataToSC(schUniDocSelected);
                                doneOne = true;
                            }

                            // One sync start covers both the attachment batch and the form batch.
                            if (doneOne == true) TriggerSync();

                            LoadDataFromSC();
                        }
                    }
                    else
                    {
                        // Reached when GetImportSourceRef found no usable source.
                        _ = MessageBox.Show("Import Source value is not correct. Contact to Support", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        //Task 18015
        private void SaveAttachmentDataToSC(List<UniDocSelected> inUniDocSelected)
        {
            // Reuses one import item for every document. Each pass sets the description and an
            // external id equal to the document id, then adds a model carrying id, description,
            // file name and order number. A failed add shows its error and the loop continues with
            // the next document.
            if (inUniDocSelected.Count > 0)
            {
                Fennotor.Import.SpeedyCraft.ImportDataItem importDataItem = new Fennotor.Import.SpeedyCraft.ImportDataItem();

                importDataItem.Connection = Connection;
                // Depends on OrderDocumentDownload_Click having stored the source id just before.
                importDataItem.Import_SourceRef = conf_ImportSourceRef;
                importDataItem.ImportAgentRef = 800;
                importDataItem.Import_HandlerRef = 5;//Attachment

                foreach (UniDocSelected d in inUniDocSelected)
                {
                    SCAttachmentModel m = new SCAttachmentModel();
                    m.DocID = d.UniDocID;
                    m.Description = d.Description.ToString();
                    m.FileName = d.FileName.ToString();
                    m.OrderNr = conf_CurrentOrderId;
                    importDataItem.Description = "SpeedyCraft -> Uni Attachment download.";
                    importDataItem.ExternalID = d.UniDocID.ToString();

                    if (!importDataItem.AddToImportData(m))
                    {
                        _ = MessageBox.Show(importDataItem.m_error);
                    }
                }
            }
        }

        private void SaveSchemaDataToSC(List<UniDocSelected> inUniDocSelected)
        {
            // Same queueing as for attachments, but it builds form models and uses handler 6.
            if (inUniDocSelected.Count > 0)
            {
                Fennotor.Import.SpeedyCraft.ImportDataItem importDataItem = new Fennotor.Import.SpeedyCraft.ImportDataItem();

                importDataItem.Connection = Connection;
                importDataItem.Import_SourceRef = conf_ImportSourceRef;
                importDataItem.ImportAgentRef = 800;
                importDataItem.Import_HandlerRef = 6;//Schema

                foreach (UniDocSelected d in inUniDocSelected)
                {
                    SCSchemaModel m = new SCSchemaModel();
                    m.DocID = d.UniDocID;
                    m.Description = d.Description;
                    m.FileName = d.FileName;
                    m.OrderNr = conf_CurrentOrderId;
                    importDataItem.Description = "SpeedyCraft -> Uni Schema download.";
                    importDataItem.ExternalID = d.UniDocID.ToString();


                    if (!importDataItem.AddToImportData(m))
                    {
                        _ = MessageBox.Show(importDataItem.m_error);
                    }
                }
            }
        }

        /// <summary>
        /// Any exception, whether from creating the client or from StartSync, is reported as the
        /// sync application not running.
        /// </summary>
        private void TriggerSync()
        {
            try
            {
                FennotorSyncClient objClient = new FennotorSyncClient();
                objClient.StartSync(Connection);
            }
            catch (Exception)
            {
                _ = MessageBox.Show("Fennotor synchronization application is not running! Please start it.", "Warning");
            }
        }

        /// <summary>
        /// For a loaded order, it opens the remote assignment by external id and hands control to
        /// its document menu. The assignment is closed when the menu returns.
        /// </summary>
        private void OpenSpeedyCraftAdmin_Click(object sender, RoutedEventArgs e)
        {
            if (OrderLoadedOkay)
            {
                SCMainSettings SCSetting = new SCMainSettings(Connection);
                if (SCSetting.Setting == null)
                {
                    MessageBox.Show(SCSetting.Error);
                    return;
                }

                if (SCSetting.Setting == null)
                {
                    MessageBox.Show(SCSetting.Error);
                    return;
                }

                SCImpExpLibBuilder LBuilder = new SCImpExpLibBuilder();
                CSCImpExpNET SCImpExp = LBuilder.CreateSCImpExpObject(SCSetting.Setting.SpeedyCraftDataBaseIP, SCSetting.Setting.SpeedyCraftDataBasePort, SCSetting.Setting.SpeedyCraftDataBaseEngine, SCSetting.Setting.SpeedyCraftServerName);
                if (SCImpExp == null)
                {
                    MessageBox.Show(LBuilder.ERROR);
                    return;
                }

                try
                {
                    #region Read
                    CSCAssignment oAssignment = SCImpExp.CreateAssignmentObject();
                    if (!oAssignment.Open("AssignmentIDExt='" + conf_CurrentOrderId.ToString() + "'", ""))
                    {
                        _ = MessageBox.Show("Error on open tblAssignment table!");
                    }
                    else
                    {

                        if (oAssignment.Count > 0)
                        {
                            oAssignment.DocumentMenu();
                        }
                        else
                        {
                            _ = MessageBox.Show("Order in SpeedyCraft not found!");
                        }

                        oAssignment.Close();
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    _ = MessageBox.Show(ex.Message.ToString());
                }
            }
        }

        /// <summary>
        /// By the time this runs, the click has already toggled the box. If the new state is
        /// unchecked and a remote assignment is known, the box is rechecked with a warning and
        /// nothing is saved. For example, with remote id 55 an uncheck is undone, while with -1 the
        /// uncheck is saved.
        /// </summary>
        private void cbExportOrder_Click(object sender, RoutedEventArgs e)
        {
            // The ! applies to the nullable IsChecked and the result is cast back to bool.
            if ((bool)!cbExportOrder.IsChecked && conf_CurrentSCOrderId > 0)
            {
                cbExportOrder.IsChecked = true;
                MessageBox.Show("Ordre er allerede synkronisert til SpeedyCraft og kan ikke tilbakekalles.", "Advarsel");
                return;
            }

            p_SaveData();
        }

        private void OpenIntegrationHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The path is built from the process's current directory, not the executable's
                // folder, so it depends on where the application was started.
                string path = System.Environment.CurrentDirectory + "\\Fennotor\\speedycraft\\Speedycraft Integration Manual.pdf";
                Process pdfPr = new Process();
                pdfPr.StartInfo.FileName = path;
                // Shell execution is needed so the operating system opens the PDF with its
                // associated program.
                pdfPr.StartInfo.UseShellExecute = true;
                pdfPr.Start();
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Sets Include on every item of the grid's current view, then refreshes the view so the
        /// checkboxes show the new values.
        /// </summary>
        private void CheckAllDocument_Click(object sender, RoutedEventArgs e)
        {
            if (datagridDocuments.ItemsSource != null)
            {
                foreach (DocumentItem _item in datagridDocuments.Items)
                {
                    _item.Include = true;
                }
                datagridDocuments.Items.Refresh();
            }
        }
        /// <summary>
        /// Clears Include on every item of the current view and refreshes it, mirroring
        /// CheckAllDocument_Click.
        /// </summary>
        private void UnCheckAllDocument_Click(object sender, RoutedEventArgs e)
        {
            if (datagridDocuments.ItemsSource != null)
            {
                foreach (DocumentItem _item in datagridDocuments.Items)
                {
                    _item.Include = false;
                }
                datagridDocuments.Items.Refresh();
            }
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // A loop waiting in its delay exits at its next cancellation check.
            _autoRefreshCancellationTokenSource?.Cancel();
        }
    }
}
