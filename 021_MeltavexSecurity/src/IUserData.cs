using System;
using Meltavex.Security;

using System.ServiceModel;
using System.Threading.Tasks;

namespace Meltavex.Security
{
    /// <summary>
    /// Provides methods to manage user data in addition to Medical Group Membership methods.
    /// </summary>
    [ServiceContract]
    public interface IUserData : IUserMedicalGroups, IUserRoles, IUserProducts, IUserProfiles, IUserAliases
    {
        /// <summary>
        /// Retrieves the ID of the user with the given username (case-insensitive).
        /// </summary>
		[OperationContract]
        int? GetUserID(string userName);

        /// <summary>
        /// Retrieves the ID of the user with the given username/Domain (case-insensitive).
        /// </summary>
		[OperationContract(Name = "GetUserIDByUserNameDomain")]
        int? GetUserID(string userName, string domain);

        /// <summary>
        /// Retrieves the user with the given user name and domain name (for AD users), or FullName, or Username (null if not found).
        /// </summary>
        /// <param name="fullUserName">Full UserName usually in the form DOMAIN\UserName</param>
        /// <param name="userName">UserName</param>
        /// <param name="domain">Domain name</param>
        [OperationContract]
        UserInfo GetUser(string fullUserName, string userName, string domain);

        [OperationContract]
        Task<UserInfo> GetUserAsync(string fullUserName, string userName, string domain);

        /// <summary>
        /// Retrieves information about all users in the configuration database. 
        /// WARNING: Can enumerate users not in the given product. Use GetAllUsersAndAuthorization for products.
        /// </summary>
        /// <param name="includeUsersNotAuthorizedForThisProduct">
        /// Setting to true allows the result set to include users who are not authorized for the product currently associated with this connection.  If invalid credentials are given no exceptions will be thrown, but the list of users will be empty.
        ///
        /// Setting to false limits the result set to those users currently authorized for the given product.  If invalid credentials are given an exception will be thrown.
        /// </param>
        [OperationContract]
        UserInfo[] GetAllUsers(bool includeUsersNotAuthorizedForThisProduct);

        /// <summary>
        /// Retrieves all users but calls out whether a user is authorized for the current product.
        /// </summary>
        [OperationContract]
        AuthorizeUserInfo[] GetAllUsersAndAuthorization();

        [OperationContract]
        AuthorizeUserInfo[] GetAllUsersAndAuthorizationUnrestricted();

        /// <summary>
        /// Retrieves detailed user information for the users associated with this product.
        /// </summary>
        [OperationContract]
        UserDetailInfo[] GetProductUsersDetails();

        /// <summary>
        /// Retrieves a subset of users based on a filter. Useful for searches and enumeration.
        /// </summary>
        /// <param name="filter">Supplies the filter info.</param>
        [OperationContract]
        UserInfo[] GetUsers(UserFilter filter);

        /// <summary>
        /// Retrieves a subset of users based on a name search. Useful when converting a lastname, firstname search string into its individual components.
        /// </summary>
        /// <param name="lastName">The last name of the user</param>
        /// <param name="firstName">The first name of the user</param>
        /// <param name="strictNameMatching">A strict search will only find names where both the first and lastname match. Setting to false will search for matching first names OR lastnames when a search comes back on an empty set.</param>
        [OperationContract]
        UserInfo[] GetUsersByName(string firstName, string lastName, bool strictNameMatching);

        /// <summary>
        /// Retrieves all user information for users associated with software module that do not have 
        /// a regular human associated with them (i.e. HL7Provider, SNACK).  This list is needed to
        /// insure that accidental modification or deletion to a standard system account does not occur,
        /// or that a standard account is not deleted.
        /// </summary>
        [OperationContract]
        UserInfo[] GetSystemAccounts();

        /// <summary>
        /// Retrieves information about a specific user, using their userID.
        /// </summary>
        /// <param name="userID">user ID to find</param>
		[OperationContract(Name = "GetUserByUserID")]
        UserInfo GetUser(int userID);

        [OperationContract(Name = "GetUserByUserIDAsync")]
        Task<UserInfo> GetUserAsync(int userID);

        /// <summary>
        /// Modifies information about an existing user in the user database.
        /// If a security ID is found for the given username/password, it is used.
        /// </summary>
        /// <param name="userData">UserInfo data structure. </param>
		[OperationContract]
        UserInfo SaveUser(UserInfo userData);

        [OperationContract]
        Task<UserInfo> SaveUserAsync(UserInfo userData);

