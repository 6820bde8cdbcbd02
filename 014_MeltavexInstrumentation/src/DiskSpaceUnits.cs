namespace Meltavex.Instrumentation
{
    /// <summary>
    /// Unit letter of a disk-space value, as written after the number ("12.3G"). B is 0, so a
    /// statistic value of "0" parses as bytes.
    /// </summary>
    public enum DiskSpaceUnits
    {
        B,
        K,
        M,
        G,
        T
    }
}
