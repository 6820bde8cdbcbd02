/*
 * Declares per-installation PostgreSQL settings: paths, versions, upgrade and recovery switches.
 * It also has per-instance service name, data directory and running state, each selected by the
 * main flag.
 */
using Meltavex.PostgreSql.InstallationSupport;
using System;
using System.Net;

namespace PostgreSQL.Data.Helper
{
    /// <summary>
    /// Flags values combine, so an installed instance that is replicating is Installed |
    /// Replicating = 3, and Undefined (0) means neither.
    /// </summary>
    [Flags]
    public enum RunningState
    {
        Undefined = 0,
        Installed = 1,
        Replicating = 2
    }
    public interface IPgSqlSettings
    {
        string DBProductInstallPath { get; }
        bool DisableIPv6 { get; }
        bool PointInTimeRecoveryEnabled { get; set; }
        string PostgreSQLBinaryPath { get; }
        IPAddress ReplicationAddressOverride { get; }
        PgSqlVersion CurrentVersion { get; }
        PgSqlVersion NextVersion { get; }
        bool UserInitiatedUpgrade { get; set; }
        bool DisableAutomaticUpgrades { get; }
        string GetServiceName(bool main);
        string GetDataDirectory(bool main);
        RunningState GetState(bool main);
        void SetState(bool main, RunningState state);
    }
}