        /// <summary>
        /// Saves a user's information into user database.
        /// </summary>
        /// <param name="userID">userID to save</param>
        /// <param name="userName">unique user name</param>
		[OperationContract(Name = "SaveUserByUserIDUserNameFirstNameLastNameHomePhoneWorkPhoneDomainEmailUseADAuthentication")]
        UserInfo SaveUser(int userID,
                            string userName,
                            string firstName,
                            string lastName,
                            string homePhone,
                            string workPhone,
                            string domain,
                            string email,
                            bool useADAuthentication);

        /// <summary>
        /// Adds a new user to user database.
        /// </summary>
        /// <param name="userName">unique user name</param>
        /// <param name="firstName">user's first name</param>
        /// <param name="lastName">user's last name</param>
        /// <param name="homePhone">user's home phone</param>
        /// <param name="workPhone">user's work phone</param>
        /// <param name="email">user's email address</param>
		[OperationContract]
        UserInfo CreateUser(string userName
                        , string firstName
                        , string lastName
                        , string homePhone
                        , string workPhone
                        , string domain
                        , string email
                        , bool useADAuthentication);

        /// <summary>
        /// Creates a new user using the passed in SID.
        /// </summary>
        /// <param name="accountName">Null Terminated Unicode String that represents the name of the user account (i.e. first.last).</param>
        /// <param name="firstName">Null Terminated Unicode String</param>
        /// <param name="lastName">Null Terminated Unicode String</param>
        /// <param name="homePhone">Null Terminated Unicode String</param> 
        /// <param name="workPhone">Null Terminated Unicode String</param>
        /// <param name="SID">a byte array (of security identifier structure) used to identify the user.</param>
        /// <param name="email">Null Terminated Unicode String</param>
		[OperationContract(Name = "CreateUserByAccountNameFirstNameLastNameHomePhoneWorkPhoneSIDEmail")]
        UserInfo CreateUser(string accountName
                        , string firstName
                        , string lastName
                        , string homePhone
                        , string workPhone
                        , byte[] SID
                        , string email);

        /// <summary>
        /// Creates a new user using the passed in SID and returns the new SID to the caller (useful for creating an impersonatable user).
        /// </summary>
        /// <param name="accountName">Null Terminated Unicode String that represents the name of the user account (i.e. first.last).</param>
        /// <param name="firstName">Null Terminated Unicode String</param>
        /// <param name="lastName">Null Terminated Unicode String</param>
        /// <param name="homePhone">Null Terminated Unicode String</param> 
        /// <param name="workPhone">Null Terminated Unicode String</param>
        /// <param name="SID">a byte array (of security identifier structure used to identify the user.  The SID for the newly created user is returned in this parameter</param>
        /// <param name="email"></param>
        /// <returns></returns>
		[OperationContract(Name = "CreateUserByAccountNameFirstNameLastNameHomePhoneWorkPhoneOutSIDEmail")]
        UserInfo CreateUser(string accountName
            ,string firstName
            ,string lastName
            ,string homePhone
            ,string workPhone
            ,out byte[] SID
            ,string email);


        /// <summary>
        /// Creates a modality user and assigns a password.
        /// </summary>
        /// <param name="machineName"></param>
        /// <param name="allowAutoLogin"></param>
        /// <returns></returns>
        [OperationContract] UserInfo CreateSystemAccount(string machineName, bool allowAutoLogin);

        /// <summary>
        /// Creates a (Server Installed) system account idenfied 
        /// by the given machine SID.
        /// </summary>
        /// <remarks>
        /// Unlike normal users, system users cannot login via any 
        /// interface other than the SSO service used in Novamine.
        /// </remarks>
        /// <param name="machineName">the name of the machine to use as user name</param>
        /// <param name="machineSID">SID of the machine to boot, or NULL to disable</param>
        /// <param name="allowAutoLogin">sets the boot auto-login privilege flags</param>
        /// <param name="accountIsLocked">if the account is locked</param>
        /// <returns>the user's info</returns>
        [OperationContract(Name = "CreateSystemAccountByMachineNameMachineSIDAllowAutoLoginAccountIsLocked")] UserInfo CreateSystemAccount(
            string machineName, byte[] machineSID, 
            bool allowAutoLogin, bool accountIsLocked);

        /// <summary>
        /// Saves a (server) system account.
        /// </summary>
        /// <param name="machineID">ID of the machine to acquire boot settings for</param>
        [OperationContract] UserInfo SaveSystemAccount(
            int machineID, bool allowAutoLogin, bool accountIsLocked);

