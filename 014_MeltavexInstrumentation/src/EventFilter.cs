/*
 * Decides whether one Event meets a set of optional criteria, and carries those criteria as a
 * serializable data contract. A field left null, or an empty string, is skipped; every field that
 * is set must hold, so the criteria combine with AND. IDs, activity, thread and site are compared
 * exactly. Machine, product, version and user must equal the event's value as a whole, ignoring
 * case, while context, message, details and category only need to appear somewhere in the event's
 * text. The two stored-time bounds are converted to UTC when assigned, so they can be compared
 * with the event's StoredUTC.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Meltavex.Instrumentation
    {
    [DataContract]
    [Serializable]
    public class EventFilter : IItemFilter<Meltavex.Instrumentation.Event>
        {
        [DataMember]
        public long? ID;
        [DataMember]
        public String MachineName;
        [DataMember]
        public String MachineID;
        [DataMember]
        public String Product;
        [DataMember]
        public String[] Applications;
        [DataMember]
        public String Version;

        [DataMember]
        public DateTime? TimeRangeOccurredBegin;
        [DataMember]
        public DateTime? TimeRangeOccurredBeginUTC;
        [DataMember]
        public DateTime? TimeRangeOccurredEnd;
        [DataMember]
        public DateTime? TimeRangeOccurredEndUTC;

        /// <summary>
        /// Backing field for the lower stored-time bound; null until the setter assigns a value.
        /// </summary>
        private DateTime? _timeRangeStoredUTCBegin = null;
        /// <summary>
        /// Setting this property will overwrite whatever Kind is specified on input.
        /// </summary>
        [DataMember]
        public DateTime? TimeRangeStoredUTCBegin
            {
            get
                {
                return _timeRangeStoredUTCBegin;
                }
            set
                {
                // A null value skips conversion and clears the bound.
                if (value != null)
                    {
                    // Local times are shifted by the machine's time zone, e.g. 10:00 Local at
                    // UTC+2 becomes 08:00 UTC.
                    if (value.Value.Kind == DateTimeKind.Local)
                        {
                        value = value.Value.ToUniversalTime();
                        }
                    // ToUniversalTime treats an Unspecified value as local time, so it is shifted
                    // like a Local one; a value already in UTC is stored unchanged.
                    if (value.Value.Kind == DateTimeKind.Unspecified)
                        {
                        value = value.Value.ToUniversalTime();
                        }
                    }
                _timeRangeStoredUTCBegin = value;
                }
            }

        /// <summary>
        /// Backing field for the upper stored-time bound, normalized the same way as the lower
        /// bound.
        /// </summary>
        private DateTime? _timeRangeStoredUTCEnd = null;
        /// <summary>
        /// Setting this property will overwrite whatever Kind is specified on input.
        /// </summary>
        [DataMember]
        public DateTime? TimeRangeStoredUTCEnd
            {
            get
                {
                return _timeRangeStoredUTCEnd;
                }
            set
                {
                // Same conversion as TimeRangeStoredUTCBegin: Local and Unspecified inputs become
                // UTC, and null clears the bound.
                if (value != null)
                    {
                    if (value.Value.Kind == DateTimeKind.Local)
                        {
                        value = value.Value.ToUniversalTime();
                        }
                    if (value.Value.Kind == DateTimeKind.Unspecified)
                        {
                        value = value.Value.ToUniversalTime();
                        }
                    }
                _timeRangeStoredUTCEnd = value;
                }
            }

        [DataMember]
        public String[] Severities;
        [DataMember]
        public int? PriorityLimit;
        [DataMember]
        public String Category;
        [DataMember]
        public String Activity;
        [DataMember]
        public String User;
        [DataMember]
        public String Message;
        [DataMember]
        public String Details;
        [DataMember]
        public String Context;
        [DataMember]
        public String Thread;
        [DataMember]
        public Guid? SiteUID;

        /// <summary>
        /// Each test short-circuits once matches is false, so later comparisons are not evaluated
        /// for an event that has already failed.
        /// </summary>
        public bool Matches(Event item)
            {
            bool matches = true;

            matches = matches && (!this.ID.HasValue || item.ID == this.ID);
            matches = matches && (String.IsNullOrEmpty(this.Activity) || this.Activity == item.Activity);
            matches = matches && (String.IsNullOrEmpty(this.Thread) || this.Thread == item.Thread);
            // SiteUID is compared with the event's SystemID, which Logging fills from the
            // authentication token.
            matches = matches && (!this.SiteUID.HasValue || this.SiteUID == item.SystemID);
            // Whole-string comparison that ignores case: "HOST1" matches "host1", but "host" does
            // not match it.
            matches = matches && (String.IsNullOrEmpty(this.MachineName) || String.Compare(this.MachineName, item.MachineName, StringComparison.InvariantCultureIgnoreCase) == 0);
            matches = matches && (String.IsNullOrEmpty(this.MachineID) || String.Compare(this.MachineID, item.MachineID, StringComparison.InvariantCultureIgnoreCase) == 0);
            matches = matches && (String.IsNullOrEmpty(this.Product) || String.Compare(this.Product, item.Product, StringComparison.InvariantCultureIgnoreCase) == 0);
            matches = matches && (String.IsNullOrEmpty(this.Version) || String.Compare(this.Version, item.Version, StringComparison.InvariantCultureIgnoreCase) == 0);
            // The User criterion is checked against the event's UserName.
            matches = matches && (String.IsNullOrEmpty(this.User) || String.Compare(this.User, item.UserName, StringComparison.InvariantCultureIgnoreCase) == 0);

            // Bounds are strict, so an event stamped exactly at Begin or End is excluded, and
            // Begin equal to End matches nothing. The local and UTC pairs are checked
            // independently.
            matches = matches && (!this.TimeRangeOccurredBegin.HasValue || this.TimeRangeOccurredBegin < item.TimeStamp);
            matches = matches && (!this.TimeRangeOccurredEnd.HasValue || this.TimeRangeOccurredEnd > item.TimeStamp);
            matches = matches && (!this.TimeRangeOccurredBeginUTC.HasValue || this.TimeRangeOccurredBeginUTC < item.TimeStampUTC);
            matches = matches && (!this.TimeRangeOccurredEndUTC.HasValue || this.TimeRangeOccurredEndUTC > item.TimeStampUTC);
            // Range on the time the event was stored, with both bounds exclusive.
            matches = matches && (!this.TimeRangeStoredUTCBegin.HasValue || this.TimeRangeStoredUTCBegin < item.StoredUTC);
            matches = matches && (!this.TimeRangeStoredUTCEnd.HasValue || this.TimeRangeStoredUTCEnd > item.StoredUTC);

            // PriorityLimit is an inclusive upper bound: a limit of 5 accepts priority 5 and lower
            // numbers.
            matches = matches && (!this.PriorityLimit.HasValue || this.PriorityLimit >= item.Priority);

            // Substring search that ignores case, e.g. "timeout" matches "Connection Timeout after
            // 30s". When the criterion is set, an event with a null field fails.
            matches = matches && (String.IsNullOrEmpty(this.Context) || (item.Context != null && item.Context.IndexOf(this.Context, StringComparison.InvariantCultureIgnoreCase) >= 0));
            matches = matches && (String.IsNullOrEmpty(this.Message) || (item.Message != null && item.Message.IndexOf(this.Message, StringComparison.InvariantCultureIgnoreCase) >= 0));
            matches = matches && (String.IsNullOrEmpty(this.Details) || (item.Details != null && item.Details.IndexOf(this.Details, StringComparison.InvariantCultureIgnoreCase) >= 0));
            // Category is searched for as a substring of the event's Categories text, not compared
            // against single entries.
            matches = matches && (String.IsNullOrEmpty(this.Category) || (item.Categories != null && item.Categories.IndexOf(this.Category, StringComparison.InvariantCultureIgnoreCase) >= 0));

            // A null list skips this test, but an empty array rejects every event. List.Contains
            // compares case-sensitively, unlike the string criteria above.
            if (this.Applications != null)
                {
                var applications = new List<string>(this.Applications);
                matches = matches && applications.Contains(item.Application);
                }
            // Severity strings are TraceEventType names as written by Logging.LogEvent, e.g.
            // "Error" or "Warning"; matching is exact and case-sensitive.
            if (this.Severities != null)
                {
                var severities = new List<string>(this.Severities);
                matches = matches && severities.Contains(item.Severity);
                }
            return matches;
            }
        }
    }
