using System;
using System.Collections.Generic;

namespace Meltavex.Security
{
    public interface IAuthenticationSessionInternal
    {
        /// <summary>
        /// Gets the currently active session if any. Returns null if no active session.
        /// </summary>
        AuthenticationSession GetActiveSession();
        /// <summary>
        /// This is the async twin, so it also returns null when no session is active.
        /// </summary>
        System.Threading.Tasks.Task<AuthenticationSession> GetActiveSessionAsync();

        /// <summary>
        /// Gets the active session with the specified authentication key if the key is valid.
        /// </summary>
        AuthenticationSession GetActiveSession(AuthenticationToken authenticationToken);
        System.Threading.Tasks.Task<AuthenticationSession> GetActiveSessionAsync(AuthenticationToken authenticationToken);

        /// <summary>
        /// Gets the active user's ID
        /// </summary>
        int GetActiveUsersID();

        /// <summary>
        /// Gets the active user's name
        /// </summary>
        string GetActiveUsersName();

        /// <summary>
        /// Gets the ID of the active session for the specified user ID
        /// </summary>
        Guid GetActiveSessionIDByUserID(int userID);
        System.Threading.Tasks.Task<Guid> GetActiveSessionIDByUserIDAsync(int userID);

        /// <summary>
        /// Adds the permission to the current session so that the permission request can be fulfilled by the session instead of
        /// the database.
        /// </summary>
        /// <param name="permission">Permission to add.</param>
        void AddPermission(string permission);
        /// <summary>
        /// Once a permission is added, later requests for it in this session are answered without
        /// the database. Adding one therefore grants it for the rest of the session.
        /// </summary>
        System.Threading.Tasks.Task AddPermissionAsync(string permission);


        /// <summary>
        /// Gets a list of session information for the specified user's active sessions, sorted from oldest to newest (first to last accessed).
        /// </summary>
        List<LimitedActiveSessionInfo> GetActiveSessionsForUser(int userID);

        /// <summary>
        /// Gets a session based on the provided key.
        /// </summary>
        AuthenticationSession GetSession(string key);
        System.Threading.Tasks.Task<AuthenticationSession> GetSessionAsync(string key);

        /// <summary>
        /// Gets a session based on the provided key.
        /// </summary>
        /// <param name="id">SessionID.</param>
        AuthenticationSession GetSessionByID(string id);
        /// <summary>
        /// Takes the session ID as a string, while GetActiveSessionIDByUserID returns a Guid.
        /// </summary>
        System.Threading.Tasks.Task<AuthenticationSession> GetSessionByIDAsync(string id);
    }
}
