using System;

namespace Meltavex.Database.Management
{
    /// <summary>
    /// Days of the week as flags, so a setting can name several days ("Monday, Thursday"). Each
    /// value is 1 shifted left by the matching DayOfWeek number.
    /// </summary>
    [Flags]
    [Serializable]
    public enum Weekdays
    {
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64,
    }
}
