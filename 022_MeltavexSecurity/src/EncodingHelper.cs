/*
 * Converts password data to and from the stored string form picked by an integer format code. Code
 * 0 keeps the text as it is, code 1 hashes it, and code 2 encrypts it with the settings'
 * encryption key and the given salt. UnEncodeData reverses codes 0 and 2 only, because a hash is
 * one-way. Any other code throws an ApplicationException.
 */
using System;
using System.Text;

namespace Meltavex.Security
{
    public class EncodingHelper
    {
        private ISecuritySettingsInternal _securitySettings;
        public EncodingHelper(ISecuritySettingsInternal securitySettings)
        {
            _securitySettings = securitySettings;
        }
        public string EncodeData(byte[] password, int passwordFormat, byte[] passwordSalt)
        {
            switch (passwordFormat)
            {
                case 0: // varbinary
                    // Encoding.Unicode reads the bytes as UTF-16 little-endian text.
                    return Encoding.Unicode.GetString(password);

                case 1: // hash
                    // Here the raw bytes are hashed. BitConverter.ToString writes the hash as
                    // uppercase hex pairs joined by dashes, such as "1A-2B-3C".
                    return BitConverter.ToString(Utilities.Encryption.GetHash(password));

                case 2: // encrypted or just encoded
                    return Utilities.Encryption.Encrypt(Encoding.Unicode.GetString(password), _securitySettings.EncryptionKey, passwordSalt, false);


                default:
                    throw new ApplicationException("Unsupported password format.");
            }
        }
        public string EncodeData(string password, int passwordFormat, byte[] passwordSalt)
        {
            switch (passwordFormat)
            {
                case 0: // varbinary
                    return password;

                case 1: // hash
                    return BitConverter.ToString(Utilities.Encryption.GetHash(password));

                case 2: // encrypted or just encoded
                    return Utilities.Encryption.Encrypt(password, _securitySettings.EncryptionKey, passwordSalt, false);


                default:
                    throw new ApplicationException("Unsupported password format.");
            }
        }

        public string UnEncodeData(string encodedPassword, int passwordFormat, byte[] passwordSalt)
        {
            switch (passwordFormat)
            {
                case 0: // varbinary
                    return encodedPassword;

                case 1: // hash
                    // To check a format-1 password, encode the candidate with EncodeData and
                    // compare the resulting strings.
                    throw new ApplicationException("Hashed passwords can't be Un-Encoded.");

                case 2: // encrypted or just encoded
                    // Decrypt's signature requires the out flag. Its value is not passed back to
                    // the caller.
                    var tamper = false;
                    return Utilities.Encryption.Decrypt(encodedPassword, _securitySettings.EncryptionKey, passwordSalt, out tamper);


                default:
                    throw new ApplicationException("Unsupported password format.");
            }
        }
    }
}
