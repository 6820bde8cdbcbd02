/*
 * Reports how many sessions a role of a product had at a report date, along with the product's
 * name and short name, as a serializable data contract. Each setter compares before it stores,
 * which leaves the same state a plain assignment would. Only ReportDate changes the value it is
 * given: it relabels a date of unspecified kind as local time.
 */
using System;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class RoleLicenseStat
    {
        private int _RoleID;
        [DataMember]
        public int RoleID
        {
            get
            {
                return _RoleID;
            }
            set
            {
                if (_RoleID != value)
                {
                    _RoleID = value;
                }
            }
        }
        private string _RoleName;
        [DataMember]
        public string RoleName
        {
            get
            {
                return _RoleName;
            }
            set
            {

                if (_RoleName != value)
                {
                    _RoleName = value;
                }
            }
        }
        private int _ProductID;
        [DataMember]
        public int ProductID
        {
            get
            {
                return _ProductID;
            }
            set
            {

                if (_ProductID != value)
                {
                    _ProductID = value;
                }
            }
        }
        private DateTime _ReportDate;
        [DataMember]
        public DateTime ReportDate
        {
            get
            {
                return _ReportDate;
            }
            set
            {
                // Only the Unspecified kind is adjusted. Utc and Local values pass through
                // unchanged.
                switch (value.Kind)
                {
                    case DateTimeKind.Unspecified:
                        // ToUniversalTime treats an unspecified value as local, and ToLocalTime
                        // converts it back, so the clock reading stays and the Kind becomes Local.
                        // For example, 10:00 unspecified at UTC+2 becomes 08:00 UTC and then 10:00
                        // local.
                        value = value.ToUniversalTime().ToLocalTime();
                        break;
                }
                
                // DateTime equality compares ticks and ignores Kind, so a value that differs from
                // the stored one only in Kind is not stored.
                if (_ReportDate != value)
                {
                    _ReportDate = value;
                }
            }
        }
        private int _SessionCount;
        [DataMember]
        public int SessionCount
        {
            get
            {
                return _SessionCount;
            }
            set
            {

                if (_SessionCount != value)
                {
                    _SessionCount = value;
                }
            }
        }
        private string _ProductName;
        [DataMember]
        public string ProductName
        {
            get
            {
                return _ProductName;
            }
            set
            {

                if (_ProductName != value)
                {
                    _ProductName = value;
                }
            }
        }
        private string _ShortName;
        [DataMember]
        public string ShortName
        {
            get
            {
                return _ShortName;
            }
            set
            {

                if (_ShortName != value)
                {
                    _ShortName = value;
                }
            }
        }
    }
}
