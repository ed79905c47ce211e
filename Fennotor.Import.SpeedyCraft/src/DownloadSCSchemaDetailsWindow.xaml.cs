/*
 * Shows one serialized schema record. The caller sets Data and then calls Setup, which
 * deserializes it into a schema model and writes the document ID, order number, file name and
 * description into text boxes. Window_Loaded does nothing, so the boxes stay empty until Setup
 * runs, and any exception is shown in a message box.
 */
using Fennotor.Import.Data;
using Fennotor.Import.SpeedyCraft.Model;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Interaction logic for DownloadSCSchemaDetailsWindow.xaml
    /// </summary>
    public partial class DownloadSCSchemaDetailsWindow : Window
    {
        public string Data { get; set; }

        public DownloadSCSchemaDetailsWindow()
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
                Model.SCSchemaModel oItem = StringsSerializationMethods.DeserializeFromString<Model.SCSchemaModel>(Data);
                this.tbDocID.Text = oItem.DocID.ToString();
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
