/*
 * Lists the two certificate encodings a caller can name: Pem and Pfx.
 */
namespace Meltavex.Utilities.Cryptography
{
    public enum CertificateFormat
    {
        Pem,
        Pfx,
    }
}
