using System;

namespace Meltavex.Instrumentation
{
    /// <summary>
    /// Holds per-volume input plus the rates and last free space written by GetPrediction. Rates
    /// are bytes per minute, positive when space is consumed.
    /// </summary>
    public class VolumeInfo
    {
        public VolumeInfo(string volume, bool isReserveVolume)
        {
            Volume = volume;
            IsReserveVolume = isReserveVolume;
        }

        public string Volume { get; set; }

        public bool IsReserveVolume { get; set; }

        public double ThresholdDiskRateUsage { get; set; }

        public double AverageDiskRateUsage { get; set; }

        public double LastVolumeFreeSpace { get; set; }

        public double PointThreshold { get; set; }
    }

    internal class DiskSpaceRates
    {
        public long BytesAvailable { get; set; }    // Free bytes on volume, for this epoch of change

        public long BytesChangeFromPrevious { get; set; }   // Change in available space in bytes

        public TimeSpan MinutesFromPrevious { get; set; }   // Minutes since last statistic was logged

        /// <summary>
        /// A zero-length interval gives infinity or NaN here, and neither passes the threshold
        /// filter.
        /// </summary>
        public double BytesPerMinute => BytesChangeFromPrevious / MinutesFromPrevious.TotalMinutes;
    }
}
