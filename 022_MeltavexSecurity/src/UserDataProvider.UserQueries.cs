using Meltavex.Instrumentation;
using Meltavex.Security.Data.Internal;
using Meltavex.Utilities.Cryptography;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Meltavex.Security
{
    /// <summary>
    /// This class gets user information for the server or from the server.
    /// </summary>
    public partial class UserDataProvider : IUserDataInternal
    {
        #region IUserData Members

        /// <summary>
        /// This looks up a user by Domain and UserName. Then falls back to looking up a user by FullUserName.
        /// </summary>
        /// <param name="fullUserName">Full UserName in Active Directory "[domain-name]\[user-logon-name]"</param>
        /// <param name="userName">SAM Account Name (Pre-Windows 2000 Logon Name)</param>
        /// <param name="domain">Domain name used for login</param>
        /// <returns></returns>
        UserInfo IUserData.GetUser(string fullUserName, string userName, string domain)
        {
            // This blocks the calling thread until the asynchronous lookup completes.
            return GetUserAsync(fullUserName, userName, domain).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        async Task<UserInfo> IUserData.GetUserAsync(string fullUserName, string userName, string domain)
        {
            return await GetUserAsync(fullUserName, userName, domain).ConfigureAwait(false);
        }

        /// <summary>
        /// This looks up a user by Domain and UserName. Then falls back to looking up a user by FullUserName.
        /// </summary>
        /// <param name="fullUserName">Full UserName in Active Directory "[domain-name]\[user-logon-name]"</param>
        /// <param name="userName">SAM Account Name (Pre-Windows 2000 Logon Name)</param>
        /// <param name="domain">Domain name used for login</param>
        /// <returns>UserInfo</returns>
        private async Task<UserInfo> GetUserAsync(string fullUserName, string userName, string domain)
        {
            // A null or empty domain falls back to the machine domain. That value is also what the
            // multi-match branch compares against and what the warning logs.
            if (String.IsNullOrEmpty(domain))
            {
                domain = Environment.UserDomainName; //include default value of the machine domain
            }
			
			UserInfo result = null;
			using (InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext())
			{
				//Users might have logged on with their name but having questions regarding the domain name.
				//(EX. userblah / userblah@nove / nove\userblah)
				//If fullUserName is null, use userName and domain
				//Then if fullUserName is null, userName is blank and domain is populated then finally if fullusername is populated use that.
				int[] intIDForUsers = await context.UserFindByUserNameAsync(userName, domain, fullUserName).ConfigureAwait(false);


				if (intIDForUsers == null || intIDForUsers.Length == 0)
				{
					result = null;
				}
				else if (intIDForUsers.Length == 1)
				{
					// A single match is taken without any product or domain check. If GetUsers
					// does not return exactly one user, the result stays null.
					UserInfo[] users = GetUsers(new UserFilter { UserID = intIDForUsers[0] });
					if (users != null && users.Length == 1)
					{
						result = users[0];
					}
				}
                else
                {
                    // When several accounts match, all users are loaded, including non-human
                    // accounts, and the first ID in the order returned by the lookup wins. It
                    // must hold this product and match the domain, ignoring case. IDs that are
                    // not found are skipped. If no ID qualifies, the result is null.
                    UserInfo[] users = GetUsers(new UserFilter { IsNonHumanAccount = null });

                    foreach (int currentUser in intIDForUsers)
                    {
                        UserInfo allUserDetails = Array.Find(users, user => user.UserID == currentUser);
                        if (allUserDetails == null)
                        {
                            continue;
                        }

                        if (allUserDetails.IsLdapUser)
                        {
                            if (((IUserProducts)this).IsUserAuthorized(allUserDetails.UserID, ProductDataProvider.ProductName))
                            {
                                if (String.Compare(allUserDetails.Domain, domain, true) == 0)
                                //LDAP Users use the same User Domain as the Product and has Product Access
                                {
                                    result = allUserDetails;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            if (((IUserProducts)this).IsUserAuthorized(allUserDetails.UserID, ProductDataProvider.ProductName))
                            {
                                if (String.Compare(allUserDetails.Domain, domain, true) == 0)
                                {
                                    result = allUserDetails;
                                    break;
                                }
                            }
                        }
                    } //for
                } //else
            } //using
			
			//If no user, return null
            if (result == null)
            {
                // Both the empty-result case and the case where no candidate qualifies reach this
                // warning.
                Logging.Default.Warning("No matching user for : UserName:" + userName + " Domain:" + domain + " FullUserName:" + fullUserName);
                return null;
            }
			
            return result;
        }

        /// <summary>
        /// This method returns all users (including users that are without authorization for this use).
        /// </summary>
        /// <param name="includeUsersNotAuthorizedForThisProduct"></param>
        /// <returns></returns>
        UserInfo[] IUserData.GetAllUsers(bool includeUsersNotAuthorizedForThisProduct)
        {
            // A null product is how users not authorized for this product are included.
            string product = ProductDataProvider.ProductName;
            if (includeUsersNotAuthorizedForThisProduct)
            {
                product = null;
            }

            return GetUsers(new UserFilter { Product = product });
        }

        /// <summary>
        /// This method returns the list of users visible to the caller.
        /// </summary>
        /// <returns></returns>
        AuthorizeUserInfo[] IUserData.GetAllUsersAndAuthorization()
        {
            return GetFilteredAllUsersAndAuthorization(ShouldFilterByCurrentUserMedicalGroups());
        }

        /// <summary>
        /// This method returns the list of users regardless of the caller.
        /// This should be used with great care. Do not send this information back to
        /// the caller as it exposes information meant to be restricted.
        /// </summary>
        /// <returns></returns>
        AuthorizeUserInfo[] IUserData.GetAllUsersAndAuthorizationUnrestricted()
        {
            // Passing false skips the caller's medical group and admin restriction.
            return GetFilteredAllUsersAndAuthorization(false);
        }

        /// <summary>
        /// This method returns the list of users and their authorization to this product.
        /// </summary>
        /// <param name="filterByMedicalGroupRestrictions"></param>
        /// <returns></returns>
        protected AuthorizeUserInfo[] GetFilteredAllUsersAndAuthorization(bool filterByMedicalGroupRestrictions)
        {
            Logging.Default.Verbose("Reading User information with authorization");

            // The current user is dereferenced only when filtering, so filtering requires a
            // current user.
            UserInfo currentUser = GetCurrentUser();

            using (InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext())
            {
                // IsAuthorized comes from the membership's Enabled flag, so disabled members of
                // this product are listed as unauthorized rather than omitted.
                IQueryable<AuthorizeUserInfo> users = from u in context.Users
                                                     join m in context.Memberships on u.UserID equals m.UserID
                                                     where m.ProductID == ProductDataProvider.ProductID && u.NonHumanAccount == false && u.IsVisible == true
                                                     select new AuthorizeUserInfo 
                                                     {
                                                         UserID = u.UserID,
                                                         UserName = u.UserName,
                                                         FirstName = u.FirstName,
                                                         LastName = u.LastName,
                                                         IsAuthorized = m.Enabled 
                                                     };

                if (filterByMedicalGroupRestrictions)
                {
                    IQueryable<int> currentUserMedicalGroups = from umg in context.UsersInMedicalGroups
                                                                where umg.UserID == currentUser.UserID
                                                                select umg.MedicalGroupID;

                    IQueryable<int> usersWithAdmin = (from r in context.UsersInRoles
                                                     where r.RoleName == PacsRisAdminStr
                                                     select r.UserID).Distinct();

                    // The join yields one row per medical group the user shares with the caller,
                    // and the Distinct below collapses these. Users in no shared group drop out.
                    // Admins are excluded whatever product their role is in, since this role query
                    // has no product filter.
                    users = from au in users
                            join mgu in context.UsersInMedicalGroups on au.UserID equals mgu.UserID
                            where currentUserMedicalGroups.Contains(mgu.MedicalGroupID) && !usersWithAdmin.Contains(mgu.UserID)
                            select au;
                }

                return users.Distinct().ToArray();
            }
        }

        /// <summary>
        /// This method returns all the UserDetail information for all enabled
        /// users of the current product.
        /// </summary>
        /// <returns></returns>
        UserDetailInfo[] IUserData.GetProductUsersDetails()
        {
            return GetFilteredProductUsersDetails(ShouldFilterByCurrentUserMedicalGroups());
        }

        /// <summary>
        /// This method returns all the UserDetail information for all enabled
        /// users of the current product.
        /// </summary>
        /// <returns></returns>
        protected UserDetailInfo[] GetFilteredProductUsersDetails(bool filterByMedicalGroupRestrictions)
        {
            Logging.Default.Verbose("Reading all users role and med group details.");

            UserInfo currentUser = GetCurrentUser();
            
            using (InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext())
            {
                // The IDs of enabled members of this product are materialized. The queries below
                // filter by this list.
                var userIDs = (from m in context.Memberships where m.Enabled == true && m.ProductID == ProductDataProvider.ProductID select m.UserID).ToList();

                List<UserDetailInfo> detailInfo = new List<UserDetailInfo>();

                // Non-human and anonymous accounts are never listed here.
                IQueryable<UserEntity> allUsers = (from u in context.Users where userIDs.Contains(u.UserID) && u.NonHumanAccount == false && u.Anonymous == false select u);

                // A caller who is not a vendor does not see vendor accounts. With no current user,
                // vendors are included.
                if (currentUser != null && currentUser.IsVendor == false)
                {
                    allUsers = (from u in allUsers where u.IsVendor == false select u);
                }

                var allRolesRaw = (from r in context.UsersInRoles where r.ProductID == ProductDataProvider.ProductID && userIDs.Contains(r.UserID) select new { UserID = r.UserID, Role = r.RoleName });
                // Roles and groups are materialized once, so the per-user lookups in the loop
                // below run in memory rather than querying per user.
                var allRolesArray = allRolesRaw.ToArray();

                var allMedicalGroupsRaw = (from g in context.UsersInMedicalGroups where userIDs.Contains(g.UserID) select new { UserID = g.UserID, MedicalGroupId = g.MedicalGroupID, GroupName = g.MedicalGroupName });
                var allMedicalGroupsArray = allMedicalGroupsRaw.ToArray();




                List<int> medicalGroupRestrictionList = new List<int>();

                //We don't want to filter by user restrictions if the user is a vendor.
                if (filterByMedicalGroupRestrictions == true && currentUser.IsVendor == false)
                {
                    // Only admin roles in this product count here, because allRolesArray is
                    // already limited by ProductID.
                    var usersWithAdmin = allRolesArray.Where(r => r.Role == PacsRisAdminStr).Select(u => u.UserID).Distinct();
                    var currentUserMedicalGroups = from userInMg in context.UsersInMedicalGroups
                                                   where userInMg.UserID == currentUser.UserID
                                                   select userInMg.MedicalGroupID;

                    // As above, a user appears once per shared medical group before Distinct.
                    // Users with no shared group are removed.
                    allUsers = context.UsersInMedicalGroups.Join(currentUserMedicalGroups,
                        userInMg => userInMg.MedicalGroupID,
                        x => x,
                        (userInMg, x) => userInMg).Join(allUsers, h => h.UserID, user => user.UserID, ((h, user) => user)).Distinct();
                    allUsers = allUsers.Where(x => !usersWithAdmin.Contains(x.UserID)).Select(u => u);
                    // These IDs later limit which group names are shown for each user.
                    medicalGroupRestrictionList = currentUserMedicalGroups.ToList();

                }

                // Enumerating here runs the composed user query, including any group and admin
                // restriction.
                foreach (UserEntity user in allUsers)
                {
                    UserDetailInfo detail = new UserDetailInfo
                    {
                        AccountIsLocked = user.AccountIsLocked,
                        Anonymous = user.Anonymous,
                        CreatedOnDate = user.CreatedOnDate,
                        Domain = user.Domain,
                        Email = user.Email,
                        FirstName = user.FirstName,
                        HomePhone = user.HomePhone,
                        IsVisible = user.IsVisible,
                        LastLoginDate = user.LastLoginDate,
                        LastName = user.LastName,
                        LastPasswordChangedDate = user.LastPasswordChangedDate,
                        NonHumanAccount = user.NonHumanAccount,
                        PasswordRequiresChange = user.PasswordRequiresChange,
                        UseADAuthentication = user.UseADAuthentication,
                        UserID = user.UserID,
                        UserName = user.UserName,
                        WorkPhone = user.WorkPhone,
                        IsVendor = user.IsVendor,
                        RoleNames = allRolesArray.Where(r => r.UserID == user.UserID).OrderBy(r1 => r1.Role).OrderBy(x => x.Role).Select(r => r.Role).ToArray(),
                        IsLDAPUser = user.IsLDAPUser
                    };

                    // Any failure in decrypting, parsing or reading the factor data is swallowed.
                    // Both flags then keep whatever was set before the failure, false by default.
                    try
                    {
                        if (!String.IsNullOrEmpty(user.SecondFactorData))
                        {
                            string retFactor = user.SecondFactorData;
                            dynamic convertFactor;

                            //If this string doesn't have the Exempted (sometimes it has ExpirationDate) string, assume it's encryped
                            if (!user.SecondFactorData.Contains("Exempted\":"))
                            {
                                EncryptionCertificateManager encryptionCertificateManager = new EncryptionCertificateManager();

                                retFactor = CryptoHelper.GetEncryptionProvider().DecryptString(user.SecondFactorData, encryptionCertificateManager);
                            }

                            convertFactor = JsonConvert.DeserializeObject(retFactor);

                            if (convertFactor.MultiFactorObjects != null)
                            {
                                detail.MfaEnrolled = true;
                            }

                            // MfaEnrolled is set before Exempted is read, so a failure reading
                            // Exempted leaves enrollment recorded but exemption false.
                            if (convertFactor.Exempted)
                            {
                                detail.MfaExempt = true;
                            }
                        }
                    }
                    catch
                    {
                        //Not a Multi Factor JSON m8
                    }


                    if (filterByMedicalGroupRestrictions == true)
                    {
                        // Only groups the caller also belongs to are listed, so a user's other
                        // groups stay hidden.
                        detail.MedicalGroupNames = allMedicalGroupsArray.Where(m => m.UserID == user.UserID && medicalGroupRestrictionList.Contains(m.MedicalGroupId)).OrderBy(m1 => m1.GroupName).OrderBy(x => x.GroupName).Select(m => m.GroupName).ToArray();
                    }
                    else
                    {
                        detail.MedicalGroupNames = allMedicalGroupsArray.Where(m => m.UserID == user.UserID).OrderBy(m1 => m1.GroupName).OrderBy(x => x.GroupName).Select(m => m.GroupName).ToArray();
                    }



                    detailInfo.Add(detail);
                }

                return detailInfo.ToArray();
            }
            
            
        }

        /// <summary>
        /// This method returns a list of users given a partial (or case-sensitive)
        /// or exact match.
        /// </summary>
        /// <param name="firstName">The partial or exact match of the first name of the user.</param>
        /// <param name="lastName">The partial or exact match of the last name of the user.</param>
        /// <param name="strictNameMatching">Boolean determining if searches match exactly or partially. 
        ///Setting this to true will perform exact searches for the Query (Case Insensitive), setting to false will perform partial searches based on the query.</param>
        /// <returns></returns>
        UserInfo[] IUserData.GetUsersByName(string firstName, string lastName, bool strictNameMatching)
        {
            Logging.Default.Verbose(String.Format("Reading users by name: first {0}, last {1}, strict {2}.", firstName, lastName, strictNameMatching));

            using (InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext())
            {
                List<UserInfo> users = new List<UserInfo>();

                // This blocks on the name lookup. Each ID is then loaded with its own GetUsers
                // call, and IDs that return no user add nothing.
                int[] userIDs = context.UserFindByNameAsync(firstName, lastName, strictNameMatching).GetAwaiter().GetResult();

                foreach (int userID in userIDs)
                {
                    users.AddRange(GetUsers(new UserFilter { UserID = userID }));
                }

                return users.ToArray();
            }
        }

        /// <summary>
        /// This method returns a list of users based on an internal filter.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        UserInfo[] IUserData.GetUsers(UserFilter filter)
        {
            return GetUsers(filter);
        }
        #endregion

    }
}
