using System;

namespace Meltavex.Security.Data.Internal
{
    /// <summary>
    /// Represents an record in the service.
    /// </summary>
    public class Profile
    {
        private int _UserId;
        private int _ProductId;
        private string _PropertyName;
        private string _PropertyValuesString;
        private byte[] _PropertyValuesBinary;
        private DateTime _LastUpdatedDate;

        /// <summary>
        /// Initializes a new instance of the Profile class.
        /// </summary>
        public Profile()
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
        /// Gets or sets PropertyValuesString.
        /// </summary>
        public string PropertyValuesString
        {
            get { return _PropertyValuesString; }
            set { if (_PropertyValuesString != value) { _PropertyValuesString = value; } }
        }

        /// <summary>
        /// Gets or sets PropertyValuesBinary.
        /// </summary>
        public byte[] PropertyValuesBinary
        {
            get { return _PropertyValuesBinary; }
            // The array is kept by reference, so later changes to the caller's array show through
            // here.
            set { if (_PropertyValuesBinary != value) { _PropertyValuesBinary = value; } }
        }

        /// <summary>
        /// Gets or sets LastUpdatedDate.
        /// </summary>
        public DateTime LastUpdatedDate
        {
            get { return _LastUpdatedDate; }
            set 
            {
                // Values that are not Local are converted, so the stored value is always Local. A
                // Utc 12:00 on a UTC+2 machine becomes 14:00 Local. An Unspecified 12:00 is read
                // as local time, so it stays 12:00 and is now marked Local.
                if (value.Kind != DateTimeKind.Local)
                {
                    value = value.ToUniversalTime().ToLocalTime();
                }

                if( _LastUpdatedDate != value) { _LastUpdatedDate = value; }
            }
        }
    }
}
