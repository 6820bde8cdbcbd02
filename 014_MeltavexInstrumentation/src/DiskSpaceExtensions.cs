/*
 * Static helpers that take a volume name from a statistic property name and convert disk space
 * between bytes and the 1024-based units K, M, G and T.
 */
using System;

namespace Meltavex.Instrumentation
{
    public class DiskSpaceExtensions
    {
        /// <summary>
        /// Returns the text before the first dash, trimmed, so "C: - Free" yields "C:". A name
        /// without a dash is returned whole, trimmed.
        /// </summary>
        public static string ParseVolumeFromStatistic(string property)
        {
            var parts = property.Split('-');
            return parts[0].Trim();
        }

        /// <summary>
        ///     Converts space to bytes based on given units supplied
        /// </summary>
        public static double ConvertToBytes(double space, DiskSpaceUnits diskSpaceUnit)
        {
            // Each step up multiplies by another 1024, so 1.5 G is 1.5 × 1024³ = 1610612736 bytes.
            // B, or any other unit value, returns the number unchanged.
            if (diskSpaceUnit == DiskSpaceUnits.T)
                return space*1024*1024*1024*1024;
            if (diskSpaceUnit == DiskSpaceUnits.G)
                return space*1024*1024*1024;
            if (diskSpaceUnit == DiskSpaceUnits.M)
                return space*1024*1024;
            if (diskSpaceUnit == DiskSpaceUnits.K)
                return space*1024;
            return space;
        }

        /// <summary>
        /// Tries units from largest to smallest and returns the first quotient of at least 1,
        /// rounded to one decimal, with its unit in the out parameter. 500 bytes stays 500 with
        /// unit B, and so does any negative count.
        /// </summary>
        public static double ConvertBytesToUnits(double bytes, out DiskSpaceUnits diskSpaceUnit)
        {
            var space = bytes;

            // determine correct space units for input byte value
            diskSpaceUnit = DiskSpaceUnits.B;
            var s = bytes/1099511627776.0;
            if (s >= 1.0)
            {
                diskSpaceUnit = DiskSpaceUnits.T;
                space = s;
                return Math.Round(space, 1);
            }
            s = bytes/1073741824.0;
            if (s >= 1.0)
            {
                diskSpaceUnit = DiskSpaceUnits.G;
                space = s;
                return Math.Round(space, 1);
            }
            s = bytes/1048576.0;
            if (s >= 1.0)
            {
                diskSpaceUnit = DiskSpaceUnits.M;
                space = s;
                return Math.Round(space, 1);
            }
            s = bytes/1024.0;
            if (s >= 1.0)
            {
                diskSpaceUnit = DiskSpaceUnits.K;
                space = s;
                return Math.Round(space, 1);
            }
            return Math.Round(space, 1);
        }

        /// <summary>
        /// Formats a byte count in its largest fitting unit, so 1610612736 gives "1.5G".
        /// </summary>
        public static string ToUnitString(double bytes)
        {
            DiskSpaceUnits units;
            return ToUnitString(ConvertBytesToUnits(bytes, out units), units);
        }

        public static string ToUnitString(double space, DiskSpaceUnits diskSpaceUnit)
        {
            return string.Format("{0}{1}", space, diskSpaceUnit);
        }
    }
}
