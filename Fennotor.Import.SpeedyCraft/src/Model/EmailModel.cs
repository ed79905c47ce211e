/*
 * Serializable email entry used as CustomerModel.Email; id and standard are nullable.
 */
using System;

namespace Fennotor.Import.SpeedyCraft.Model
{
    [Serializable]
    public class EmailModel
    {
        public int? id { get; set; }
        public int? standard { get; set; }
        public string mailadr { get; set; }
        public string description { get; set; }
        
    }
}
