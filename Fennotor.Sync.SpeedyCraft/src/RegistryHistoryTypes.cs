/*
 * Numbers the register kinds written as TypeRef in registry history. Upload handlers cast these to
 * int when they record an uploaded item or filter on uploaded items.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.SpeedyCraft.History;

namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// Database keys for RegistryHistory
    /// </summary>
    public enum RegistryHistoryTypes
    {
        /// <summary>
        /// These numbers are stored in the database, so an existing value must keep its number, and
        /// each new kind needs an unused number.
        /// </summary>
        HourType = 1,
        Supplier = 2,
        Employee = 3,
        ProductGroup = 4,
        Storage = 5,
        Product = 6,
        ProductSupplier = 7,
        Order = 8,
        OrderParticipant = 9,
        OrderProduct = 10,
        Hour = 11,
        Customer = 12,
        Stock = 13,
        Attachment = 14,
        OrderNotes = 15,
        Department = 16,
        Dimension = 17
    }
}
