/*
 * Names two permissions: altering database state and modifying the active server.
 */
namespace Meltavex.SiteManagement.Security
{
    public enum SiteManagementPermission
    {
        AlterDatabaseState,
        ModifyActiveServer,
    }
}
