using System;
using System.ServiceModel;
namespace Meltavex.Security
{
    /// <summary>
    /// Provides method to acquire and modify security settings.
    /// </summary>
    [ServiceContract]
    public interface ISecuritySettings
    {
        /// <summary>
        /// MinimumPasswordLength: Minimum number of characters in new passwords.
        /// </summary>
        [OperationContract]
        int GetMinimumPasswordLength();

        /// <summary>
        /// MaximumPasswordLength: Maximum number of characters in new passwords.
        /// </summary>
        [OperationContract]
        int GetMaximumPasswordLength();

        /// <summary>
        /// PasswordStrengthRegularExpression: Regular expression the password must match. Can be a blank string if not enforced.
        /// </summary>
        [OperationContract]
        string GetPasswordStrengthRegularExpression();

        /// <summary>
        /// PasswordRequirementsDescription: Description to show to users to tell them password restrictions, if appropriate. 
        /// </summary>
        [OperationContract]
        string GetPasswordRequirementsDescription();

		/// <summary>
		/// SiteCode:  Site Code we are running at
		/// </summary>
		[OperationContract]
		string GetSiteCode();

		/// <summary>
		/// AuthenticationSystemID - the authenticating system ID - Returns a unique identifier for the authenticating system.
		/// </summary>
		/// <remarks>
		/// Clients should store an associtaion between each user's optional data and the 
		/// ID returned here.  That way if the use logs in against a different 
		/// database, the optional data will get loaded from the server when they log in
		/// </remarks>
		[OperationContract]
		System.Guid GetAuthenticatingSystemID();

		/// <summary>
		/// Returns preauthorization information for the given user/machine name.
		/// </summary>
		/// <param name="userOrMachineName">Can be null if isMachine==true, then it will use the calling machine. If given as null when isMachine = false, will throw InvalidCredentialError</param>
		/// <param name="isMachine">Determines if the authorization is for a machine or user</param>
		[OperationContract]
		PreAuthorizationInfo GetPreAuthorizationInfo(string userOrMachineName, bool isMachine);

        /// <summary>
        /// Gets the current auto login state information.
        /// </summary>
        [OperationContract]
        AutoLoginStates GetAutoLoginState();

        /// <summary>
        /// Sets the current auto login state information.
        /// </summary>
        [OperationContract]
        void SetAutoLoginState(AutoLoginStates state);

        [OperationContract]
        bool GetApplyTenantFilter();

        [OperationContract]
        SSOClientConfig[] GetSSOConfigurations();

		/// <summary>
		/// Whether to apply tenant filter upon login
		/// </summary>
		bool ApplyTenantFilter { get; }
	}
}
