/*
 * Lets the user pick a customer number series from a database and hands the chosen name back to
 * the caller. Setup stores the connection and loads the list at once. Any NumberSerie value set
 * before Setup is used to preselect the matching row. Choosing an entry in the combo box
 * overwrites that value, and the caller reads it after the window closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Fennotor.Common.Utils;
using Fennotor.Interop.UniV3;
using System.Data;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync.SpeedyCraft.Settings
{
    public partial class CustomerSerieWindow : Window
    {
        private IUniClientConnection conn;
        /// <summary>
        /// Rebuilt on every load. Index 0 is always the blank placeholder, followed by one entry
        /// per row returned by the query.
        /// </summary>
        public List<NumberSerieItem> NumberSerieItemList { get; set; }
        public string NumberSerie
        {
            get
            {
                return _selectedNumberSerie;
            }
            set
            {
                _selectedNumberSerie = value;
            }
        }
        /// <summary>
        /// The backing field for NumberSerie. It starts as "", which LoadDataFromUni reads as
        /// "nothing to preselect".
        /// </summary>
        private string _selectedNumberSerie = "";
        public CustomerSerieWindow()
        {
            InitializeComponent();          
        }

        /// <summary>
        /// Call this after setting NumberSerie. LoadDataFromUni runs here and reads the current
        /// name to choose the initial selection.
        /// </summary>
        public void Setup(IUniClientConnection connection)
        {
            conn = connection;
            LoadDataFromUni();
        }

        private void ButtonWindowExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void LoadDataFromUni()
        {
            // Binds an empty list before querying. If the query returns no rows, the early return
            // skips the later binding and the combo box shows nothing.
            cbCustomerNumberSerie.ItemsSource = new List<NumberSerieItem>();
            NumberSerieItemList = new List<NumberSerieItem>();
            // Puts a blank entry (ID 0, empty name) first, so the user can choose "no series".
            NumberSerieItemList.Add(new NumberSerieItem(0, ""));
            if (conn != null)
            {
                try
                {
                    // Returns the ID and name of every series whose register is named 'Debitor'.
                    string SQLText = string.Format(
                   "Select ID, Navn from c..NrSerie where RegisterID in (SELECT ID FROM c..NrSerieRegister where Navn = 'Debitor') ");
                    DataTable tab = conn.ExecuteDataTable(SQLText);
                    // A null table and a table with zero rows are treated the same way: an error
                    // box is shown and the placeholder list is never bound.
                    if ((tab != null) && (tab.Rows.Count > 0))
                    {
                        foreach (DataRow row in tab.Rows)
                        {
                            NumberSerieItemList.Add(new NumberSerieItem(row.Field<int>("ID"), row.Field<string>("Navn")));
                        }
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("No customer number series found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    cbCustomerNumberSerie.ItemsSource = NumberSerieItemList;
                    if (_selectedNumberSerie != "")
                    {
                        // Matches on Name, so the stored value must equal a series name exactly.
                        // If nothing matches, the selection is left as it is.
                        NumberSerieItem item = NumberSerieItemList.Where(a => a.Name == _selectedNumberSerie).FirstOrDefault();
                        if (item != null)
                        {
                            cbCustomerNumberSerie.SelectedItem = item;
                        }
                    }
                    else
                    {
                        // -1 leaves the combo box with no selection at all, not even the blank
                        // placeholder.
                        cbCustomerNumberSerie.SelectedIndex = -1;
                    }
                }
                catch (EvaluateException DSException)
                {
                    System.Windows.MessageBox.Show(DSException.Message.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                System.Windows.MessageBox.Show("Connection object  is  null.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        private void cbCustomerNumberSerie_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Whatever is stored here is what NumberSerie returns to the caller once the dialog
            // closes.
            _selectedNumberSerie = cbCustomerNumberSerie.SelectedValue.ToString();
        }

    }

    /// <summary>
    /// One row of the number-series query. The entry with ID 0 and an empty name is the placeholder
    /// added ahead of the real rows.
    /// </summary>
    public class NumberSerieItem
    {
        public int ID { get; set; }
        public string Name { get; set; }

        public NumberSerieItem(int id, string name)
        {
            ID = id;
            Name = name;
        }
    }
}
