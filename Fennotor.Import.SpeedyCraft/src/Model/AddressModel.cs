/*
 * Serializable address record used as CustomerModel.AddressObject. The nullable ID and the
 * nullable mail and delivery flags stay null when no value was supplied.
 */
using Fennotor.Import.Data.Model;
using System;

namespace Fennotor.Import.SpeedyCraft.Model
{
    [Serializable]
    public class AddressModel
    {
        public int? ID;
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Country_code { get; set; }
        public string description { get; set; }
        public string Postal_code { get; set; }
        public string phone { get; set; }
        public int? mail { get; set; }
        public int? delivery { get; set; }
        
    }
}
