/*
 * Note attached to a record identified by FK_ID and FK_Type. Dato is not nullable, so an unset
 * note carries DateTime.MinValue.
 */
using System;

namespace Fennotor.Import.SpeedyCraft.Model
{
    public class OrderNoteModel
    {
        public int? ID { get; set; }
        public int? FK_ID { get; set; }
        public string FK_Type { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public DateTime Dato { get; set; }

    }
}
