/*
 * Serializable schema record: non-nullable int DocID and OrderNr, plus string FileName and
 * Description.
 */
using System;

namespace Fennotor.Import.SpeedyCraft.Model
{
    [Serializable]
    public class SCSchemaModel
    {
        public int DocID { get; set; }
        public int OrderNr { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
    }
}
