/*
 * Keeps a disk space amount both as a value in a unit and as a byte count. Setting Space converts
 * to bytes with the current unit, and setting Bytes picks the largest fitting unit and stores
 * Space rounded to one decimal.
 */
using System;

namespace Meltavex.Instrumentation
{
    [Serializable]
    public class DiskSpace
    {
        public DiskSpace()
        {
        }

        /// <summary>
        /// The unit is assigned first because the Space setter converts with whatever unit is
        /// current.
        /// </summary>
        public DiskSpace(double space, DiskSpaceUnits diskSpaceUnit)
        {
            DiskSpaceUnit = diskSpaceUnit;
            Space = space;
        }

        private double _bytes;

        private double _space;

        public double Space
        {
            get => _space;
            set
            {
                _space = value;
                _bytes = DiskSpaceExtensions.ConvertToBytes(_space, DiskSpaceUnit);
            }
        }

        public DiskSpaceUnits DiskSpaceUnit { get; set; }

        public double Bytes
        {
            get => _bytes;
            set
            {
                _bytes = value;
                _space = DiskSpaceExtensions.ConvertBytesToUnits(_bytes, out var unit);
                DiskSpaceUnit = unit;
            }
        }
    }
}
