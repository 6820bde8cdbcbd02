namespace Meltavex.Security
{
    public interface IAuthorizationInternal : IAuthorization
    {
        /// <summary>
        /// Call before beginning an action that requires special privileges and vendor
        /// level access.
        /// </summary>
        void AuthorizeVendor();
        /// <summary>
        /// This is the async twin of AuthorizeVendor.
        /// </summary>
        System.Threading.Tasks.Task AuthorizeVendorAsync();

        /// <summary>
        /// Let's the system know we are about to do an operation from a remote client using the specified
        /// session id. The SessionID takes the place of all the effort (e.x. read-securitytoken, authorization header, cookies)
        /// associated with determining the authenticated session for a request. This is done only once, and subsequent calls will 
        /// only use the id for the remaining life of the thread.
        /// </summary>
        void Authorize(string sessionID);
        /// <summary>
        /// The summary binds the session ID to the thread, but after an await the continuation can
        /// resume on a different thread.
        /// </summary>
        System.Threading.Tasks.Task AuthorizeAsync(string sessionID);
    }
}
