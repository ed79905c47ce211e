/*
 * Code-behind for a WPF settings control that is handed an existing view model, binds to it
 * through DataContext, and passes ConnectionInfo reads and writes straight to it. The test button
 * reads the four connection fields from that view model and asks the builder to create an
 * import/export object from them. It then shows either success or the builder's error text in a
 * message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Fennotor.Sync.ValbeLix.Settings
{
    /// <summary>
    /// Interaction logic for TransportoppdragSyncConnectionInfoControl.xaml
    /// </summary>
    public partial class TransportoppdragSyncConnectionInfoControl : UserControl
    {
        private TransportoppdragSyncConnectionInfoViewModel ViewModel;

        public string ConnectionInfo
        {
            get { return ViewModel.ConnectionInfo; }
            set
            {
                ViewModel.ConnectionInfo = value;
            }
        }

        /// <summary>
        /// The caller supplies the view model, so the control and its owner share one instance.
        /// Setting it as DataContext makes the XAML bindings edit that same object.
        /// </summary>
        public TransportoppdragSyncConnectionInfoControl(TransportoppdragSyncConnectionInfoViewModel viewModel)
        {
            ViewModel = viewModel;
            this.InitializeComponent();
            this.DataContext = ViewModel;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }


        private void TestConnection_Click(object sender, RoutedEventArgs e)
        {




            // The values are read at click time, so the test uses whatever the bindings have
            // written into the view model so far.
            string IP = ViewModel.SpeedyCraftDataBaseIP;
            string port = ViewModel.SpeedyCraftDataBasePort;
            string DataBaseEngine = ViewModel.SpeedyCraftDataBaseEngine;
            string servername = ViewModel.SpeedyCraftServerName;



            try
            {
                NSSCImpExpLibBuilder.SCImpExpLibBuilder scLibBuilder;
                scLibBuilder = new NSSCImpExpLibBuilder.SCImpExpLibBuilder();
                // A null result means the connection attempt failed, and the builder's ERROR
                // property then supplies the text shown to the user.
                if (scLibBuilder.CreateSCImpExpObject(IP, port, DataBaseEngine, servername) == null)
                {
                    MessageBox.Show(scLibBuilder.ERROR, "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show("Tilkobling er OK", "", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }

            catch (Exception ex)
            {
                MessageBox.Show("Fatal error: " + ex.Message.ToString(), "", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }
    }
}
