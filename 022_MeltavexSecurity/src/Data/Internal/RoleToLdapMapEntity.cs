using System;

namespace Meltavex.Security.Data.Internal
{
    /// <summary>
    /// Represents an RoleToLdapMap record in the database.
    /// </summary>
    public class RoleToLdapMapEntity
    {
        private int _ID;
        private int _RoleID;
        private Guid _ObjectGuid;
        private int _LdapDirectoryID;
        private DateTime _ModifiedTimeUTC;

        /// <summary>
        /// Initializes a new instance of the RoleToLdapMapEntity class.
        /// </summary>
        public RoleToLdapMapEntity()
        {
        }

        /// <summary>
        /// Gets or sets ID.
        /// </summary>
        public int ID
        {
            get { return _ID; }
            set { if (_ID != value) { _ID = value; } }
        }

        /// <summary>
        /// Gets or sets RoleID.
        /// </summary>
        public int RoleID
        {
            get { return _RoleID; }
            set { if (_RoleID != value) { _RoleID = value; } }
        }

        /// <summary>
        /// Gets or sets ObjectGuid.
        /// </summary>
        public Guid ObjectGuid
        {
            get { return _ObjectGuid; }
            set { if (_ObjectGuid != value) { _ObjectGuid = value; } }
        }

        /// <summary>
        /// Gets or sets LdapDirectoryID.
        /// </summary>
        public int LdapDirectoryID
        {
            get { return _LdapDirectoryID; }
            set { if (_LdapDirectoryID != value) { _LdapDirectoryID = value; } }
        }

        /// <summary>
        /// Gets or sets ModifiedTimeUTC.
        /// </summary>
        public DateTime ModifiedTimeUTC
        {
            get { return _ModifiedTimeUTC; }
            set 
            {
                // Values that are not Utc are converted, so the stored value is always Utc. A
                // Local 14:00 on a UTC+2 machine becomes 12:00 Utc. An Unspecified value is read
                // as UTC, keeps its clock time and only changes kind. Profile reads Unspecified as
                // local instead.
                if (value.Kind != DateTimeKind.Utc)
                {
                    value = value.ToLocalTime().ToUniversalTime();
                }

                if( _ModifiedTimeUTC != value) { _ModifiedTimeUTC = value; } 
            }
        }
    }
}