        /// <summary>
        /// Sets a new password for the specified user ID.
        /// </summary>
        /// <param name="userID">ID of user to change</param>
        /// <param name="newPassword">the new password for the user</param>
        [OperationContract] void UpdatePassword(int userID, string newPassword);

        /// <summary>
        /// Sets a new password for the specified user ID.
        /// </summary>
        /// <param name="userID">ID of user to change</param>
        /// <param name="oldPassword">Old password for the user</param>
        /// <param name="newPassword">New password for the user</param>
        [OperationContract(Name = "UpdatePasswordByUserIDOldPasswordNewPassword")] void UpdatePassword(int userID, string oldPassword, string newPassword);

        /// <summary>
        /// Sets the SID of the given user.
        /// </summary>
        /// <param name="userID">the ID of the user to change.</param>
        [OperationContract] 
        void SetSecurityID(int userID, byte[] SID);

        
        /// <summary>
		/// Validates a new password for the specified user ID, checking again the security settings.
		/// </summary>
        /// <param name="userID">ID of user to change</param>
        /// <param name="newPassword">the new password for the user</param>
        [OperationContract]
        void ValidatePassword(int userID, string newPassword);

		
        /// <summary>
        /// Deletes the specified user from the database.
        /// </summary>
        /// <param name="userID">ID of the user to delete.</param>
        /// <param name="ProductID">Product from which user access is to be deleted.</param>
		[OperationContract]
        void DeleteUser(int userID, int ProductID);

        /// <summary>
        /// Locks the specified user.
        /// </summary>
        /// <param name="userID">ID of the user to lock.</param>
		[OperationContract]
        void LockUser(int userID, bool locked);

        /// <summary>
        /// Checks to see whether or not the user currently is locked down.
        /// </summary>
		[OperationContract]
        bool IsUserLocked(int userID);

        [OperationContract]
        Task<bool> IsUserLockedAsync(int userID);

        /// <summary>
        /// Flags a user such that the next time they log in, they will be required to
        /// update their password.
        /// </summary>
        [OperationContract]
        void RequirePasswordChange(int userID, bool changeRequired);

        /// <summary>
        /// Get all the 'enabled' local users belonging to the specified role group.
        /// </summary>
        /// <remarks>Users are determined to be in the role-group by comparing their roles with the specified 
        /// role-group pattern.</remarks>
        [OperationContract]
        UserInfo[] GetUsersByRoleGroup(string roleGroup);




     }


    /// <summary>
    /// Provides server methods to manipulate user membership in medical groups.
    /// </summary>
    /// <summary>
    /// Queries that combine users with their roles.
    /// </summary>
    [ServiceContract]
    public interface IUserCombined
    {
        [OperationContract]
        UserInfo[] GetAllUsersByRole(int roleId, bool includeUsersNotAuthorizedForThisProduct);
    }

    [ServiceContract]
    public interface IUserMedicalGroups
    {
        /// <summary>
        /// Gets all the information about all the medical groups a specified user is currently assigned.
        /// </summary>
        /// <param name="userID">ID of user to get medical group information for.</param>
		[OperationContract]
        MedicalGroupInfo[] GetMedicalGroups(int userID);
    }

    /// <summary>
    /// Provides methods to administrate user to product mappings.
    ///</summary>
    [ServiceContract]
    public interface IUserProducts
    {
        /// <summary>
        /// Retrieves product info for all the products a user can access. DO NOT USE!
        /// Instead, CALL GetProducts() for the current user.
        /// </summary>
        /// <param name="userID">ID of a user to retrieve information about.</param>
		[OperationContract]
        ProductInfo[] GetProducts(int userID);

		/// <summary>
		/// Authorizes a user to have access to this server's product
		/// Do not use - use GetProducts() instead.
		/// </summary>
		/// <param name="userID">ID of the user you would like to (de)authorize.</param>
		/// <param name="userIsAuthorized">If true, authorizes the user, otherwise de-authorizes (removes authorization from user).</param>
		[OperationContract]
        void AuthorizeUser(int userID, bool userIsAuthorized);

        [OperationContract]
        Task AuthorizeUserAsync(int userID, bool userIsAuthorized);

