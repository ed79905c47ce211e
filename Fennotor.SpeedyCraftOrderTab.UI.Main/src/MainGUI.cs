/*
 * Wraps a WPF window for a caller, keeping the connection and an order id until Setup creates the
 * window and copies both into it. Setup has to run before Save, ShowDialog or ShowDialogDx, since
 * those use the window directly. After Setup, setting CurrentOrderId also updates the window.
 */
using Fennotor.Interop.UniV3.UserConnections;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public class MainGUI
    {
        private MainGuiWindow Window;

        public IUniClientConnection Connection { get; set; }

        /// <summary>
        /// Starts at -1 until a caller sets an order id.
        /// </summary>
        private int conf_CurrentOrderId = -1;

        public MainGUI(IUniClientConnection connection)
        {
            this.Connection = connection;
        }

        public int CurrentOrderId
        {
            set
            {
                this.conf_CurrentOrderId = value;

                // Before Setup the value is only stored, and Setup passes it on later.
                if (this.Window == null)
                {
                    return;
                }

                this.Window.CurrentOrderId = this.conf_CurrentOrderId;
            }
        }

        public void Setup()
        {
            this.Window = new MainGuiWindow();

            this.Window.Connection = this.Connection;

            this.Window.CurrentOrderId = this.conf_CurrentOrderId;
        }

        public void Save()
        {
            this.Window.p_SaveData();
        }

        public bool ShowDialog()
        {
            try
            {
                bool? showResult = Window.ShowDialog();

                // A null dialog result counts as false.
                return showResult.GetValueOrDefault();
            }
            catch (Exception ex)
            {
                // Any exception is shown in a message box, and the method then returns false.
                MessageBox.Show(ex.ToString(), "Advarsel", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            return false;
        }

        public int ShowDialogDx()
        {
            try
            {
                // Shows a 50 by 50 window at top left without blocking, and returns its native
                // window handle as an int.
                Window.Width = 50.0;
                Window.Height = 50.0;

                Window.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                Window.VerticalAlignment = System.Windows.VerticalAlignment.Top;

                Window.Show();

                System.Windows.Interop.WindowInteropHelper help = new System.Windows.Interop.WindowInteropHelper(Window);

                return (int)help.EnsureHandle();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Advarsel", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            // Returns 0 when showing the window throws.
            return 0;
        }

    }
}
