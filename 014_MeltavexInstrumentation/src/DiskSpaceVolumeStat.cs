/*
 * Turns one statistic, a property name plus a formatted amount such as "12.3G", into a volume name
 * and a DiskSpace value. It keeps the statistic's created and updated times as begin and end
 * times.
 */
using System;

namespace Meltavex.Instrumentation
{
    public class DiskSpaceVolumeStat
    {
        public DiskSpaceVolumeStat()
        {
        }

        public DiskSpaceVolumeStat(StatisticInfo statistic, bool isReserveVolume)
            : this(statistic.PropertyName, statistic.GetDefaultFormattedString())
        {
            StatisticBeginDateTime = statistic.Created;
            StatisticEndDateTime = statistic.Updated;
            IsReserveVolume = isReserveVolume;
        }

        public DiskSpaceVolumeStat(string propertyName, string formattedValue)
        {
            DiskSpace = new DiskSpace();
            PropertyName = propertyName;
            FormattedValue = formattedValue;
            Parse();
        }

        public virtual string PropertyName { get; set; }

        public virtual string FormattedValue { get; set; }

        public string Volume { get; set; }

        public bool IsReserveVolume { get; set; }

        public DateTime StatisticBeginDateTime { get; set; }

        public DateTime StatisticEndDateTime { get; set; }

        public DiskSpace DiskSpace { get; set; }

        /// <summary>
        /// Re-parses the current PropertyName and FormattedValue into the existing DiskSpace, which
        /// the parameterless constructor leaves null.
        /// </summary>
        public void Parse()
        {
            Parse(PropertyName, FormattedValue);
        }

        private void Parse(string property, string diskSpaceString)
        {
            // Null or empty inputs throw ArgumentException before any property is changed.
            if (string.IsNullOrEmpty(property))
                throw new ArgumentException("property");
            if (string.IsNullOrEmpty(diskSpaceString))
                throw new ArgumentException("diskSpaceString");

            Volume = DiskSpaceExtensions.ParseVolumeFromStatistic(property);
            // Byte counts under 10000 are written without a unit letter ("9999"), so they are bytes.
            if (diskSpaceString != "0" && char.IsDigit(diskSpaceString[diskSpaceString.Length - 1])) diskSpaceString += DiskSpaceUnits.B;
            // The unit comes from the last character and is set before Space, so the byte
            // conversion uses it: "12.3G" gives G and 12.3 × 1024³ = 13207024435.2 bytes. A letter
            // that names no unit makes Enum.Parse throw.
            DiskSpace.DiskSpaceUnit = (DiskSpaceUnits) Enum.Parse(typeof (DiskSpaceUnits),
                diskSpaceString.Substring(diskSpaceString.Length - 1, 1));

            // For "0", Space and Bytes stay at zero.
            if (diskSpaceString == "0") // if we were unable to obtain statistic
                return;

            // The text before the unit letter is parsed with the current culture and rounded to
            // one decimal.
            DiskSpace.Space = Math.Round(Double.Parse(diskSpaceString.Substring(0, diskSpaceString.Length - 1)), 1);
        }

        public override string ToString()
        {
            return DiskSpaceExtensions.ToUnitString(DiskSpace.Space, DiskSpace.DiskSpaceUnit);
        }
    }
}
