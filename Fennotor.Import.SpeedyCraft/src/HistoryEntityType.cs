namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Registry history TypeRef of the records an import touches. The values are the ones the sync
    /// stores and filters on (RegistryHistoryTypes in Fennotor.Sync.SpeedyCraft, which this library
    /// can't reference); never renumber them.
    /// </summary>
    public enum HistoryEntityType
    {
        Product = 6,
        Order = 8,
        Orderproduct = 10
    }
}
