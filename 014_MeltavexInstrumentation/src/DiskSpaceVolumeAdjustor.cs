using System;

namespace Meltavex.Instrumentation
{
    [Serializable]
    public class DiskSpaceVolumeAdjustor
    {
        private const ulong MinFreeSpaceStandard = 2147483648;      // 2GB
        private const ulong MinFreeSpaceReserve = 21474836480;      // 20GB
        
        /// <summary>
        /// Subtracts the unusable minimum and clamps at zero. A reserve volume with 25 GB free
        /// yields 5 GB, and a standard volume with 1.5 GB free yields 0.
        /// </summary>
        public static double GetAdjustedSpace(bool isReserveVolume, double bytes)
        {
            // For volumes with reserved free space characteristics - adjust here to allow for any reserved/minimum required
            // Ensure predicted space available accounts for the reserved/minimum free space that can not be used
            // Total free space on volume may be larger than these values, but these values are the actual volume minimum requirements
            double adjustedSpace;

            if (isReserveVolume)
            {
                adjustedSpace = bytes - MinFreeSpaceReserve;

                if (adjustedSpace < 0)
                    adjustedSpace = 0;
            }
            else
            {
                adjustedSpace = bytes - MinFreeSpaceStandard;
                
                if (adjustedSpace < 0)
                    adjustedSpace = 0;
            }

            return adjustedSpace;
        }
    }
}
