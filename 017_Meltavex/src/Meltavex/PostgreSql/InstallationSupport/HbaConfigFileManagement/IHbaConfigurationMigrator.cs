/*
 * Declares one operation that takes two arrays of configuration lines and returns a merged array
 * of lines.
 */
namespace Meltavex.PostgreSql.InstallationSupport.HbaConfigFileManagement
{
    internal interface IHbaConfigurationMigrator
    {
        string[] Migrate(string[] originalVersionContent, string[] updatedVersionsCurrentContent);
    }
}
