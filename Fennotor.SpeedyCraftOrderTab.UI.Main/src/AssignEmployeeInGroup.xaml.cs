using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fennotor.Interop.UniV3.UserConnections;
using NSSCImpExpLibBuilder;
using SCImpExpNET;
using System.Data;

namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    /// <summary>
    /// Interaction logic for AssignEmployeeInGroup.xaml
    /// </summary>
    public partial class AssignEmployeeInGroup : Window
    {
        public IUniClientConnection Connection { get; set; }

        private int conf_CurrentOrderId = -1;
        public int CurrentOrderId
        {
            set
            {
                conf_CurrentOrderId = value;
                // Setup only loads when the id is above -1, so the default value leaves both grids
                // empty.
                Setup();
            }
        }

        /// <summary>
        /// Marker written to UniEmployeeItem.PDA and compared against it; both sides must use this
        /// same value.
        /// </summary>
        private string sHasPDA = "JA";

        /// <summary>
        /// Read by the caller after ShowDialog: 1 after a save with at least one employee, 0
        /// otherwise.
        /// </summary>
        public int ActionStatus = 0;

        /// <summary>
        /// Used to save the check list
        /// </summary>
        private List<UniEmployeeItem> ListToSave = new List<UniEmployeeItem>();

         public AssignEmployeeInGroup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Load data to winow objects, load all comboxes etc
        /// we have connection and order id now.
        /// </summary>
        public void Setup()
        {
            ActionStatus = 0;
            DisableSaveButton();

            //Initialize
            datagridUniEmployeeCategoryList.ItemsSource = new List<UniEmployeeCategoryItem>();
            datagridUniEmployeeList.ItemsSource = new List<UniEmployeeItem>();

            if (conf_CurrentOrderId > -1)
                LoadDataFromUNI();
        }

        /// <summary>
        /// Enable the save button
        /// </summary>
        private void EnableSaveButton()
        {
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
        /// Save data change
        /// </summary>
        private void OrderHeaderSave_Click(object sender, RoutedEventArgs e)
        {
            //Check what users/employees are checked
            
            //Init
            ListToSave = new List<UniEmployeeItem>();
            string Saves = "";
            foreach (UniEmployeeItem item in UniEmployeeList)
            {
                if (item.Include == true) //has been checked
                {
                    // Checked employees without a device are skipped even when ticked by hand or
                    // by "check all".
                    if (item.PDA == sHasPDA) //has PDA
                    {
                        Saves += item.ID.ToString() + "|";
                        // Only the ID is needed, because SaveDataToSC turns it into the SC
                        // employee id.
                        ListToSave.Add(new UniEmployeeItem(item.ID, ""));
                    }
                }
            }

            //Any data
            if (ListToSave != null && ListToSave.Count > 0)
            {
                // The dialog reports success and closes only when the assignment was saved;
                // otherwise it stays open with the error shown.
                if (SaveDataToSC())
                {
                    ActionStatus = 1;
                    Close();
                }
            }
        }

        /// <summary>
        /// Save data to SC order table; true when the assignment was saved
        /// </summary>
        private bool SaveDataToSC()
        {
            SCMainSettings mainSettings = new SCMainSettings(Connection);
            if (mainSettings.Setting == null)
            {
                MessageBox.Show(mainSettings.Error);
                return false;
            }


            if (mainSettings.Setting == null)
            {
                MessageBox.Show(mainSettings.Error);
                return false;
            }
            SCImpExpLibBuilder fac = new SCImpExpLibBuilder();
            CSCImpExpNET impExpObj = fac.CreateSCImpExpObject(mainSettings.Setting.SpeedyCraftDataBaseIP, mainSettings.Setting.SpeedyCraftDataBasePort, mainSettings.Setting.SpeedyCraftDataBaseEngine, mainSettings.Setting.SpeedyCraftServerName);
            if (impExpObj == null)
            {
                MessageBox.Show(fac.ERROR);
                return false;
            }

            try
            {
                //first get assignment and assignment id
                CSCAssignment csa = impExpObj.CreateAssignmentObject();
                CSCEmployee cse = impExpObj.CreateEmployeeObject();

                if (csa.Open("AssignmentIDExt='" + conf_CurrentOrderId.ToString() + "'", ""))
                {
                    if (csa.Count > 0)
                    {
                        //Setting up session, for being able to release order then done
                        bool bSetSession = false;

                        //Loop and save users
                        foreach (UniEmployeeItem item in ListToSave)
                        {
                            //Get employee id
                            int EmployeeID = item.ID;
                            //open employee, get real id
                            if (!cse.Open("EmployeeIDExt='" + EmployeeID.ToString() + "'", ""))
                                MessageBox.Show("Error on open Employee table!");
                            // Read even when Open failed, so EmployeeID then holds whatever the
                            // employee object reports, and ParticipantAdd gives its error code.
                            EmployeeID = cse.EmployeeID;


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
                                        cse.Close();
                                        return false;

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
                                //If first time we are saving, set session id so we can releasy order (give up lock on order)
                                if (bSetSession == false)
                                {
                                    bSetSession = true;
                                    if (csa.EmployeeInChargeID <= 0)
                                    {
                                        csa.SetEmployeeInChargeID(EmployeeID);
                                    }
                                }
                            }

                            // Must close before the next Open on the same object, otherwise the
                            // next id in the loop cannot be looked up.
                            cse.Close(); //cose to be able to open with another id
                        }

                        // One Save covers every participant added in the loop; a failure here
                        // means none of the loop's changes are written.
                        if (csa.Save() == false)
                        {
                            MessageBox.Show("Crash on save Assignment!");
                        }
                        else
                        {
                            OrderHeadHelpLib helpClass = new OrderHeadHelpLib(Connection);

                            string empIdExt = "";
                            if (csa.GetEmployeeInChargeIDExt(ref empIdExt))
                            {
                                //only update if all is ok (to utilize the SC logic)
                                if (!helpClass.SetOrdreHeadEmployeeInCharge(conf_CurrentOrderId, empIdExt))
                                {
                                    MessageBox.Show(string.Format("Error saving OrdreHead table data: {0}", helpClass.Error));
                                }
                            }
                            return true;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Ordre er ikke syncronisert til SpeedyCraft");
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
            return false;
        }

        /// <summary>
        /// Exit for real
        /// </summary>
        private void OrderHeaderExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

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
        /// Load data from UNI
        /// </summary>
        private void LoadDataFromUNI()
        {
            if (conf_CurrentOrderId > -1)
            {
                //Get all employee categories
                UniEmployeeCategoryList = new List<UniEmployeeCategoryItem>();
                UniEmployeeCategoryList = GetUniEmployeeCategoryList();
                
                //Show to user
                datagridUniEmployeeCategoryList.ItemsSource = UniEmployeeCategoryList;
            }
        }

        private List<UniEmployeeCategoryItem> UniEmployeeCategoryList { get; set; }

        private List<UniEmployeeCategoryItem> GetUniEmployeeCategoryList()
        {
            List<UniEmployeeCategoryItem> TmpList = new List<UniEmployeeCategoryItem>();

            try
            {
                // Each category is shown as "ID - name", for example "3 - Montør".
                string sql = "SELECT a.ID, cast(a.ID as varchar) + ' - ' + a.CategoryName as DisplayName FROM t..Employee_Category a";

                DataTable table = Connection.ExecuteDataTable(sql);

                //Any data
                if (table != null && table.Rows.Count > 0)
                {
                    foreach (object row in table.Rows)
                    {
                        object[] ItemArray = ((DataRow)row).ItemArray;

                        // Casting straight to int needs ID to be an int column; a null or another
                        // numeric type throws and the catch returns the rows read so far.
                        UniEmployeeCategoryItem item = new UniEmployeeCategoryItem((int)ItemArray[0], ItemArray[1]?.ToString() ?? "");
                        TmpList.Add(item);
                    }
                }
            }
            catch (Exception ep)
            {
                MessageBox.Show(ep.ToString());
            }

            return TmpList;
        }

        private List<UniEmployeeItem> UniEmployeeList { get; set; }
        /// <summary>
        /// categories is a comma list of category ids put straight into IN (...), for example
        /// "3,7,-1".
        /// </summary>
        private List<UniEmployeeItem> GetUniEmployeeList(string categories)
        {
            List<UniEmployeeItem> TmpList = new List<UniEmployeeItem>();

            try
            {
                // tl_employee is joined twice, and GROUP BY collapses an employee who is in
                // several selected categories to one row.
                string sql = string.Format(@"SELECT d.employeenumber as ID,c.name + ' (' + cast(d.employeenumber as varchar) + ')' as DisplayName
                        FROM t..Employee_Category_link a
                        inner join c..tl_employee b on a.employeenumberref = b.employeenumber
                        left join c..c_name c on b.NameID = c.ID
                        inner join c..tl_employee d on a.employeenumberref = d.employeenumber
                        WHERE employeecategoryref in ({0}) GROUP BY c.name,d.employeenumber ORDER BY c.name", categories);


                DataTable table = Connection.ExecuteDataTable(sql);

                //Any data
                if (table != null && table.Rows.Count > 0)
                {
                    foreach (object row in table.Rows)
                    {
                        object[] ItemArray = ((DataRow)row).ItemArray;

                        UniEmployeeItem item = new UniEmployeeItem((int)ItemArray[0], ItemArray[1]?.ToString() ?? "");
                        TmpList.Add(item);
                    }
                }

            }
            catch (Exception ep)
            {
                MessageBox.Show(ep.ToString());
            }

            return TmpList;
        }


        private void LoadEmployeesBySelectedGroup()
        {
            //Is data set with employee
            bool HasEmployeeInList = false;

            if (conf_CurrentOrderId > -1)
            {
                //Building concat values of categories, we loop and retreieve the ones that are ticked
                string ParameterCategory = "";

                //Looping
                foreach (UniEmployeeCategoryItem item in datagridUniEmployeeCategoryList.ItemsSource as List<UniEmployeeCategoryItem>)
                {
                    if (item.Include == true)
                    {
                        ParameterCategory += item.ID.ToString() + ",";
                    }
                }

                //init and loop
                UniEmployeeList = new List<UniEmployeeItem>();
                if (ParameterCategory != "")
                {
                    // Ends the list, which otherwise finishes with a trailing comma; -1 is never a
                    // category id, so it matches nothing.
                    ParameterCategory += "-1"; //this are used for having a ending delimiter, any number will work, it will never be a valid match in the employee categeory


                    //Get emplyee list based on selected categories
                    List<UniEmployeeItem> UniEmployeeListOriginalList = GetUniEmployeeList(ParameterCategory);

                    //a list includeing PDA data
                    UniEmployeeList = new List<UniEmployeeItem>();

                    //Use to set sort order, first users with PDA, then users without PDA
                    List<UniEmployeeItem> UserListWithPDA = new List<UniEmployeeItem>();
                    List<UniEmployeeItem> UserListWithoutPDA = new List<UniEmployeeItem>();

                    /*****************************************
                     * Start setting if employee has PDA or not
                     *****************************************/
                    List<EmployeeItem> EmployeeList = GetSCEmployeeListWithPDA();
                    // A null list, from an error or from no employees with a device, leaves
                    // UniEmployeeList empty, so the grid shows nobody and Save stays disabled.
                    if (EmployeeList != null)
                    {
                        foreach (UniEmployeeItem itemUni in UniEmployeeListOriginalList)
                        {
                            string HasPDA = "";

                            foreach (EmployeeItem itemSC in EmployeeList)
                            {
                                // Compares the UNI number with the EmployeeIDExt value, because
                                // GetSCEmployeeListWithPDA puts EmployeeIDExt into EmployeeID.
                                if (itemUni.ID == itemSC.EmployeeID) //employee is found in SC
                                {
                                    //Mark id has PDA
                                    HasPDA = sHasPDA;
                                }
                            }

                            //Set PDA value
                            itemUni.PDA = HasPDA;

                            //SORT -build list order and set the defaul value for include
                            if (HasPDA == sHasPDA)
                            {
                                // Employees with a device start ticked, so the usual action is
                                // saving the whole group at once.
                                itemUni.Include = true; //set include default value
                                UserListWithPDA.Add(itemUni);
                            }
                            else
                            {
                                UserListWithoutPDA.Add(itemUni);
                            }

                            //SETTING FLAG FOR EMPLOYEE FOUND, then we can calculater datasource sort order
                            if (itemUni.Include == true)
                            {
                                HasEmployeeInList = true;
                            }
                        }
                    }



                    //Build list
                    foreach (UniEmployeeItem itemWithPDA in UserListWithPDA)
                    {
                        UniEmployeeList.Add(itemWithPDA);
                    }
                    foreach (UniEmployeeItem itemWithoutPDA in UserListWithoutPDA)
                    {
                        UniEmployeeList.Add(itemWithoutPDA);
                    }
                }

                //Show to user
                datagridUniEmployeeList.ItemsSource = UniEmployeeList;

                //Enable/disable save button
                if (HasEmployeeInList)
                    EnableSaveButton();
                else
                    DisableSaveButton();
            }
        }

        private void OrderHeaderRefresh_Click(object sender, RoutedEventArgs e)
        {
            Setup();
        }

        private List<EmployeeItem> GetSCEmployeeListWithPDA()
        {
            List<EmployeeItem> TmpEmployeeList = new List<EmployeeItem>();

            SCMainSettings mainSettings = new SCMainSettings(Connection);
            if (mainSettings.Setting == null)
            {
                MessageBox.Show(mainSettings.Error);
                return null;
            }

            SCImpExpLibBuilder fac = new SCImpExpLibBuilder();
            CSCImpExpNET impExpObj = fac.CreateSCImpExpObject(mainSettings.Setting.SpeedyCraftDataBaseIP, mainSettings.Setting.SpeedyCraftDataBasePort, mainSettings.Setting.SpeedyCraftDataBaseEngine, mainSettings.Setting.SpeedyCraftServerName);
            if (impExpObj == null)
            {
                MessageBox.Show(fac.ERROR);
                return null;
            }

            try
            {
                //DATA BASE STRUCTURE ! - VERY IMPORTANT
                /*
                Table: TblEmployee
                    * EmployeeID - the identification id in SC, also the data in PDA. UNI platform id numbers are here stored in EmployeeIDExt
                    * EmployeeIDExt -UNI platform id numbers, and also the same numbers that are used for PDA login
                    * PocketPCIDName - PDA identification/model of PDA number
                    * PocketPCID - PDA identification that this employee registerred and is bonding to, the value is zero if no PDA connected
                */

                //get employee list
                string sql = "";
                // ISNULL with greater than zero drops rows with no external id, so int.Parse below
                // gets only numeric values.
                sql = string.Format("select tblEmployee.EmployeeIDExt from tblEmployee where tblEmployee.ShowRecord > 0 AND tblEmployee.PocketPCID > 0 AND ISNULL(tblEmployee.EmployeeIDExt,0)>0");

                CSCGeneric employeeQuery = impExpObj.CreateGenericObject();
                if (employeeQuery.Open(sql) == false)
                {
                    MessageBox.Show("Generic failed");
                    return null;
                }

                TmpEmployeeList = new List<EmployeeItem>();

                //Any data?
                if (employeeQuery.Count > 0)
                {
                    if (employeeQuery.MoveFirst())
                    {
                        do
                        {
                            //USE EMPLOYEEIDEXT, to speed up lookup search, in SC the id are used for data control
                            int EmployeeID = int.Parse((employeeQuery.GetField("EmployeeIDExt")).ToString());
                            string EmployeeIDExt = (string)employeeQuery.GetField("EmployeeIDExt");

                            TmpEmployeeList.Add(new EmployeeItem(EmployeeID, EmployeeIDExt));
                        } while (employeeQuery.MoveNext());
                    }

                    // An empty result returns null, not an empty list; the caller treats both the
                    // same.
                    return TmpEmployeeList;
                }

                return null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            return null;
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Every tick or untick rebuilds the employee list and resets each Include to its
            // default, so manual changes in the employee grid are lost.
            LoadEmployeesBySelectedGroup();
        }

        private void CheckAllEmployee_Click(object sender, RoutedEventArgs e)
        {
            if (datagridUniEmployeeList.ItemsSource != null)
            {
                foreach (UniEmployeeItem item in datagridUniEmployeeList.Items)
                {
                    item.Include = true;
                }
                // The items raise no change notice, so the grid must be refreshed to show the new
                // check state.
                datagridUniEmployeeList.Items.Refresh();
            }
        }

        private void UnCheckAllEmployee_Click(object sender, RoutedEventArgs e)
        {
            if (datagridUniEmployeeList.ItemsSource != null)
            {
                foreach (UniEmployeeItem item in datagridUniEmployeeList.Items)
                {
                    item.Include = false;
                }
                datagridUniEmployeeList.Items.Refresh();
            }
        }
    }

    public class UniEmployeeCategoryItem
    {
        public UniEmployeeCategoryItem(int inID, string inDescription)
        {
            Include = false;
            ID = inID;
            Description = inDescription;
        }

        public bool Include { get; set; }
        public int ID { get; set; }
        public string Description { get; set; }
    }

    public class UniEmployeeItem
    {
        public UniEmployeeItem(int inID, string inDescription)
        {
            Include = false;
            ID = inID;
            Description = inDescription;
            PDA = "";
        }

        public bool Include { get; set; }
        public int ID { get; set; }
        public string Description { get; set; }
        public string PDA { get; set; }

    }
}
