/*
 * Names services; SupportedFeatures, its only member, has underlying value zero.
 */
using Meltavex.Configuration;

namespace Meltavex.Configuration
{
    public enum ServiceNames
    {
        SupportedFeatures
    }
}
