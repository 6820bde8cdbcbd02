/*
 * Predicts how many days remain before the combined free space of a set of volumes runs out. The
 * constructor turns each statistic into a DiskSpaceVolumeStat tagged with its volume's reserve
 * flag. GetPrediction then builds per-volume rates between successive readings in the compare
 * window and averages them with outliers left out. It writes the results onto the caller's
 * VolumeInfo objects and sums them into one figure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meltavex.Common.Configuration;

namespace Meltavex.Instrumentation
{
    public class DiskSpacePredictor
    {
        public const string DiskUsageOutlierTolerancePercentage = "DiskUsageOutlierTolerancePercentage";
        private VolumeInfo[] _volumeInfos;
        private const double pctThresholdChange = 0.7;      // Do not consider large changes (> 70% of group mean) during average calculation

        public List<DiskSpaceVolumeStat> DiskSpaceVolumeStats { get; private set; }
        
        private readonly ProductSettings _settings = new ProductSettings();

        /// <summary>
        /// Both arrays must be non-empty, or NotSupportedException is thrown. The VolumeInfo array
        /// is kept by reference, so GetPrediction's results land on the caller's objects.
        /// </summary>
        public DiskSpacePredictor(VolumeInfo[] volumeInfos, StatisticInfo[] statistics)
        {
            if (volumeInfos == null || volumeInfos.Length == 0)
            {
                throw new NotSupportedException(
                    "Unable to calculate disk space prediction because no volumes were found.");
            }

            if (statistics == null || statistics.Length == 0)
            {
                throw new NotSupportedException(
                    "Unable to calculate disk space prediction because no statistics were found.");
            }

            _volumeInfos = volumeInfos;
            DiskSpaceVolumeStats = new List<DiskSpaceVolumeStat>();
            ToDiskSpaceVolumeStats(volumeInfos, statistics);
        }

        private void ToDiskSpaceVolumeStats(VolumeInfo[] volumeInfos, StatisticInfo[] statistics)
        {
            // Enforce - there can not be duplicates for disk space volumes
            var duplicates = (from v in volumeInfos
                              group v by v.Volume
                              into g
                              where g.Count() > 1
                              select g.Key).Any();
            if (duplicates)
            {
                throw new NotSupportedException("The supplied volume list contains duplicates.");
            }

            foreach (var statistic in statistics)
            {
                var isReserveVolume = false;
                // Duplicates were rejected above, so SingleOrDefault finds at most one match.
                // Names compare case-sensitively, and a statistic for an unlisted volume gets the
                // reserve flag false.
                var vol =
                    volumeInfos.SingleOrDefault(
                        p => DiskSpaceExtensions.ParseVolumeFromStatistic(statistic.PropertyName) == p.Volume);
                if (vol != null)
                {
                    isReserveVolume = vol.IsReserveVolume;
                }
                var stat = new DiskSpaceVolumeStat(statistic, isReserveVolume);
                DiskSpaceVolumeStats.Add(stat);
            }
        }

        /// <summary>
        ///     Calculates a prediction for disk space usage
        /// </summary>
        public DiskSpaceEvaluation GetPrediction(TimeSpan compareInterval)
        {
            // The window start is truncated to midnight, so a one-day interval run at 15:00 keeps
            // readings that end after midnight of the previous day.
            var earliestFreeSpace = DateTime.Now.Subtract(compareInterval);
            var minimumDate = earliestFreeSpace.Date;
            foreach (var volume in _volumeInfos)
            {
                var volumeStats =
                    DiskSpaceVolumeStats.Where(
                        p => p.Volume == volume.Volume && p.StatisticEndDateTime > minimumDate)
                        .OrderBy(p => p.StatisticEndDateTime).ToList();
                var rates = new List<DiskSpaceRates>();
                DiskSpaceVolumeStat last = null;
                // LastVolumeFreeSpace ends as the newest reading's bytes, or keeps its earlier
                // value if the window holds no readings.
                foreach (var stat in volumeStats)
                {
                    volume.LastVolumeFreeSpace = stat.DiskSpace.Bytes;
                    if (last != null)
                    {
                        // The change is previous minus current, so consumed space is positive. The
                        // gap uses begin times even though the list is ordered by end times.
                        var rate = new DiskSpaceRates
                        {
                            BytesAvailable = (long) stat.DiskSpace.Bytes,
                            BytesChangeFromPrevious = (long)(last.DiskSpace.Bytes - stat.DiskSpace.Bytes),
                            MinutesFromPrevious = stat.StatisticBeginDateTime.Subtract(last.StatisticBeginDateTime)
                        };
                        rates.Add(rate);
                    }
                    last = stat;
                }

                //average for volume using point threshold
                var totalUsageForPeriod = rates.Sum(r => r.BytesChangeFromPrevious);
                var totalMinutes = rates.Sum(r => r.MinutesFromPrevious.TotalMinutes);
                // Set to zero if totalMinutes is zero.
                if (totalMinutes == 0.0)
                {
                    volume.ThresholdDiskRateUsage = 0;
                }
                else
                {
                    volume.ThresholdDiskRateUsage = totalUsageForPeriod / totalMinutes;
                }

                // Example: three 60-minute gaps losing 600, 600 and 6000 bytes give a mean of 7200
                // / 180 = 40 bytes per minute and a threshold of 68. The gap at 100 bytes per
                // minute is therefore an outlier.
                volume.PointThreshold = volume.ThresholdDiskRateUsage * (1 + pctThresholdChange);

                // Averaging only the kept gaps gives 1200 / 120 = 10 in the example. A zero or
                // negative mean fails every comparison, so that volume's rate becomes 0. A
                // zero-minute gap gives an infinite or NaN rate and is always dropped.
                totalUsageForPeriod = rates.Where(r => Math.Abs(r.BytesPerMinute) < volume.PointThreshold)
                    .Sum(r => r.BytesChangeFromPrevious);
                totalMinutes =
                    rates.Where(r => Math.Abs(r.BytesPerMinute) < volume.PointThreshold)
                        .Sum(r => r.MinutesFromPrevious.TotalMinutes);
                // Set to zero if totalMinutes is zero.
                if (totalMinutes == 0.0)
                {
                    volume.AverageDiskRateUsage = 0;
                }
                else
                {
                    volume.AverageDiskRateUsage = totalUsageForPeriod / totalMinutes;
                }
            }

            // Results are capped at 100 calendar years from now, about 36524 days.
            var now = DateTime.Now;
            var yearMax = new DateTime(now.Year + 100, now.Month, now.Day);
            var maxDays = yearMax - now;
            var totalAverageRateBytesPerMinute = _volumeInfos.Sum(r => r.AverageDiskRateUsage);
            // Each volume's latest free space has a fixed minimum subtracted, larger for reserve
            // volumes, and is floored at zero.
            var totalCurrentAvailableBytes = _volumeInfos.Sum(r =>
                                             // adjust for volumes with reserved freespace characteristics In the context of total volume predictions
                                             DiskSpaceVolumeAdjustor.GetAdjustedSpace(r.IsReserveVolume, r.LastVolumeFreeSpace));

            // Bytes divided by bytes per day yields days: 100 GiB at 1 MiB per minute gives 102400
            // / 1440 ≈ 71.1. Zero space with a zero rate gives NaN, which becomes 0.
            var totalMinutesRemaining = totalCurrentAvailableBytes / (totalAverageRateBytesPerMinute * 60 * 24);
            totalMinutesRemaining = double.IsNaN(totalMinutesRemaining) ? 0d : totalMinutesRemaining;

            // Space left with a zero rate gives infinity, and a negative total rate gives a
            // negative value; both become the cap.
            if (totalMinutesRemaining < 0 || totalMinutesRemaining > maxDays.TotalDays)
            {
                totalMinutesRemaining = maxDays.TotalDays;
            }

            // The int cast keeps whole days only, so 71.1 becomes 71.
            return new DiskSpaceEvaluation(compareInterval, new TimeSpan((int) totalMinutesRemaining, 0, 0, 0));
        }
    }
}
