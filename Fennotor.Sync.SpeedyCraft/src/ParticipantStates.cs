namespace Fennotor.Sync.SpeedyCraft
{
    /// <summary>
    /// UpdateInfoExt of an order participant that was cut from the order on the SpeedyCraft side.
    /// 0, 1, 2, 51 and 52 are the change flags SpeedyCraft uses elsewhere; 3 is this mark.
    /// </summary>
    public enum CutType
    {
        DE_REMOVED = 3
    }

    /// <summary>AutoStatus of an order participant: 0 assigned ... 8 to be removed, 9 finished ("Ferdig").</summary>
    public enum Emp_AutoValue
    {
        DONE = 9
    }
}
