/*
 * Reads a PostgreSQL-style configuration file line by line into ConfigurationProperty entries,
 * lets callers look up and add settings, and writes the lines back in the same order. Blank lines
 * and plain comments also become entries, so lines nobody changed are written back as they were
 * read. The _fileInfo path and the _entries list are shared state: Load or SaveAs must run before
 * Save. SaveAs validates before writing, so a list with two active settings of the same name is
 * never written. Lookups match names exactly and prefer the active entry over commented-out
 * copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Meltavex.PostgreSql.InstallationSupport;

/// <summary>
/// Entries exposes the parsed lines in file order, including lines that are not properties.
/// </summary>
public interface IConfigurationHelper {
    IEnumerable<ConfigurationProperty> Entries { get; }

    void Load(string fileName);
    void Save();
    void SaveAs(string fileName);
    ConfigurationProperty GetProperty(string property);
    void AddProperty(ConfigurationProperty property);
    void Validate(List<ConfigurationProperty> properties);
}

public class ConfigurationHelper : IConfigurationHelper {
    /// <summary>
    /// Path of the file last loaded or saved. It is null until Load or SaveAs runs, and Save
    /// depends on it.
    /// </summary>
    private FileInfo _fileInfo;
    /// <summary>
    /// Holds one entry per file line, and SaveAs writes them back in this order.
    /// </summary>
    private List<ConfigurationProperty> _entries = new List<ConfigurationProperty>();

    public IEnumerable<ConfigurationProperty> Entries {
        get {
            return _entries;
        }
    }

    /// <summary>
    /// These are the important property names to consider.
    /// </summary>
    public static class WellKnownNames {
        /// <summary>
        /// Names as written in the file. GetProperty compares them with exact, case-sensitive
        /// equality, so they must match the file's spelling.
        /// </summary>
        public const string ListenAddress = "listen_addresses";
        public const string Port = "port";
        public const string MaxConnections = "max_connections";
        public const string Krb_CaseInsUsers = "krb_caseins_users";
        public const string SuperuserReservedConnections = "superuser_reserved_connections";
        public const string SharedBuffers = "shared_buffers";
        public const string WorkMem = "work_mem";
        public const string TempBuffers = "temp_buffers";
        public const string MaintenanceWorkMem = "maintenance_work_mem";
        public const string MaxStackDepth = "max_stack_depth";
        public const string BGWriterDelay = "bgwriter_delay";
        public const string WalLevel = "wal_level";
        public const string WalSyncMethod = "wal_sync_method";
        public const string WalBuffers = "wal_buffers";
        public const string WalWriterDelay = "wal_writer_delay";
        public const string ArchiveMode = "archive_mode";
        public const string ArchiveCommand = "archive_command";
        public const string ArchiveTimeout = "archive_timeout";
        /// <summary>
        /// Referencing an obsolete constant produces a compiler warning, but its value can still be
        /// used.
        /// </summary>
        [Obsolete]
        public const string CheckpointSegments = "checkpoint_segments";
        public const string CheckpointTimeout = "checkpoint_timeout";
        public const string CheckpointWarning = "checkpoint_warning";
        public const string SslCaFile = "ssl_ca_file";
        public const string SslCertFile = "ssl_cert_file";
        public const string SslKeyFile = "ssl_key_file";
        public const string WalKeepSegments = "wal_keep_segments";
        public const string WalKeepSize = "wal_keep_size";
        [Obsolete]
        public const string ReplicationTimeout = "replication_timeout";
        public const string WalSenderTimeout = "wal_sender_timeout";
        public const string MaxWalSenders = "max_wal_senders";
        public const string VacuumDeferCleanupAge = "vacuum_defer_cleanup_age";
        public const string HotStandby = "hot_standby";
        public const string WalReceiverStatusInterval = "wal_receiver_status_interval";
        public const string PrimaryConnectionInfo = "primary_conninfo";
        public const string LogMinDurationStatement = "log_min_duration_statement";
        public const string LogLinePrefix = "log_line_prefix";
        public const string LogDestination = "log_destination";
        public const string LogDirectory = "log_directory";
        public const string LoggingCollector = "logging_collector";
        public const string LogCheckpoints = "log_checkpoints";
        public const string TrackFunctions = "track_functions";
        public const string EffectiveCacheSize = "effective_cache_size";
        public const string RandomPageCost = "random_page_cost";
        public const string SeqPageCost = "seq_page_cost";
        public const string DefaultStatisticsTarget = "default_statistics_target";
        public const string Autovacuum = "autovacuum";
        public const string AutovacuumAnalyzeScaleFactor = "autovacuum_analyze_scale_factor";
        public const string AutovacuumAnalyzeThreshold = "autovacuum_analyze_threshold";
        public const string AutovacuumMaxWorkers = "autovacuum_max_workers";
        public const string AutovacuumNaptime = "autovacuum_naptime";
        public const string AutovacuumVacuumCostDelay = "autovacuum_vacuum_cost_delay";
        public const string AutovacuumVacuumCostLimit = "autovacuum_vacuum_cost_limit";
        public const string AutovacuumVacuumScaleFactor = "autovacuum_vacuum_scale_factor";
        public const string AutovacuumVacuumThreshold = "autovacuum_vacuum_threshold";

        /// <summary>
        /// Use this property for recovery.conf files.
        /// </summary>
        public const string RestoreCommand = "restore_command";
    }

    /// <summary>
    /// These are the well known reasons for setting configuration values.
    /// </summary>
    public static class WellKnownReasons {
        /// <summary>
        /// These strings are meant to be passed as the reason argument when a property is created
        /// or changed.
        /// </summary>
        public const string Replication = "Replication";
        public const string Restore = "Point-in-time recovery";
    }

    /// <summary>
    /// Loads the specified configuration file.
    /// </summary>
    /// <param name="fileName"></param>
    public void Load(string fileName) {
        _entries.Clear();
        _fileInfo = new FileInfo(fileName);
        // By this point the entries are already cleared and _fileInfo points at the missing path,
        // so a failed Load leaves no entries behind.
        if (!_fileInfo.Exists) {
            throw new FileNotFoundException();
        }

        // Parse the file into its properties.
        var lines = File.ReadAllLines(_fileInfo.FullName);
        _entries = new List<ConfigurationProperty>();
        // Every line gets an entry, whether it is a setting, a comment or blank.
        foreach (var entry in lines) {
            _entries.Add(new ConfigurationProperty(entry));
        }
    }

    public void Save() {
        // Save needs a path from an earlier Load or SaveAs.
        if (_fileInfo == null) {
            throw new NotSupportedException("Unable to save file because no file was loaded.");
        }

        SaveAs(_fileInfo.FullName);
    }

    public void SaveAs(string fileName) {
        // Validation runs before the file name is checked and before the file is opened. A
        // duplicate active name therefore throws and leaves any existing file untouched.
        Validate(_entries);
        if (string.IsNullOrWhiteSpace(fileName)) {
            throw new NotSupportedException("No valid file name was provided to save as.");
        }

        _fileInfo = new FileInfo(fileName);
        // Missing parent directories are created, so SaveAs can target a new location.
        if (!_fileInfo.Directory.Exists) {
            _fileInfo.Directory.Create();
        }
        // The file is overwritten, not appended to. UTF-8 without a byte order mark keeps
        // characters outside ASCII as they were read.
        using (var writer = new StreamWriter(_fileInfo.FullName, false, new UTF8Encoding(false))) {
            foreach (var property in _entries) {
                writer.WriteLine(property.ToText());
            }
        }

        // Open the file again, because once saved we should be on the saved file
        // until someone loads a different one or saves via SaveAs.
        _fileInfo = new FileInfo(fileName);
    }

    public ConfigurationProperty GetProperty(string property) {
        return GetProperty(property, _entries);
    }

    /// <summary>
    /// Returns null for a null list or when no property has the name. For example, with "#port =
    /// 5432" and "port = 5433" both loaded, the second, active entry is returned.
    /// </summary>
    public static ConfigurationProperty GetProperty(string property, List<ConfigurationProperty> properties) {
        if (properties == null) {
            return null;
        }
        var matching = properties.Where(e => e.IsProperty && e.Name == property).ToList();
        if (matching.Count == 0) {
            return null;
        }
        // A single match is returned even when it is commented out, and AddProperty relies on this
        // to find where to insert.
        if (matching.Count == 1) {
            return matching[0];
        }
        // With several matches, the one active entry is returned. If all are commented out the
        // result is null, and if more than one is active SingleOrDefault throws
        // InvalidOperationException.
        var current = matching.SingleOrDefault(e => !e.IsCommentedOut);
        return current;
    }

    public void AddProperty(ConfigurationProperty property) {
        // Lines without a name, such as blank lines or plain comments, cannot be added.
        if (string.IsNullOrWhiteSpace(property.Name)) {
            throw new ArgumentException("Only named properties can be added to a configuration");
        }

        var existing = this.GetProperty(property.Name);
        if (existing != null) {
            // An active setting with the same name must be changed through SetValue instead of
            // being added again.
            if (!existing.IsCommentedOut) {
                throw new ArgumentException("Unable to add a property when an existing active property exists.");
            }
            // The new entry goes just above the commented-out one, so it sits beside that template
            // line. When several commented-out copies exist, GetProperty returns null and the
            // entry is appended instead.
            _entries.Insert(_entries.IndexOf(existing), property);
        }
        else {
            // New names are appended at the end of the file.
            _entries.Add(property);
        }
    }

    public void Validate(List<ConfigurationProperty> properties) {
        if (properties == null) {
            throw new NullReferenceException("No properties container was provided to validate.");
        }
        // Dictionary.Add throws ArgumentException on a repeated key, so two active entries with
        // the same name make Validate throw. The dictionary has no other use, and the method
        // returns nothing.
        var names = new Dictionary<string, ConfigurationProperty>();
        foreach (var property in properties) {
            // Commented-out duplicates pass, because only active properties are added.
            if (!property.IsCommentedOut && property.IsProperty) {
                names.Add(property.Name, property);
            }
        }
    }
}
