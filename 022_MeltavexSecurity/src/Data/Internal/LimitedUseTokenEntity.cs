/*
 * Holds one limited-use token record: a 64-bit id, a key, optional parameters, an optional
 * required response with case and attempt settings, lockout and expiration times, a product id, an
 * audit name, use counters and created and updated times. Setters store values only when they
 * differ. The four time properties convert non-UTC input to UTC before storing. No property checks
 * its value against any other, for example the use count against the maximum or the lockout time
 * against the expiration time.
 */
using System;

namespace Meltavex.Security.Data.Internal
{
    public class LimitedUseTokenEntity
    {
        private Int64 _Id = default(Int64);
        private String _Key = default(String);
        private Guid? _ParameterUid = default(Guid?);
        private String _Parameters = default(String);
        private String _RequiredResponse = default(String);
        /// <summary>
        /// Null, true and false are three distinct stored states; this type does not treat null as
        /// false.
        /// </summary>
        private Boolean? _ResponseCaseInsensitive = default(Boolean?);
        private int? _RequiredResponseAttempts = default(int?);
        private DateTime? _LockoutUtc = default(DateTime?);
        /// <summary>
        /// Unlike the other nullable fields, this one starts at 0 instead of null, so a new
        /// instance reads 0 until it is set, and it becomes null only if null is assigned
        /// explicitly.
        /// </summary>
        private int? _LockoutAttemptThreshold = 0;
        private DateTime? _ExpirationUtc = default(DateTime?);
        private int _ProductId = default(int);
        private String _AuditAs = default(String);
        private int _TotalUses = default(int);
        private int? _MaximumUses = default(int?);
        private DateTime _CreatedUtc = default(DateTime);
        private DateTime _UpdatedUtc = default(DateTime);

        public LimitedUseTokenEntity()
        {
        }

        public Int64 Id
        {
            get
            {
                return _Id;
            }
            set
            {
                if (_Id != value)
                {
                    _Id = value;
                }
            }
        }

        public String Key
        {
            get
            {
                return _Key;
            }
            set
            {
                if (_Key != value)
                {
                    _Key = value;
                }
            }
        }

        public Guid? ParameterUid
        {
            get
            {
                return _ParameterUid;
            }
            set
            {
                if (_ParameterUid != value)
                {
                    _ParameterUid = value;
                }
            }
        }

        public String Parameters
        {
            get
            {
                return _Parameters;
            }
            set
            {
                if (_Parameters != value)
                {
                    _Parameters = value;
                }
            }
        }

        public String RequiredResponse
        {
            get
            {
                return _RequiredResponse;
            }
            set
            {
                if (_RequiredResponse != value)
                {
                    _RequiredResponse = value;
                }
            }
        }

        public Boolean? ResponseCaseInsensitive
        {
            get
            {
                return _ResponseCaseInsensitive;
            }
            set
            {
                if (_ResponseCaseInsensitive != value)
                {
                    _ResponseCaseInsensitive = value;
                }
            }
        }

        public int? RequiredResponseAttempts
        {
            get
            {
                return _RequiredResponseAttempts;
            }
            set
            {
                if (_RequiredResponseAttempts != value)
                {
                    _RequiredResponseAttempts = value;
                }
            }
        }

        /// <summary>
        /// Null passes straight through and clears the value; a non-null Local value is converted
        /// to UTC, and an Unspecified value keeps its clock time with Utc kind.
        /// </summary>
        public DateTime? LockoutUtc
        {
            get
            {
                return _LockoutUtc;
            }
            set
            {
                if (value.HasValue && value.Value.Kind != DateTimeKind.Utc)
                {
                    value = value.Value.ToLocalTime().ToUniversalTime();
                }

                if (_LockoutUtc != value)
                {
                    _LockoutUtc = value;
                }
            }
        }

        public int? LockoutAttemptThreshold
        {
            get
            {
                return _LockoutAttemptThreshold;
            }
            set
            {
                if (_LockoutAttemptThreshold != value)
                {
                    _LockoutAttemptThreshold = value;
                }
            }
        }

        /// <summary>
        /// Normalized the same way as LockoutUtc; this type never compares it with the current
        /// time.
        /// </summary>
        public DateTime? ExpirationUtc
        {
            get
            {
                return _ExpirationUtc;
            }
            set
            {
                if (value.HasValue && value.Value.Kind != DateTimeKind.Utc)
                {
                    value = value.Value.ToLocalTime().ToUniversalTime();
                }

                if (_ExpirationUtc != value)
                {
                    _ExpirationUtc = value;
                }
            }
        }

        public int ProductId
        {
            get
            {
                return _ProductId;
            }
            set
            {
                if (_ProductId != value)
                {
                    _ProductId = value;
                }
            }
        }

        public String AuditAs
        {
            get
            {
                return _AuditAs;
            }
            set
            {
                if (_AuditAs != value)
                {
                    _AuditAs = value;
                }
            }
        }

        /// <summary>
        /// A plain counter with no increment logic here; any int, including negative values or
        /// values above MaximumUses, is accepted.
        /// </summary>
        public int TotalUses
        {
            get
            {
                return _TotalUses;
            }
            set
            {
                if (_TotalUses != value)
                {
                    _TotalUses = value;
                }
            }
        }

        /// <summary>
        /// Null is stored as null; this type does not interpret it.
        /// </summary>
        public int? MaximumUses
        {
            get
            {
                return _MaximumUses;
            }
            set
            {
                if (_MaximumUses != value)
                {
                    _MaximumUses = value;
                }
            }
        }

        /// <summary>
        /// Starts as DateTime.MinValue with Unspecified kind; once set, it always holds Utc kind,
        /// for example 14:30 Local at UTC-5 becomes 19:30 Utc.
        /// </summary>
        public DateTime CreatedUtc
        {
            get
            {
                return _CreatedUtc;
            }
            set
            {
                if (value.Kind != DateTimeKind.Utc)
                {
                    value = value.ToLocalTime().ToUniversalTime();
                }

                if (_CreatedUtc != value)
                {
                    _CreatedUtc = value;
                }
            }
        }

        /// <summary>
        /// Normalized like CreatedUtc; nothing here keeps it at or after CreatedUtc.
        /// </summary>
        public DateTime UpdatedUtc
        {
            get
            {
                return _UpdatedUtc;
            }
            set
            {
                if (value.Kind != DateTimeKind.Utc)
                {
                    value = value.ToLocalTime().ToUniversalTime();
                }

                if (_UpdatedUtc != value)
                {
                    _UpdatedUtc = value;
                }
            }
        }
    }
}
