/*
 * Records a chosen document by ID, description and file name, all set by the constructor.
 */
namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public class UniDocSelected
    {
        public int UniDocID { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }

        public UniDocSelected(int inUniDocID, string inDescription, string inFileName)
        {
            UniDocID = inUniDocID;
            Description = inDescription;
            FileName = inFileName;
        }
    }
}
