using Meltavex.Security;
using System.Security.Principal;

namespace Meltavex.Security
{
	/// <summary>
	/// A delegate for a callback to perform authentication
	/// </summary>
	public delegate AuthenticationToken AuthenticateDelegate(string computer, int port); 
	/// <summary>
	/// A delegate for a callback to perform authentication by ticket
	/// </summary>
	public delegate AuthenticationToken AuthenticateWithTicketDelegate(string computer, int port, System.Guid authenticationTicket); 
	/// <summary>
	/// A delegate for a callback to perform authentication
	/// </summary>
	public delegate AuthenticationToken AuthenticateWithWindowsDelegate(string computer, int port, WindowsIdentity identity); 
	/// <summary>
	/// A delegate for a callback to perform authentication
	/// </summary>
	public delegate AuthenticationToken AuthenticateWithMeltavexDelegate(string computer, int port, string user, string password); 
        /// <summary>
        /// A delegate for a callback to perform authentication, optionally reporting an expired password
        /// </summary>
        public delegate AuthenticationToken AuthenticateWithMeltavexDelegateExpiredPasswordOption(string computer, int port, string user, string password, bool errorOnExpiredPassword, out bool passwordIsExpired);

        /// <summary>
        /// Provides a delegate to authenticate using an encrypted guid and its salt.
        /// </summary>
        public delegate AuthenticationToken AuthenticateWithEncryptedGuidDelegate(string computer, int port, string encryptedGuid, string salt); 
}
