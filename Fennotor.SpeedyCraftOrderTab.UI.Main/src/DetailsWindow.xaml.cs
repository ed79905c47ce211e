/*
 * Shows and edits one order's SpeedyCraft assignment in a WPF window, and writes selected results
 * back to the order head through OrderHeadHelpLib. Setting CurrentOrderId runs Setup, which reads
 * settings from Connection and builds a CSCImpExpNET object. It then fills the priority, status
 * and type lookup lists and combo boxes, and loads the assignment whose AssignmentIDExt matches
 * the id, along with its customer, office clerks and employee in charge. Any edit handler marks
 * the form dirty and enables the save button; saving writes the fields back, reloads them and
 * disables the button again. FormValuesChanged is shared by the edit handlers and the closing
 * check, which asks before unsaved edits are dropped.
 */
using Fennotor.Interop.UniV3.UserConnections;
using NSSCImpExpLibBuilder;
using SCImpExpNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    /// <summary>
    /// Interaction logic for DetailsWindow.xaml
    /// </summary>
    public partial class DetailsWindow : Window
    {
        //
        // Properties
        //
        public List<EmployeeItem> OfficeClerkList{get;set;}

        /// <summary>
        /// Status lookup in table order; its positions match cbxAssignmentStatus, so SaveDataToSC
        /// reads the chosen item by SelectedIndex. Each item also carries the AssignmentComplete
        /// flag that is copied to the assignment on save.
        /// </summary>
        public List<AssignmentStatusItem> AssignmentStatusList{get;set;}
        /// <summary>
        /// When the table has rows, the first entry is a blank item with ID 0, so index 0 in the
        /// combo box stands for no priority and the save skips it.
        /// </summary>
        public List<AssignmentPriorityItem> AssignmentPriorityList{get;set;}
        /// <summary>
        /// Type lookup aligned index for index with cbxAssignmentType; unlike the priority list it
        /// has no blank first entry.
        /// </summary>
        public List<AssignmentTypeItem> AssignmentTypeList{get;set;}
        /// <summary>
        /// Source for SCMainSettings and OrderHeadHelpLib in both load and save; it has to be
        /// assigned before CurrentOrderId, because that setter loads data at once.
        /// </summary>
        public IUniClientConnection Connection{get;set;}

        /// <summary>
        /// Set-only: assigning stores the id and immediately runs Setup, so a new id reloads every
        /// field and resets the save button.
        /// </summary>
        public int CurrentOrderId
        {
            set
            {
                conf_CurrentOrderId = value;
                Setup();
            }
        }

        /// <summary>
        /// True after any edit handler fires and false after Setup or a save; ConfirmToExit reads
        /// it to decide whether to ask before closing.
        /// </summary>
        private bool FormValuesChanged;
        /// <summary>
        /// Order id used as the AssignmentIDExt filter for both loading and saving; it stays -1
        /// until CurrentOrderId is set.
        /// </summary>
        private int conf_CurrentOrderId = -1;

        //
        // Constructors
        //
        public DetailsWindow()
        {
            InitializeComponent();
        }

        //
        // Methods
        //
        public void Setup()
        {
            // Loading comes first because setting texts and combo indexes raises the change
            // handlers, which turn the save button on; DisableSaveButton afterwards clears that so
            // a freshly loaded form starts clean.
            LoadDataFromSC();
            DisableSaveButton();
        }

        /// <summary>
        /// This and the other edit handlers below all route to EnableSaveButton, so any text, date,
        /// number or combo change marks the form dirty.
        /// </summary>
        private void TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            EnableSaveButton();
        }

        private void Date_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            EnableSaveButton();
        }

        private void cbxAssignmentStatus_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            EnableSaveButton();
        }

        private void Single_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            EnableSaveButton();
        }

        private void cbxAssignmentPriority_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            EnableSaveButton();
        }

        private void cbxAssignmentType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            EnableSaveButton();
        }

        /// <summary>
        /// Flags the form as changed and swaps the button content to the SaveColor resource;
        /// FindResource throws if that key cannot be found in the resource lookup.
        /// </summary>
        private void EnableSaveButton()
        {
            FormValuesChanged = true;
            OrderHeaderSave.IsEnabled = true;
            OrderHeaderSave.Content = FindResource("SaveColor");
        }

        /// <summary>
        /// Reverse of EnableSaveButton, also used when the order has no SpeedyCraft record, so
        /// nothing can be saved.
        /// </summary>
        private void DisableSaveButton()
        {
            FormValuesChanged = false;
            OrderHeaderSave.IsEnabled = false;
            OrderHeaderSave.Content = FindResource("SaveGrayScale");
        }

        /// <summary>
        /// Reads everything shown in the window. Each lookup table is opened with the ShowRecord=1
        /// filter and walked with MoveFirst/MoveNext. A table that fails to open is reported and
        /// loading moves on to the next one, while exceptions outside the inner try blocks end at
        /// the outer catch.
        /// </summary>
        private void LoadDataFromSC()
        {
            SCMainSettings sCMainSettings = new SCMainSettings(Connection);
            // Without settings there is no database address, so nothing is loaded and the error
            // text from SCMainSettings is shown.
            if (sCMainSettings.Setting == null)
            {
                MessageBox.Show(sCMainSettings.Error);
                return;
            }
            SCImpExpLibBuilder sCImpExpLibBuilder = new SCImpExpLibBuilder();
            // The returned object is the factory for every table object used below; null means it
            // could not be built, and the builder's ERROR text is shown instead.
            CSCImpExpNET cSCImpExpNET = sCImpExpLibBuilder.CreateSCImpExpObject(sCMainSettings.Setting.SpeedyCraftDataBaseIP, sCMainSettings.Setting.SpeedyCraftDataBasePort, sCMainSettings.Setting.SpeedyCraftDataBaseEngine, sCMainSettings.Setting.SpeedyCraftServerName);
            if (cSCImpExpNET == null)
            {
                MessageBox.Show(sCImpExpLibBuilder.ERROR);
                return;
            }
            try
            {
                CSCAssignmentPriority cSCAssignmentPriority = cSCImpExpNET.CreateAssignmentPriorityObject();
                if (!cSCAssignmentPriority.Open("ShowRecord=1", ""))
                {
                    MessageBox.Show("Error on open AssignmentPriority table!");
                }
                else
                {
                    // A new list replaces the old one on every load, so a reload after saving does
                    // not append duplicates.
                    AssignmentPriorityList = new List<AssignmentPriorityItem>();
                    // With zero rows the list stays empty and the combo box keeps whatever
                    // ItemsSource it had before.
                    if (cSCAssignmentPriority.Count > 0)
                    {
                        // Blank entry at index 0 with ID 0, which SaveDataToSC treats as no
                        // priority and does not write.
                        AssignmentPriorityList.Add(new AssignmentPriorityItem(0, ""));
                        // The do/while after MoveFirst reads the current row before advancing, so
                        // a one-row table yields exactly one item; if MoveFirst fails, only the
                        // blank entry remains.
                        if (cSCAssignmentPriority.MoveFirst())
                        {
                            do
                            {
                                AssignmentPriorityList.Add(new AssignmentPriorityItem(cSCAssignmentPriority.AssignmentPriorityID, cSCAssignmentPriority.Description));
                            }
                            while (cSCAssignmentPriority.MoveNext());
                        }
                        cbxAssignmentPriority.ItemsSource = AssignmentPriorityList;
                        // Index 0 is only a default; the order's own value replaces it further
                        // down when the assignment is found.
                        cbxAssignmentPriority.SelectedIndex = 0;
                    }
                    cSCAssignmentPriority.Close();
                }
                CSCAssignmentStatus cSCAssignmentStatus = cSCImpExpNET.CreateAssignmentStatusObject();
                if (!cSCAssignmentStatus.Open("ShowRecord=1", ""))
                {
                    MessageBox.Show("Error on open AssignmentStatus table!");
                }
                else
                {
                    AssignmentStatusList = new List<AssignmentStatusItem>();
                    if (cSCAssignmentStatus.Count > 0)
                    {
                        if (cSCAssignmentStatus.MoveFirst())
                        {
                            do
                            {
                                // The completion flag is kept per status so that saving with this
                                // status also sets AssignmentComplete on the assignment.
                                bool assignmentComplete = cSCAssignmentStatus.AssignmentComplete;
                                AssignmentStatusList.Add(new AssignmentStatusItem(cSCAssignmentStatus.AssignmentStatusID, cSCAssignmentStatus.Description, assignmentComplete));
                            }
                            while (cSCAssignmentStatus.MoveNext());
                        }
                        cbxAssignmentStatus.ItemsSource = AssignmentStatusList;
                        cbxAssignmentStatus.SelectedIndex = 0;
                    }
                    cSCAssignmentStatus.Close();
                }
                CSCAssignmentType cSCAssignmentType = cSCImpExpNET.CreateAssignmentTypeObject();
                if (!cSCAssignmentType.Open("ShowRecord=1", ""))
                {
                    MessageBox.Show("Error on open AssignmentType table!");
                }
                else
                {
                    AssignmentTypeList = new List<AssignmentTypeItem>();
                    if (cSCAssignmentType.Count > 0)
                    {
                        if (cSCAssignmentType.MoveFirst())
                        {
                            do
                            {
                                AssignmentTypeList.Add(new AssignmentTypeItem(cSCAssignmentType.AssignmentTypeID, cSCAssignmentType.Description));
                            }
                            while (cSCAssignmentType.MoveNext());
                        }
                        cbxAssignmentType.ItemsSource = AssignmentTypeList;
                        cbxAssignmentType.SelectedIndex = 0;
                    }
                    cSCAssignmentType.Close();
                }
                CSCAssignment cSCAssignment = cSCImpExpNET.CreateAssignmentObject();
                // Matches the assignment by its external id, so the SpeedyCraft record is tied to
                // the window's order id, not to SpeedyCraft's own AssignmentID.
                if (!cSCAssignment.Open("AssignmentIDExt='" + conf_CurrentOrderId + "'", ""))
                {
                    MessageBox.Show("Error on open order table!");
                }
                else if (cSCAssignment.Count > 0)
                {
                    // Only the first matching record is read into the form.
                    if (cSCAssignment.MoveFirst())
                    {
                        // Window title
                        Title = $"Detaljer UNI:{conf_CurrentOrderId} SC:{cSCAssignment.AssignmentID}";
                        // Groupbox Assignment description
                        tbMainDescription.Text = cSCAssignment.Description;
                        tbInvoiceComment.Text = cSCAssignment.InvoiceComment;
                        tbJobDescription.Text = cSCAssignment.JobDescription;
                        // Groupbox Customer Site
                        tbSiteName.Text = cSCAssignment.SiteName;
                        tbContact.Text = cSCAssignment.Contact;
                        tbSiteAddress.Text = cSCAssignment.SiteAddress;
                        tbPostalNumber.Text = cSCAssignment.SitePostalNumber;
                        tbPostalPlace.Text = cSCAssignment.SitePostalPlace;
                        tbPhone.Text = cSCAssignment.Phone;
                        tbMobile.Text = cSCAssignment.Mobile;
                        tbEmail.Text = cSCAssignment.Email;
                        tbLocation.Text = cSCAssignment.Location;
                        tbReference1.Text = cSCAssignment.OurReferenceCode;
                        tbReference2.Text = cSCAssignment.Reference;
                        //Groupbox Estimate
                        tbTimeEstimate.Value = (float)cSCAssignment.TimeEstimate;
                        //Groupbox Other
                        tbGPSPosition.Text = $"Lat: {cSCAssignment.GPSPositionLat}, Lon: {cSCAssignment.GPSPositionLon}";
                        // All four pickers are cleared first, so a missing or unparsable date
                        // shows empty instead of the previous order's value.
                        tbStartDate.Value = null;
                        tbStartTime.Value = null;
                        tbEndDate.Value = null;
                        tbEndTime.Value = null;
                        string varFromDateString = "";
                        string varToDateString = "";
                        // The date is fetched as text in dd.MM.yyyy HH:mm:ss and parsed back; the
                        // same DateTime feeds both the date and the time picker, so 05.03.2024
                        // 14:30:05 fills both with that moment. A false return leaves both pickers
                        // empty.
                        if (cSCAssignment.GetFromDateString(ref varFromDateString, "dd.MM.yyyy HH:mm:ss"))
                        {
                            tbStartDate.Value = StringToDate(varFromDateString);
                            tbStartTime.Value = StringToDate(varFromDateString);
                        }
                        if (cSCAssignment.GetToDateString(ref varToDateString, "dd.MM.yyyy HH:mm:ss"))
                        {
                            tbEndDate.Value = StringToDate(varToDateString);
                            tbEndTime.Value = StringToDate(varToDateString);
                        }
                        //Groupbox Assignmentstatus
                        try
                        {
                            int varAssignmentStatus = cSCAssignment.AssignmentStatusID;
                            // FindIndex returns -1 when the stored status is not in the list, and
                            // SelectedIndex -1 leaves the combo box with no selection. Each combo
                            // has its own try, so one failure does not stop the remaining fields.
                            int statusIndex = AssignmentStatusList.FindIndex((AssignmentStatusItem e) => e.AssignmentStatusID == varAssignmentStatus);
                            cbxAssignmentStatus.SelectedIndex = statusIndex;
                        }
                        catch (Exception exception)
                        {
                            MessageBox.Show(exception.ToString());
                        }
                        try
                        {
                            int varAssignmentPriority = cSCAssignment.AssignmentPriorityID;
                            // Because of the blank first entry, a real priority is found at index
                            // 1 or higher; a stored ID of 0 matches the blank entry at index 0.
                            int priorityIndex = AssignmentPriorityList.FindIndex((AssignmentPriorityItem e) => e.AssignmentPriorityID == varAssignmentPriority);
                            cbxAssignmentPriority.SelectedIndex = priorityIndex;
                        }
                        catch (Exception exception)
                        {
                            MessageBox.Show(exception.ToString());
                        }
                        try
                        {
                            int varAssignmentType = cSCAssignment.AssignmentTypeID;
                            // Same lookup as for status; a type missing from the list clears the
                            // selection.
                            int typeIndex = AssignmentTypeList.FindIndex((AssignmentTypeItem e) => e.AssignmentTypeID == varAssignmentType);
                            cbxAssignmentType.SelectedIndex = typeIndex;
                        }
                        catch (Exception exception)
                        {
                            MessageBox.Show(exception.ToString());
                        }
                        int customerID = cSCAssignment.CustomerID;
                        // Customer fields are emptied before the lookup, so a missing customer, a
                        // failed Open or an exception leaves them blank instead of holding the
                        // previous order's data.
                        tbCustomerLastname.Text = "";
                        tbCustomerFirstname.Text = "";
                        tbCustomerAddress1.Text = "";
                        tbCustomerAddress2.Text = "";
                        tbCustomerPostalNumber.Text = "";
                        tbCustomerPostalPlace.Text = "";
                        try
                        {
                            CSCCustomer cSCCustomer = cSCImpExpNET.CreateCustomerObject();
                            // The customer comes from a separate table, matched by the
                            // assignment's CustomerID; only the first match is used.
                            if (cSCCustomer.Open("CustomerID='" + customerID + "'", ""))
                            {
                                if (cSCCustomer.Count > 0 && cSCCustomer.MoveFirst())
                                {
                                    tbCustomerLastname.Text = cSCCustomer.CompanyLastname;
                                    tbCustomerFirstname.Text = cSCCustomer.ContactFirstname;
                                    tbCustomerAddress1.Text = cSCCustomer.Address;
                                    tbCustomerAddress2.Text = cSCCustomer.Address2;
                                    tbCustomerPostalNumber.Text = cSCCustomer.PostalNumber;
                                    tbCustomerPostalPlace.Text = cSCCustomer.PostalPlace;
                                }
                                cSCCustomer.Close();
                            }
                        }
                        catch (Exception exception)
                        {
                            MessageBox.Show(exception.ToString());
                        }
                        // Office Clerk init
                        int varOfficeClerkID = cSCAssignment.OfficeClerkID;
                        try
                        {
                            var officeClerks = cSCImpExpNET.CreateEmployeeObject();
                            // Only employees matching both ShowRecord=1 and IsOfficeClerk=1 are
                            // offered in the clerk combo box.
                            if (!officeClerks.Open("ShowRecord=1 and IsOfficeClerk=1", ""))
                            {
                                MessageBox.Show("Error on open Employee table!");
                            }
                            else
                            {
                                // Built in a local list and sorted by Fullname before becoming
                                // OfficeClerkList, so combo indexes follow the sorted order that
                                // SaveDataToSC indexes into.
                                var newList = new List<EmployeeItem>();
                                if (officeClerks.Count > 0)
                                {
                                    if (officeClerks.MoveFirst())
                                    {
                                        do
                                        {
                                            newList.Add(new EmployeeItem(officeClerks.EmployeeID, officeClerks.Lastname));
                                        } while (officeClerks.MoveNext());
                                    }
                                    // Assigning and sorting list
                                    OfficeClerkList = newList.OrderBy(x => x.Fullname).ToList();
                                    cbxOfficeClerk.ItemsSource = OfficeClerkList;
                                    // Set combobox index
                                    if (varOfficeClerkID > 0 && OfficeClerkList.Count > 0)
                                    {
                                        // Selection is only set when the order has a clerk ID
                                        // above zero; an ID that is not among the listed clerks
                                        // gives -1 and no selection.
                                        int officeClerkIndex = OfficeClerkList.FindIndex(e => e.EmployeeID == varOfficeClerkID);
                                        cbxOfficeClerk.SelectedIndex = officeClerkIndex;
                                    }
                                }
                                officeClerks.Close();
                            }
                        }
                        catch (Exception OfficeClerkEx)
                        {
                            MessageBox.Show(OfficeClerkEx.ToString());
                        }
                        // Employee in charge init
                        int varEmployeeInChargeID = cSCAssignment.EmployeeInChargeID;
                        // Cleared first; when the employee is found, the text shows the last name
                        // followed by the ID in parentheses, for example "(12)" after the name for
                        // ID 12.
                        tbEmployeeInCharge.Text = "";
                        try
                        {
                            CSCEmployee cSCEmployee = cSCImpExpNET.CreateEmployeeObject();
                            if (cSCEmployee.Open("EmployeeID='" + varEmployeeInChargeID + "'", ""))
                            {
                                if (cSCEmployee.Count > 0 && cSCEmployee.MoveFirst())
                                {
                                    tbEmployeeInCharge.Text = $"{cSCEmployee.Lastname} ({varEmployeeInChargeID})";
                                }
                                cSCEmployee.Close();
                            }
                        }
                        catch (Exception exception)
                        {
                            MessageBox.Show(exception.ToString());
                        }
                    }
                }
                else
                {
                    // No assignment carries this external id, so there is nothing to save; the
                    // button is disabled and the existing fields are left as they were.
                    DisableSaveButton();
                }
                // Reached after all three branches, including a failed Open; an exception skips it
                // and goes to the outer catch.
                cSCAssignment.Close();
            }
            catch (Exception ex)
            {
                // Only the message text is shown here, while the inner catches show the full
                // exception including its stack trace.
                MessageBox.Show(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Parses with DateTime.TryParse under the current culture and returns null on any failure,
        /// including null or empty input.
        /// </summary>
        public static DateTime? StringToDate(string inValue)
        {
            if (DateTime.TryParse(inValue, out var result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// These helpers set MonthDayPattern and then format with "m", so the custom pattern is
        /// used in place of month-day. For example, 14:30:05 gives "14:30" here and "14:30:05" from
        /// DateTime2TimeWithSecondsString, and DateTime2DateString gives "05.03.2024".
        /// </summary>
        private string DateTime2TimeString(DateTime dt)
        {
            // A new DateTimeFormatInfo is culture-independent, so only the replaced
            // MonthDayPattern shapes the output and the machine's culture plays no part.
            DateTimeFormatInfo dateTimeFormatInfo = new DateTimeFormatInfo();
            dateTimeFormatInfo.MonthDayPattern = "HH:mm";
            return dt.ToString("m", dateTimeFormatInfo);
        }

        private string DateTime2TimeWithSecondsString(DateTime dt)
        {
            DateTimeFormatInfo dateTimeFormatInfo = new DateTimeFormatInfo();
            dateTimeFormatInfo.MonthDayPattern = "HH:mm:ss";
            return dt.ToString("m", dateTimeFormatInfo);
        }

        private string DateTime2DateString(DateTime dt)
        {
            DateTimeFormatInfo dateTimeFormatInfo = new DateTimeFormatInfo();
            // With a full date in the pattern, "m" returns day, month and year, with dots as
            // literal separators.
            dateTimeFormatInfo.MonthDayPattern = "dd.MM.yyyy";
            return dt.ToString("m", dateTimeFormatInfo);
        }

        /// <summary>
        /// Writes the form back to the assignment matched by AssignmentIDExt. Only if Save succeeds
        /// does it copy completion, office clerk and finish dates into the order head. It builds
        /// its own settings and CSCImpExpNET object, separate from those of the load.
        /// </summary>
        private void SaveDataToSC()
        {
            SCMainSettings sCMainSettings = new SCMainSettings(Connection);
            if (sCMainSettings.Setting == null)
            {
                MessageBox.Show(sCMainSettings.Error);
            }
            else
            {
                SCImpExpLibBuilder sCImpExpLibBuilder = new SCImpExpLibBuilder();
                CSCImpExpNET cSCImpExpNET = sCImpExpLibBuilder.CreateSCImpExpObject(sCMainSettings.Setting.SpeedyCraftDataBaseIP, sCMainSettings.Setting.SpeedyCraftDataBasePort, sCMainSettings.Setting.SpeedyCraftDataBaseEngine, sCMainSettings.Setting.SpeedyCraftServerName);
                if (cSCImpExpNET == null)
                {
                    MessageBox.Show(sCImpExpLibBuilder.ERROR);
                    return;
                }
                try
                {
                    CSCAssignment cSCAssignment = cSCImpExpNET.CreateAssignmentObject();
                    if (!cSCAssignment.Open("AssignmentIDExt='" + conf_CurrentOrderId + "'", ""))
                    {
                        MessageBox.Show("Error on open order table!");
                    }
                    else
                    {
                        if (cSCAssignment.Count > 0)
                        {
                            // Groupbox Assignment
                            cSCAssignment.Description = tbMainDescription.Text;
                            cSCAssignment.InvoiceComment = tbInvoiceComment.Text;
                            cSCAssignment.JobDescription = tbJobDescription.Text;
                            // Groupbox Customer Site
                            cSCAssignment.SiteName = tbSiteName.Text;
                            cSCAssignment.Contact = tbContact.Text;
                            cSCAssignment.SiteAddress = tbSiteAddress.Text;
                            // Spaces are stripped from the postal number before storing, so "0
                            // 150" becomes "0150"; typed input is already limited to digits by
                            // tbPostalNumber_PreviewTextInput.
                            cSCAssignment.SitePostalNumber = tbPostalNumber.Text.ToString().Replace(" ", "");
                            cSCAssignment.SitePostalPlace = tbPostalPlace.Text;
                            cSCAssignment.Phone = tbPhone.Text;
                            cSCAssignment.Mobile = tbMobile.Text;
                            cSCAssignment.Email = tbEmail.Text;
                            cSCAssignment.Location = tbLocation.Text;
                            cSCAssignment.OurReferenceCode = tbReference1.Text;
                            cSCAssignment.Reference = tbReference2.Text;
                            bool varAssignmentComplete = false;
                            try
                            {
                                // Reads the status item at the combo box's SelectedIndex, since
                                // the list and the combo share indexes. The completion flag is set
                                // alongside the status ID so both are stored by the same Save.
                                int varAssignmentStatusID = AssignmentStatusList[cbxAssignmentStatus.SelectedIndex].AssignmentStatusID;
                                varAssignmentComplete = AssignmentStatusList[cbxAssignmentStatus.SelectedIndex].AssignmentComplete;
                                cSCAssignment.AssignmentComplete = varAssignmentComplete;
                                if (!cSCAssignment.SetAssignmentStatusID(varAssignmentStatusID))
                                {
                                    MessageBox.Show("Crash on save Assignment Status!");
                                }
                            }
                            catch (Exception exception)
                            {
                                MessageBox.Show(exception.ToString());
                            }
                            try
                            {
                                if (AssignmentPriorityList.Count > 0)
                                {
                                    int varAssignmentPriorityID = AssignmentPriorityList[cbxAssignmentPriority.SelectedIndex].AssignmentPriorityID;
                                    // The blank entry's ID 0 is skipped, so choosing it leaves the
                                    // stored priority as it was instead of clearing it.
                                    if (varAssignmentPriorityID > 0 && !cSCAssignment.SetAssignmentPriorityID(varAssignmentPriorityID))
                                    {
                                        MessageBox.Show("Crash on save Assignment Priority!");
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                MessageBox.Show(exception.ToString());
                            }
                            try
                            {
                                if (AssignmentTypeList.Count > 0)
                                {
                                    int varAssignmentTypeID = AssignmentTypeList[cbxAssignmentType.SelectedIndex].AssignmentTypeID;
                                    // IDs of 0 or below are not written; a failed setter is
                                    // reported, but the remaining fields are still saved.
                                    if (varAssignmentTypeID > 0 && !cSCAssignment.SetAssignmentTypeID(varAssignmentTypeID))
                                    {
                                        MessageBox.Show("Crash on save Assignment Type!");
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                MessageBox.Show(exception.ToString());
                            }
                            // Groupbox Esitmate
                            if (tbTimeEstimate.Value.HasValue)
                                cSCAssignment.TimeEstimate = tbTimeEstimate.Value.Value;
                            else
                                cSCAssignment.TimeEstimate = 0f;
                            // Groupbox Other
                            if (tbStartDate.Value.HasValue && tbStartTime.Value.HasValue)
                            {
                                // The date from the date picker and the time from the time picker
                                // are joined, so 05.03.2024 and 14:30:05 give "05.03.2024
                                // 14:30:05". With only a date, the shorter pattern is sent; with
                                // no date, the stored start is left unchanged.
                                cSCAssignment.SetFromDateString(DateTime2DateString(tbStartDate.Value.Value) + " " + DateTime2TimeWithSecondsString(tbStartTime.Value.Value), "dd.MM.yyyy HH:mm:ss");
                            }
                            else if (tbStartDate.Value.HasValue)
                            {
                                cSCAssignment.SetFromDateString(DateTime2DateString(tbStartDate.Value.Value), "dd.MM.yyyy");
                            }
                            if (tbEndDate.Value.HasValue && tbEndTime.Value.HasValue)
                            {
                                // End date follows the same three cases as the start date.
                                cSCAssignment.SetToDateString(DateTime2DateString(tbEndDate.Value.Value) + " " + DateTime2TimeWithSecondsString(tbEndTime.Value.Value), "dd.MM.yyyy HH:mm:ss");
                            }
                            else if (tbEndDate.Value.HasValue)
                            {
                                cSCAssignment.SetToDateString(DateTime2DateString(tbEndDate.Value.Value), "dd.MM.yyyy");
                            }
                            // Skipped when no clerk list was loaded or nothing is selected; an ID
                            // of 0 or below is not written either.
                            if (OfficeClerkList != null && OfficeClerkList.Count > 0 && cbxOfficeClerk.SelectedIndex > -1)
                            {
                                int varOfficeClerk = OfficeClerkList[cbxOfficeClerk.SelectedIndex].EmployeeID;
                                if (varOfficeClerk > 0 && !cSCAssignment.SetOfficeClerkID(varOfficeClerk))
                                {
                                    MessageBox.Show("Crash on save Office Clerk!");
                                }
                            }
                            // UpdateInfoExt is only set when this setting is on, and it is set
                            // before Save so that it is stored with the record.
                            if (sCMainSettings.Setting.FirstSyncOrderChangesDoneInSC)
                            {
                                cSCAssignment.UpdateInfoExt = 2;
                            }
                            // The order-head updates below run only after a successful Save, so a
                            // failed save never changes the order head.
                            if (!cSCAssignment.Save())
                            {
                                MessageBox.Show("Crash on save Assignment!");
                            }
                            else
                            {
                                OrderHeadHelpLib orderHeadHelpLib = new OrderHeadHelpLib(Connection);
                                // Passes the completion flag as it stands on the saved assignment,
                                // together with the window's order id and SpeedyCraft's
                                // AssignmentID.
                                if (!orderHeadHelpLib.SetCompletedStatus(cSCAssignment.AssignmentComplete, conf_CurrentOrderId, cSCAssignment.AssignmentID))
                                {
                                    MessageBox.Show($"Error saving OrdreHead table data: {orderHeadHelpLib.Error}");
                                }
                                string varOfficeClerkIDExt = "";
                                // The clerk's external ID is copied to the order head only when it
                                // can be read and is not empty; otherwise this step is skipped
                                // without a message.
                                if (cSCAssignment.GetOfficeClerkIDExt(ref varOfficeClerkIDExt) && varOfficeClerkIDExt != "" && !orderHeadHelpLib.SetOrdreHeadSaksbehandler(conf_CurrentOrderId,varOfficeClerkIDExt))
                                {
                                    MessageBox.Show($"Error saving OrdreHead table data: {orderHeadHelpLib.Error}");
                                }
                                DateTime? varUOOrderDateFinished;
                                // An incomplete assignment sends null, so the order's finish date
                                // is cleared when the chosen status does not count as complete.
                                if (!cSCAssignment.AssignmentComplete)
                                    varUOOrderDateFinished = null;
                                else
                                    varUOOrderDateFinished = cSCAssignment.AssignmentCompleteTime;
                                if (!orderHeadHelpLib.SetUOOrderFinishDate(conf_CurrentOrderId, varUOOrderDateFinished))
                                {
                                    MessageBox.Show($"Error saving uo order finish date table data: {orderHeadHelpLib.Error}");
                                }
                                // Set only when the contracting module is in use, the close-date
                                // setting is enabled and the assignment is complete; the condition
                                // short-circuits, so SetUOProjectFinishDate is not called
                                // otherwise.
                                if (!sCMainSettings.Setting.ClientNotUseContractingModule && sCMainSettings.Setting.EnableSetProjectCloseDateFromOrderCloseDateInSpeedycraft && cSCAssignment.AssignmentComplete && !orderHeadHelpLib.SetUOProjectFinishDate(conf_CurrentOrderId, cSCAssignment.AssignmentCompleteTime))
                                {
                                    MessageBox.Show($"Error saving project finish date table data: {orderHeadHelpLib.Error}");
                                }
                            }
                        }
                        else
                        {
                            // Shown when no assignment carries this order's external id; nothing
                            // is written.
                            MessageBox.Show("Ordren er ikke synkronisert til SpeedyCraft");
                        }
                    }
                    cSCAssignment.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message.ToString());
                }
            }
        }

        /// <summary>
        /// Saves, then reloads so the window shows what was stored, then disables the button last,
        /// because the reload's field updates fire the change handlers and re-enable it. The reload
        /// runs even if the save reported errors.
        /// </summary>
        private void OrderHeaderSave_Click(object sender, RoutedEventArgs e)
        {
            SaveDataToSC();
            LoadDataFromSC();
            DisableSaveButton();
        }

        private void OrderHeaderExit_Click(object sender, RoutedEventArgs e)
        {
            // Closing goes through Window_Closing, so the unsaved-changes question still applies.
            Close();
        }

        /// <summary>
        /// Returns true when there are no unsaved edits; otherwise it asks with No as the default
        /// button and returns false only when the answer is No.
        /// </summary>
        private bool ConfirmToExit()
        {
            bool result = true;
            if (FormValuesChanged)
            {
                string messageBoxText = "Endringer er ikke lagret, vil du lukke uten å lagre?";
                string caption = "Advarsel";
                if (MessageBox.Show(messageBoxText, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                {
                    result = false;
                }
            }
            if (!result)
            {
                return false;
            }
            return true;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A false result cancels the close, keeping the window open with its edits.
            if (e != null)
            {
                if (ConfirmToExit())
                {
                    e.Cancel = false;
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        private void tbPostalNumber_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Marks non-digit input as handled so it never reaches the text box.
            e.Handled = !CheckRegexNumeric(e.Text);
        }

        /// <summary>
        /// The regex matches any run of non-digits, so the result is true only when the text is all
        /// ASCII digits or empty: "42" gives true, "4a" gives false.
        /// </summary>
        public static bool CheckRegexNumeric(string textvalue)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            return !regex.IsMatch(textvalue);
        }

        private void cbxOfficeClerk_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            EnableSaveButton();
        }

        private void cbxOfficeClerk_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F7 saves only while the button is enabled, so it cannot save an unchanged or
            // unsynchronized order; the click handler does not use its null arguments.
            if(OrderHeaderSave.IsEnabled && e.Key == System.Windows.Input.Key.F7)
                OrderHeaderSave_Click(null, null);
        }

        private void cbxOfficeClerk_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Typing into the clerk combo box opens its drop-down so the list is visible while
            // typing.
            cbxOfficeClerk.IsDropDownOpen = true;
        }

    }
}
