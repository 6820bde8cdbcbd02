/*
 * Resolves authentication sessions for callers by looking up the active-session record in the
 * security database and building an AuthenticationSession with user details. Every method that
 * returns an AuthenticationSession, whether it starts from the current security key, a token, a
 * key string or a session ID string, ends in one of the GetSession/GetSessionAsync overloads that
 * take a Guid and a proxy flag. The key-based overloads take the proxy flag from the key's
 * options, and they add diagnostic data to the SecurityException thrown when no record exists. A
 * static timestamp shared by both lookup paths limits the verbose "not found" log to one entry per
 * 30 minutes. Other members add a permission to the current session and list or find a user's
 * sessions. Once Manage is called, a background thread runs database session maintenance every 30
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Meltavex.HealthInformation.Data;
using Meltavex.Instrumentation;
using Meltavex.Security.Data.Internal;
using Meltavex.Security.Implementation;

namespace Meltavex.Security;

public class AuthenticationSessionProvider : IAuthenticationSessionInternal
{
    /// <summary>
    /// Shared instance that the permission methods also use to find the current session. It is a
    /// public field that is not readonly, so assigning another implementation changes what those
    /// calls resolve.
    /// </summary>
    public static IAuthenticationSessionInternal Current = new AuthenticationSessionProvider();
    /// <summary>
    /// Starts 31 minutes in the past so the first missing session after startup is logged: Now
    /// minus (Now minus 31 min) is 31 min, which passes the 30-minute check.
    /// </summary>
    static DateTime _LastSessionWarningTime = DateTime.Now - TimeSpan.FromMinutes(31);

    internal AuthenticationSessionProvider() { }

    /// <summary>
    /// Builds the key for the authenticating system from the current context, then goes through the
    /// key overload, which adds diagnostics on failure.
    /// </summary>
    AuthenticationSession IAuthenticationSessionInternal.GetActiveSession()
    {
        var key = SecurityKey.GetCurrent(SecuritySettingsProvider.Current.GetAuthenticatingSystemID());
        return GetSession(key);
    }

    private async Task<AuthenticationSession> GetActiveSessionAsync()
    {
        var key = SecurityKey.GetCurrent(SecuritySettingsProvider.Current.GetAuthenticatingSystemID());
        return await GetSessionAsync(key).ConfigureAwait(false);
    }

    async Task<AuthenticationSession> IAuthenticationSessionInternal.GetActiveSessionAsync()
    {
        return await GetActiveSessionAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The token's key string is turned into a SecurityKey, so the proxy flag comes from that key's
    /// options.
    /// </summary>
    AuthenticationSession IAuthenticationSessionInternal.GetActiveSession(AuthenticationToken authenticationToken)
    {
        return GetSession(new SecurityKey(authenticationToken.SecurityKey));
    }

    async Task<AuthenticationSession> IAuthenticationSessionInternal.GetActiveSessionAsync(AuthenticationToken authenticationToken)
    {
        return await GetSessionAsync(new SecurityKey(authenticationToken.SecurityKey)).ConfigureAwait(false);
    }

    AuthenticationSession IAuthenticationSessionInternal.GetSession(string key)
    {
        var securityKey = new SecurityKey(key);
        return GetSession(securityKey);
    }

    async Task<AuthenticationSession> IAuthenticationSessionInternal.GetSessionAsync(string key)
    {
        var securityKey = new SecurityKey(key);
        return await GetSessionAsync(securityKey).ConfigureAwait(false);
    }

    /// <summary>
    /// Looks up by raw session ID with the proxy flag always false. A malformed or null ID fails in
    /// the Guid constructor. Any exception, whether from parsing or lookup, is tagged with the
    /// requested ID and rethrown with its stack intact.
    /// </summary>
    AuthenticationSession IAuthenticationSessionInternal.GetSessionByID(string sessionID)
    {
        try
        {
            Guid newSessionID = new Guid(sessionID);
            return GetSession(newSessionID, false);
        }
        catch (Exception e)
        {
            e.Data.Add("Authentication", "Error getting session: " + sessionID);
            throw;
        }
    }

    async Task<AuthenticationSession> IAuthenticationSessionInternal.GetSessionByIDAsync(string sessionID)
    {
        return await GetSessionByIDAsync(sessionID).ConfigureAwait(false);
    }

    /// <summary>
    /// Async counterpart of GetSessionByID, with the same parsing, proxy flag and exception
    /// tagging.
    /// </summary>
    private async Task<AuthenticationSession> GetSessionByIDAsync(string sessionID)
    {
        try
        {
            Guid newSessionID = new Guid(sessionID);
            return await GetSessionAsync(newSessionID, false).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            e.Data.Add("Authentication", "Error getting session: " + sessionID);
            throw;
        }
    }

    /// <summary>
    /// Only SecurityException, meaning the session was not found, gets enriched. It receives the
    /// session ID, system ID, user name, options and the current stack trace, is logged as a
    /// warning and rethrown. Other exceptions, such as database errors, pass through unchanged.
    /// </summary>
    private async Task<AuthenticationSession> GetSessionAsync(SecurityKey key)
    {
        try
        {
            return await GetSessionAsync(key.SessionID, (key.Options & SecurityKey.SessionOptions.IsProxy) != 0);
        }
        catch (SecurityException e)
        {
            e.Data["SessionID"] = key.SessionID.ToString();
            e.Data["SystemId"] = SecuritySettingsProvider.Current.GetAuthenticatingSystemID().ToString();
            e.Data["UserName"] = key.UserName;
            e.Data["Options"] = key.Options.ToString();
            e.Data["StackTrace"] = Environment.StackTrace;
            Logging.Default.Warning("SessionInfo returned null.  Session was not found.", e);
            throw;
        }
    }

    /// <summary>
    /// Synchronous mirror of the async key overload, with identical enrichment and logging.
    /// </summary>
    private AuthenticationSession GetSession(SecurityKey key)
    {
        try
        {
            return GetSession(key.SessionID, (key.Options & SecurityKey.SessionOptions.IsProxy) != 0);
        }
        catch (SecurityException e)
        {
            e.Data["SessionID"] = key.SessionID.ToString();
            e.Data["SystemId"] = SecuritySettingsProvider.Current.GetAuthenticatingSystemID().ToString();
            e.Data["UserName"] = key.UserName;
            e.Data["Options"] = key.Options.ToString();
            e.Data["StackTrace"] = Environment.StackTrace;
            Logging.Default.Warning("SessionInfo returned null.  Session was not found.", e);
            throw;
        }
    }

    /// <summary>
    /// Core lookup. It reads the single row for the session ID, builds user information, and
    /// attaches the inactivity timeout.
    /// </summary>
    private AuthenticationSession GetSession(Guid sessionID, bool isProxy)
    {
        var systemId = SecuritySettingsProvider.Current.GetAuthenticatingSystemID();

        ActiveSessionInfo sessionInfo;

        using (var securityContext = new InternalSecurityContext())
        {
            // SingleOrDefault runs the query inside the using block, before the context is
            // disposed. It throws if more than one row has the same session ID.
            sessionInfo = securityContext.ActiveSessionInfo
                    .Where(a => a.SessionID == sessionID)
                    .SingleOrDefault()
                    .ToActiveSessionInfo();
        }

        if (sessionInfo == null)
        {
            // Throttle: with the last log at 10:00, a miss at 10:20 is not logged, while a miss at
            // 10:31 is logged and moves the timestamp to 10:31. The exception is thrown and caught
            // only so the log entry carries an exception object with a stack trace.
            if (DateTime.Now - _LastSessionWarningTime > TimeSpan.FromMinutes(30))
            {
                try { throw new Exception("Session was not found"); }
                catch (Exception e) { Logging.Default.Verbose("Expected session not found.", e); }
                finally { _LastSessionWarningTime = DateTime.Now; }
            }
            
            // Thrown on every miss, logged or not. The key-based callers catch this type to add
            // their diagnostics.
            throw new SecurityException("Only authenticated users can perform this operation.");
        }

        string sessionScope = null;
        string auditName = null;

        // Only limited-use sessions get a scope and an audit-as name looked up by their
        // LimitedUseID. For ordinary sessions both stay null.
        if (sessionInfo.IsLimitedUse)
        {
            sessionScope = sessionInfo.SessionScope;
            auditName = LimitedUseTokensDataProvider.Current.GetAuditAsName(sessionInfo.LimitedUseID);
        }

        // The product ID and name come from ProductDataProvider, not from the session row.
        var user = new AuthenticatedUserInformation(
            sessionInfo.UserID,
            sessionInfo.UserName,
            systemId,
            sessionInfo.IsSystem,
            ProductDataProvider.ProductID,
            ProductDataProvider.ProductName,
            isProxy,
            sessionInfo.IsLimitedUse,
            sessionScope,
            null,
            auditName);

        // Set after construction from a second lookup keyed by the session ID.
        user.InactivityTimeout = AuthenticationProvider.Current.GetInactivityTimeoutBySessionId(sessionInfo.SessionID);

        return new AuthenticationSession(sessionInfo.SessionID, sessionInfo.Expiration, user);
    }

    /// <summary>
    /// Async mirror of the synchronous core, with the same checks, the shared throttle timestamp
    /// and awaited lookups.
    /// </summary>
    private async Task<AuthenticationSession> GetSessionAsync(Guid sessionID, bool isProxy)
    {
        var systemId = SecuritySettingsProvider.Current.GetAuthenticatingSystemID();

        ActiveSessionInfo sessionInfo;

        using (var securityContext = new InternalSecurityContext())
        {
            sessionInfo = (await securityContext.ActiveSessionInfo
                .Where(a => a.SessionID == sessionID)
                .SingleOrDefaultAsync().ConfigureAwait(false))
                .ToActiveSessionInfo();
        }

        if (sessionInfo == null)
        {
            if (DateTime.Now - _LastSessionWarningTime > TimeSpan.FromMinutes(30))
            {
                try { throw new Exception("Session was not found"); }
                catch (Exception e) { Logging.Default.Verbose("Expected session not found.", e); }
                finally { _LastSessionWarningTime = DateTime.Now; }
            }       

            throw new SecurityException("Only authenticated users can perform this operation.");
        }

        string sessionScope = null;
        string auditName = null;

        if (sessionInfo.IsLimitedUse)
        {
            sessionScope = sessionInfo.SessionScope;
            auditName = await LimitedUseTokensDataProvider.Current.GetAuditAsNameAsync(sessionInfo.LimitedUseID).ConfigureAwait(false);
        }

        var user = new AuthenticatedUserInformation(
            sessionInfo.UserID,
            sessionInfo.UserName,
            systemId,
            sessionInfo.IsSystem,
            ProductDataProvider.ProductID,
            ProductDataProvider.ProductName,
            isProxy,
            sessionInfo.IsLimitedUse,
            sessionScope,
            null,
            auditName);

        user.InactivityTimeout = await AuthenticationProvider.Current.GetInactivityTimeoutBySessionIdAsync(sessionInfo.SessionID).ConfigureAwait(false);
        return new AuthenticationSession(sessionInfo.SessionID, sessionInfo.Expiration, user);
    }

    /// <summary>
    /// Read directly from the current key, without querying the session table, so it does not
    /// confirm that the session still exists.
    /// </summary>
    int IAuthenticationSessionInternal.GetActiveUsersID()
    {
        return SecurityKey.GetCurrent(SecuritySettingsProvider.Current.GetAuthenticatingSystemID()).UserID;
    }

    string IAuthenticationSessionInternal.GetActiveUsersName()
    {
        return SecurityKey.GetCurrent(SecuritySettingsProvider.Current.GetAuthenticatingSystemID()).UserName;
    }

    /// <summary>
    /// Resolves the current session first, so a missing session throws SecurityException before any
    /// insert. It then blocks on the async insert; GetAwaiter().GetResult() rethrows the original
    /// exception rather than an AggregateException.
    /// </summary>
    void IAuthenticationSessionInternal.AddPermission(string permission)
    {
        using (var securityContext = new InternalSecurityContext())
        {
            securityContext.ActiveSessionPermissionsInsertAsync(Current.GetActiveSession().SessionID, permission).GetAwaiter().GetResult();
        }
    }

    async Task IAuthenticationSessionInternal.AddPermissionAsync(string permission)
    {
        await AddPermissionAsync(permission).ConfigureAwait(false);
    }

    /// <summary>
    /// Same order as the synchronous version: resolve the session through the shared instance, then
    /// insert the permission for its ID.
    /// </summary>
    private async Task AddPermissionAsync(string permission)
    {
        using (var securityContext = new InternalSecurityContext())
        {
            var session = await AuthenticationSessionProvider.Current.GetActiveSessionAsync().ConfigureAwait(false);
            await securityContext.ActiveSessionPermissionsInsertAsync(session.SessionID, permission).ConfigureAwait(false);
        }
    }
    
    /// <summary>
    /// Returns every session row for the user, in any product and including expired ones, unlike
    /// GetActiveSessionIDByUserID. The list is empty when the user has none.
    /// </summary>
    List<LimitedActiveSessionInfo> IAuthenticationSessionInternal.GetActiveSessionsForUser(int userID)
    {
        Logging.Default.Verbose("Getting active sessions info for user.", userID);

        List<LimitedActiveSessionInfo> limitedActiveSesions;

        using (var securityContext = new InternalSecurityContext())
        {
            limitedActiveSesions = securityContext.ActiveSessions.Where(a => a.UserID == userID).Select(a => a.ToLimitedActiveSessionInfo()).ToList();
        }

        return limitedActiveSesions;
    }

    /// <summary>
    /// Finds an unexpired session for the user in the current product, comparing ExpirationUtc with
    /// DateTime.UtcNow. It returns Guid.Empty when none matches. With several matches, this query
    /// imposes no order on which one is returned.
    /// </summary>
    Guid IAuthenticationSessionInternal.GetActiveSessionIDByUserID(int userID)
    {
        using (var securityContext = new InternalSecurityContext())
        {
            return securityContext.ActiveSessions.Where(session =>
                session.UserID == userID
                && session.ProductID == ProductDataProvider.ProductID
                && session.ExpirationUtc > DateTime.UtcNow)
                .Select(session => session.SessionID)
                .FirstOrDefault();
        }
    }

    async Task<Guid> IAuthenticationSessionInternal.GetActiveSessionIDByUserIDAsync(int userID)
    {
        return await GetActiveSessionIDByUserIDAsync(userID).ConfigureAwait(false);
    }

    /// <summary>
    /// Async counterpart of the method above, with the same filters and the same Guid.Empty result
    /// when nothing matches.
    /// </summary>
    private async Task<Guid> GetActiveSessionIDByUserIDAsync(int userID)
    {
        using (var securityContext = new InternalSecurityContext())
        {
            return await securityContext.ActiveSessions.Where(session =>
                session.UserID == userID
                && session.ProductID == ProductDataProvider.ProductID
                && session.ExpirationUtc > DateTime.UtcNow)
                .Select(session => session.SessionID)
                .FirstOrDefaultAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Null until Manage starts the maintenance thread; Manage uses it to tell whether the thread
    /// is already running.
    /// </summary>
    private static Thread _ExpiredEntryRemovalThread;
    /// <summary>
    /// The pause comes after each run finishes, so runs start every 30 seconds plus the time
    /// maintenance takes.
    /// </summary>
    private static readonly TimeSpan _EntryDeletionInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Once the thread exists, later calls return early. It is a background thread, so it does not
    /// keep the process alive at shutdown.
    /// </summary>
    public static void Manage()
    {
        if (_ExpiredEntryRemovalThread != null)
            return;

        _ExpiredEntryRemovalThread = new Thread(CleanupExpiredSessions) { IsBackground = true, Name = "Cleanup Expired Sessions" };
        _ExpiredEntryRemovalThread.Start();
    }

    /// <summary>
    /// The loop never exits. Each pass opens a new context and blocks on maintenance. A failure is
    /// logged as a warning, and the next attempt comes after the same 30-second pause, so a
    /// database that stays unavailable is retried indefinitely.
    /// </summary>
    private static void CleanupExpiredSessions()
    {
        while (true)
        {
            try
            {
                using (var securityContext = new InternalSecurityContext())
                {
                    securityContext.ActiveSessionsPerformMaintenanceAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                Logging.Default.Warning("Error running maintenance on authentication sessions. Will retry.", e);
            }

            Thread.Sleep(_EntryDeletionInterval);
        }
    }
}
