using System;
using Meltavex.Instrumentation;

namespace Meltavex.SiteManagement
{
    /// <summary>
    /// Records in the log when an install run by the Installation Manager begins and ends, and how
    /// long it took. Each thread tracks its own current install.
    /// </summary>
    static class InstallLog
    {
        [ThreadStatic]
        static string _currentInstall;

        [ThreadStatic]
        static DateTime _startedUtc;

        public static void BeginInstall(string installName)
        {
            _currentInstall = installName;
            _startedUtc = DateTime.UtcNow;
            Logging.Default.Notify($"Install started: {installName}");
        }

        public static void EndInstall()
        {
            Logging.Default.Notify($"Install finished: {_currentInstall}", $"Duration: {DateTime.UtcNow - _startedUtc}");
            _currentInstall = null;
        }
    }
}
