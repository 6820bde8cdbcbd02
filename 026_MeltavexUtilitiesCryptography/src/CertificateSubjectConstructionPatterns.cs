namespace Meltavex.Utilities.Cryptography
{
    /// <summary>
    /// Subject Names that are used when creating certificates
    /// </summary>
    public enum CertificateSubjectConstructionPatterns
    {
        /// <summary>
        /// Use domain if available
        /// </summary>
        AutoDetectDomain = 0,

        /// <summary>
        /// Assume Domain
        /// </summary>
        AssumeDomain = 1,

        /// <summary>
        /// Assume no domain
        /// </summary>
        AssumeNoDomain = 2
    }
}
