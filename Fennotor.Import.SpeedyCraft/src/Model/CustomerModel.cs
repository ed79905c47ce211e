/*
 * Extends the shared CustomerStandardModel with SpeedyCraft-specific nested objects: an email,
 * three PhoneModel entries for phone, mobile and fax, an address and a contact. Any of them may be
 * null when not filled.
 */
using Fennotor.Import.Data.Model;
using System;

namespace Fennotor.Import.SpeedyCraft.Model
{
    [Serializable]
    public class CustomerModel : CustomerStandardModel
    {
        public string ContactFirstname { get; set; }
        public EmailModel Email { get; set; }
        public PhoneModel PhoneObject { get; set; }
        public PhoneModel MobileObject { get; set; }
        public PhoneModel FaxObject { get; set; }
        public AddressModel AddressObject { get; set; }
        public ContactModel ContactObject { get; set; }
        
    }
}
