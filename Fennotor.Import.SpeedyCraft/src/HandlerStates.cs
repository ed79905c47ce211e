namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// SpeedyCraft UpdateInfoExt states of a record: 1 and 2 (new, changed) are picked up for import
    /// again, Ok (0) marks it as processed.
    /// </summary>
    public enum HandlerStates
    {
        Ok = 0
    }
}
