/*
 * Models one row of a PostgreSQL pg_hba.conf authentication file. The parsing constructor splits
 * an existing row into its fields. The other constructor builds a new row from a user and address
 * and keeps the defaults host, all and sspi. ForReplication and RequireSsl map booleans onto
 * Database and ConnectionType, and ToEntryText writes the row back as aligned text. Callers should
 * use IsEntry to skip blank and comment lines before parsing.
 */
using System;
using System.Linq;

namespace Meltavex.PostgreSql.InstallationSupport
{
    public class HbaConfigurationEntry
    {
        /// <summary>
        /// Only the three-argument constructor sets this, so rows parsed from a file are written
        /// back without an added map option.
        /// </summary>
        private readonly bool _autoGenerateOptionsIfEmpty;

        public static bool IsEntry(string row)
        {
            if (string.IsNullOrWhiteSpace(row))
            {
                return false;
            }
            // Trimming first means indented comment lines are rejected as well.
            row = row.Trim();
            if (row.StartsWith("#"))
            {
                return false;
            }
            return true;
        }
  
        /// <summary>
        /// Throws NotSupportedException when a row has fewer than five fields (four for a "local"
        /// row, which has no address); IsEntry only rejects blank and comment rows, so it does not
        /// guard against this.
        /// </summary>
        public HbaConfigurationEntry(string row)
        {
            _autoGenerateOptionsIfEmpty = false;
            // Splits on spaces and tabs; the fields after the method become Options, so "md5 a=1 b=2"
            // keeps "a=1 b=2".
            var parts = row.Split([" ", "\t"], StringSplitOptions.RemoveEmptyEntries);
            int methodIndex = parts.Length > 0 && parts[0] == "local" ? 3 : 4;
            if (parts.Length < methodIndex + 1)
            {
                throw new NotSupportedException($"There should be at least {methodIndex + 1} fields for an entry in the hba config file.");
            }
            ConnectionType = parts[0];
            Database = parts[1];
            UserName = parts[2];
            // For local rows Address stays null, and ToEntryText then writes an empty padded
            // column.
            Address = methodIndex == 4 ? parts[3] : null;
            AuthenticationMethod = parts[methodIndex];

            if (parts.Length > methodIndex + 1)
            {
                // The options are joined again with single spaces, so tabs or runs of spaces
                // between them are not kept.
                Options = string.Join(" ", parts.Skip(methodIndex + 1));
            }
        }

        public HbaConfigurationEntry(string userName, string address, bool autoGenerateOptions)
        {
            UserName = userName;
            Address = address;
            _autoGenerateOptionsIfEmpty = autoGenerateOptions;
        }

        public string ConnectionType { get; set; } = "host";

        public string Database {  get; set; } = "all";
        
        public string UserName { get; set; }
        
        public string Address { get; set; }
        
        public string AuthenticationMethod { get; set; } = "sspi";

        public PgAuthenticationMethod PgAuthenticationMethod
        {
            get
            {
                // This throws for unrecognised method text. ToEntryText reads it only when options
                // are empty and auto-generation is on.
                if (PgAuthenticationMethod.TryParse(AuthenticationMethod, out var method))
                {
                    return method;
                }
                throw new NotSupportedException("The current AuthenticationMethod was not recognized.");
            }
            set
            {
                AuthenticationMethod = value.ToString();
            }
        }

        public string? Options { get; set; }

        public bool ForReplication
        {
            get
            {
                return Database == "replication";
            }
            set
            {
                // Setting false always gives "all", which replaces any specific database name.
                Database = value ? "replication" : "all";
            }
        }

        public bool RequireSsl
        {
            get
            {
                return ConnectionType == "hostssl";
            }
            set
            {
                // Setting false always gives "host", which replaces values such as "local".
                ConnectionType = value ? "hostssl" : "host";
            }
        }

        public string ToEntryText()
        {
            var options = Options;
            if (string.IsNullOrWhiteSpace(options) && _autoGenerateOptionsIfEmpty && this.PgAuthenticationMethod == PgAuthenticationMethod.Sspi)
            {
                options = "map=domain_map";
            }
            if (!string.IsNullOrWhiteSpace(options))
            {
                options = "\t" + options;
            }
            // The negative widths left-align the fields in columns of 7, 15, 15 and 23. Longer
            // values are not cut, so they push the later columns right.
            return $"{this.ConnectionType,-7} {this.Database,-15} {this.UserName,-15} {this.Address,-23} {this.AuthenticationMethod}{options}";
        }

        private static readonly string[] _LocalhostAliases = ["127.0.0.1/32", "::1/128", "localhost"];

        internal bool IsLocal()
        {
            return IsLocalAddress(this.Address);
        }

        public static bool IsLocalAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }
            address = address.Trim();
            return _LocalhostAliases.Contains(address);
        }
    }
}
