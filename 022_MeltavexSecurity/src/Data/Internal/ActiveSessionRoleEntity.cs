using System;

namespace Meltavex.Security.Data.Internal
{
    /// <summary>
    /// Contains meta data that identifies a Security Session
    /// </summary>
    public class ActiveSessionRoleEntity
    {

        /// <summary>
        /// Plain backing fields with no validation. They hold Guid.Empty, 0 or null until set.
        /// </summary>
        private Guid _SessionID;
        private Int32 _RoleID;
        private String _RoleName;
        private String _ProductName;
        private Int32 _ProductID;
        private String _ShortName;

        /// <summary>
        /// Default Constructor.
        /// </summary>
        public ActiveSessionRoleEntity()
        {
        }

        /// <summary>
        /// Maps to the internal SessionID property of the CSLA SessionInfo
        /// object.
        /// </summary>
        public Guid SessionID
        {
            get { return _SessionID; }
            // Skipping the assignment of an equal value raises nothing, so each setter acts as a
            // plain assignment.
            set { if (_SessionID != value) { _SessionID = value; } }
        }

        /// <summary>
        /// Maps to the RoleID property of the CSLA SessionInfo
        /// object and represents ID of the Security Role.
        /// </summary>
        public Int32 RoleID
        {
            get { return _RoleID; }
            set { if (_RoleID != value) { _RoleID = value; } }
        }

        /// <summary>
        /// Maps to the RoleName property of the CSLA SessionInfo
        /// object and represents name of the Security Role.
        /// </summary>
        public String RoleName
        {
            get { return _RoleName; }
            // For strings, != compares content, so an equal string is never reassigned.
            set { if (_RoleName != value) { _RoleName = value; } }
        }

        /// <summary>
        /// Maps to the ProductName property of the CSLA SessionInfo
        /// object and represents the Security Product associated with the Role.
        /// </summary>
        public String ProductName
        {
            get { return _ProductName; }
            set { if (_ProductName != value) { _ProductName = value; } }
        }

        /// <summary>
        /// Maps the ProductID property of the CSLA SessionInfo
        /// object and represents ID of the Security Product associated with the Role.
        /// </summary>
        public Int32 ProductID
        {
            get { return _ProductID; }
            set { if (_ProductID != value) { _ProductID = value; } }
        }

        /// <summary>
        /// Maps to the ShortName property of the CSLA SessionInfo
        /// object and represents Security Product shortname.
        /// </summary>
        public String ShortName
        {
            get { return _ShortName; }
            set { if (_ShortName != value) { _ShortName = value; } }
        }
    }
}
