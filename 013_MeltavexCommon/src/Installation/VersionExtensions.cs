/*
 * Returns a copy of a Version in which any unset Minor, Build or Revision, reported as -1, becomes
 * 0; e.g. 1.2 gives 1.2.0.0.
 */
using System;

namespace Meltavex.Common.Installation
{
    public static class VersionExtensions
    {
        public static Version Clean(this Version version){
            int minor = version.Minor < 0 ? 0 : version.Minor;
            int build = version.Build < 0 ? 0 : version.Build;
            int revision = version.Revision < 0 ? 0 : version.Revision;
            return new Version(version.Major, minor, build, revision);
        }
    }
}
