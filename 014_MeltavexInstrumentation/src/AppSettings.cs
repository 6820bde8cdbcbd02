namespace Meltavex.Instrumentation
{
using System;
using Meltavex.Common.Configuration;


internal class AppSettings
{
    private static readonly ApplicationSettings _settings;

    static AppSettings()
    {
        _settings = new ApplicationSettings();
    }

    
    /// <summary> The maximum percentage of the machine's memory to consumed by a client. </summary> 
    public static int MaximumMemoryUsagePercent
    {
        get
        {
            // The setting is read from the machine-level configuration and falls back to 85 when
            // it is not set.
            const string setting = "Maximum Memory Usage (%)";
            // The value is clamped into the range 1 to 100, so a configured 0 becomes 1 and a
            // configured 150 becomes 100.
            return Math.Min(100, Math.Max(1, _settings.Machine.GetInt(setting, 85)));
        }
    }

   

}



}
