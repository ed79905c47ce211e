/*
 * Carries an employee ID together with an Autostatus value; the constructor sets both, and both
 * stay settable afterwards.
 */
namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public class AssignmentParticipantChanged
    {
        public int EmployeeID { get; set; }
        public int Autostatus { get; set; }

        public AssignmentParticipantChanged(int inEmployeeID, int inAutostatus)
        {
            EmployeeID = inEmployeeID;
            Autostatus = inAutostatus;
        }
    }
}
