/*
 * Holds one participant row for display: employee ID and its external form, name, status code with
 * its name, and two in-charge flags, all filled by one constructor.
 */
namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public class AssignmentParticipantItem
    {
        public bool Include { get; set; }
        public int EmployeeID { get; set; }
        public string EmployeeIDExt { get; set; }
        
        public string Employee { get; set; }
        public int Autostatus { get; set; }
        public string StatusName { get; set; }
        public bool EmployeeInCharge { get; set; }
        public bool EmployeeInCharge2 { get; set; }

        public AssignmentParticipantItem(int inEmployeeID,string inEmployeeIDExt, string inEmployee, int inAutostatus, string inStatusName, bool inEmployeeInCharge)
        {
            // Every new item starts unselected; only later assignment sets Include.
            Include = false;
            EmployeeID = inEmployeeID;
            EmployeeIDExt = inEmployeeIDExt;
            Employee = inEmployee;
            Autostatus = inAutostatus;
            StatusName = inStatusName;
            EmployeeInCharge = inEmployeeInCharge;
            // Both in-charge flags start from the same argument, so they differ only after one of
            // them is changed.
            EmployeeInCharge2 = inEmployeeInCharge;
        }
    }
}