        /// <summary>
        /// Authorizes a user to have access to a different product on another server
        /// </summary>
        /// <remarks>Use for limited data, to allow IDSource to update CDI.  Not for full security-use, the parameter is not validated, use at your own risk!</remarks>
        [OperationContract(Name = "AuthorizeUserByUserIDUserIsAuthorizedProductID")]
        void AuthorizeUser(int userID, bool userIsAuthorized, int productID);

        [OperationContract(Name = "AuthorizeUserByUserIDUserIsAuthorizedProductIDAsync")]
        Task AuthorizeUserAsync(int userID, bool userIsAuthorized, int productID);

		/// <summary>
		/// Determine whether or not a specified user is authorized to access this server's product.
		/// This call requires no login.
		/// </summary>
		/// <param name="userID">ID of user to check for product authorization.</param>
		[OperationContract]
        bool IsUserAuthorized(int userID);

        [OperationContract]
        Task<bool> IsUserAuthorizedAsync(int userID);

		/// <summary>
		/// Determine whether or not a specified user is authorized to access a different
		/// product on this server.
		/// Returns false if the user doesn't exist, product name doesn't exist, or user 
		/// is not authorized for the product.
		/// </summary>
		/// <param name="userID">ID of user to check for product authorization.</param>
        /// <param name="productName">The name of the product to check (i.e. MediTrak, RISTrak, PACSFlight, NovaGuide)</param>
		[OperationContract(Name = "IsUserAuthorizedByUserIDProductName")]
        bool IsUserAuthorized(int userID, string productName);

        [OperationContract(Name = "IsUserAuthorizedByUserIDProductNameAsync")]
        Task<bool> IsUserAuthorizedAsync(int userID, string productName);

        /// <summary>
        /// Returns the acceptance of license agreement mode for this current user
        /// and product.  If false, license agreement is not required at login, if
        /// true, and all requirements are met, the license agreement will be displayed
        /// upon login.
        /// </summary>
        [OperationContract]
        bool GetLicenseAgreementAcceptance();

        /// <summary>
        /// Returns the acceptance of license agreement mode for this user and product.
        /// </summary>
        /// <param name="userID">the ID of the user to check on</param>
        [OperationContract(Name = "GetLicenseAgreementAcceptanceByUserID")]
        bool GetLicenseAgreementAcceptance(int userID);

        /// <summary>
        /// Sets the acceptance of license agreement mode for this current user and product
        /// </summary>
        /// <param name="accepted">whether to require acceptance</param>
        [OperationContract]
        void SetLicenseAgreementAcceptance(bool accepted);

        /// <summary>
        /// Sets the acceptance of license agreement mode.
        /// </summary>
        /// <param name="userID">the ID of the user to check on</param>
        /// <param name="accepted">whether to require acceptance</param>
        [OperationContract(Name = "SetLicenseAgreementAcceptanceByUserIDAccepted")]
        void SetLicenseAgreementAcceptance(int userID, bool accepted);
    }

    /// <summary>
    /// Methods to manage user profiles for role priveledges.
    /// </summary>
    [ServiceContract]
    public interface IUserProfiles
    {
        /// <summary>
        /// Returns the given profile property given userID and property name.
        /// </summary>
        /// <param name="userID">the user to retrieve the profile for.</param>
        /// <param name="includeDefaults">True to include default value for the specified user profile.</param>
        /// <param name="optionalDefaultKey">optional additional key for default profile</param>
        [OperationContract]
        ProfileInfo GetProfile(int userID, string propertyName, bool includeDefaults, string optionalDefaultKey);

        /// <summary>
        /// Returns the given profile property given userID and property name.
        /// </summary>
        /// <param name="userID">the user to retrieve the profile for.</param>
        /// <param name="includeDefaults">True to include default value for the specified user profile.</param>
        [OperationContract(Name = "GetProfileByUserIDPropertyNameIncludeDefaults")]
        ProfileInfo GetProfile(int userID, string propertyName, bool includeDefaults);

        /// <summary>
        /// Returns the given profile property given userID and property name without default values.
        /// </summary>
        /// <param name="userID">the user to retrieve the profile for.</param>
        [OperationContract(Name = "GetProfileByUserIDPropertyName")]
        ProfileInfo GetProfile(int userID, string propertyName);

        /// <summary>
        /// Retrieves the user profile for the specified user.
        /// </summary>
        /// <param name="userID">the user to retrieve profile for.</param>
        /// <param name="includeDefaults">True to include default value for the specified user profile.</param>
        [OperationContract]
        ProfileInfo[] GetProfiles(int userID, bool includeDefaults, string optionalDefaultKey);

