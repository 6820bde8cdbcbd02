/*
 * Turns one line of a PostgreSQL host-based access file into fields and writes it back as
 * tab-aligned text. The row constructor trims the line, treats a leading '#' as a whole-row
 * comment, cuts off any trailing '#' comment and splits the rest on spaces and tabs into type,
 * database, user, address, method and options. A commented row that fails to parse is kept as raw
 * text, while a failure on an active row is rethrown. The second constructor builds a fresh entry
 * from a user and address. ToEntryText pads each field to fixed tab stops through
 * GetTabPaddedValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Meltavex.PostgreSql.InstallationSupport.HbaConfigFileManagement
{
    internal class SslEnabledHbaConfigurationEntry
    {
        internal const string IPv4Loopback = "127.0.0.1/32";
        /// <summary>
        /// IsSameHostEntry matches either alias, while IsIPv4SameHostEntry and IsIPv6LoopbackEntry
        /// each compare against a single value.
        /// </summary>
        internal static readonly string[] SameHostAliases = ["samehost", "::1/128"];
        internal const string SameHostIPv4 = "samehost";
        internal const string IPv6Loopback = "::1/128";
        internal const string SameNetworkIPv4 = "samenet";
        internal const string SameNetworkIPv6 = @"FE80::/10";
        internal static readonly string[] SameNetAliases = ["samenet", "FE80::/10"];
        private const string ReplicationDbName = "replication";
        private const string StateDbName = "state_db";
        private const int _TabSize = 8;
        private readonly bool _autoGenerateOptionsIfEmpty;
        public readonly bool ParsedSuccessfully;
        public string Database { get; set; } = "all";

        public bool IsEntireRowComment { get; private set; }
        public string PartialRowComment { get; private set; }
        public PgConnectionType ConnectionType { get; set; }
        public string UserName { get; set; }
        public string Address { get; set; }

        public bool IsIPv4SameHostEntry => Address == SameHostIPv4;
        public bool IsIPv6LoopbackEntry => Address == IPv6Loopback;

        public bool IsSameHostEntry => SameHostAliases.Contains(Address);
        public bool IsSameNetEntry => SameNetAliases.Contains(Address);
        public string RawRow { get; private set; }

        public PgAuthenticationMethod AuthenticationMethod { get; set; } = PgAuthenticationMethod.Sspi;
        public string[] Options { get; set; } = [];

        /// <summary>
        /// Setting true always overwrites Database with "replication". Setting false resets
        /// Database to "all" only when it currently is "replication", so any other database name is
        /// left alone.
        /// </summary>
        public bool ForReplication
        {
            get => Database == ReplicationDbName;
            set
            {
                if (value)
                {
                    Database = ReplicationDbName;
                }
                else if (Database.Equals(ReplicationDbName))
                {
                    Database = "all";
                }
            }
        }

        public SslEnabledHbaConfigurationEntry(string row)
        {
            row = row.Trim();
            RawRow = row;
            string rowToParse = row;
            // Only the first '#' is removed, so a disabled line such as "#host all all ..." is
            // still parsed into fields and can be rendered again as an entry.
            if (row.StartsWith("#"))
            {
                IsEntireRowComment = true;
                rowToParse = row.Substring(1);
            }
            try
            {
                //TYPE  DATABASE        USER            ADDRESS                 METHOD[OPTIONS]
                int partialCommentLocation = rowToParse.IndexOf('#');
                // The cut-off text keeps its '#' and ToEntryText appends it after a tab, so inline
                // comments survive a round trip.
                if (partialCommentLocation >= 0)
                {
                    PartialRowComment = rowToParse.Substring(partialCommentLocation);
                    rowToParse = rowToParse.Substring(0, partialCommentLocation);
                }
                _autoGenerateOptionsIfEmpty = false;
                string[] entryParts = rowToParse.Split([" ", "\t"], StringSplitOptions.RemoveEmptyEntries);
                // For a commented row this exception is swallowed by the catch below, so
                // descriptive comment lines end up as unparsed rows that ToEntryText returns
                // verbatim.
                if (entryParts.Length < 5)
                {
                    throw new NotSupportedException("There should be at least 5 fields for an entry in the hba config file.");
                }
                ConnectionType = PgConnectionType.Parse(entryParts[0]);
                Database = entryParts[1];
                UserName = entryParts[2];
                Address = entryParts[3];
                AuthenticationMethod = PgAuthenticationMethod.Parse(entryParts[4]);
                // The sixth and later tokens become Options in their original order, so "... md5
                // a=1 b=2" yields ["a=1", "b=2"].
                if (entryParts.Length > 5)
                {
                    List<string> options = [];
                    for (int i = 5; i < entryParts.Length; i++)
                    {
                        options.Add(entryParts[i]);
                    }
                    Options = options.ToArray();
                }
                ParsedSuccessfully = true;
            }
            catch (Exception)
            {
                // Any exception from parsing, including from the two Parse calls, leaves
                // ParsedSuccessfully false. Fields assigned before the failure keep their values.
                if (!IsEntireRowComment)
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Database, AuthenticationMethod and Options keep their initializer values ("all", Sspi,
        /// empty). The autoGenerateOptions flag decides whether ToEntryText fills in options later.
        /// </summary>
        public SslEnabledHbaConfigurationEntry(string userName, string address, bool autoGenerateOptions)
        {
            UserName = userName;
            Address = address;
            _autoGenerateOptionsIfEmpty = autoGenerateOptions;
            ParsedSuccessfully = true;
        }

        public string ToEntryText()
        {
            // A commented row that could not be parsed is returned exactly as it was read, which
            // keeps free-text comments unchanged.
            if (IsEntireRowComment && !ParsedSuccessfully)
            {
                return RawRow;
            }
            // Generated options are stored back into Options, so later calls see them. Only Sspi
            // gets "map=domain_map"; any other method gets an empty array.
            if (Options.Length == 0 && _autoGenerateOptionsIfEmpty)
            {
                List<string> options = [];
                if (AuthenticationMethod == PgAuthenticationMethod.Sspi)
                {
                    options.Add("map=domain_map");
                }
                Options = options.ToArray();
            }

            StringBuilder builder = new StringBuilder();
            // A parsed row marked by CommentOut or read with a leading '#' is written with '#'
            // directly in front of the type field.
            if (IsEntireRowComment)
            {
                builder.Append('#');
            }
            // Widths are given in tab units of 8 columns: 16 columns for most fields and 24 for
            // the address.
            builder.Append(GetTabPaddedValue(ConnectionType.Name, 2));
            builder.Append(GetTabPaddedValue(Database, 2));
            builder.Append(GetTabPaddedValue(UserName, 2));
            builder.Append(GetTabPaddedValue(Address, 3));
            builder.Append(GetTabPaddedValue(AuthenticationMethod.ToString(), 2));
            builder.Append(GetTabPaddedValue(string.Join("\t", Options), 2));
            if (!string.IsNullOrWhiteSpace(PartialRowComment))
            {
                builder.Append('\t');
                builder.Append(PartialRowComment);
            }
            // TrimEnd removes the tabs that padded the last field, so no line ends in whitespace.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// After this call, parsed rows render with a '#' prefix. Unparsed commented rows are
        /// already returned raw.
        /// </summary>
        public void CommentOut()
        {
            IsEntireRowComment = true;
        }

        /// <summary>
        /// Appends enough tabs to reach fieldTabSize * 8 columns, and always at least one tab. For
        /// example, "host" with 2 gives 16 - 4 = 12, and ceil(12 / 8) = 2 tabs. A 20-character
        /// value gives a negative remainder, which becomes 1, so it gets one tab.
        /// </summary>
        internal static string GetTabPaddedValue(string value, int fieldTabSize)
        {
            //The assumption is that the tab size is 8
            int paddedLength = fieldTabSize * _TabSize;
            value ??= string.Empty;
            value = value.TrimEnd();
            int extraPaddingNeeded = paddedLength - value.Length;
            if (extraPaddingNeeded <= 0)
            {
                extraPaddingNeeded = 1;
            }
            int tabsNeeded = (int)Math.Ceiling(extraPaddingNeeded / (decimal)_TabSize);
            StringBuilder paddedBuilder = new StringBuilder(value);
            for (int i = 0; i < tabsNeeded; i++)
            {
                paddedBuilder.Append('\t');
            }
            return paddedBuilder.ToString();
        }
    }
}
