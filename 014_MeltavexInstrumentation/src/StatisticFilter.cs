/*
 * Decides whether one Statistic meets a set of optional criteria, and carries them as a
 * serializable data contract. A field left null or empty is skipped, and every set field must
 * hold. Machine, ID, name and product must equal the statistic's value as a whole, ignoring case.
 * Matches is virtual, so subclasses can replace or extend these tests.
 */
using System;

using System.Runtime.Serialization;

namespace Meltavex.Instrumentation
    {
    [DataContract]
    [Serializable]
    public class StatisticFilter : IItemFilter<Meltavex.Instrumentation.Statistic>
        {
        [DataMember]
        public String MachineName;
        [DataMember]
        public Guid? SiteUID;
        [DataMember]
        public String MachineID;
        [DataMember]
        public DateTime? TimeRangeBegin;
        [DataMember]
        public DateTime? TimeRangeEnd;
        [DataMember]
        public String Name;
        [DataMember]
        public String Property;
        [DataMember]
        public bool? IsCurrent;
        [DataMember]
        public String Product;
        /// <summary>
        /// Determines that a statistic matches the selection criteria of this filter
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public virtual bool Matches(Statistic item)
            {
            bool matches = true;

            // Whole-string comparison that ignores case; a partial value such as "srv" does not
            // match "srv01".
            matches = matches && (String.IsNullOrEmpty(this.MachineName) || String.Compare(this.MachineName, item.MachineName, StringComparison.InvariantCultureIgnoreCase) == 0);
            matches = matches && (String.IsNullOrEmpty(this.MachineID) || String.Compare(this.MachineID, item.MachineID, StringComparison.InvariantCultureIgnoreCase) == 0);
            matches = matches && (String.IsNullOrEmpty(this.Name) || String.Compare(this.Name, item.Name, StringComparison.InvariantCultureIgnoreCase) == 0);
            matches = matches && (String.IsNullOrEmpty(this.Product) || String.Compare(this.Product, item.Product, StringComparison.InvariantCultureIgnoreCase) == 0);
            // Both bounds are exclusive, so a statistic updated exactly at Begin or End fails.
            matches = matches && (!this.TimeRangeBegin.HasValue || this.TimeRangeBegin < item.Updated);
            matches = matches && (!this.TimeRangeEnd.HasValue || this.TimeRangeEnd > item.Updated);
            // When IsCurrent is set, only statistics with the same flag pass.
            matches = matches && (!this.IsCurrent.HasValue || this.IsCurrent == item.IsCurrent);
            // The statistic passes if any of its properties has this name, ignoring case; property
            // values are not checked.
            if (!String.IsNullOrEmpty(this.Property))
                {
                bool foundMatchingProperty = false;
                foreach (Statistic.StatisticProperty p in item.GetProperties())
                    {
                    if (String.Equals(p.Name, this.Property, StringComparison.InvariantCultureIgnoreCase))
                        {
                        foundMatchingProperty = true;
                        break;
                        }
                    }
                // &= keeps a failure from the earlier tests even when a property name matches.
                matches &= foundMatchingProperty;
                }
            return matches;
            }
        }
    }
