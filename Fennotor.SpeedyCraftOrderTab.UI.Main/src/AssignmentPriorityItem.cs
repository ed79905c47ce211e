/*
 * Pairs an assignment priority ID with its description text; the constructor sets both, and both
 * stay settable afterwards.
 */
namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public class AssignmentPriorityItem
    {
        public int AssignmentPriorityID { get; set; }
        public string Description { get; set; }

        public AssignmentPriorityItem(int inAssignmentPriorityID, string inDescription)
        {
            AssignmentPriorityID = inAssignmentPriorityID;
            Description = inDescription;
        }
    }
}
