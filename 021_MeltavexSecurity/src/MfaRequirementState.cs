namespace Meltavex.Configuration.Authentication
{
    /// <summary>
    /// The site's multi-factor authentication requirement (setting "Second Factor Authentication State").
    /// </summary>
    public enum MfaRequirementState
    {
        NotRequired = 0,
        Optional = 1,
        Required = 2
    }
}
