/*
 * Names the kinds of limited-use access, with Unknown as the default value.
 */
namespace Meltavex.Utilities
{
    public enum LimitedUseAccessType
    {
        Unknown,
        StudyAccess,
        PatientAccess,
        Normal
    }
}
