/*
 * Describes one assignment status: its ID, its description and whether that status marks the
 * assignment as complete, all taken from the constructor.
 */
namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public class AssignmentStatusItem
    {
        public int AssignmentStatusID { get; set; }
        public string Description { get; set; }
        public bool AssignmentComplete { get; set; }

        public AssignmentStatusItem(int inAssignmentStatusID, string inDescription, bool inAssignmentComplete)
        {
            AssignmentStatusID = inAssignmentStatusID;
            Description = inDescription;
            AssignmentComplete = inAssignmentComplete;
        }
    }
}
