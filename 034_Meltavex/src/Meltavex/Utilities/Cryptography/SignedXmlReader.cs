using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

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
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(rsaKeyXml);

                XmlDocument xd = new XmlDocument();
                // A null resolver stops external entities and DTDs in the document from being fetched.
                xd.XmlResolver = null;
                xd.Load(xml);

                SignedXml sxml = new SignedXml(xd);

                try
                {
                    XmlNode signatureNode = xd.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
                    sxml.LoadXml(signatureNode as XmlElement);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("Unable to extract a signature from the specified file.", ex);
                }

                if (!sxml.CheckSignature(rsa))
                {
                    throw new ApplicationException("Signature verification failed.");
                }

                return xd;
            }
        }
    }
}
