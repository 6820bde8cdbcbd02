using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Meltavex.Security
{
    /// <summary>
    /// Configuration (type "SSO Client App Configuration") that client applications use to sign in
    /// with a remote identity provider like Azure AD and obtain the access token the server validates.
    /// </summary>
    [DataContract]
    public class SSOClientConfig
    {
        /// <summary>
        /// Gets or sets the name of the identity provider.
        /// </summary>
        [DataMember]
        [XmlElement("IdentityProviderName")]
        public string IdentityProviderName { get; set; }

        /// <summary>
        /// Gets or sets the tenant ID of the identity provider.
        /// </summary>
        [DataMember]
        [XmlElement("TenantID")]
        public string TenantID { get; set; }

        /// <summary>
        /// Gets or sets the client id of the application at the identity provider.
        /// </summary>
        [DataMember]
        [XmlElement("ClientID")]
        public string ClientID { get; set; }

        /// <summary>
        /// Gets or sets the scopes the client requests for its access token.
        /// </summary>
        [DataMember]
        [XmlArray("Scopes")]
        public string[] Scopes { get; set; }
    }
}
