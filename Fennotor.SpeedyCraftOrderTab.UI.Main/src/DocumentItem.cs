/*
 * Holds one document entry with ID, description, file name and type, plus an Include flag used for
 * selection.
 */
namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public class DocumentItem
    {
        public bool Include { get; set; }
        public int DocumentID { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public string DocType { get; set; }

        public DocumentItem(int inDocumentID, string inDescription, string inFileName, string inDocType)
        {
            // Include is always false after construction; only the other four values come from the
            // caller.
            Include=false;
            DocumentID = inDocumentID;
            Description = inDescription;
            FileName = inFileName;
            DocType = inDocType;
        }
    }
}
