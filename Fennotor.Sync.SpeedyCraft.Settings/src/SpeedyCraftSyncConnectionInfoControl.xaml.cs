/*
 * Settings panel for the sync connection, bound to a view model that holds all the connection
 * values. Three buttons read the database address, port, engine and server name from the view
 * model and first check that an import/export object can be created from them. One button only
 * reports the result of that check. The other two, on success, open the priority or order-type
 * editor with those values plus the library setting. A fourth button asks for a user connection,
 * opens CustomerSerieWindow with the current series name, and writes the chosen name back to the
 * view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Fennotor.Sync.SpeedyCraft;
using NSSCImpExpLibBuilder;
using SpeedyCraftOrderTypeGUI;

namespace Fennotor.Sync.SpeedyCraft.Settings
{
    public partial class SpeedyCraftSyncConnectionInfoControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set once in the constructor. Every handler and the ConnectionInfo property read and
        /// write settings through it.
        /// </summary>
        private SpeedyCraftSyncConnectionInfoViewModel ViewModel;

        /// <summary>
        /// A pass-through to the view model. Values written here land where the bindings in the
        /// view can see them.
        /// </summary>
        public string ConnectionInfo
        {
            get { return ViewModel.ConnectionInfo; }
            set { ViewModel.ConnectionInfo = value; }
        }

        public SpeedyCraftSyncConnectionInfoControl(SpeedyCraftSyncConnectionInfoViewModel viewModel)
        {
            ViewModel = viewModel;
            InitializeComponent();
            // Makes the view model the binding source for everything in the XAML.
            this.DataContext = ViewModel;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Reads the four connection values from the view model when clicked, so edits the user has
        /// just made are included. The library setting is not used here, unlike in the editor
        /// buttons.
        /// </summary>
        private void TestConnection_Click(object sender, RoutedEventArgs e)
        {
            String SpeedyCraftDataBaseIP = ViewModel.SpeedyCraftDataBaseIP;
            String SpeedyCraftDataBasePort = ViewModel.SpeedyCraftDataBasePort;
            String SpeedyCraftDataBaseEngine = ViewModel.SpeedyCraftDataBaseEngine;
            String SpeedyCraftServerName = ViewModel.SpeedyCraftServerName;
            try
            {
                SCImpExpLibBuilder oSCImpExpLibBuilder = new SCImpExpLibBuilder();

                // A null result means creation failed, and the builder's ERROR text is shown. The
                // created object is only checked and then discarded.
                if (oSCImpExpLibBuilder.CreateSCImpExpObject(SpeedyCraftDataBaseIP, SpeedyCraftDataBasePort, SpeedyCraftDataBaseEngine, SpeedyCraftServerName) == null)
                {
                    MessageBox.Show(oSCImpExpLibBuilder.ERROR,"",MessageBoxButton.OK, MessageBoxImage.Error);
                }else{
                    // A success message is shown only when a non-null object comes back.
                    // Exceptions are caught below and shown with a "Fatal error:" prefix.
                    MessageBox.Show("Tilkobling er OK", "", MessageBoxButton.OK, MessageBoxImage.Information);
                }

            }
            catch (Exception DSException)
            {
                MessageBox.Show("Fatal error: " + DSException.Message.ToString(), "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EditPriorities_Click(object sender, RoutedEventArgs e)
        {
            String SpeedyCraftDataBaseIP = ViewModel.SpeedyCraftDataBaseIP;
            String SpeedyCraftDataBasePort = ViewModel.SpeedyCraftDataBasePort;
            String SpeedyCraftDataBaseEngine = ViewModel.SpeedyCraftDataBaseEngine;
            String SpeedyCraftImpExpLib = ViewModel.SpeedyCraftImpExpLib;
            String SpeedyCraftServerName= ViewModel.SpeedyCraftServerName;

            try
            {
                SCImpExpLibBuilder oSCImpExpLibBuilder = new SCImpExpLibBuilder();
                if (oSCImpExpLibBuilder.CreateSCImpExpObject(SpeedyCraftDataBaseIP, SpeedyCraftDataBasePort, SpeedyCraftDataBaseEngine,SpeedyCraftServerName) == null)
                {
                    MessageBox.Show(oSCImpExpLibBuilder.ERROR,"",MessageBoxButton.OK, MessageBoxImage.Error);
                    // Returning here stops the priority editor from opening when the connection
                    // check fails.
                    return;
                }
                SpeedyCraftOrderPriorityGUI.MainGUI oSelectGUI = new SpeedyCraftOrderPriorityGUI.MainGUI();
                oSelectGUI.varSpeedyCraftDataBaseIP = SpeedyCraftDataBaseIP;
                oSelectGUI.varSpeedyCraftDataBasePort = SpeedyCraftDataBasePort;
                oSelectGUI.varSpeedyCraftDataBaseEngine = SpeedyCraftDataBaseEngine;
                oSelectGUI.varSpeedyCraftImpExpLib = SpeedyCraftImpExpLib;
                oSelectGUI.varSpeedyCraftServerName= SpeedyCraftServerName;

                // Setup is called only after all five fields are assigned, so the editor starts
                // with the full connection settings.
                oSelectGUI.Setup();
            }
            catch (Exception DSException)
            {
              MessageBox.Show("Fatal error: "+DSException.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EditTypes_Click(object sender, RoutedEventArgs e)
        {
            String SpeedyCraftDataBaseIP = ViewModel.SpeedyCraftDataBaseIP;
            String SpeedyCraftDataBasePort = ViewModel.SpeedyCraftDataBasePort;
            String SpeedyCraftDataBaseEngine = ViewModel.SpeedyCraftDataBaseEngine;
            String SpeedyCraftImpExpLib = ViewModel.SpeedyCraftImpExpLib;
            String SpeedyCraftServerName = ViewModel.SpeedyCraftServerName;

            try
            {
                SCImpExpLibBuilder oSCImpExpLibBuilder = new SCImpExpLibBuilder();
                if (oSCImpExpLibBuilder.CreateSCImpExpObject(SpeedyCraftDataBaseIP, SpeedyCraftDataBasePort, SpeedyCraftDataBaseEngine,SpeedyCraftServerName) == null)
                {
                    MessageBox.Show(oSCImpExpLibBuilder.ERROR,"",MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The unqualified MainGUI resolves to SpeedyCraftOrderTypeGUI through the using
                // directive. The priority handler spells out its namespace to get the other
                // MainGUI.
                SpeedyCraftOrderTypeGUI.MainGUI oSelectGUI = new MainGUI();
                oSelectGUI.varSpeedyCraftDataBaseIP = SpeedyCraftDataBaseIP;
                oSelectGUI.varSpeedyCraftDataBasePort = SpeedyCraftDataBasePort;
                oSelectGUI.varSpeedyCraftDataBaseEngine = SpeedyCraftDataBaseEngine;
                oSelectGUI.varSpeedyCraftImpExpLib = SpeedyCraftImpExpLib;
                oSelectGUI.varSpeedyCraftServerName = SpeedyCraftServerName;

                oSelectGUI.Setup();
            }
            catch (Exception DSException)
            {
                MessageBox.Show("Fatal error: " + DSException.Message.ToString(), "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens a connection dialog first. If the dialog gives no connection, the handler returns
        /// and the view model is left unchanged.
        /// </summary>
        private void btCustomerNumberSerie_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UOConnectionWindow connectionWindow = new UOConnectionWindow();
                connectionWindow.ShowDialog();
                Fennotor.Interop.UniV3.UserConnections.IUniClientConnection uniConnection = connectionWindow.Connection;
                if (uniConnection == null)
                {
                    return;
                }
                CustomerSerieWindow oSerierWindow = new CustomerSerieWindow();
                // A null name is skipped, so the window keeps its "" default and preselects
                // nothing.
                if (ViewModel.CustomerNumberSerie != null)
                {
                    oSerierWindow.NumberSerie = ViewModel.CustomerNumberSerie;
                }
                // NumberSerie must be set before Setup, because Setup loads the list and
                // preselects the matching name right away.
                oSerierWindow.Setup(uniConnection);
                oSerierWindow.ShowDialog();
                // Runs after every close, however the window was closed. It stores the last
                // selected name, or the preset name if nothing was selected.
                ViewModel.CustomerNumberSerie = oSerierWindow.NumberSerie;
            }
            catch (Exception DSException)
            {
                // Also catches exceptions from the window's load that its own EvaluateException
                // handler does not handle.
                MessageBox.Show("Fatal error: " + DSException.Message.ToString(), "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SecretRequisitionRectangle_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The click is passed straight to the view model, which decides what it does.
            ViewModel.ClickSecretRequisitionRectangle();
        }
    }
}
