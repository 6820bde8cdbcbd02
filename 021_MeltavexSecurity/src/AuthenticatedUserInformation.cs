using System;

namespace Meltavex.Security
{
    /// <summary>
    /// This class represents information about a user beyond
    /// what is in the user object. Namely, it contains the currently
    /// scoped authenticated product.
    /// </summary>
    [Serializable]
    public class AuthenticatedUserInformation
    {
        // UserID
        int userID;

        // Windows user
        String _user;

        // SystemID
        Guid _systemID;

        // True if user is part of the 'System' group
        Boolean _isSystem;

        // Id for the authorizing product
        Int32 _authorizingProductID;

        // name of the authorizing product
        String _authorizingProduct;

        // true if this user was authenticated using a proxy principal
        Boolean _isProxy;

        // true if this is a limited use token
        Boolean _isLimitedUse;

        // limited use parameters
        String _limitedUseParameters;

        // alias
        String _alias;
        // true if the user has an alias
        public readonly Boolean HasAlias;

        // name to audit the session's actions under (limited-use tokens)
        String _auditAs;

        /// <summary>
        /// Every field keeps its default here; HasAlias is readonly and set only in the other
        /// constructor, so it stays false.
        /// </summary>
        public AuthenticatedUserInformation() { }

        /// <summary>
        /// userAlias and auditAs are optional and default to null; all other values are stored
        /// exactly as passed, with no checks.
        /// </summary>
        public AuthenticatedUserInformation(Int32 userID, String user, Guid systemID,
                                            Boolean isSystem, Int32 productID, String productName,
                                            Boolean isProxy, Boolean isLimitedUse, String limitedUseParameters, String userAlias = null, String auditAs = null)
        {
            UserID = userID;
            UserName = user;
            SystemID = systemID;
            IsSystem = isSystem;
            AuthorizingProductID = productID;
            AuthorizingProduct = productName;
            IsProxy = isProxy;
            IsLimitedUse = isLimitedUse;
            LimitedUseParameters = limitedUseParameters;
            UserAlias = userAlias;
            // Worked out once from the raw alias: null, empty or whitespace-only means no alias,
            // even though UserAlias keeps the raw value.
            HasAlias = !String.IsNullOrWhiteSpace(userAlias);
            // Stored as given; a null value makes AuditAs fall back to UserName.
            _auditAs = auditAs;
        }

        /// <summary>
        /// The name the session's actions are audited under: the limited-use token's audit name when given, else the user name.
        /// </summary>
        public String AuditAs
        {
            get
            {
                // Only null falls back to UserName; any non-null audit name, whatever its content,
                // is returned unchanged.
                return _auditAs ?? UserName;
            }
        }

        /// <summary>
        /// How long the session may stay inactive before it expires.
        /// </summary>
        public TimeSpan InactivityTimeout { get; set; }

        /// <summary>
        /// This and the properties below have private setters, so their values come only from the
        /// constructor.
        /// </summary>
        public Int32 UserID
        {
            get
            {
                return userID;
            }
            private set
            {
                userID = value;
            }
        }

        public String UserName
        {
            get
            {
                return _user;
            }
            private set
            {
                _user = value;
            }
        }

        public Guid SystemID
        {
            get
            {
                return _systemID;
            }
            private set
            {
                _systemID = value;
            }
        }

        public Boolean IsSystem
        {
            get
            {
                return _isSystem;
            }
            private set
            {
                _isSystem = value;
            }
        }

        public Int32 AuthorizingProductID
        {
            get
            {
                return _authorizingProductID;
            }
            private set
            {
                _authorizingProductID = value;
            }
        }

        public String AuthorizingProduct
        {
            get
            {
                return _authorizingProduct;
            }
            private set
            {
                _authorizingProduct = value;
            }
        }

        public Boolean IsProxy
        {
            get
            {
                return _isProxy;
            }
            private set
            {
                _isProxy = value;
            }
        }

        public Boolean IsLimitedUse
        {
            get
            {
                return _isLimitedUse;
            }
            private set
            {
                _isLimitedUse = value;
            }
        }

        public String LimitedUseParameters
        {
            get
            {
                return _limitedUseParameters;
            }
            private set
            {
                _limitedUseParameters = value;
            }
        }

        public String UserAlias
        {
            get
            {
                return _alias;
            }
            private set
            {
                _alias = value;
            }
        }

        /// <summary>
        /// A whitespace-only alias is never returned, because HasAlias is false for it; UserName is
        /// used instead.
        /// </summary>
        public String GetRepresentativeUserName()
        {
            if (HasAlias)
                return UserAlias;

            return UserName;
        }
    }
}