        /// <summary>
        /// Retrieves the user profile for the specified user.
        /// </summary>
        /// <param name="userID">the user to retrieve profile for.</param>
        /// <param name="includeDefaults">True to include default value for the specified user profile.</param>
        [OperationContract(Name = "GetProfilesByUserIDIncludeDefaults")]
        ProfileInfo[] GetProfiles(int userID, bool includeDefaults);

        /// <summary>
        /// Returns the user profiles for the given userID without default values.
        /// </summary>
        /// <param name="userID">the user to retrieve the profile for.</param>
        [OperationContract(Name = "GetProfilesByUserID")]
        ProfileInfo[] GetProfiles(int userID);

        /// <summary>
        /// Retrieves the user profiles for the specified user.
        /// </summary>
        /// <param name="userID">the user to retrieve profile for.</param>
        [OperationContract]
        ProfileInfo[] GetProfilesByNames(int userID, string[] propertyNames);

		/// <summary>
		/// Selectively retrieves the user profile settings stored in the archive for the specified user.
		/// Note: these settings were most likely NOT originally stored as compressed data, but we pass back compressed in this call
		/// </summary>
		/// <param name="userID">the user to retrieve profile for.</param>
		/// <param name="archiveDate">archive date specification</param>
		[OperationContract]
		ProfileInfo[] GetProfilesFromArchive(int userID, DateTime archiveDate);

		/// <summary>
		/// Throughput the last changed time of user profile for the user.
		/// </summary>
		/// <remarks>The reason to need this can be executed by a user who is logging in before the server actually stored any profile.
		/// This function is used to send back the last changed time of the user profile from server, to client.
		/// By this, client can check the profile with the timestamp of last changed user profile to determine which one is newer. Eventually client
		/// can use the correct value of the profile to override the current one.
		/// Refer to PatientBrowser CSR ITS report 10262's fix on client side. </remarks>
		/// <param name="userID">the user to retrieve profile for.</param>
		[OperationContract]
		DateTime GetProfileDateTime(int userID);

		/// <summary>
		/// Retrieves an array of archive dates for the specified user.
		/// </summary>
		/// <param name="userID">the user to retrieve profile archive dates for.</param>
		[OperationContract]
		DateTime[] GetProfilesArchiveDates(int userID);

		/// <summary>
        /// Retrieves the user profile for the specified user and includes defaults.
        /// </summary>
        /// <param name="userID">the user to retrieve profile for.</param>
        /// <param name="includeDefaults">True to include default value for the specified user profile.</param>
        /// <param name="optionalDefaultKey">optional additional key for default profile</param>
        [OperationContract]
        ProfileInfo[] GetProfilesAsAdmin(int userID, bool includeDefaults, string optionalDefaultKey);

        /// <summary>
        /// Retrieves the user profile for the specified user and includes defaults.
        /// </summary>
        /// <param name="userID">the user to retrieve profile for.</param>
        /// <param name="includeDefaults">True to include default value for the specified user profile.</param>
        [OperationContract(Name = "GetProfilesAsAdminByUserIDIncludeDefaults")]
        ProfileInfo[] GetProfilesAsAdmin(int userID, bool includeDefaults);

        /// <summary>
        /// Retrieves the user profile for the specified user and does not include defaults.
        /// </summary>
        /// <param name="userID">the user to retrieve profile for.</param>
        [OperationContract(Name = "GetProfilesAsAdminByUserID")]
        ProfileInfo[] GetProfilesAsAdmin(int userID);

        /// <summary>
        /// Retrieves the default profile for the specified property.
        /// </summary>
        /// <param name="optionalDefaultKey">optional additional key for default profile</param>
        [OperationContract]
        ProfileInfo GetDefaultProfile(string propertyName, string optionalDefaultKey);

        /// <summary>
        /// Retrieves the default profile for the specified property.
        /// </summary>
        [OperationContract(Name = "GetDefaultProfileByPropertyName")]
        ProfileInfo GetDefaultProfile(string propertyName);

        /// <summary>
        /// Retrieves all default user profile settings.
        /// </summary>
        [OperationContract]
        ProfileInfo[] GetDefaultProfiles(string optionalDefaultKey);

        /// <summary>
        /// Retrieves all default user profile settings.
        /// </summary>
        [OperationContract(Name = "GetDefaultProfilesDefault")]
        ProfileInfo[] GetDefaultProfiles();

