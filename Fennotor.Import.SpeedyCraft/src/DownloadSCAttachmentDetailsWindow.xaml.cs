/*
 * Shows one serialized attachment record in a window. The caller sets Data and then calls Setup,
 * which deserializes it into an attachment model and writes the document ID, order number, file
 * name and description into four text boxes. Any exception, including one raised by a null field's
 * ToString, is shown in a message box instead of being thrown.
 */
using Fennotor.Import.Data;
using Fennotor.Import.SpeedyCraft.Model;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Interaction logic for DownloadSCAttachmentDetailsWindow.xaml
    /// </summary>
    public partial class DownloadSCAttachmentDetailsWindow : Window
    {
        public string Data { get; set; }

        public DownloadSCAttachmentDetailsWindow()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Must be called after Data is set and is the only place the boxes are filled, because
        /// Window_Loaded does nothing.
        /// </summary>
        public void Setup()
        {
            try
            {
                Model.SCAttachmentModel oItem = StringsSerializationMethods.DeserializeFromString<Model.SCAttachmentModel>(Data);
                this.tbDocID.Text = oItem.DocID.ToString();
                this.tbOrderNr.Text = oItem.OrderNr.ToString();
                this.tbFileName.Text = oItem.FileName.ToString();
                this.tbDescription.Text = oItem.Description.ToString();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.ToString());
            }
        }
    }
}
