using System;

namespace Meltavex.Security.Data.Internal
{
    /// <summary>
    /// Represents an record in the service.
    /// </summary>
    public class ProfileArchive
    {
        private int _UserId;
        private int _ProductId;
        private string _PropertyName;
        private byte[] _PropertyValuesBinary;
        private DateTime _ArchiveDate;

        /// <summary>
        /// Initializes a new instance of the ProfileArchive class.
        /// </summary>
        public ProfileArchive()
        {
        }

        public int UserId
        {
            get { return _UserId; }
            set { if (_UserId != value) { _UserId = value; } }
        }

        /// <summary>
        /// Gets or sets ProductId.
        /// </summary>
        public int ProductId
        {
            get { return _ProductId; }
            set { if (_ProductId != value) { _ProductId = value; } }
        }

        /// <summary>
        /// Gets or sets PropertyName.
        /// </summary>
        public string PropertyName
        {
            get { return _PropertyName; }
            set { if (_PropertyName != value) { _PropertyName = value; } }
        }

        /// <summary>
        /// Gets or sets PropertyValuesBinary.
        /// </summary>
        public byte[] PropertyValuesBinary
        {
            get { return _PropertyValuesBinary; }
            // Stored by reference, so the archive shares the caller's array rather than holding
            // its own copy.
            set { if (_PropertyValuesBinary != value) { _PropertyValuesBinary = value; } }
        }

        /// <summary>
        /// Gets or sets ArchiveDate.
        /// </summary>
        public DateTime ArchiveDate
        {
            get { return _ArchiveDate; }
            set 
            {
                if (value.Kind != DateTimeKind.Local)
                {
                    // Same rule as Profile.LastUpdatedDate: the stored value is always Local. A
                    // Utc 12:00 on a UTC+2 machine becomes 14:00, and an Unspecified value keeps
                    // its clock time as local.
                    value = value.ToUniversalTime().ToLocalTime();
                }

                if( _ArchiveDate != value) { _ArchiveDate = value; } 
            }
        }
    }
}
