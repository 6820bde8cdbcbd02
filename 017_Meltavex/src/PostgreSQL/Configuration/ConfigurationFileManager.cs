/*
 * Calculates and writes tuned postgresql.conf settings. The constructor builds a table that maps
 * each setting name to a calculator taking the setting name and a configuration type.
 * UpdatePostgreSQLConfiguration loads the file on first use, runs every calculator valid for the
 * version, writes each non-empty result through UpdateSetting and saves. MergeWith loads a new and
 * an old file, copies the old values of known settings into the new file (renaming and converting
 * some), and returns the old lines that have no counterpart. EnvironmentDetailsHelper supplies the
 * machine's memory in whole gigabytes, which sets the configuration type and some values.
 */
using Meltavex.Common.Installation;
using Meltavex.PostgreSql.InstallationSupport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PostgreSql.Configuration
{
    public class ConfigurationFileManager
    {
        public PgSqlVersion PostgreSqlVersion { get; }
        /// <summary>
        /// DetermineConfigurationType returns only Small, Medium or Large. Standalone and Unknown
        /// take whatever branch each calculator gives them, which differs between calculators.
        /// </summary>
        public enum ConfigurationType
        {
            Small = 0,
            Medium = 1,
            Large = 2,
            Standalone = 3,
            Unknown = 4,
        };
        /// <summary>
        /// Raised only by UpdateSetting, with a Warning, when a property cannot be modified and
        /// forcing is off.
        /// </summary>
        public event EventHandler<NotificationEventArgs> Notify;

        /// <summary>
        /// A calculator returning null or empty leaves that setting's current file value untouched.
        /// </summary>
        private readonly Dictionary<String, GetDefaultValueMethod> _settingsToUpdate;
        private delegate string GetDefaultValueMethod(string setting, ConfigurationType configurationType);
        /// <summary>
        /// Shared by every update method. It is loaded by whichever update runs first, or replaced
        /// by MergeWith. Once set, the settingsFileName arguments of later calls are ignored, and
        /// all saves go to the first loaded file.
        /// </summary>
        private ConfigurationHelper _configurationHelper;
        private readonly string _portNumber;
        /// <summary>
        /// When true, UpdateSetting writes even properties whose CanBeModified is false.
        /// </summary>
        private readonly bool _forceWriteUpdates;
        public string WalArchiver { get; set; }
        public bool PointInTimeRecoveryEnabled { get; set; } = true;
        

        /// <summary>
        /// Passing a null port makes GetPort return null, so the file's port setting is left as it
        /// is.
        /// </summary>
        public ConfigurationFileManager(PgSqlVersion postgreSqlVersion)
            : this(null, false, postgreSqlVersion) { }

        public ConfigurationFileManager(string portNumber, PgSqlVersion postgreSqlVersion)
            : this(portNumber, false, postgreSqlVersion) { }

        public ConfigurationFileManager(string portNumber, bool forceAllUpdates, PgSqlVersion postgreSqlVersion)
        {
            _portNumber = portNumber;
            _forceWriteUpdates = forceAllUpdates;
            PostgreSqlVersion = postgreSqlVersion;
            // Both timeout names share one calculator. IsValidForVersion decides which is written,
            // so version 9.2 writes only replication_timeout and 9.3 or later writes only
            // wal_sender_timeout. A duplicate key here would throw at construction.
            _settingsToUpdate = new Dictionary<string, GetDefaultValueMethod>()
            {
                {"shared_buffers",GetSharedBuffers },
                {"work_mem",GetWorkMem },
                {"temp_buffers",GetTempBuffers },
                {"maintenance_work_mem",GetMaintenanceWorkMem },
                {"max_stack_depth",GetMaxStackDepth },
                {"bgwriter_delay",GetBgWriterDelay },
                {"checkpoint_segments",GetCheckpointSegments },
                {"checkpoint_timeout",GetCheckpointTimeout },
                {"checkpoint_warning",GetCheckpointWarning },
                {"wal_writer_delay",GetWalWriterDelay },
                {"wal_buffers",GetWalBuffers },
                {"wal_level",GetWalLevel },
                {"archive_mode",GetArchiveMode },
                {"archive_command",GetArchiveCommand },
                {"archive_timeout",GetArchiveTimeout },
                {"wal_sync_method",UseDefaultValue },
                {"effective_cache_size",GetEffectiveCacheSize },
                {"random_page_cost",GetRandomPageCost },
                {"seq_page_cost",GetSeqPageCost },
                {"default_statistics_target",GetDefaultStatisticsTarget },
                {"autovacuum",UseDefaultValue },
                {"autovacuum_analyze_scale_factor",GetAutovacuumAnalyzeScaleFactor },
                {"autovacuum_analyze_threshold",GetAutovacuumAnalyzeThreshold },
                {"autovacuum_max_workers",UseDefaultValue },
                {"autovacuum_naptime",GetAutovacuumNaptime },
                {"autovacuum_vacuum_cost_delay",GetAutovacuumVacuumCostDelay },
                {"autovacuum_vacuum_cost_limit",GetAutovacuumVacuumCostLimit },
                {"autovacuum_vacuum_scale_factor",GetAutovacuumVacuumScaleFactor },
                {"autovacuum_vacuum_threshold",GetAutovacuumVacuumThreshold },
                {"listen_addresses",GetListenAddress },
                {"port",GetPort },
                {"max_connections",GetMaxConnections },
                {"superuser_reserved_connections",UseDefaultValue },
                {"krb_caseins_users",UseDefaultValue },
                {"log_min_duration_statement",GetLogMinDurationStatement },
                {"log_line_prefix",GetLogLinePrefix },
                {"log_destination",GetLogDestination },
                {"log_directory",GetLogDirectory },
                {"logging_collector",GetLoggingCollector },
                {"log_checkpoints",UseDefaultValue },
                {"track_functions",GetTrackFunctions },
                {"max_wal_senders",GetMaxWalSenders },
                {"wal_keep_segments",GetWalKeepSegments },
                {"wal_keep_size",GetWalKeepSize },
                {"hot_standby",GetHotStandby },
                {"replication_timeout",GetWalSenderTimeout },
                {"wal_sender_timeout",GetWalSenderTimeout },
                {"vacuum_defer_cleanup_age",UseDefaultValue },
                {"wal_receiver_status_interval",UseDefaultValue },
            };
        }

        /// <summary>
        /// This instance is the target version and oldConfigManager is the source. Both helpers are
        /// replaced, which discards anything loaded earlier. The returned text is empty when every
        /// known old setting either matched the new file or was copied into it.
        /// </summary>
        internal string MergeWith(ConfigurationFileManager oldConfigManager, string oldConfigFilePath, string newConfigFilePath)
        {
            _configurationHelper = new ConfigurationHelper();
            _configurationHelper.Load(newConfigFilePath);
            oldConfigManager._configurationHelper = new ConfigurationHelper();
            oldConfigManager._configurationHelper.Load(oldConfigFilePath);

            //Copy settings we can't calculate
            StringBuilder builder = new StringBuilder();
            foreach (var oldEntry in oldConfigManager._configurationHelper.Entries)
            {
                if (!string.IsNullOrEmpty(oldEntry.Name))
                {
                    // Entries are looked up in the new file under their current name, since some
                    // old settings were renamed.
                    var newEntry = GetNewEntry(oldEntry);
                    // From 13.0 on, wal_keep_segments is turned into megabytes at 16 per segment so it
                    // lines up with wal_keep_size; a non-numeric value then throws.
                    string oldValue = ConvertOldValue(oldEntry.Name, oldEntry.Value);
                    // Only names in the old manager's table are merged. Any other old setting is
                    // neither copied nor reported.
                    if (oldConfigManager._settingsToUpdate.ContainsKey(oldEntry.Name)) //We know about the setting
                    {
                        // For example, merging a 12.x file into 13.0 with wal_keep_segments = 64
                        // finds the new file's wal_keep_size entry and converts the value to
                        // "1024". The entry is set only if it differs.
                        if (newEntry != null && newEntry.Value != oldValue)
                        {
                            //Update the new entry! We know about it! This is probably an install of the same version of PostgreSql!
                            newEntry.SetValue(oldValue, $"Merge from PostgreSql {oldConfigManager.PostgreSqlVersion} install.");
                        }
                        else if (newEntry?.Value != oldValue)
                        {
                            // Reached when the new file has no such entry at all, unless the old
                            // value is also null. The old line is then returned for the caller,
                            // because it could not be placed.
                            builder.AppendLine(oldEntry.ToText());
                        }                        
                    }
                }
            }
            // Only the new file is saved; the old file is only read here.
            _configurationHelper.Save();
            //return empty string if successful else the unprocessed settings. 
            return builder.ToString();
        }

        /// <summary>
        /// replication_timeout is always redirected to wal_sender_timeout. wal_keep_segments goes
        /// to wal_keep_size only when this version is 13.0 or later; otherwise the break falls
        /// through to a same-name lookup.
        /// </summary>
        private ConfigurationProperty GetNewEntry(ConfigurationProperty oldEntry)
        {
            switch (oldEntry.Name)
            {
                case "replication_timeout":
                    //We know this name changed, swap out the entry name so that the newest value is used
                    return _configurationHelper.Entries.FirstOrDefault(e => e.Name == "wal_sender_timeout");
                case "wal_keep_segments":
                    if (IsValidForVersion("wal_keep_size"))
                    {
                        return _configurationHelper.Entries.FirstOrDefault(e => e.Name == "wal_keep_size");
                    }
                    break;
            }
            return _configurationHelper.Entries.FirstOrDefault(e => e.Name == oldEntry.Name);
        }


        /// <summary>
        /// Runs every table entry valid for this version and saves once at the end. Values that
        /// cannot be changed only produce a Notify warning.
        /// </summary>
        public void UpdatePostgreSQLConfiguration(ConfigurationType configurationType, string settingsFileName)
        {
            if (_configurationHelper == null)
            {
                _configurationHelper = new ConfigurationHelper();
                _configurationHelper.Load(settingsFileName);
            }

            //Calculate the best value for each property and save them based on the configuration type
            foreach (var setting in _settingsToUpdate)
            {
                // On 13.0, for example, wal_keep_segments and replication_timeout are skipped,
                // while wal_keep_size and wal_sender_timeout are written.
                if (IsValidForVersion(setting.Key))
                {
                    string settingValue = setting.Value(setting.Key, configurationType);
                    if (!string.IsNullOrEmpty(settingValue))//No value means the default is good
                    {
                        UpdateSetting(setting.Key, settingValue);
                    }
                }
            }
            _configurationHelper.Save();
        }

        /// <summary>
        /// Checks against this manager's version. Any setting not listed here counts as valid for
        /// every version.
        /// </summary>
        private bool IsValidForVersion(string settingName)
        {
            switch (settingName)
            {
                case "replication_timeout":
                    return PostgreSqlVersion < new PgSqlVersion(9, 3);
                case "wal_sender_timeout":
                    return PostgreSqlVersion >= new PgSqlVersion(9, 3);
                case "wal_keep_segments":
                    return PostgreSqlVersion < new PgSqlVersion(13, 0);
                case "wal_keep_size":
                    return PostgreSqlVersion >= new PgSqlVersion(13, 0);
                default:
                    return true;
            }
        }

        /// <summary>
        /// A property missing from the file is first added with the calculated value. It then
        /// passes through the same CanBeModified check and SetValue as an existing one.
        /// </summary>
        private void UpdateSetting(string settingName, string settingValue)
        {
            var setting = _configurationHelper.GetProperty(settingName);

            //Property doesn't exist in existing postgresql.conf, add it so that we can set it to perhaps the default
            if (setting == null)
            {
                setting = new(settingName, settingValue, "New setting introduced by Meltavex", "Meltavex Default Value");
                _configurationHelper.AddProperty(setting);
            }
            // A locked property keeps its current value. With no Notify subscriber, the skip
            // happens silently.
            if (!setting.CanBeModified && !_forceWriteUpdates)
            {
                if (Notify != null)
                {
                    Notify(this, new NotificationEventArgs(NotificationEventArgs.NotificationTypes.Warning, $"Couldn't modify {settingName}. Current value: {setting.Value} Calculated Value: {settingValue}"));
                }
                return;
            }
            setting.SetValue(settingValue, "Meltavex Default Value");
        }

        /// <summary>
        /// Memory is compared in whole gigabytes, for example 32 → Large, 16 → Medium, 8 → Small.
        /// </summary>
        public ConfigurationType DetermineConfigurationType()
        {
            int totalGB = EnvironmentDetailsHelper.SystemMemoryInGB;
            if (totalGB >= 24)
            {
                return ConfigurationFileManager.ConfigurationType.Large;
            }
            if (totalGB >= 16)
            {
                return ConfigurationFileManager.ConfigurationType.Medium;
            }
            return ConfigurationFileManager.ConfigurationType.Small;
        }

        public void SetPrimaryConnectionInfo(string primaryAddress, int primaryPort, string settingsFileName)
        {
            if (_configurationHelper == null)
            {
                _configurationHelper = new ConfigurationHelper();
                _configurationHelper.Load(settingsFileName);
            }
            // Host and port are wrapped in single quotes as one string value, so ("db1", 5432)
            // gives 'host=db1 port=5432'.
            string value = $"'host={primaryAddress} port={primaryPort}'";
            UpdateSetting("primary_conninfo", value);
            _configurationHelper.Save();
        }

        public void SetRestoreCommand(string restoreCommand, string settingsFileName)
        {
            if (_configurationHelper == null)
            {
                _configurationHelper = new ConfigurationHelper();
                _configurationHelper.Load(settingsFileName);
            }
            // The command is written exactly as passed; unlike SetPrimaryConnectionInfo, no quotes
            // are added.
            UpdateSetting("restore_command", restoreCommand);
            _configurationHelper.Save();
        }

        private string ConvertOldValue(string oldSetting, string oldValue)
        {
            switch (oldSetting)
            {
                case "wal_keep_segments":
                    if (!IsValidForVersion("wal_keep_size"))
                    {
                        return oldValue;
                    }
                    // One 16 MB segment per unit, so "64" becomes "1024". A null string converts
                    // to 0 and gives "0".
                    return (Convert.ToInt32(oldValue) * 16).ToString(); //Less complicated calculation than determining the exact bytes. *16mb
                default:
                    return oldValue;
            }
        }

        #region Calculation methods
        /// <summary>
        /// Returning null makes the update loop skip the setting, so the file's value stays.
        /// </summary>
        private string UseDefaultValue(string setting, ConfigurationType configurationType)
        {
            return null; //return null to keep existing value;
        }

        private string GetWalSenderTimeout(string setting, ConfigurationType configurationType)
        {
            return "60s";
        }

        private string GetSharedBuffers(string setting, ConfigurationType configurationType)
        {
            //Default is 128mb
            if (EnvironmentDetailsHelper.SystemMemoryInGB < 1)
            {
                return null;
            }
            return "512MB";
        }

        private string GetWorkMem(string setting, ConfigurationType configurationType)
        {
            int memSizeMB = 50; //Default 4MB
            // Large and Standalone get 100MB, Medium 75MB, and Small or Unknown 50MB.
            if (configurationType == ConfigurationType.Standalone || configurationType == ConfigurationType.Large)
            {
                memSizeMB = 100;
            }
            else if (configurationType == ConfigurationType.Medium)
            {
                memSizeMB = 75;
            }
            return memSizeMB + "MB";
        }

        private string GetTempBuffers(string setting, ConfigurationType configurationType)
        {
            int memSizeMB = 1024; //Default 8MB
            if (configurationType == ConfigurationType.Standalone || configurationType == ConfigurationType.Large)
            {
                memSizeMB = 2048;
            }
            return memSizeMB + "MB";
        }

        private string GetMaintenanceWorkMem(string setting, ConfigurationType configurationType)
        {
            int memSizeMB = 1024; //Default 64MB
            // Small gets 256MB, Large 1536MB, and Medium, Standalone or Unknown 1024MB.
            if (configurationType == ConfigurationType.Small)
            {
                memSizeMB = 256;
            }
            else if (configurationType == ConfigurationType.Large)
            {
                memSizeMB = 1024 + 512;
            }
            return memSizeMB + "MB";
        }

        private string GetMaxStackDepth(string setting, ConfigurationType configurationType)
        {
            return null;
        }

        private string GetBgWriterDelay(string setting, ConfigurationType configurationType)
        {
            // Only Standalone gets 100ms; every other type gets 200ms.
            int delayMs = configurationType == ConfigurationType.Standalone ? 100 : 200; //Default 200ms
            return delayMs + "ms";
        }

        private string GetCheckpointSegments(string setting, ConfigurationType configurationType)
        {
            return null;
        }

        private string GetCheckpointTimeout(string setting, ConfigurationType configurationType)
        {
            return "15min"; //Default 5min
        }

        private string GetCheckpointWarning(string setting, ConfigurationType configurationType)
        {
            return "13min";
        }

        private string GetWalWriterDelay(string setting, ConfigurationType configurationType)
        {
            int delay = 200; //Default 200ms
            // Large and Standalone get 50ms, Medium 100ms, and the others 200ms.
            if (configurationType == ConfigurationType.Standalone || configurationType == ConfigurationType.Large)
            {
                delay = 50;
            }
            else if (configurationType == ConfigurationType.Medium)
            {
                delay = 100;
            }
            return delay + "ms";
        }

        private string GetWalBuffers(string setting, ConfigurationType configurationType)
        {
            return "1MB";
        }

        private string GetWalLevel(string setting, ConfigurationType configurationType)
        {
            return "replica";
        }

        private string GetArchiveMode(string setting, ConfigurationType configurationType)
        {
            // Unlike the two calculators below, this one writes "off" explicitly when recovery is
            // disabled.
            return PointInTimeRecoveryEnabled ? "on" : "off";
        }

        private string GetArchiveCommand(string setting, ConfigurationType configurationType)
        {
            // With WalArchiver "arch.exe" this yields "'arch.exe %p'". A null result when recovery
            // is off or no archiver is set leaves any existing archive_command in place.
            return PointInTimeRecoveryEnabled && !string.IsNullOrEmpty(WalArchiver) ? string.Format("'{0} %p'", WalArchiver) : null;
        }

        private string GetArchiveTimeout(string setting, ConfigurationType configurationType)
        {
            // 21600 seconds is six hours. A null result when recovery is off leaves the current
            // value.
            return PointInTimeRecoveryEnabled ? "21600" : null;
        }

        /// <summary>
        /// Below 20 GB nothing is written. Above that, a quarter of memory is used with integer
        /// division, so 32 GB gives "8GB" and 22 GB gives "5GB".
        /// </summary>
        private string GetEffectiveCacheSize(string setting, ConfigurationType configurationType)
        {
            int totalGB = EnvironmentDetailsHelper.SystemMemoryInGB;
            if (totalGB < 4)
            {
                return null; //Default 128MB any less than 4 gigs we don't want to change it.
            }
            if (totalGB < 20)
            {
                return null; //Use the default value
            }
            return (totalGB / 4) + "GB";
        }

        private string GetRandomPageCost(string setting, ConfigurationType configurationType)
        {
            return "3.0";//Default 4.0, DB optimized for Performance reads
        }

        private string GetSeqPageCost(string setting, ConfigurationType configurationType)
        {
            return ".75";//Default 1.0, DB optimized for Performance reads
        }    

        private string GetDefaultStatisticsTarget(string setting, ConfigurationType configurationType)
        {
            return "500";//Default 100
        }

        private string GetAutovacuumAnalyzeScaleFactor(string setting, ConfigurationType configurationType)
        {
            return "0.1";//Default .1
        }

        private string GetAutovacuumAnalyzeThreshold(string setting, ConfigurationType configurationType)
        {
            int numberOfTuplesInTable = 250;//Default 50 (based on the min possible row count of a table) To change we need to get the max number of rows a table can have before and after this change.
            // Large and Standalone get 1000, Medium 500, and the others 250.
            if (configurationType == ConfigurationType.Standalone || configurationType == ConfigurationType.Large)
            {
                numberOfTuplesInTable = 1000;
            }
            else if (configurationType == ConfigurationType.Medium)
            {
                numberOfTuplesInTable = 500;
            }
            return numberOfTuplesInTable.ToString();
        }

        private string GetAutovacuumNaptime(string setting, ConfigurationType configurationType)
        {
            int seconds = 1200; //Default 60s
            // Large and Standalone get 600s; every other type gets 1200s.
            if (configurationType == ConfigurationType.Standalone || configurationType == ConfigurationType.Large)
            {
                seconds = 600;
            }
            return seconds + "s";
        }

        private string GetAutovacuumVacuumCostDelay(string setting, ConfigurationType configurationType)
        {
            return null; //Default 20ms
        }

        private string GetAutovacuumVacuumCostLimit(string setting, ConfigurationType configurationType)
        {
            return "50";//Default 200
        }

        private string GetAutovacuumVacuumScaleFactor(string setting, ConfigurationType configurationType)
        {
            return "0.1";//Default .2, Standard Value
        }

        private string GetAutovacuumVacuumThreshold(string setting, ConfigurationType configurationType)
        {
            int numberOfTuplesInTable = 500; //Default 50 (based on the min possible row count of a table) To change we need to get the max number of rows a table can have before and after this change.
            // Large and Standalone get 2000, Medium 1000, and the others 500.
            if (configurationType == ConfigurationType.Standalone || configurationType == ConfigurationType.Large)
            {
                numberOfTuplesInTable = 2000;
            }
            else if (configurationType == ConfigurationType.Medium)
            {
                numberOfTuplesInTable = 1000;
            }
            return numberOfTuplesInTable.ToString();
        }

        private string GetPort(string setting, ConfigurationType configurationType)
        {
            // A blank or whitespace port is treated as unset and leaves the file's port unchanged.
            if (!string.IsNullOrWhiteSpace(_portNumber))
            {
                return _portNumber;
            }
            return null;
        }

        private string GetListenAddress(string setting, ConfigurationType configurationType)
        {
            return "'*'"; 
        }

        /// <summary>
        /// Depends on detected memory rather than on configurationType: 24 GB or more gives 250,
        /// otherwise 150.
        /// </summary>
        private string GetMaxConnections(string setting, ConfigurationType configurationType)
        {
            int maxConnections = 150;
            if (EnvironmentDetailsHelper.SystemMemoryInGB >= 24)
            {
                maxConnections = 250;
            }
            return maxConnections.ToString(); //Default 100
        }

        private string GetLogMinDurationStatement(string setting, ConfigurationType configurationType)
        {
            return "3000"; //time in ms = 3 secs. We have no idea how we'll query so log anything over 3 secs
        }

        private string GetLogLinePrefix(string setting, ConfigurationType configurationType)
        {
            return "'%t  [%p]: [%1-1]  User:%u '"; // Add user to supplement the default 
        }

        private string GetLogDestination(string setting, ConfigurationType configurationType)
        {
            return "'stderr'"; //Make explicit that stderr is the logging destination
        }

        private string GetLogDirectory(string setting, ConfigurationType configurationType)
        {
            return "'pg_log'";
        }

        private string GetLoggingCollector(string setting, ConfigurationType configurationType)
        {
            return "on";
        }

        private string GetMaxWalSenders(string setting, ConfigurationType configurationType)
        {
            return "5";
        }

        private string GetTrackFunctions(string setting, ConfigurationType configurationType)
        {
            return "all";
        }

        private string GetWalKeepSegments(string setting, ConfigurationType configurationType)
        {
            // On versions before 13.0; 1200 segments at 16 MB each equals the 19200 MB written as
            // wal_keep_size below.
            return "1200";
        }

        private string GetWalKeepSize(string setting, ConfigurationType configurationType)
        {
            return "19200";
        }

        private string GetHotStandby(string setting, ConfigurationType configurationType)
        {
            return "on";
        }
        #endregion
    }

    /// <summary>
    /// Supplies machine memory and a power-of-two rounding helper.
    /// </summary>
    public class EnvironmentDetailsHelper
    {
        private static int _SystemMemoryInGB = 0;
        public static int SystemMemoryInGB
        {
            get
            {
                // The total is cached in a static field once it is positive. A result of 0 is not
                // cached, so the query runs again on the next read.
                if (_SystemMemoryInGB <= 0)
                {
                    ulong totalKB = 0;
                    // Queries WMI for every physical memory module through System.Management.
                    System.Management.ObjectQuery wql = new System.Management.ObjectQuery("SELECT * FROM Win32_PhysicalMemory");
                    System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(wql);
                    System.Management.ManagementObjectCollection results = searcher.Get();
                    foreach (System.Management.ManagementObject result in results)
                    {
                        // Capacity is the module size in bytes and is unboxed to ulong, so totalKB
                        // actually accumulates bytes.
                        totalKB += (ulong)result["Capacity"];
                    }
                    // Dividing by 2^30 turns bytes into whole gigabytes, rounded down. Two 8 GiB
                    // modules (17179869184 bytes) give 16.
                    totalKB /= (ulong)Math.Pow(2, 30);
                    _SystemMemoryInGB = (int)totalKB;
                }
                return _SystemMemoryInGB;
            }
        }

        /// <summary>
        /// Rounds to the closer of the two surrounding powers of two, with ties going down. For
        /// 3000, the powers are 2048 and 4096 and the midpoint is 3072, so 2048 is returned. An
        /// exact power such as 1024 returns itself. 0 returns 0, and a negative input gives NaN,
        /// which Convert.ToInt32 rejects with an OverflowException.
        /// </summary>
        public static int NearestLog2(int memoryInMB)
        {
            int val1 = Convert.ToInt32(Math.Pow(2, Math.Floor(Math.Log(memoryInMB, 2.0))));
            int val2 = Convert.ToInt32(Math.Pow(2, Math.Ceiling(Math.Log(memoryInMB, 2.0))));
            int middle = ((val2 - val1) / 2) + val1;
            if (memoryInMB <= middle)
            {
                return val1;
            }
            return val2;
        }
    }
}
