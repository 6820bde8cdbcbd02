/*
 * Names PACS server feature flags; their values follow declaration order starting from zero.
 */
namespace Meltavex.Common.Configuration
{
    public enum PACSServerFeatures
    {
        TemporaryImageStore,
        RemoteClients,
        DicomQuery,
        MobileDevices,
        Meltavex3D,
        AlphaFeatures,
        BetaFeatures,
        SupportsArchiving,
        PatientCentric,
    }
}
