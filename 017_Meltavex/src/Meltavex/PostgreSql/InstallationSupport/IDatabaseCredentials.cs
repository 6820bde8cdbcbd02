/*
 * Pairs a service account's name and password with a PostgreSQL login, and exposes a read-only
 * PersistenceSupported flag next to PersistCredentials.
 */
namespace Meltavex.PostgreSql.InstallationSupport
{
    /// <summary>
    /// Declares common properties for database credentials.
    /// </summary>
    public interface IDatabaseCredentials
    {
        string ServiceUserName { get; set; }
        string ServiceUserPassword { get; set; }
        string PostgreSqlUserName { get; set; }
        string PostgreSqlPassword { get; set; }
        bool PersistenceSupported { get; }
        void PersistCredentials();
    }
}
