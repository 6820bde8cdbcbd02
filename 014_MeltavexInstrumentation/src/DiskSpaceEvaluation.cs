/*
 * Carries a disk space prediction: the time left, the span of data it was based on, and the
 * machine's name and id. It renders the time left as text in weeks. Only the fields and properties
 * marked as data members take part in data contract serialization.
 */
using System;
using System.Runtime.Serialization;


namespace Meltavex.Instrumentation
{
    [Serializable]
    [DataContract]
    public class DiskSpaceEvaluation
    {
        public DiskSpaceEvaluation(TimeSpan compareInterval)
        {
            CompareInterval = compareInterval;
            _diskSpaceTimeRemaining = new TimeSpan(0);
        }

        public DiskSpaceEvaluation(TimeSpan compareInterval, TimeSpan timeRemaining)
        {
            CompareInterval = compareInterval;
            _diskSpaceTimeRemaining = timeRemaining;
        }

        [DataMember]
        private TimeSpan _diskSpaceTimeRemaining;

        [DataMember]
        public TimeSpan CompareInterval { get; set; }

        public TimeSpan EvaluationTimeSpan => CompareInterval;

        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public int? MachineID { get; set; }

        public TimeSpan DiskSpaceTimeRemaining => _diskSpaceTimeRemaining;

        /// <summary>
        /// Converts remaining days to weeks at one decimal, so 10 days gives "1.4 weeks" and 7 days
        /// gives "1 week". Hours are ignored and the sign is dropped.
        /// </summary>
        public string ToReadableString(bool includeBasedOn)
        {
            var t = DiskSpaceTimeRemaining;
            var weeks = Math.Round(Convert.ToDouble(t.Duration().Days) / 7, 1);
            var result = weeks >= 0 ? $"{weeks} week{(weeks == 1 ? string.Empty : "s")}" : string.Empty;

            if (includeBasedOn)
            {
                result += ToEvaluationTimeReadableString();
            }
            return result;
        }

        /// <summary>
        /// Produces text such as " (Based on 30 days of data) ", with a space on each side.
        /// </summary>
        private string ToEvaluationTimeReadableString()
        {
            return $" (Based on {EvaluationTimeSpan.Days} day{(EvaluationTimeSpan.Days == 1 ? string.Empty : "s")} of data) ";
        }
    }
}
