/*
 * Serializable attachment record; its DocID and OrderNr are non-nullable ints, so unset values
 * read as zero.
 */
using System;

namespace Fennotor.Import.SpeedyCraft.Model
{
    [Serializable]
    public class SCAttachmentModel
    {
        public int DocID { get; set; }
        public int OrderNr { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
    }
}
