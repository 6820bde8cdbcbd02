/*
 * Tests one audit record against optional criteria and combines every result with a logical AND,
 * so a record passes only when each criterion that is set accepts it. The public fields are the
 * criteria and are marked for data-contract serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Meltavex.Instrumentation
{
    // The AuditFilter selects the audit records that match the
    // specified criteria. Empty criteria match every record.

    [Serializable]
    [DataContract]
    public class AuditFilter : IItemFilter<Audit>
    {
        [DataMember]
        public string UserName;
        [DataMember]
        public string MachineName;
        [DataMember]
        public string MachineID;
        [DataMember]
        public string Product;
        [DataMember]
        public string[] Applications;
        [DataMember]
        public string Operation;
        [DataMember]
        public string Context;
        [DataMember]
        public DateTime? TimeRangeBegin;
        [DataMember]
        public DateTime? TimeRangeEnd;

        #region IItemFilter<Audit> Members

        public bool Matches(Audit item)
        {
            bool result = true;

            // Unset criteria are skipped; set ones must equal the record field ignoring case, so
            // "Admin" matches "ADMIN".
            result &= (String.IsNullOrEmpty(UserName) || String.Compare(UserName, item.UserName, StringComparison.InvariantCultureIgnoreCase) == 0);
            result &= (String.IsNullOrEmpty(MachineName) || String.Compare(MachineName, item.MachineName, StringComparison.InvariantCultureIgnoreCase) == 0);
            result &= (String.IsNullOrEmpty(MachineID) || String.Compare(MachineID, item.MachineID, StringComparison.InvariantCultureIgnoreCase) == 0);
            result &= (String.IsNullOrEmpty(Product) || String.Compare(Product, item.Product, StringComparison.InvariantCultureIgnoreCase) == 0);
            result &= (String.IsNullOrEmpty(Operation) || String.Compare(Operation, item.Operation, StringComparison.InvariantCultureIgnoreCase) == 0);
            // Both bounds are exclusive: with TimeRangeBegin at 10:00, a record stamped exactly
            // 10:00 fails; TimeRangeEnd works the same way at the other end.
            result &= (!((TimeRangeBegin != null) && TimeRangeBegin.Value >= item.TimeStamp));
            result &= (!((TimeRangeEnd != null) && TimeRangeEnd.Value <= item.TimeStamp));
            // A case-insensitive substring test; a record with a null Context fails whenever this
            // criterion is set.
            result &= (String.IsNullOrEmpty(Context) || (item.Context != null && item.Context.IndexOf(Context, StringComparison.InvariantCultureIgnoreCase) >= 0));

            // Only null disables this check; an empty array matches no record, and Contains
            // compares application names case-sensitively.
            if (Applications != null)
            {
                List<string> apps = new List<string>(Applications);
                result &= (apps.Contains(item.Application));
            }

            return result;
        }


        #endregion
    }
}
