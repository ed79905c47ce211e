/*
 * Shows one serialized order. When the window loads, Data is deserialized into an order model, and
 * its order number, comments, dim1 (shown as the project number), customer number, order date,
 * case worker and free text fill the text boxes. Data must be set before loading, and exceptions
 * are not caught.
 */
using Fennotor.Import.SpeedyCraft.Model;
using System.Windows;
using System.Windows.Controls;

namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Interaction logic for ImportOrderDetailsWindow.xaml
    /// </summary>
    public partial class ImportOrderDetailsWindow : Window
    {

        public string Data { get; set; }
        public ImportOrderDetailsWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            OrderModel oItem = Fennotor.Import.Data.StringsSerializationMethods.DeserializeFromString<OrderModel>(Data);
            this.tbOrdreNr.Text = oItem.ordrenr.ToString();
            this.tbKommentarer.Text = oItem.kommentarer;
            this.tbProjectNr.Text = oItem.dim1.ToString();
            this.tbKundeNr.Text = oItem.kundenr.ToString();
            this.tbOrdredato.Text = oItem.Ordredato.ToString();
            this.tbCaseWorker.Text = oItem.CaseWorker.ToString();
            this.tbFritekst.Text = oItem.fritekst;
        }
    }
}
