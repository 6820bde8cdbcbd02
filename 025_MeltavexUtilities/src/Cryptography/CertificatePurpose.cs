/*
 * Enumerates the purposes a certificate can be classified under.
 */
namespace Meltavex.Utilities.Cryptography
{
    public enum CertificatePurpose
    {
        Authentication,
        Decryption,
        Encryption,
        DigitalSignature,
        Recovery,
        SSL
    }
}
