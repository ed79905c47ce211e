/*
 * Shows one serialized order line. When the window loads, Data is deserialized into an order
 * product model, and its tracking ID, order number, varenr, varetekst, quantity, price, lager and
 * item number are written into text boxes. Data must be set before the window is shown, and
 * exceptions are not caught.
 */
using Fennotor.Import.Data;
using Fennotor.Import.SpeedyCraft.Model;
using System.Windows;
using System.Windows.Controls;

namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Interaction logic for ImportOrderProductDetailsWindow.xaml
    /// </summary>
    public partial class ImportOrderProductDetailsWindow : Window
    {
        public string Data { get; set; }

        public ImportOrderProductDetailsWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            OrderProductModel oItem = StringsSerializationMethods.DeserializeFromString<OrderProductModel>(Data);
            this.tbTrackingID.Text = oItem.trackingid.ToString();
            this.tbOrdreNr.Text = oItem.ordrenr.ToString();
            this.tbVareNr.Text = oItem.varenr;
            this.tbVarenavn.Text = oItem.varetekst;
            this.tbAntall.Text = oItem.antall.ToString();
            this.tbPris.Text = oItem.pris.ToString();
            this.tbLager.Text = oItem.lager.ToString();
            this.tbItemNr.Text = oItem.itemnr;
        }
    }
}
