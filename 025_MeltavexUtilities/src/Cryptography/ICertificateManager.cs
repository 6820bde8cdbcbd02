/*
 * Pairs a signing certificate manager with an encryption certificate manager behind one accessor.
 */
namespace Meltavex.Utilities.Cryptography
{
    public interface ICertificateManager
    {
        ISigningCertificateManager SigningCertificateManager { get; }
        IEncryptionCertificateManager EncryptionCertificateManager { get; }
    }
}
