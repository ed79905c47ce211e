using Fennotor.Import.Data;
using Fennotor.Import.SpeedyCraft.Model;
using System.Windows;

namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Interaction logic for ImportOrderNoteDetailsWindow.xaml
    /// </summary>
    public partial class ImportOrderNoteDetailsWindow : Window
    {
        public string Data { get; set; }

        public ImportOrderNoteDetailsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on the Loaded event wired in the XAML. Data must hold a serialized OrderNoteModel
        /// before the window is shown.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            OrderNoteModel oItem = StringsSerializationMethods.DeserializeFromString<OrderNoteModel>(Data);
            this.tbOrdreNr.Text = oItem.FK_ID.ToString();
            this.tbTitle.Text = oItem.Title;
            this.tbMessage.Text = oItem.Message;
            this.tbDato.Text = oItem.Dato.ToString();
        }
    }
}
