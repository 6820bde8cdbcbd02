/*
 * Turns a file's product version fields into a four-part Version of major, minor, build and
 * private parts; the Version constructor throws if any part is negative.
 */
namespace Meltavex.Common.Configuration
{
    using System;
    using System.Diagnostics;

    internal static class SettingsExtensions
    {
        public static Version GetProductVersion(this FileVersionInfo info)
        {
            return new Version(info.ProductMajorPart, info.ProductMinorPart, info.ProductBuildPart, info.ProductPrivatePart);
        }
    }
}
