/*
 * A WPF window lists the documents attached to one order and its project, lets the user add files
 * from disk, open any row, and queue checked rows for export. Setting CurrentOrderId fills the
 * grid by first looking up the order's project number and then querying documents whose archive
 * codes link to either number, so Connection must be set before it. Saving splits the checked rows
 * by Type, writes one import record per row through ImportDataItem, starts the sync client once if
 * anything was queued, and reloads the grid. Opening a row either exports a database document to a
 * temporary file through a COM component or uses a local file's stored path, then hands the file
 * to the shell and waits. Closing the window asks for confirmation while any row is still checked.
 */
using Fennotor.Import.SpeedyCraft;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.SpeedyCraftOrderTab.Data.Main;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using System.Data;
using System.Diagnostics;
using Fennotor.Sync.Client;

namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    /// <summary>
    /// Interaction logic for AddDocument.xaml
    /// </summary>
    public partial class AddDocument : Window
    {
        public AddDocument()
        {
            InitializeComponent();
        }

        #region Properties
        /// <summary>
        /// Used by every query, by the import records and by the sync client; it must be assigned
        /// before CurrentOrderId, whose setter queries through it at once.
        /// </summary>
        public IUniClientConnection Connection { get; set; }
        /// <summary>
        /// -1 means no order; Setup and LoadDataFromUNI do nothing until a value above -1 is set.
        /// </summary>
        private int conf_CurrentOrderId = -1;
        /// <summary>
        /// Write-only. Assigning it immediately runs Setup, so any value of 0 or more starts
        /// database queries.
        /// </summary>
        public int CurrentOrderId
        {
            set
            {
                conf_CurrentOrderId = value;
                this.Setup();
            }
        }
        /// <summary>
        /// Copied into each import record as Import_SourceRef; stays -1 unless it is set before
        /// saving.
        /// </summary>
        private int conf_ImportSourceRef = -1;
        public int ImportSourceRef
        {
            set
            {
                conf_ImportSourceRef = value;
            }
        }
        #endregion

        #region Execution Code
        /// <summary>
        /// Returns quietly when no order has been set; otherwise reloads the grid.
        /// </summary>
        public void Setup()
        {
            if (this.conf_CurrentOrderId > -1)
            {
                LoadDataFromUNI();
            }
        }

        /// <summary>
        /// Queues each selected database document as one import record. A single ImportDataItem is
        /// reused: its Description and ExternalID are overwritten for each row before
        /// AddToImportData, and ExternalID is the document ID. A failed add shows m_error, and the
        /// loop continues with the next row.
        /// </summary>
        private void SaveDataToUni(List<UniDocSelected> inUniDocSelected)
        {
            if (inUniDocSelected.Count > 0)
            {
                ImportDataItem importDataItem = new ImportDataItem();

                // Agent and handler references are fixed values; only Import_SourceRef comes from
                // this window's settings.
                importDataItem.Connection = Connection;
                importDataItem.Import_SourceRef = this.conf_ImportSourceRef;
                importDataItem.ImportAgentRef = 800;
                importDataItem.Import_HandlerRef = 4;

                foreach (var item in inUniDocSelected)
                {
                    Fennotor.Import.SpeedyCraft.Model.UniDocumentModel recUniDocumentModel = new Fennotor.Import.SpeedyCraft.Model.UniDocumentModel();
                    recUniDocumentModel.DocID = item.UniDocID;
                    recUniDocumentModel.Description = item.Description.ToString();
                    recUniDocumentModel.FileName = item.FileName.ToString();
                    recUniDocumentModel.OrderNr = this.conf_CurrentOrderId;

                    importDataItem.Description = "Uni -> SpeedyCraft dokument eksport.";
                    importDataItem.ExternalID = item.UniDocID.ToString();

                    bool ret = importDataItem.AddToImportData(recUniDocumentModel);

                    if (!ret) { MessageBox.Show(importDataItem.m_error); }

                }
            }
        }

        /// <summary>
        /// Queues rows the same way as SaveDataToUni but with handler reference 7 and a generated
        /// ExternalID, because files from disk carry no document ID.
        /// </summary>
        private void SaveLocalDataToUni(List<UniDocSelected> inUniDocSelected)
        {
            if (inUniDocSelected.Count > 0)
            {
                ImportDataItem importDataItem = new ImportDataItem();

                importDataItem.Connection = Connection;
                importDataItem.Import_SourceRef = this.conf_ImportSourceRef;
                importDataItem.ImportAgentRef = 800;
                importDataItem.Import_HandlerRef = 7;

                int count = 0;
                foreach (var item in inUniDocSelected)
                {
                    count++;

                    Fennotor.Import.SpeedyCraft.Model.UniDocumentModel recUniDocumentModel = new Fennotor.Import.SpeedyCraft.Model.UniDocumentModel();
                    recUniDocumentModel.DocID = item.UniDocID;
                    recUniDocumentModel.Description = item.Description.ToString();
                    recUniDocumentModel.FileName = item.FileName.ToString();
                    recUniDocumentModel.OrderNr = this.conf_CurrentOrderId;

                    importDataItem.Description = "Local File -> SpeedyCraft upload.";
                    // ExternalID is the current time as seventeen digits down to milliseconds,
                    // followed by the 1-based position in the list, so the third file in a batch
                    // ends in "3".
                    importDataItem.ExternalID = string.Format("{0}{1}",System.DateTime.Now.ToString("yyyyMMddHHmmssfff"), count.ToString());

                    bool ret = importDataItem.AddToImportData(recUniDocumentModel);

                    if (!ret) { MessageBox.Show(importDataItem.m_error); }

                }

            }
        }

        #endregion

        #region Data handling
        /// <summary>
        /// Replaces the grid's source with a freshly queried list. Rows added from disk are
        /// dropped, because the new list holds only query results.
        /// </summary>
        private void LoadDataFromUNI()
        {
            if (this.conf_CurrentOrderId > -1)
            {
                OrderDocuments = new List<UniDocumentItem>();
                OrderDocuments = GetUniDocuments(conf_CurrentOrderId);

                this.datagridUniDocuments.ItemsSource = OrderDocuments;
            }
        }
        List<UniDocumentItem> OrderDocuments { get; set; }
        /// <summary>
        /// Looks up the project number first, then returns one item per result row. On a query
        /// error it shows the exception text and returns whatever rows were collected, possibly
        /// none.
        /// </summary>
        private List<UniDocumentItem> GetUniDocuments(int inOrderNr)
        {
            int projectNumber = this.GetProjectNumber(inOrderNr);

            List<UniDocumentItem> lstUniDocuments = new List<UniDocumentItem>();

            try
            {
                // Selects documents whose type 2 link shares an archive code with a type 7 link
                // keyed by the project number, or with a type 20 link keyed by the order number.
                // @1 and @2 take those two values in that order.
                string strSQL = @"SELECT d.ID, ISNULL(d.doknavn,'') AS doknavn, ISNULL(d.Beskrivelse,'') AS Beskrivelse
                FROM c..Dok AS d
                LEFT JOIN c..ArchiveCodeLink AS cl ON d.ID = cl.ForeignKey
                WHERE cl.Type = 2 AND cl.ArchiveCode in
                (SELECT cl1.ArchiveCode
                    FROM c..ArchiveCodeLink AS cl1
                    WHERE (cl1.Type = 7 AND cl1.ForeignKey = @1) OR (cl1.Type = 20 AND cl1.ForeignKey = @2))";

                DataTable dtDocuments = null;
                dtDocuments = Connection.ExecuteDataTable(strSQL, projectNumber, inOrderNr);

                if (dtDocuments != null)
                {
                    if (dtDocuments.Rows.Count > 0)
                    {
                        foreach (DataRow row in dtDocuments.Rows)
                        {
                            object[] recData = row.ItemArray;
                            // Column 2 (description) is passed before column 1 (name). ISNULL in
                            // the query already turns NULLs into empty strings.
                            UniDocumentItem uniDoc = new UniDocumentItem((int)recData[0], recData[2]?.ToString() ?? "", recData[1]?.ToString() ?? "");
                            lstUniDocuments.Add(uniDoc);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }

            return lstUniDocuments;
        }

        /// <summary>
        /// Returns dim1 of the first matching order row. It returns -1 when no row exists or when
        /// dim1 is 0.
        /// </summary>
        private int GetProjectNumber(int inOrderNr)
        {
            int projectNumber = -1;

            string strSQL = "SELECT o.dim1 AS ProjectNr FROM c..ORDRE AS o WHERE o.Ordrenr = @1";

            DataTable dtOrders = null;
            dtOrders = Connection.ExecuteDataTable(strSQL, inOrderNr);

            if (dtOrders != null)
            {
                if (dtOrders.Rows.Count > 0)
                {
                    object[] recData = dtOrders.Rows[0].ItemArray;

                    if (recData != null)
                    {
                        var projNr = (int)recData[0];
                        if (projNr != 0)
                        {
                            projectNumber = projNr;
                        }
                    }

                }
            }

            return projectNumber;

        }

        #endregion

        #region Buttons
        private void OrderHeaderRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadDataFromUNI();
        }
        /// <summary>
        /// After a Yes answer, checked rows are split by Type: "System" rows go to SaveDataToUni,
        /// "Lokal" rows go to SaveLocalDataToUni, and rows of any other type are skipped. The sync
        /// client starts at most once per save. The grid is reloaded from the database afterwards,
        /// even when nothing was checked.
        /// </summary>
        private void OrderHeaderSave_Click(object sender, RoutedEventArgs e)
        {
            bool bCanSynchronize = false;

            // No is the default button, so pressing Enter cancels.
            MessageBoxResult result = MessageBox.Show(string.Format("Synkronirere markerte dokumenter til SpeedyCraft?"), "Advarsel",
                                              MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (result == MessageBoxResult.Yes)
            {
                bCanSynchronize = true;
            }

            if (bCanSynchronize)
            {
                bool bNeedSync = false;
                List<UniDocSelected> sendUniDocuments = new List<UniDocSelected>();
                List<UniDocSelected> sendLocalDocuments = new List<UniDocSelected>();

                var lstUniDocuments = this.datagridUniDocuments.ItemsSource as List<UniDocumentItem>;
                foreach (UniDocumentItem item in lstUniDocuments)
                {
                    if (item.Include)
                    {
                        if ("System" == item.Type)
                        {
                            sendUniDocuments.Add(new UniDocSelected(item.ID, item.Description, item.FileName));
                        }
                        if ("Lokal" == item.Type)
                        {
                            sendLocalDocuments.Add(new UniDocSelected(item.ID, item.Description, item.FileName));
                        }
                    }
                }

                if (sendUniDocuments.Count > 0)
                {
                    this.SaveDataToUni(sendUniDocuments);
                    bNeedSync = true;
                }

                if (sendLocalDocuments.Count > 0)
                {
                    this.SaveLocalDataToUni(sendLocalDocuments);
                    bNeedSync = true;
                }

                if (bNeedSync)
                {
                    TriggerSync();
                }

                this.LoadDataFromUNI();

            }
        }

        /// <summary>
        /// Any exception from creating or starting the client is reported as the sync application
        /// not running. Records already queued stay queued.
        /// </summary>
        private void TriggerSync()
        {
            try
            {
                FennotorSyncClient FennotorSyncClient = new FennotorSyncClient();
                FennotorSyncClient.StartSync(this.Connection);
            }
            catch (Exception)
            {
                MessageBox.Show("Fennotor synchronization application is not running! Please start it.", "Warning");
            }
        }


        private void OrderHeaderExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Closing is cancelled only when ConfirmToExit returns false, which happens when rows are
        /// checked and the user answers No.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (e != null)
            {
                bool isConfirm = this.ConfirmToExit();

                if (isConfirm == true)
                {
                    e.Cancel = false;
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }
        /// <summary>
        /// F7 runs the same save path as the button, but only while the button is enabled. The
        /// handler ignores its arguments, so nulls are passed.
        /// </summary>
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if ((this.OrderHeaderSave.IsEnabled) && (e.Key == Key.F7))
            {
                this.OrderHeaderSave_Click(null, null);
            }
        }
        #endregion

        #region Handling data

       
        /// <summary>
        /// Returns true at the first row with Include set, and false for an empty list.
        /// </summary>
        private bool IfSomeRecordsInListChecked()
        {
            var lstUniDocuments = this.datagridUniDocuments.ItemsSource as List<UniDocumentItem>;
            foreach (UniDocumentItem item in lstUniDocuments)
            {
                if (item.Include)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// No prompt appears at all when nothing is checked.
        /// </summary>
        private bool ConfirmToExit()
        {
            bool canExit = true;

            if (this.IfSomeRecordsInListChecked())
            {
               
                string messageBoxText = "Endringer er ikke lagret, vil du lukke uten å lagre?";
                string caption = "Advarsel";
                MessageBoxResult result = MessageBox.Show(messageBoxText, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                if (result == MessageBoxResult.No)
                {
                    canExit = false;
                }

            }

            if (canExit)
                return true;
            else
                return false;
        }

        #endregion

        #region Local File add to grid
        /// <summary>
        /// Lets the user pick an existing file and inserts it as a new first row with ID 0. The
        /// full path goes in the description argument and the bare name in the file-name argument,
        /// so C:\docs\a.pdf becomes a.pdf. Opening a local row later reads the path back from
        /// Description.
        /// </summary>
        private void OrderHeaderDocumentAdd_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.CheckPathExists = true;
            dialog.CheckFileExists = true;
            dialog.AddExtension = true;

            if (System.Windows.Forms.DialogResult.OK == dialog.ShowDialog())
            {
                var filePath = dialog.FileName;
                var fileName = filePath.Substring(filePath.LastIndexOf("\\") + 1);
                UniDocumentItem uniDocument = new UniDocumentItem(0, filePath, fileName, true);

                try
                {
                    // A pending cell edit is committed before the source is swapped. An exception
                    // here is swallowed, so the file is still added.
                    if (datagridUniDocuments.IsBeingEdited)
                    {
                        datagridUniDocuments.EndEdit();
                    }
                }
                catch (Exception)
                {
                }

                var lstUniDocuments = this.datagridUniDocuments.ItemsSource as List<UniDocumentItem>;
                OrderDocuments = new List<UniDocumentItem>();
                lstUniDocuments.Insert(0, uniDocument);
                OrderDocuments = lstUniDocuments.ToList();

                // List<T> raises no change notifications, so the grid is pointed at an empty list
                // and then at a new copy. This makes it redraw with the inserted row.
                this.datagridUniDocuments.ItemsSource = new List<UniDocumentItem>();
                this.datagridUniDocuments.ItemsSource = OrderDocuments;
            }
        }
        #endregion

        #region Open document from grid

        /// <summary>
        /// Builds a new context menu on each right-click from the UIElement[] stored under the
        /// "ContextMenu" resource key.
        /// </summary>
        private void datagridUniDocuments_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Xceed.Wpf.DataGrid.DataGridControl _dataGrid = sender as Xceed.Wpf.DataGrid.DataGridControl;
            _dataGrid.ContextMenu = new ContextMenu()
            {
                ItemsSource = new CompositeCollection() { new CollectionContainer()
                                 { Collection = this.Resources["ContextMenu"] as UIElement[] }          }
            };
        }

        private void OrderDocumentOpen_Click(object sender, RoutedEventArgs e)
        {
            PrepareOpenDocumentToView();
        }

        /// <summary>
        /// Enables the command only when no parameter is passed. With a parameter, CanExecute keeps
        /// its default of false.
        /// </summary>
        private void OpenDocumentCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (e.Parameter == null)
            {
                e.CanExecute = true;
                return;
            }
        }

        private void OpenDocumentCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PrepareOpenDocumentToView();
        }
        private void PrepareOpenDocumentToView()
        {

            // The selected item is looked up in the source list, so a sorted grid still opens the
            // row the user chose.
            if (datagridUniDocuments.SelectedIndex > -1)
            {
                List<UniDocumentItem> itemsCollection = this.datagridUniDocuments.ItemsSource as List<UniDocumentItem>;
                int currentIndex = itemsCollection.IndexOf(this.datagridUniDocuments.SelectedItem as UniDocumentItem);
                string type = itemsCollection[currentIndex].Type;
                int docId = itemsCollection[currentIndex].ID;
                string docFileName = "";
                bool needDeleteFileAfterViewClose = false;

                // A database document is exported to a temporary file that is deleted after
                // viewing. A local row opens its stored path directly, and that file is never
                // deleted.
                if (type == "System")
                {
                    docFileName = this.ExportUniDocument(docId);
                    needDeleteFileAfterViewClose = true;
                }
                if (type == "Lokal")
                {
                    docFileName = itemsCollection[currentIndex].Description;
                }

                this.OpenUniDocumentToView(docFileName, needDeleteFileAfterViewClose);
            }
        }
        /// <summary>
        /// Reads the stored path for the document and keeps only its file name. A COM component
        /// created from its ProgID then writes the document into a fixed subfolder of the user's
        /// temp folder.
        /// </summary>
        string ExportUniDocument(int DokID)
        {
            try
            {
                dynamic dynEditObject = null;
                Type dType = System.Type.GetTypeFromProgID("uDokLib.uDok");

                string strSQL = "select binHeader as FilePath from c..Dok where ID=@1 ";

                var fileName = Path.GetFileName(Connection.GetSQL<string>(strSQL, DokID));

                dynEditObject = Activator.CreateInstance(dType);
                // The component receives the connection's US value before it exports anything.
                dynEditObject.US = Connection.US;
                string subPath = Path.GetTempPath() + "SpeedyCraftTemp\\";

                if (!Directory.Exists(subPath))
                {
                    Directory.CreateDirectory(subPath);
                }

                string filePath = subPath + "\\" + fileName;

                // A leftover copy from an earlier view is removed first. That way the existence
                // check after ExportDoc succeeds only if this export wrote the file.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                dynEditObject.ExportDoc(DokID, filePath);

                // The path is returned only when the export produced a file. Every other outcome
                // yields "", which OpenUniDocumentToView ignores.
                if (File.Exists(filePath))
                {
                    return filePath;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error open document", MessageBoxButton.OK);
            }
            return "";
        }
        /// <summary>
        /// Does nothing for an empty or missing path. Otherwise it opens the file with its
        /// shell-associated program and blocks this window's thread until that process exits. It
        /// then deletes the file if asked to.
        /// </summary>
        void OpenUniDocumentToView(string filePath, bool needDeleteFileAfterViewClose)
        {
            if (string.IsNullOrEmpty(filePath))
                return;

            if (!File.Exists(filePath))
                return;

            Process myProcess = new Process();
            myProcess.StartInfo = new ProcessStartInfo(filePath) { UseShellExecute = true };
            myProcess.Start();

            try
            {
                // If the shell opens the file without starting a process that can be tracked,
                // WaitForExit throws InvalidOperationException. The method then returns, and a
                // temporary file is left in place.
                myProcess.WaitForExit();
            }
            catch (InvalidOperationException)
            {
                return;
            }

            if (needDeleteFileAfterViewClose)
            {
                File.Delete(filePath);
            }
        }
        #endregion

    }
}
