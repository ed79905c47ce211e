/*
 * Pairs an assignment type ID with its description; the constructor sets both, and both stay
 * settable afterwards.
 */
namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public class AssignmentTypeItem
    {
        public int AssignmentTypeID { get; set; }
        public string Description { get; set; }

        public AssignmentTypeItem(int inAssignmentTypeID, string inDescription)
        {
            AssignmentTypeID = inAssignmentTypeID;
            Description = inDescription;
        }
    }
}
