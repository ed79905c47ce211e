/*
 * Serializable document record; unset FileName and Description stay null, and unset DocID and
 * OrderNr read as zero.
 */
using System;

namespace Fennotor.Import.SpeedyCraft.Model
{
    [Serializable]
    public class UniDocumentModel
    {
        public int DocID { get; set; }
        public int OrderNr { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
    }
}
