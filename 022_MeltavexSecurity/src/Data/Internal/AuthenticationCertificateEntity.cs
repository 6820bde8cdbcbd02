using System;

namespace Meltavex.Security.Data.Internal;

/// <summary>
/// Associates an X509 certificate with a user account.
/// </summary>
public class AuthenticationCertificateEntity
{
    /// <summary>
    /// System assigned identifier for a certificate entry.
    /// </summary>
    public int CertificateID { get; set; }
    /// <summary>
    /// User account associated with the x509 certificate.
    /// </summary>
    public int UserID { get; set; }
    /// <summary>
    /// Certificate subject.
    /// </summary>
    public string Subject { get; set; }
    /// <summary>
    /// Certificate serial number
    /// </summary>
    public string SerialNo { get; set; }
    /// <summary>
    /// The public key of the certificate in DER encoded format as a base-64 encoded string.
    /// </summary>
    public string PublicKey { get; set; }
    /// <summary>
    /// Certificate thumbprint.
    /// </summary>
    public string Thumbprint { get; set; }
    /// <summary>
    /// Certificate issuer.
    /// </summary>
    public string Issuer { get; set; }

    private DateTime? _notBeforeUtc;

    /// <summary>
    /// Date the certificate becomes valid.
    /// </summary>
    public DateTime? NotBeforeUtc
    {
        get => _notBeforeUtc;
        set
        {
            // Null passes through as null. A Local value is shifted to UTC. An Unspecified value
            // is read as UTC, so it keeps its clock time and only its Kind changes. At UTC+2,
            // Local 10:00 becomes 08:00 UTC, and Unspecified 10:00 becomes 10:00 UTC.
            if (value?.Kind != DateTimeKind.Utc)
            {
                value = value?.ToLocalTime().ToUniversalTime();
            }

            _notBeforeUtc = value;
        }
    }

    private DateTime? _notAfterUtc;

    /// <summary>
    /// Date the certificate is no longer valid.
    /// </summary>
    public DateTime? NotAfterUtc
    {
        get => _notAfterUtc;
        set
        {
            // Same normalisation as NotBeforeUtc.
            if (value?.Kind != DateTimeKind.Utc)
            {
                value = value?.ToLocalTime().ToUniversalTime();
            }

            _notAfterUtc = value;
        }
    }
}
