using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Meltavex.Security.Data
{
    /// <summary>
    /// Provides a data structure to define configuration settings for remote identify providers like
    /// Azure AD that have other services access authenticate tokens via OIDC
    /// </summary>
    [DataContract]
    public class SSOServerConfig
    {

        /// <summary>
        /// Stays null until set, or until the getter fills it from TenantID.
        /// </summary>
        private string[] _validIssuers = null;
        /// <summary>
        /// Gets or sets the name of the identity provider.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlElement("IdentityProviderName")]
        public string IdentityProviderName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the tenant ID of the identity provider.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlElement("TenantID")]

        public string TenantID
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the client id of the identity provider.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlElement("ClientID")]
        public string ClientID
        {
            get; set;
        }


        /// <summary>
        /// Gets or sets a list of valid issuers that will create JWTs for Security
        /// </summary>
        /// <remarks>
        /// Make this array non-null and non-empty if you want to specify your own list of valid issuers
        /// otherwise, a list of valid issuers will be created from the tenant ID
        /// </remarks>
        [XmlArray("ValidIssuers")]
        public string[] ValidIssuers
        {
            get
            {
                // A null array, or one holding only blank entries, counts as unset and is replaced
                // by defaults.
                if (_validIssuers == null ||
                    !_validIssuers.Any(iss => !string.IsNullOrWhiteSpace(iss)))
                {
                    // Without a TenantID the stored value is returned unchanged, which may be null
                    // or all blank.
                    if (!string.IsNullOrWhiteSpace(TenantID))
                    {
                        _validIssuers = new string[]
                        {
                            $"https://login.microsoftonline.com/{TenantID}/v2.0",
                            $"https://sts.windows.net/{TenantID}/"
                        };
                    }
                }
                return _validIssuers;
            }
            set
            {
                _validIssuers = value;
            }
        }


        private string[] _validAudiences = null;

        /// <summary>
        /// Gets or sets a list of valid audiences that are acceptable authIds in jwt claims
        /// </summary>
        /// <remarks>
        /// Make this array non-null and non-empty if you want to specify your own list of allowable
        /// token audiences, otherwise, a list of valid audiences will be created from the clientid
        /// </remarks>
        [XmlArray("ValidAudiences")]
        public string[] ValidAudiences
        {
            get
            {
                // The same rule as for issuers: a null array or one with only blank entries counts
                // as unset.
                if (_validAudiences == null ||
                    !_validAudiences.Any(aud => !string.IsNullOrWhiteSpace(aud)))
                {
                    if (!string.IsNullOrWhiteSpace(ClientID))
                    {
                        _validAudiences =
                        new string[]
                        {
                            ClientID,
                            $"api://{ClientID}"
                        };
                    }
                }
                return _validAudiences;
            }
            set
            {
                _validAudiences = value;
            }
        }


        /// <summary>
        /// Gets or sets the signing address.
        /// </summary>
        /// <value>
        /// The signing address.
        /// </value>
        [XmlElement("SigningAddress")]
        public string SigningAddress
        {
            get
            {
                // A blank address with a TenantID becomes that tenant's OpenID configuration URL.
                // It is cached once derived.
                if (string.IsNullOrWhiteSpace(_signingAddress) &&
                    !string.IsNullOrWhiteSpace(TenantID))
                {
                    _signingAddress = $"https://login.microsoftonline.com/{TenantID}/v2.0/.well-known/openid-configuration";
                }

                return _signingAddress;
            }
            set
            {
                _signingAddress = value;
            }
        }
        /// <summary>
        /// Starts empty rather than null; the getter treats both as unset.
        /// </summary>
        private string _signingAddress = string.Empty;
    }
}
