/*
 * Shows one serialized document record. The caller sets Data and calls Setup, which deserializes
 * it as a Uni document model and fills the order number, file name and description boxes; no
 * document ID is shown. Window_Loaded does nothing, and exceptions are shown in a message box.
 */
using Fennotor.Import.SpeedyCraft.Model;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Interaction logic for LocalFileUploadToSCDetailsWindow.xaml
    /// </summary>
    public partial class LocalFileUploadToSCDetailsWindow : Window
    {
        public string Data { get; set; }

        public LocalFileUploadToSCDetailsWindow()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void Setup()
        {
            try
            {
                Model.UniDocumentModel oItem = Fennotor.Import.Data.StringsSerializationMethods.DeserializeFromString<Model.UniDocumentModel>(Data);
                this.tbOrderNr.Text = oItem.OrderNr.ToString();
                this.tbFileName.Text = oItem.FileName;
                this.tbDescription.Text = oItem.Description;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.ToString());
            }
        }
    }
}
