using System.IO;
using System.Xml;
using Meltavex.Common.Configuration;

namespace Meltavex.Utilities.Cryptography
{
    /// <summary>
    /// Reads an XML document carrying an enveloped XML signature and verifies it against an RSA
    /// public key.
    /// </summary>
    public static class SignedXmlReader
    {
        /// <summary>
        /// Loads the document from the stream and checks its signature with the public key given as
        /// an RSAKeyValue XML string. Throws when the document has no signature or the signature
        /// does not verify.
        /// </summary>
        public static XmlDocument ReadSignedXml(string rsaKeyXml, Stream xml)
        {
            return SecureFileLoader.checkSignature(rsaKeyXml, xml);
        }
    }
}
