/*
 * A WPF dialog that adds one employee as a participant to the SpeedyCraft assignment whose
 * AssignmentIDExt equals the current order id. Setting CurrentOrderId runs Setup, which fills the
 * combo box with visible employees whose PocketPCID is above zero and who are not yet
 * participants, sorted by name, and leaves Save disabled until a selection is made. Saving calls
 * ParticipantAdd, makes the employee the one in charge when none is set, saves the assignment and
 * copies the in-charge employee's external id to the order head. Loading and saving each build
 * their own settings and import/export object from Connection, so Connection must be set before
 * CurrentOrderId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Fennotor.Interop.UniV3.UserConnections;
using NSSCImpExpLibBuilder;
using SCImpExpNET;
using System.Data;
using System.Windows.Controls;

namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    /// <summary>
    /// Interaction logic for AddParticipant.xaml
    /// </summary>
    public partial class AddParticipant : Window
    {
        /// <summary>
        /// Read by every load and save; it must be assigned before CurrentOrderId, because that
        /// setter loads data at once.
        /// </summary>
        public IUniClientConnection Connection { get; set; }

        /// <summary>
        /// External order id, -1 until set; it is matched as a quoted string against
        /// AssignmentIDExt.
        /// </summary>
        private int conf_CurrentOrderId = -1;
        public int CurrentOrderId
        {
            // Write-only; each assignment reloads the employee list and resets the Save button.
            set
            {
                conf_CurrentOrderId = value;
                Setup();
            }
        }
        public AddParticipant()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Load data to winow objects, load all comboxes etc
        /// we have connection and order id now.
        /// </summary>
        public void Setup()
        {
            //Load data from SQL
            LoadDataFromSC();
            //Disable save button
            DisableSaveButton();
            //gets the focus
            cbxOfficeClerk.Focus();
        }

        /// <summary>
        /// Enable the save button
        /// </summary>
        private void EnableSaveButton()
        {
            // The button's content is swapped between two image resources, so enabled and disabled
            // states look different.
            OrderHeaderSave.IsEnabled = true;
            OrderHeaderSave.Content = FindResource("SaveColor");
        }

        /// <summary>
        /// Disable the save button
        /// </summary>
        private void DisableSaveButton()
        {
            OrderHeaderSave.IsEnabled = false;
            OrderHeaderSave.Content = FindResource("SaveGrayScale");
        }

        /// <summary>
        /// Reads settings from the connection, opens the assignment for the current order and binds
        /// the employees who may still be added to the combo box. Every failure is reported in a
        /// message box and the method returns normally.
        /// </summary>
        private void LoadDataFromSC()
        {
            SCMainSettings mainSettings = new SCMainSettings(Connection);
            if (mainSettings.Setting == null)
            {
                MessageBox.Show(mainSettings.Error);
                return;
            }

            SCImpExpLibBuilder fac = new SCImpExpLibBuilder();
            CSCImpExpNET impExpObj = fac.CreateSCImpExpObject(mainSettings.Setting.SpeedyCraftDataBaseIP, mainSettings.Setting.SpeedyCraftDataBasePort, mainSettings.Setting.SpeedyCraftDataBaseEngine, mainSettings.Setting.SpeedyCraftServerName);
            if (impExpObj == null)
            {
                MessageBox.Show(fac.ERROR);
                return;
            }

            try
            {
                //first get assignment and assignment id
                CSCAssignment csa = impExpObj.CreateAssignmentObject();
                // Opening by external id yields the assignment whose internal AssignmentID the
                // employee query needs.
                if (csa.Open("AssignmentIDExt='" + conf_CurrentOrderId.ToString() + "'", ""))
                {
                    if (csa.Count > 0)
                    {
                        if (csa.MoveFirst())
                        {
                            // Shows both ids, for example order 1234 with assignment 87 gives
                            // "UNI:1234 SC:87".
                            Title = string.Format("Legge deltaker for UNI:{0} SC:{1}", conf_CurrentOrderId, csa.AssignmentID);

                            //get employee list except the once that are already a participant
                            string sql = string.Format(@"SELECT
                                                    tblEmployee.EmployeeID
                                                    , tblEmployee.EmployeeIDExt
                                                    , (COALESCE(tblEmployee.Lastname, '') + ' ' + COALESCE(tblEmployee.Firstname, '')) AS EmployeeName
                                                FROM tblEmployee
                                                WHERE
                                                    tblEmployee.PocketPCID > 0 AND
                                                    tblEmployee.ShowRecord > 0 AND
                                                    tblEmployee.EmployeeID
                                                        NOT IN(SELECT
                                                                    EmployeeID
                                                                FROM tblAssignmentParticipant
                                                                WHERE
                                                                    AssignmentID={0})", csa.AssignmentID);
                            CSCGeneric employeeQuery = impExpObj.CreateGenericObject();
                            if (employeeQuery.Open(sql) == false)
                            {
                                MessageBox.Show("Generic failed");
                            }
                            else
                            {
                                List<EmployeeItem> OfficeClerks = new List<EmployeeItem>();

                                if (employeeQuery.Count > 0)
                                {
                                    if (employeeQuery.MoveFirst())
                                    {
                                        do
                                        {
                                            int EmployeeID = (int)employeeQuery.GetField("EmployeeID");
                                            // COALESCE in the query guarantees a string here even
                                            // for employees without a first or last name.
                                            string Fullname = (string)employeeQuery.GetField("EmployeeName");
                                            string EmployeeIDExt = (string)employeeQuery.GetField("EmployeeIDExt");

                                            OfficeClerks.Add(new EmployeeItem(EmployeeID, Fullname, EmployeeIDExt));
                                        } while (employeeQuery.MoveNext());
                                    }

                                    // OfficeClerkList and the combo box share this sorted order,
                                    // which lets SaveDataToSC turn SelectedIndex back into an
                                    // employee. Both are assigned only when rows were returned.
                                    OfficeClerkList = OfficeClerks.OrderBy(x => x.Fullname).ToList();
                                    cbxOfficeClerk.ItemsSource = OfficeClerkList;
                                }
                            }
                        }
                    }
                    else
                    {
                        // No assignment matches the order, so nothing can be saved.
                        DisableSaveButton();
                    }
                }
                else
                {
                    MessageBox.Show("Error on open order table!");
                }

                csa.Close();
            }
            catch (Exception ep)
            {
                MessageBox.Show(ep.Message.ToString());
            }
        }

        /// <summary>
        /// Save data to SC order table
        /// </summary>
        private void SaveDataToSC()
        {
            // Opens the same assignment as LoadDataFromSC and adds the selected employee as a
            // participant.
            SCMainSettings mainSettings = new SCMainSettings(Connection);
            if (mainSettings.Setting == null)
            {
                MessageBox.Show(mainSettings.Error);
                return;
            }


            if (mainSettings.Setting == null)
            {
                MessageBox.Show(mainSettings.Error);
                return;
            }
            SCImpExpLibBuilder fac = new SCImpExpLibBuilder();
            CSCImpExpNET impExpObj = fac.CreateSCImpExpObject(mainSettings.Setting.SpeedyCraftDataBaseIP, mainSettings.Setting.SpeedyCraftDataBasePort, mainSettings.Setting.SpeedyCraftDataBaseEngine, mainSettings.Setting.SpeedyCraftServerName);
            if (impExpObj == null)
            {
                MessageBox.Show(fac.ERROR);
                return;
            }

            try
            {
                //first get assignment and assignment id
                CSCAssignment csa = impExpObj.CreateAssignmentObject();
                if (csa.Open("AssignmentIDExt='" + conf_CurrentOrderId.ToString() + "'", ""))
                {
                    if (csa.Count > 0)
                    {
                        // SelectedIndex indexes OfficeClerkList because that list is the combo
                        // box's ItemsSource, e.g. index 2 is the third employee by name.
                        if (OfficeClerkList.Count > 0 && cbxOfficeClerk.SelectedIndex > -1)
                        {
                            int EmployeeID = OfficeClerkList[cbxOfficeClerk.SelectedIndex].EmployeeID;

                            if (EmployeeID > 0)
                            {
                                // Returns 0 on success or a negative code, interpreted below.
                                int iRetval = csa.ParticipantAdd(EmployeeID);
                                if (iRetval != 0)
                                {
                                    /*
										0 = OK

										-1 = Exception thrown when assigning participant or employee in charge (do not save changes)
										-2 = Employee not found (db table tblemployee)
										-3 = Order is locked
									    -4 = Unknown/other
									    -5 = Too many participant assigned to order
									    -6 = Conflict lock set on order
										*/
                                    switch (iRetval)
                                    {
                                        case -1:
                                            MessageBox.Show("Legg til Deltaker feilet. Ansatt har ingen mobil enhet!", "Advarsel");
                                            // The changes must not be saved after -1.
                                            return;

                                        case -2:
                                            MessageBox.Show("Legg til Deltaker feilet. Ansatt ikke funnet!", "Advarsel");
                                            break;

                                        case -3:
                                            MessageBox.Show("Legg til Deltaker feilet. Ordre er markert som Avsluttet. Fjern markering for Avsluttet på ordren og prøv igjen!", "Advarsel");
                                            break;
                                        default:
                                            MessageBox.Show($"Legg til Deltaker feilet. Exception code {iRetval}", "Advarsel");
                                            break;
                                    }
                                }
                                else
                                {

                                    // The first participant added to an assignment without an
                                    // employee in charge takes that role.
                                    if (csa.EmployeeInChargeID <= 0)
                                    {
                                        csa.SetEmployeeInChargeID(EmployeeID);
                                    }
                                }
                            }
                        }

                        // Save runs even when ParticipantAdd failed with another code than -1 or
                        // nothing was selected, so the assignment is written back in those cases.
                        if (csa.Save() == false)
                        {
                            MessageBox.Show("Crash on save Assignment!");
                        }
                        else
                        {
                            // Runs only after a successful save, so the order head follows what
                            // SpeedyCraft stored.
                            OrderHeadHelpLib helpClass = new OrderHeadHelpLib(Connection);

                            string empIdExt = "";
                            // The in-charge employee's external id is what the order head stores;
                            // if it cannot be read, the order head is left unchanged.
                            if (csa.GetEmployeeInChargeIDExt(ref empIdExt))
                            {
                                //only update if all is ok (to utilize the SC logic)
                                if (!helpClass.SetOrdreHeadEmployeeInCharge(conf_CurrentOrderId, empIdExt))
                                {
                                    MessageBox.Show(string.Format("Error saving OrdreHead table data: {0}", helpClass.Error));
                                }
                            }
                        }
                    }
                    else
                    {
                        // The order has no matching SpeedyCraft assignment.
                        MessageBox.Show("Ordren er ikke synkronisert til SpeedyCraft");
                    }
                }
                else
                {
                    MessageBox.Show("Error on open order table!");
                }
            }
            catch (Exception ep)
            {
                MessageBox.Show(ep.Message.ToString());
            }
        }

        /// <summary>
        /// Save data change
        /// </summary>
        private void OrderHeaderSave_Click(object sender, RoutedEventArgs e)
        {
            // Saves only when a real employee is selected; the list is reloaded in every case.
            if (OfficeClerkList.Count > 0 && cbxOfficeClerk.SelectedIndex > -1 && OfficeClerkList[cbxOfficeClerk.SelectedIndex].EmployeeID > 0)
            {
                SaveDataToSC();
            }

            //clear
            cbxOfficeClerk.ItemsSource = new List<EmployeeItem>();
            LoadDataFromSC();

            // Disabled after the reload so the button ends gray whatever selection changes the
            // reload caused.
            DisableSaveButton();

            (this.Owner as MainGuiWindow).LoadDataFromSC();
        }

        /// <summary>
        /// Closes without saving; nothing is kept between openings.
        /// </summary>
        private void OrderHeaderExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        /// <summary>
        /// Backing list for the combo box, set by LoadDataFromSC in the same order as the items
        /// shown.
        /// </summary>
        public List<EmployeeItem> OfficeClerkList { get; set; }

        /// <summary>
        /// Any selection change, including one made by keyboard search, makes Save available.
        /// </summary>
        private void cbxOfficeClerk_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EnableSaveButton();
        }

        /// <summary>
        /// F7 works as a save shortcut only while Save is enabled; the handler ignores its null
        /// sender and arguments.
        /// </summary>
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (OrderHeaderSave.IsEnabled)
            {
                if (e.Key == Key.F7)
                {
                    OrderHeaderSave_Click(null, null);
                }
            }
        }

        /// <summary>
        /// Typing into the combo box opens its drop-down so the matches are visible.
        /// </summary>
        private void cbxOfficeClerk_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            cbxOfficeClerk.IsDropDownOpen = true;
        }

        /// <summary>
        /// Opens the group dialog for adding several employees by category.
        /// </summary>
        private void OrderHeaderEmployee_Click(object sender, RoutedEventArgs e)
        {
            // Connection is set before CurrentOrderId in the initializer because that setter loads
            // data through the connection.
            AssignEmployeeInGroup win = new AssignEmployeeInGroup
            {
                Owner = this,
                Connection = Connection,
                CurrentOrderId = conf_CurrentOrderId
            };
            win.Setup();
            win.ShowDialog();
            // ActionStatus becomes 1 only after the group dialog has saved its participants, and
            // then this dialog closes too.
            if (win.ActionStatus == 1)
            {
                Close();
            }
            else
            {
                // Otherwise the list is rebuilt so it matches the assignment's current
                // participants.
                cbxOfficeClerk.ItemsSource = new List<EmployeeItem>();
                LoadDataFromSC();
            }
        }
    }
}
