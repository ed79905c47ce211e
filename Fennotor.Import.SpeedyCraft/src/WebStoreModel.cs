using System;
using System.Collections.Generic;

namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Payload of a web-store order for ImportOrderObject. It stands apart from the Model namespace,
    /// whose OrderModel is the SpeedyCraft assignment.
    /// </summary>
    public static class WebStoreModel
    {
        [Serializable]
        public class OrderModel
        {
            public int? Kontonr { get; set; }
            public string Name { get; set; }
            public string Address { get; set; }
            public string Address2 { get; set; }
            public string Postal_code { get; set; }
            public string City { get; set; }
            public string MobilePhone { get; set; }
            public string Email { get; set; }
            public DateTime? OrderDate { get; set; }
            public DateTime? ShippingDate { get; set; }
            public string MVANr { get; set; }
            public string Memo { get; set; }
            public List<OrderLine> Lines { get; set; } = new List<OrderLine>();
        }

        [Serializable]
        public class OrderLine
        {
            /// <summary>
            /// Line 10000 is the summary line: it gets the pricing program only when the lines are
            /// saved the last time.
            /// </summary>
            public int LineNo { get; set; }
            public string ItemVariantCode { get; set; }
            public string Description { get; set; }
            /// <summary>Quantities and prices come as decimal text from the shop.</summary>
            public string Quantity { get; set; }
            public string NetwithoutVat { get; set; }
            public string BelvodorUniOrderLine { get; set; }
            public LinePrice Price { get; set; }
            public LineDiscount Discount { get; set; }
        }

        [Serializable]
        public class LinePrice
        {
            public string Price { get; set; }
        }

        [Serializable]
        public class LineDiscount
        {
            public string Percent { get; set; }
        }

        /// <summary>t..Import_Source id of the web store.</summary>
        public enum SourceReffs
        {
            WebStore = 2
        }
    }
}
