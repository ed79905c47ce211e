/*
 * Serializable contact person record used as CustomerModel.ContactObject. ID and standard are
 * nullable, so absent values stay null instead of 0.
 */
using System;

namespace Fennotor.Import.SpeedyCraft.Model
{
    [Serializable]
    public class ContactModel
    {
        public int? ID;
        public string Name { get; set; }
        public string Title { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string Phone { get; set; }
        public string PhoneMobil { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public int? standard { get; set; }

        
    }
}
