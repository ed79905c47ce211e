/*
 * Holds one document row with a selection flag, ID, description, file name and a Type text that
 * shows which constructor created it.
 */
using System;

namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public class UniDocumentItem
    {
        public bool Include { get; set; }
        public int ID { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        
        public string Type { get; set; }

        public UniDocumentItem(int inID, string inDescription, string inFileName)
        {
            Include = false;
            ID = inID;
            Description = inDescription;
            FileName = inFileName;
            // This constructor always starts the item unselected and marks it "System".
            Type = "System";
        }
        public UniDocumentItem(int inID, string inDescription, string inFileName, bool inInclude)
        {
            Include = inInclude;
            ID = inID;
            Description = inDescription;
            FileName = inFileName;
            // Here the caller chooses Include, and Type is "Lokal".
            Type = "Lokal";
        }
    }
}
