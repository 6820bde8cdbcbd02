/*
 * Reads and rewrites the two pg_hba.conf access files (main and local data directories) for
 * PostgreSQL 14 and later. Each operation parses every line into an
 * SslEnabledHbaConfigurationEntry, works on that ordered list of rows, and renders the list back
 * to text with ToEntryText. The static internal methods work on string arrays so they can run
 * without disk access, and the private instance wrappers read and write the two stored paths. Most
 * writers skip writing when no change was made, so unchanged files keep their original text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Meltavex.Common.Installation;
using Meltavex.PostgreSql.InstallationSupport.HbaConfigFileManagement;
using PostgreSQL.Data.Helper;

namespace Meltavex.PostgreSql.InstallationSupport;

public class ModernHbaConfigurationManager : IHbaConfigurationManager
{
    /// <summary>
    /// Throws when the path contains any of the substrings anywhere, not just as a version folder:
    /// "/var/lib/pgsql/12/data" throws, and so does any path containing "2012".
    /// </summary>
    private void CheckForLegacyVersion(string dataDirectory)
    {
        if (dataDirectory.Contains("9.2") || dataDirectory.Contains("9.6") || dataDirectory.Contains("12"))
        {
            throw new NotSupportedException("The ModernHbaConfigurationManager does not support legacy versions of PostgreSql");
        }
    }

    /// <summary>
    /// Set by every constructor after the major-version check, so an instance always holds a
    /// version of 14 or above.
    /// </summary>
    public readonly PgSqlVersion PostgreSqlVersion;

    private const string HbaConfigFileName = "pg_hba.conf";

    /// <summary>
    /// Full path to the main pg_hba.conf, fixed at construction; every instance-level read and
    /// write of the main file uses it.
    /// </summary>
    private readonly string _mainHbaConfigLocation;
    /// <summary>
    /// Same as the main path but for the local data directory's pg_hba.conf.
    /// </summary>
    private readonly string _localHbaConfigLocation;

    /// <summary>
    /// Resolves both data directories from the shared PgSqlSettings.Current instance; the overload
    /// below does the same with injected settings.
    /// </summary>
    public ModernHbaConfigurationManager(PgSqlVersion version)
    {
        if (version.Major < 14)
        {
            throw new NotSupportedException("The ModernHbaConfigurationManager is only for PostgreSQL installs of 14 or later.");
        }

        PostgreSqlVersion = version;

        // The boolean picks the main (true) or local (false) data directory, matching the main
        // flag used by ReadFile.
        var mainDataDirectory = PgSqlSettings.Current.GetDataDirectory(true);
        var localDataDirectory = PgSqlSettings.Current.GetDataDirectory(false);
        
        CheckForLegacyVersion(mainDataDirectory);
        CheckForLegacyVersion(localDataDirectory);
                
        _mainHbaConfigLocation = Path.Combine(mainDataDirectory, HbaConfigFileName);
        _localHbaConfigLocation = Path.Combine(localDataDirectory, HbaConfigFileName);
    }

    public ModernHbaConfigurationManager(PgSqlVersion version, IPgSqlSettings settings)
    {
        if (version.Major < 14)
        {
            throw new NotSupportedException("The ModernHbaConfigurationManager is only for PostgreSQL installs of 14 or later.");
        }

        PostgreSqlVersion = version;

        var mainDataDirectory = settings.GetDataDirectory(true);
        var localDataDirectory = settings.GetDataDirectory(false);

        CheckForLegacyVersion(mainDataDirectory);
        CheckForLegacyVersion(localDataDirectory);
        
        _mainHbaConfigLocation = Path.Combine(mainDataDirectory, HbaConfigFileName);
        _localHbaConfigLocation = Path.Combine(localDataDirectory, HbaConfigFileName);
    }

    /// <summary>
    /// Takes file paths directly, so the legacy-directory substring check is skipped, but both
    /// files must already exist when the object is built.
    /// </summary>
    public ModernHbaConfigurationManager(PgSqlVersion version, string mainFileLocation, string localFileLocation)
    {
        if (version.Major < 14)
        {
            throw new NotSupportedException("The ModernHbaConfigurationManager is only for PostgreSQL installs of 14 or later.");
        }

        PostgreSqlVersion = version;

        if (string.IsNullOrEmpty(mainFileLocation))
        {
            throw new ArgumentNullException(nameof(mainFileLocation));
        }

        if (string.IsNullOrEmpty(localFileLocation))
        {
            throw new ArgumentNullException(nameof(localFileLocation));
        }

        // Existence is checked once here; a file removed later makes later reads throw instead.
        if (!File.Exists(mainFileLocation))
        {
            throw new FileNotFoundException();
        }

        if (!File.Exists(localFileLocation))
        {
            throw new FileNotFoundException();
        }
        
        _mainHbaConfigLocation = mainFileLocation;
        _localHbaConfigLocation = localFileLocation;
    }

    /// <summary>
    /// Checks main before local, so a trust row in the main file is reported without the local file
    /// being inspected.
    /// </summary>
    private void AssertNoTrustAuthentication()
    {
        AssertNoTrustAuthentication(ReadFile(true));
        AssertNoTrustAuthentication(ReadFile(false));
    }

    /// <summary>
    /// Any row that is not a whole-line comment and uses trust throws at the first match; a file
    /// with none returns normally.
    /// </summary>
    internal static void AssertNoTrustAuthentication(string[] content)
    {
        foreach (var line in content)
        {
            var entry = new SslEnabledHbaConfigurationEntry(line);

            if (!entry.IsEntireRowComment && entry.AuthenticationMethod == PgAuthenticationMethod.Trust)
            {
                throw new System.Security.SecurityException("Unsupported database access method encountered.");
            }
        }
    }

    /// <summary>
    /// Reads via ReadFile, so blank and whitespace-only lines are dropped before parsing.
    /// </summary>
    private bool IsUserExplicitlyListedInAccessFile(bool main, string userName)
    {
        return IsUserExplicitlyListedInAccessFile(ReadFile(main), userName);
    }


    /// <summary>
    /// Only rows that name the user exactly count; a row for "all" does not, and commented-out rows
    /// are ignored.
    /// </summary>
    internal static bool IsUserExplicitlyListedInAccessFile(string[] content, string userName)
    {
        return GetEntries(content).Any(e => ! e.IsEntireRowComment && e.UserName.Equals(userName));
    }

    /// <summary>
    /// Uses the same method for both the network rows and the same-host rows, and handles each file
    /// on its own: main is fully written before local is read.
    /// </summary>
    private void SetUserAccess(string userName, bool includeReplication, PgAuthenticationMethod accessMethod)
    {
        foreach (var file in new[] { _mainHbaConfigLocation, _localHbaConfigLocation })
        {
            var originalContent = File.ReadAllLines(file);
            var changesNeeded = GetChangesForSetUserAccess(originalContent, userName, includeReplication, accessMethod, accessMethod);
            
            // If this file already has the right user and access method configured, don't bother rewriting the file.
            if (changesNeeded is null)
            {
                // Moves on to the next file instead of returning, so the local file is still
                // checked when the main one needs no change.
                continue;
            }
            
            File.WriteAllLines(file, changesNeeded);
        }
    }

    /// <summary>
    /// Targets the pg_hba.conf inside the given folder instead of the stored paths; reads raw
    /// lines, so blank lines are kept as entries.
    /// </summary>
    private void SetUserAccess(string hbaFolder, string userName, bool includeReplication, PgAuthenticationMethod accessMethod)
    {
        var file = Path.Combine(hbaFolder, HbaConfigFileName);
        var originalContent = File.ReadAllLines(file);
        var changesNeeded = GetChangesForSetUserAccess(originalContent, userName, includeReplication, accessMethod, accessMethod);

        // If this file already has the right user and access method configured, don't bother rewriting the file.
        if (changesNeeded is null)
        {
            return;
        }

        File.WriteAllLines(file, changesNeeded);
    }

    /// <summary>
    /// Like the folder overload above, but the same-host rows get localAuthenticationMethod and the
    /// network rows get accessMethod.
    /// </summary>
    private void SetUserAccess(string hbaFolder, string userName, bool includeReplication, PgAuthenticationMethod accessMethod, PgAuthenticationMethod localAuthenticationMethod)
    {
        var file = Path.Combine(hbaFolder, HbaConfigFileName);
        var originalContent = File.ReadAllLines(file);
        var changesNeeded = GetChangesForSetUserAccess(originalContent, userName, includeReplication, accessMethod, localAuthenticationMethod);

        // If this file already has the right user and access method configured, don't bother rewriting the file.
        if (changesNeeded is null)
        {
            return;
        }

        File.WriteAllLines(file, changesNeeded);
    }
    
    private bool TryGetExplicitUserAuthenticationMethods(bool main, string userName, out string? loopbackAuthMethod, out string? remoteAuthMethod)
    {
        return TryGetExplicitUserAuthenticationMethods(ReadFile(main), userName, out loopbackAuthMethod, out remoteAuthMethod);
    }

    /// <summary>
    /// Returns true if either lookup finds a row; each out value stays null when its row is
    /// missing, so true with one null is possible.
    /// </summary>
    internal static bool TryGetExplicitUserAuthenticationMethods(string[] content, string userName, out string? loopbackAuthMethod, out string? remoteAuthMethod)
    {
        loopbackAuthMethod = null;
        remoteAuthMethod = null;
        
        var found = false;

        var entries = GetEntries(content);

        // Loopback match is the first active non-replication row for database "all" on an IPv4
        // same-host address naming the user.
        var loopbackEntry = entries.FirstOrDefault(e =>
            ! e.IsEntireRowComment &&
            e.Database == "all" &&
            e.IsIPv4SameHostEntry &&
            ! e.ForReplication &&
            e.UserName.Equals(userName));

        if (loopbackEntry is not null)
        {
            found = true;
            loopbackAuthMethod = loopbackEntry.AuthenticationMethod.Name;
        }
        
        // The remote lookup filters on neither connection type nor replication, so the first
        // active samenet row for the user wins, whether it is hostssl or hostnossl.
        var remoteEntry = entries.FirstOrDefault(e =>
            ! e.IsEntireRowComment &&
            e.Database == "all" &&
            e.Address.Equals("samenet") &&
            e.UserName.Equals(userName));
        
        if (remoteEntry is not null)
        {
            found = true;
            remoteAuthMethod = remoteEntry.AuthenticationMethod.Name;
        }

        return found;
    }

    internal static string[]? GetChangesForSetUserAccess(string[] originalContent, string userName, bool includeReplication, PgAuthenticationMethod networkAccessMethod, PgAuthenticationMethod localAccessMethod)
    {
        // An empty foreign-entry array makes the foreign-network pass do nothing.
        return GetChangesForSetUserAccess(originalContent, userName, includeReplication, networkAccessMethod, localAccessMethod, []);
    }

    /// <summary>
    /// Returns null when nothing changed, otherwise the whole file re-rendered, including rows it
    /// did not touch. Each step inserts into the shared list, so later steps see rows added by
    /// earlier ones.
    /// </summary>
    internal static string[]? GetChangesForSetUserAccess(string[] originalContent, string userName, bool includeReplication, PgAuthenticationMethod networkAccessMethod, PgAuthenticationMethod localAccessMethod, HbaConfigurationEntry[] foreignNetworkEntries)
    {
        var entries = GetEntries(originalContent).ToList();

        var entriesModified = false;

        // Each same-host alias gets a hostnossl row using the local method.
        foreach (var sameHostAlias in SslEnabledHbaConfigurationEntry.SameHostAliases)
        {
            GetConnectionChangesForAddress(
                userName,
                sameHostAlias,
                PgConnectionType.HostNoSsl,
                includeReplication,
                localAccessMethod,
                entries,
                ref entriesModified);
        }

        var connectionTypes = new[] { PgConnectionType.HostWithSsl, PgConnectionType.HostNoSsl };
        // samenet is the pg_hba keyword for any address on a subnet the server is directly
        // attached to; FE80::/10 is the IPv6 link-local range. Each gets hostssl then hostnossl
        // handling with the network method.
        var remoteAddresses = new[] { "samenet", "FE80::/10" };

        foreach (var address in remoteAddresses)
        {
            foreach (var connectionType in connectionTypes)
            {
                GetConnectionChangesForAddress(
                    userName,
                    address,
                    connectionType,
                    includeReplication,
                    networkAccessMethod,
                    entries,
                    ref entriesModified);
            }
        }

        // Each foreign entry supplies its own address, database, replication flag and method, and
        // is added as both hostssl and hostnossl.
        foreach (var foreignNetworkEntry in foreignNetworkEntries)
        {
            foreach (var connectionType in connectionTypes)
            {
                GetConnectionChangesForRemoteAddress(
                    userName,
                    foreignNetworkEntry.Address,
                    connectionType,
                    foreignNetworkEntry.Database,
                    foreignNetworkEntry.ForReplication,
                    foreignNetworkEntry.PgAuthenticationMethod,
                    entries,
                    ref entriesModified);                
            }
        }

        // If after checking through access entries you haven't found a missing one or a needed change, don't do anything else and leave the file the way it was.
        if (! entriesModified)
        {
            return null;
        }

        // Rebuilds every row in list order, including comments, so inserted rows appear where they
        // were placed.
        var content = new List<string>();

        foreach (var entry in entries)
        {
            content.Add(entry.ToEntryText());
        }

        return content.ToArray();
    }


    /// <summary>
    /// Row matching uses ParsedSuccessfully, not IsEntireRowComment, so parseable commented-out
    /// rows count too. A new row copies its neighbour's commented state so it is active or inactive
    /// along with that neighbour.
    /// </summary>
    private static void GetConnectionChangesForAddress(string userName, string address,
        PgConnectionType connectionType,
        bool includeReplication,
        PgAuthenticationMethod accessMethod,
        List<SslEnabledHbaConfigurationEntry> entries,
        ref bool entriesModified)
    {
        var activeAddressEntries = entries.Where(e =>
            e.ParsedSuccessfully && 
            e.Database.Equals("all") && 
            e.Address.Equals(address) && 
            e.ConnectionType.Equals(connectionType));

        // Any non-replication row naming the user for this address and type means no change, even
        // if its method differs from accessMethod.
        if (activeAddressEntries.Any(e => e.UserName.Equals(userName) && ! e.ForReplication))
        {
            // No Change/addition needed.
        }
        else
        {
            // If more than one matching non-replication "all" row exists, SingleOrDefault throws
            // InvalidOperationException.
            var generalEntry = activeAddressEntries.SingleOrDefault(e => e.UserName.Equals("all") && ! e.ForReplication);
            // An "all" row that already uses the wanted method covers the user, so nothing is
            // added. For example, "hostnossl all all samenet scram-sha-256" with a scram-sha-256
            // request adds no row.
            if (generalEntry is null || generalEntry.AuthenticationMethod != accessMethod)
            {
                // Add new specific row above the general row
                var newEntry = new SslEnabledHbaConfigurationEntry(userName, address, true)
                {
                    ConnectionType = connectionType,
                    AuthenticationMethod = accessMethod
                };

                if (generalEntry is not null)
                {
                    if (generalEntry.IsEntireRowComment)
                    {
                        newEntry.CommentOut();
                    }
                
                    // Inserting at the general row's index puts the user's row above it;
                    // pg_hba.conf uses the first matching row, so the specific row takes effect
                    // first.
                    entries.Insert(entries.IndexOf(generalEntry), newEntry);
                }
                else
                {
                    // With no "all" row, the new row goes after the last non-replication row for
                    // the address; with none at all there is no place for it, so the method
                    // throws.
                    var lastEntryOfIpType = activeAddressEntries.LastOrDefault(e => ! e.ForReplication);
            
                    if (lastEntryOfIpType is null)
                    {
                        throw new NotSupportedException("Unable to place an entry into the pg_hba.conf file because there aren't any existing entries for the address.")
                        {
                            Data =
                            {
                                { "User", userName },
                                { "Address", address },
                                { "ConnectionType", connectionType }
                            }
                        };
                    }
                
                    if (lastEntryOfIpType.IsEntireRowComment)
                    {
                        newEntry.CommentOut();
                    }
            
                    // The +1 places the new row directly below that row.
                    entries.Insert(entries.IndexOf(lastEntryOfIpType) + 1, newEntry);
                }
            
                entriesModified = true;
            }
        }

        if (includeReplication)
        {
            // Evaluated lazily after any insert above, so it sees the current list.
            var replicationEntries = entries.Where(e =>
                e.ParsedSuccessfully && 
                e.Database.Equals("replication") && 
                e.Address.Equals(address) && 
                e.ConnectionType.Equals(connectionType));
        
            // A replication row for this user already exists, so the method returns; any change
            // made above is still reported through entriesModified.
            if (replicationEntries.Any(e => e.UserName.Equals(userName) && e.ForReplication))
            {
                return;
            }
        
            // Insert a replication row like the IPv* rows.
            var newEntry = new SslEnabledHbaConfigurationEntry(userName, address, true)
            {
                ConnectionType = connectionType,
                AuthenticationMethod = accessMethod,
                ForReplication = true
            };
        
            var lastReplicationEntry = replicationEntries.LastOrDefault(e => e.ForReplication);

            if (lastReplicationEntry is null)
            {
                throw new NotSupportedException("Unable to place an entry into the pg_hba.conf file because there aren't any replication entries for the address.")
                {
                    Data =
                    {
                        { "User", userName },
                        { "Address", address },
                        { "ConnectionType", connectionType }
                    }
                };
            }
            
            if (lastReplicationEntry.IsEntireRowComment)
            {
                newEntry.CommentOut();
            }
            
            // No +1 here: the new row takes the last replication row's index and sits directly
            // above it. With that row at index 20, the new row lands at 20 and the old one moves
            // to 21.
            entries.Insert(entries.IndexOf(lastReplicationEntry), newEntry);

            entriesModified = true;
        }
    }

    /// <summary>
    /// Matches only active rows with the same database, address, connection type and method; a row
    /// for the user or for "all" with that exact method means no change.
    /// </summary>
    private static void GetConnectionChangesForRemoteAddress(string userName, string address,
        PgConnectionType connectionType,
        string dbName,
        bool forReplication,
        PgAuthenticationMethod accessMethod,
        List<SslEnabledHbaConfigurationEntry> entries,
        ref bool entriesModified)
    {
        var activeAddressEntries = entries.Where(e =>
            !e.IsEntireRowComment && 
            e.Database.Equals(dbName) && 
            e.Address.Equals(address) && 
            e.ConnectionType.Equals(connectionType) && 
            e.AuthenticationMethod == accessMethod);

        if (activeAddressEntries.Any(e => e.UserName.Equals(userName)))
        {
            return;
        }

        if (activeAddressEntries.Any(e => e.UserName.Equals("all")))
        {
            return;
        }
        
        // Insert a new row of the lowest priority. Add it under the last independent, uncommented out row after the appropriate header comment.
        var newEntry = new SslEnabledHbaConfigurationEntry(userName, address, true)
        {
            ConnectionType = connectionType,
            AuthenticationMethod = accessMethod,
            ForReplication = forReplication
        };

        // Header rows that mark each section are matched by exact raw text, so a file whose header
        // line differs at all has no section for that connection type.
        const string sslHostComment = "#hostssl\tall\t\t[REPLACE]\t[REPLACE]\t\t[sspi or scram-sha-256]\t\tclientcert=verify-full";
        const string nonSslHostComment = "# Foreign network host connections - Unencrypted - The below entries should be converted to use SSL as soon as possible:";

        string? headerComment = null;

        if (connectionType == PgConnectionType.HostWithSsl)
        {
            headerComment = sslHostComment;
        }
        else if (connectionType == PgConnectionType.HostNoSsl)
        {
            headerComment = nonSslHostComment;
        }

        // Returns 0 when no place is found, which is why anything below 1 is rejected.
        var index = GetIndexOfLastEntryAfterHeaderComment(entries, headerComment, forReplication);

        // Index 0 means neither an active row nor a closing "#" line was found after the header,
        // so the method throws rather than insert at the top.
        if (index < 1)
        {
            throw new NotSupportedException("Unable to place an entry into the pg_hba.conf file because there aren't any existing entries for the connection type")
            {
                Data =
                {
                    { "User", userName },
                    { "Address", address },
                    { "ConnectionType", connectionType }
                }
            };
        }

        entries.Insert(index, newEntry); 
        entriesModified = true;        
    }

    /// <summary>
    /// A section runs from the row after the header up to the first row that is exactly "#".
    /// Example: header at 10, active rows at 11 and 12, "#" at 13; the last match is 12, so the
    /// result is 13, just below it.
    /// </summary>
    private static int GetIndexOfLastEntryAfterHeaderComment(List<SslEnabledHbaConfigurationEntry> entries, string? headerComment, bool forReplication)
    {
        var lastEntryForSection = entries
            .SkipWhile(e => e.RawRow != headerComment)
            .Skip(1)
            .TakeWhile(e => e.RawRow != "#")
            .Where(e => ! e.IsEntireRowComment && e.ForReplication == forReplication).LastOrDefault();

        if (lastEntryForSection is not null)
        {
            return entries.IndexOf(lastEntryForSection) + 1;
        }

        // If there's no uncommented active entry for this section, then place the new entry right after the comment.
        return entries.Select((entry, i) => new { Entry = entry, Index = i })
            .SkipWhile(o => o.Entry.RawRow != headerComment)
            .Skip(1)
            .Where(o => o.Entry.RawRow == "#")
            .Select(o => o.Index)
            .FirstOrDefault();
    }

    /// <summary>
    /// Both files are computed before either is written, so a failure while reading or upgrading
    /// the local file leaves the main file unchanged.
    /// </summary>
    public void UpgradeObsoletePgHbaBefore9_1_4()
    {
        var mainFileContents = File.ReadAllLines(_mainHbaConfigLocation);
        var mainFileChanges = UpgradeObsoletePgHbaEntries(mainFileContents);

        // Compares the rendered lines with the lines read, so a file is written only when its text
        // would differ.
        var didMainFileChange = !mainFileContents.SequenceEqual(mainFileChanges);
        
        var localFileContents = File.ReadAllLines(_localHbaConfigLocation);
        var localFileChanges = UpgradeObsoletePgHbaEntries(localFileContents);

        var didLocalFileChange = !localFileContents.SequenceEqual(localFileChanges);

        if (didMainFileChange)
        {
            File.WriteAllLines(_mainHbaConfigLocation, mainFileChanges);
        }

        if (didLocalFileChange)
        {
            File.WriteAllLines(_localHbaConfigLocation, localFileChanges);
        }
    }

    internal static IEnumerable<string> UpgradeObsoletePgHbaEntries(string[] content)
    {
        var entries = GetEntries(content);

        foreach (var entry in entries.Where(e =>
                     !e.IsEntireRowComment &&
                     e.ConnectionType == PgConnectionType.Host &&
                     (e.IsSameHostEntry || e.Address == "127.0.0.1/32")).ToArray())
        {
            entry.ConnectionType = PgConnectionType.HostNoSsl;
        }

        foreach (var entry in entries.Where(e => 
                     !e.IsEntireRowComment &&
                     e.Address == "127.0.0.1/32").ToArray())
        {
            entry.Address = "samehost";
        }

        var clientCertVerifyCAOptionText = "clientcert=verify-ca";
        // Removes only the first matching option string per row, since List.Remove drops one
        // occurrence.
        foreach (var entry in entries.Where(e => ! e.IsEntireRowComment && e.Options.Contains(clientCertVerifyCAOptionText)))
        {
            var existingOptions = new List<string>(entry.Options);
            existingOptions.Remove(clientCertVerifyCAOptionText);

            entry.Options = existingOptions.ToArray();
        }
         
         var clientCertVerifyFullOptionText = "clientcert=verify-full";
         foreach (var entry in entries.Where(e => ! e.IsEntireRowComment && e.Options.Contains(clientCertVerifyFullOptionText)))
         {
             var existingOptions = new List<string>(entry.Options);
             existingOptions.Remove(clientCertVerifyFullOptionText);

             entry.Options = existingOptions.ToArray();
         }
         
         var defaultUserNames = new[]
         {
             AccountManager.NRServicesUser,
             AccountManager.PostgreSQLServicesUser,
             "nradmin",
             "nrsupport",
             "nrdbadmin"
         };

         // Only rows for these user names still using md5 are changed; other users keep md5.
         foreach (var entry in entries.Where(e => ! e.IsEntireRowComment && defaultUserNames.Contains(e.UserName) && e.AuthenticationMethod == PgAuthenticationMethod.Md5))
         {
             entry.AuthenticationMethod = PgAuthenticationMethod.ScramSha256;
         }

         var builder = new List<string>();

         foreach (var entry in entries)
         {
             builder.Add(entry.ToEntryText());
         }
         
         return builder;
    }

    /// <summary>
    /// One entry per input line, comments and blanks included, in order, so list positions follow
    /// line positions when the list is written back.
    /// </summary>
    internal static SslEnabledHbaConfigurationEntry[] GetEntries(string[] content)
    {
        var entries = new List<SslEnabledHbaConfigurationEntry>();

        foreach (var line in content)
        {
            var entry = new SslEnabledHbaConfigurationEntry(line);
            entries.Add(entry);
        }

        return entries.ToArray();
    }

    /// <summary>
    /// Drops blank and whitespace-only lines; only the read-only checks use it, while the writers
    /// read files directly with all lines kept.
    /// </summary>
    private string[] ReadFile(bool main)
    {
        return File.ReadAllLines(main ? _mainHbaConfigLocation : _localHbaConfigLocation)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToArray();
    }

    private void WriteFile(bool main, string[] content)
    {
        File.WriteAllLines(main ? _mainHbaConfigLocation : _localHbaConfigLocation, content);
    }

    void IHbaConfigurationManager.AssertNoTrustAuthentication()
    {
        AssertNoTrustAuthentication();
    }

    /// <summary>
    /// Forwards to the exact-name check, so a user covered only by an "all" row is reported as not
    /// listed.
    /// </summary>
    bool IHbaConfigurationManager.IsUserListedInAccessFile(bool main, string userName)
    {
        return IsUserExplicitlyListedInAccessFile(main, userName);
    }

    void IHbaConfigurationManager.SetUserAccess(string userName, bool includeReplication, PgAuthenticationMethod accessMethod)
    {
        SetUserAccess(userName, includeReplication, accessMethod);
    }
    
    void IHbaConfigurationManager.SetUserAccess(string hbaFolder, string userName, bool includeReplication, PgAuthenticationMethod accessMethod)
    {
        SetUserAccess(hbaFolder, userName, includeReplication, accessMethod);
    }
    
    void IHbaConfigurationManager.SetUserAccess(string hbaFolder, string userName, bool includeReplication, PgAuthenticationMethod accessMethod, PgAuthenticationMethod loopBackAccessMethod)
    {
        SetUserAccess(hbaFolder, userName, includeReplication, accessMethod, loopBackAccessMethod);
    }

    /// <summary>
    /// The main flag picks which single file is searched; the other file is not read.
    /// </summary>
    bool IHbaConfigurationManager.TryGetUserAuthenticationMethods(bool main, string userName, out string? loopbackAuthMethod, out string? remoteAuthMethod)
    {
        return TryGetExplicitUserAuthenticationMethods(main, userName, out loopbackAuthMethod, out remoteAuthMethod);
    }
}
