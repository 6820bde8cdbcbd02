/*
 * A serializable holder of one volume's evaluation figures. The constructor fills the compare
 * interval, the reserve flag and the current free bytes; the other properties keep their defaults
 * until assigned.
 */
using System;

namespace Meltavex.Instrumentation
{
    [Serializable]
    public class DiskSpaceVolumeEvaluation
    {
        public DiskSpaceVolumeEvaluation(TimeSpan compareInterval, bool isReserveVolume,
            double currentAvailableSpaceInBytes)
        {
            CompareInterval = compareInterval;
            IsReserveVolume = isReserveVolume;
            CurrentAvailableSpaceInBytes = currentAvailableSpaceInBytes;
        }
        public TimeSpan CompareInterval { get; set; }
        public bool IsReserveVolume { get; set; }
        public double CurrentAvailableSpaceInBytes { get; set; }
        public double PreviousAvailableSpaceInBytes { get; set; }
        public double BytesUsed { get; set; }
        public TimeSpan DiskSpaceTimeRemaining { get; set; }
        public TimeSpan EvaluationTimeSpan { get; set; }
    }
}