        /// <summary>
        /// Stores a user profile setting.
        /// </summary>
        /// <param name="userID">the user to store profile for.</param>
        /// <param name="propertyName">the profile to modify</param>
        /// <param name="value">the new value for the profile</param>
        [OperationContract]
        void SetProfile(int userID, string propertyName, string value);

        /// <summary>
        /// Stores a user profile setting (in compressed format)
        /// </summary>
        /// <param name="userID">the user to store profile for.</param>
        /// <param name="propertyName">the profile to modify</param>
        /// <param name="value">the new value for the profile</param>
        [OperationContract]
        void SetProfileCompressed(int userID, string propertyName, byte[] value);

        /// <summary>
        /// Stores a set of user profile settings
        /// </summary>
        /// <param name="profiles">user profile setting</param>
        [OperationContract]
        void SetProfiles(ProfileInfo [] profiles);

		/// <summary>
		/// Stores a user profile setting (in compressed format) into the ProfileArchive table,
		/// only if an archive isn't already stored for the given user with the same timestamp
		/// </summary>
		/// <param name="userID">the user to store profile for.</param>
		/// <param name="propertyName">the profile to modify</param>
		/// <param name="value">the new value for the profile</param>
		[OperationContract]
		void SetProfileArchive(int userID, string propertyName, byte[] value);
        
        /// <summary>
        /// Deletes a user profile setting.
        /// </summary>
        /// <param name="userID">the user to store profile for.</param>
        /// <param name="propertyName">the profile to delete</param>
        [OperationContract]
        void DeleteProfile(int userID, string propertyName);

        /// <summary>
        /// Sets the specified default profile to the given value.
        /// </summary>
        /// <param name="value">the new value for the profile</param>
        /// <param name="optionalDefaultKey">optional additional key for default profile</param>
        [OperationContract]
        void SetDefaultProfile(string propertyName, string value, string optionalDefaultKey);

        /// <summary>
        /// Sets the specified default profile to the given value.
        /// </summary>
        /// <param name="value">the new value for the profile</param>
        [OperationContract(Name = "SetDefaultProfileByPropertyNameValue")]
        void SetDefaultProfile(string propertyName, string value);


        /// <summary>
        /// Deletes the specified default profile.
        /// </summary>
        /// <param name="optionalDefaultKey">optional additional key for default profile</param>
        [OperationContract]
        void DeleteDefaultProfile(string propertyName, string optionalDefaultKey);

        /// <summary>
        /// Deletes the specified default profile.
        /// </summary>
        [OperationContract(Name = "DeleteDefaultProfileByPropertyName")]
        void DeleteDefaultProfile(string propertyName);
    }

    /// <summary>
    /// Provides role requests.
    /// </summary>
    [ServiceContract]
    public interface IUserRoles
    {
        /// <summary>
        /// Returns Roles defined in security database for a given user in the specific product.
        /// </summary>
        /// <param name="userID">user ID to get roles for.</param>
		[OperationContract]
        RoleInfo[] GetRoles(int userID);

        /// <summary>
        /// Returns Roles defined in security database for a given user.
        /// </summary>
        /// <param name="userID">user ID to get roles for.</param>
        /// <param name="productID">product ID</param>
		[OperationContract(Name = "GetRolesByUserIDProductID")]
        RoleInfo[] GetRoles(int userID, int productID);

        /// <summary>
        /// Returns Roles defined in security database for the current user in the
        /// specified product.
        /// </summary>
		[OperationContract(Name = "GetRolesDefault")]
        RoleInfo[] GetRoles();

        /// <summary>
        /// Checks the user token to make sure this user actually has "ModifyUsers" access
        /// before granting access to the Role Info array.
        /// </summary>
        [OperationContract]
        RoleInfo[] GetAllRolesForProductID(int productID);

        /// <summary>
        /// Assigns the specified role to selected user.
        /// </summary>
        /// <param name="userID">user ID to assign role to</param>
        /// <param name="roleID">role ID to assign </param>
		[OperationContract]
        void AddUserToRole(int userID, int roleID);

        /// <summary>
        /// Removes a user from the specified role.
        /// </summary>
        /// <param name="userID">user ID to remove from role</param>
        /// <param name="roleID">role ID</param>
		[OperationContract]
        void RemoveUserFromRole(int userID, int roleID);

        /// <summary>
        /// Determines whether the current user is (directly) in the specified role.
        /// </summary>
        /// <remarks>users with EmergencyAccess permissions will be (directly) in the EmergencyAccess role</remarks>
        [OperationContract]
        bool IsUserInRole(string roleName);
    }


}
