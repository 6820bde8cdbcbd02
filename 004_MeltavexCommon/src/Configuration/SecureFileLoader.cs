/*
 * Loads XML-serialized objects from files whose content must carry a valid RSA enveloped XML
 * signature before it is deserialized. When SecureFiles is on, which is the default, the bytes may
 * first be shifted back by a fixed amount per byte and must then verify against the embedded
 * public key; when it is off, files are deserialized as read. The byte-array overloads first write
 * the new content to the given path and then load it from disk like the path overloads.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;

[assembly: InternalsVisibleTo("PreAuthorizedSetup")]

namespace Meltavex.Common.Configuration
{
    public static class SecureFileLoader
    {
        /// <summary>
        /// RSA public key in XML key format used by checkSignature; it can verify signatures but
        /// not create them.
        /// </summary>
        const string publicModulus =
            "<RSAKeyValue><Modulus>tDu6PfUrhEDginJVE9m5+D6Y/8tjtf8igp/+lTNFhleLzSSZ0Nuzz3DaPWyxFnql7nQoeU2EOAgM5UhmSMrvB+vNllh1lMP1HAQyay18o8TAI4nuogf4hHoEmc1On+uvWlgTi2XTJe5NaiVU/8EfEPB0O9ZsZSSw8sViO7mt8/8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";


        static SecureFileLoader()
        {
            SecureFiles = true;
        }

        /// <summary>
        /// The option is chosen from SecureFiles at call time, not when the class loads.
        /// </summary>
        public static T Load<T>(string filePath)
        {
            return Load<T>(filePath, SecureFiles ? LoadOptions.DeObfuscate : LoadOptions.LoadOnly);
        }

        public enum LoadOptions
        {
            LoadOnly,
            DeObfuscate
        }

        /// <summary>
        /// checkFile may rewrite the byte array in place before it is deserialized.
        /// </summary>
        public static T Load<T>(string filePath, LoadOptions options)
        {
            byte[] bytes = File.ReadAllBytes(filePath);
            checkFile(ref bytes, options);

            using (MemoryStream ms = new MemoryStream(bytes))
            {
                XmlSerializer xs = new XmlSerializer(typeof(T));
                return (T)xs.Deserialize(ms);
            }
        }

        public static T Load<T>(byte[] newContents, string filePath)
        {
            return Load<T>(newContents, filePath, SecureFiles ? LoadOptions.DeObfuscate : LoadOptions.LoadOnly);
        }

        /// <summary>
        /// The given path is overwritten and then loaded through the path overload, so the content
        /// is read back from disk.
        /// </summary>
        public static T Load<T>(byte[] newContents, string filePath, LoadOptions options)
        {
            if (File.Exists(filePath))
            {
                // clear the attributes that would prevent overwriting the file
                FileAttributes a = File.GetAttributes(filePath);
                // Only these three flags are cleared; ReadOnly plus Archive becomes just Archive.
                a &= ~(
                             FileAttributes.ReadOnly |
                             FileAttributes.Hidden |
                             FileAttributes.System);
                File.SetAttributes(filePath, a);
            }

            File.WriteAllBytes(filePath, newContents);
            return Load<T>(filePath, options);
        }

        public static bool SecureFiles
        {
            get;
            set;
        }

        /// <summary>
        /// Used in file names such as the license file, so the expected extension changes with
        /// SecureFiles.
        /// </summary>
        public static string DefaultFileExtension
        {
            get
            {
                return SecureFiles ? "signed" : "txt";
            }
        }

        #region Helper methods
        private static void checkFile(ref byte[] data, LoadOptions options)
        {
            if (SecureFiles && options.Equals(LoadOptions.DeObfuscate))
            {
                unscrambleData(ref data);
            }
            if (SecureFiles)
            {
                // Check file's signature.
                checkSignature(data);
            }
        }

        private static void unscrambleData(ref byte[] dataToUnscramble)
        {
            // Works in place and wraps through the byte cast, so a byte of 3 becomes 254.
            for (int i = 0; i < dataToUnscramble.Length; i++)
            {
                int temp = dataToUnscramble[i];
                temp = temp - 5; // Matches the signer's obfuscation.
                dataToUnscramble[i] = (byte)temp;
            }
        }

        private static void checkSignature(byte[] xml)
        {
            checkSignature(publicModulus, new MemoryStream(xml));
        }

        /// <summary>
        /// Checks the document's enveloped signature against the RSAKeyValue XML key and returns the document.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2202:DoNotDisposeObjectsMultipleTimes")]
        internal static XmlDocument checkSignature(string rsaKeyXml, Stream xml)
        {
            // Only public key parameters are loaded, which is enough to verify a signature.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

            rsa.FromXmlString(rsaKeyXml);

            // Load the XML we are to verify.
            XmlDocument xd = new XmlDocument();
            // With no resolver, loading the document does not fetch external DTDs or entities.
            xd.XmlResolver = null;
            xd.Load(xml);

            // Load the signed XML.
            SignedXml sxml = new SignedXml(xd);

            // When no Signature element exists, the list indexer yields null and LoadXml throws;
            // that error is wrapped below. Only the first Signature element is used.
            try
            {
                // Find the "Signature" node and create a new XmlNodeList object.
                XmlNode signatureNode = xd.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];

                // Load the signature node.
                sxml.LoadXml(signatureNode as XmlElement);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Unable to extract a signature from the specified file.", ex);
            }

            // Check the signature and return the result.
            if (!sxml.CheckSignature(rsa))
            {
                throw new ApplicationException("Signature verification failed.");
            }

            // Returned for callers of this internal overload; the byte-array overload discards it.
            return xd;
        }
        #endregion
    }
}
