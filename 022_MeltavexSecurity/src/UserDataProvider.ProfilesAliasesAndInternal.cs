/*
 * Implements the profile, alias and internal-user members of the user data provider as explicit
 * interface methods. Profile calls read and write per-user settings, product-wide default settings
 * and dated archives, each scoped to the current ProductDataProvider.ProductID. Alias calls read
 * and maintain alternate names for users, and the internal members cover role lookup,
 * medical-group restrictions, session resolution from an authentication ticket and thin wrappers
 * over other members of this partial class. Each method opens and disposes its own data context,
 * using the read-only context for some queries. Asynchronous store calls are blocked on with
 * GetAwaiter().GetResult(), so every synchronous member returns only after the store has finished.
 */
using Meltavex.Instrumentation;
using Meltavex.Instrumentation.Extensions;
using Meltavex.Security.Data.Internal;
using Meltavex.Security.Extensions;
using Meltavex.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Transactions;
using System.Security.Authentication;
using Meltavex.Instrumentation.LoggingContext;
using Meltavex.HealthInformation.Data;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using System.Security.Principal;
using Microsoft.Extensions.Primitives;
using Meltavex.Utilities.Cryptography;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.AspNetCore.Http.Features;
using Meltavex.Configuration;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
 

namespace Meltavex.Security
{
    public partial class UserDataProvider : IUserDataInternal, IUserData, IUserMedicalGroups, IUserRoles, IUserProducts, IUserProfiles, IUserAliases, IUserCombined
    {
        #region IUserProfiles

        // profiles

        ProfileInfo[] IUserProfiles.GetProfilesByNames(int userID, string[] propertyNames)
        {
            // Every profile query here is keyed by user and by the product this process runs as,
            // so the same user can hold different settings per product.
            int productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Reading user profiles.", userID, productID, propertyNames);

            // The names travel to the store as one joined string plus the delimiter itself; for
            // example ["Theme", "Layout"] becomes "Theme;Layout". A null names array makes
            // string.Join throw before any query runs.
            const string delimiter = ";";

            using (InternalSecurityContext dc = new InternalSecurityContext())
            {
                // Rows are mapped to ProfileInfo lazily here and materialized by ToArray inside
                // the using block, while the context is still open.
                var profiles = dc.ProfileSelectByProductIdAndNameAsync(userID, productID, string.Join(delimiter, propertyNames), delimiter).GetAwaiter().GetResult().Select(r => r.ToProfileInfo());
                return profiles.ToArray();
            }
        }

        ProfileInfo[] IUserProfiles.GetProfilesFromArchive(int userID, DateTime archiveDate)
        {
            var productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Reading user profiles from archive.", userID, productID, archiveDate);

            using (InternalSecurityContext dc = new Data.Internal.InternalSecurityContext())
            {
                // Only the archive snapshot for this exact archiveDate is requested; the dates
                // that can be passed come from GetProfilesArchiveDates.
                return dc.ProfileSelectArchivedByDateAndProductIdAsync(userID, productID, Convert.ToDateTime(archiveDate)).GetAwaiter().GetResult().Select(r => r.ToProfileInfo()).ToArray();
            }
        }

        DateTime IUserProfiles.GetProfileDateTime(int userID)
        {
            var productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Reading user profile dates from archive.", userID, productID);

            using (var dc = new InternalSecurityReadOnlyContext())
            {
                // Distinct runs in the query, then ToList pulls the dates into memory where they
                // are sorted newest first. For update times t1 < t2 < t2 the result is t2; a user
                // with no profile rows yields default(DateTime), DateTime.MinValue.
                return (from p in dc.Profiles
                        where p.UserId == userID && p.ProductId == productID
                        select p.LastUpdatedDate).Distinct().ToList().OrderByDescending(p => p).FirstOrDefault();
            }

        }
        DateTime[] IUserProfiles.GetProfilesArchiveDates(int userID)
        {
            var productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Reading user profile dates from archive.", userID, productID);

            using (var dc = new InternalSecurityReadOnlyContext())
            {
                // Each distinct archive date appears once, newest first; a user with no archives
                // gets an empty array, not null.
                return (from p in dc.ProfileArchives
                        where p.UserId == userID && p.ProductId == productID
                        select p.ArchiveDate).Distinct().ToList().OrderByDescending(p => p).ToArray();
            }

        }

        /// <summary>
        /// The admin overloads add nothing of their own and forward to GetProfiles with the same
        /// arguments.
        /// </summary>
        ProfileInfo[] IUserProfiles.GetProfilesAsAdmin(int userID, bool includeDefaults, string optionalDefaultKey)
        {
            return ((IUserProfiles)this).GetProfiles(userID, includeDefaults, optionalDefaultKey);
        }

        ProfileInfo[] IUserProfiles.GetProfilesAsAdmin(int userID, bool includeDefaults)
        {
            return ((IUserProfiles)this).GetProfiles(userID, includeDefaults);
        }

        ProfileInfo[] IUserProfiles.GetProfilesAsAdmin(int userID)
        {
            // This overload passes includeDefaults as false, so only the user's own rows are asked
            // for.
            return ((IUserProfiles)this).GetProfiles(userID, false);
        }

        ProfileInfo IUserProfiles.GetDefaultProfile(string propertyName, string optionalDefaultKey)
        {
            var productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Reading default profile.", productID, propertyName, optionalDefaultKey);

            using (InternalSecurityContext dc = new InternalSecurityContext())
            {
                // SingleOrDefault throws if the store returns more than one row for the name and
                // key; with no row, null is handed to the ToProfileInfo extension.
                return dc.ProfileDefaultsSelectByNameAsync(productID, propertyName, optionalDefaultKey).GetAwaiter().GetResult().SingleOrDefault().ToProfileInfo();
            }
        }

        ProfileInfo IUserProfiles.GetDefaultProfile(string propertyName)
        {
            // A null key selects the default that is not tied to any optional key.
            return ((IUserProfiles)this).GetDefaultProfile(propertyName, null);
        }

        ProfileInfo[] IUserProfiles.GetDefaultProfiles(string optionalDefaultKey)
        {
            int productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Reading default profiles.", productID, optionalDefaultKey);

            using (InternalSecurityContext dc = new InternalSecurityContext())
            {
                // Returns every default for the product under the given key, mapped in the order
                // the store returns them.
                return dc.ProfileDefaultsSelectByProductIDAsync(productID, optionalDefaultKey).GetAwaiter().GetResult().Select(r => r.ToProfileInfo()).ToArray();
            }
        }

        ProfileInfo[] IUserProfiles.GetDefaultProfiles()
        {
            return ((IUserProfiles)this).GetDefaultProfiles(null);
        }

        /// <summary>
        /// Shared guard for SetProfile, SetProfileCompressed and SetProfileArchive; it costs one
        /// Users query per call and must run on the same context before the write. SetProfiles,
        /// DeleteProfile and the default-profile methods do not call it.
        /// </summary>
        void VerifyUserIdAndPropertyNameBeforeSavingPreferences(InternalSecurityContext dc, int userID, string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName) ||
            !dc.Users.Any(x => x.UserID == userID))
            {
                // The message reports "Empty or Null" when the name is the cause, and otherwise
                // repeats the name, so both failure causes share one exception type.
                throw new ArgumentException($"Invalid userID:{userID} or property name: {(string.IsNullOrEmpty(propertyName) ? "Empty or Null" : propertyName)}, when trying to save preferences");
            }
        }

        void IUserProfiles.SetProfile(int userID, string propertyName, string value)
        {
            var productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Saving user profile.", userID, productID, propertyName);

            using (InternalSecurityContext dc = new InternalSecurityContext())
            {
                VerifyUserIdAndPropertyNameBeforeSavingPreferences(dc, userID, propertyName);
                // A string value goes in the string slot with the binary slot null; the timestamp
                // is local time from DateTime.Now.
                dc.ProfileInsertOrUpdateAsync(userID, productID, propertyName, value, null, DateTime.Now).GetAwaiter().GetResult();
            }
        }

        void IUserProfiles.SetProfileCompressed(int userID, string propertyName, byte[] value)
        {
            var productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Saving user profile Compressed.", userID, productID, propertyName);
            // Every failure here, including the ArgumentException from the guard, is logged at
            // Verbose and swallowed, so the caller cannot tell whether the value was saved.
            try
            {
                using (InternalSecurityContext dc = new Data.Internal.InternalSecurityContext())
                {
                    VerifyUserIdAndPropertyNameBeforeSavingPreferences(dc, userID, propertyName);
                    // The binary value takes the binary slot and the string slot is null, the
                    // reverse of SetProfile.
                    dc.ProfileInsertOrUpdateAsync(userID, productID, propertyName, null, value, DateTime.Now).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex) { Logging.Default.Verbose("SetProfileCompressed failed. Unable to set user profile compressed.", ex); }
        }

        /// <summary>
        /// All writes share one TransactionScope, so either every profile is saved or none is.
        /// The store calls are waited for on this thread, which holds the ambient transaction. Unlike SetProfile, no user or name check runs here. Any exception, including
        /// one from a null array, is logged at Verbose and not rethrown.
        /// </summary>
        void IUserProfiles.SetProfiles(ProfileInfo[] profiles)
        {
            var productID = ProductDataProvider.ProductID;
            try
            {
                using (TransactionScope tran = new TransactionScope())
                {
                    using (InternalSecurityContext dc = new Data.Internal.InternalSecurityContext())
                    {
                        foreach (var profile in profiles)
                        {
                            Logging.Default.Verbose("Saving user profile.", profile.UserID, productID, profile.PropertyName);

                            // Binary wins when both forms are set. A profile whose binary is null
                            // and whose string is null or empty is skipped without a write and
                            // without counting as a failure.
                            if (profile.PropertyValuesBinary != null)
                            {
                                dc.ProfileInsertOrUpdateAsync(profile.UserID, productID, profile.PropertyName, null, profile.PropertyValuesBinary, DateTime.Now).GetAwaiter().GetResult();
                            }
                            else if (!string.IsNullOrEmpty(profile.PropertyValuesString))
                            {
                                dc.ProfileInsertOrUpdateAsync(profile.UserID, productID, profile.PropertyName, profile.PropertyValuesString, null, DateTime.Now).GetAwaiter().GetResult();
                            }
                        }
                    }
                    // Complete is reached only after the loop finishes; if any write throws,
                    // disposing the scope without Complete rolls back the writes already made.
                    tran.Complete();
                }
            }
            catch (Exception ex) { Logging.Default.Verbose("SetProfiles failed. Unable to set user profile.", ex); }
        }

        void IUserProfiles.SetProfileArchive(int userID, string propertyName, byte[] value)
        {
            var productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Archiving user profile Compressed.", userID, productID, propertyName);

            using (InternalSecurityContext dc = new Data.Internal.InternalSecurityContext())
            {
                VerifyUserIdAndPropertyNameBeforeSavingPreferences(dc, userID, propertyName);
                // Archive writes carry no timestamp argument, unlike the other profile writes.
                dc.ProfileArchiveInsertOrUpdateAsync(userID, productID, propertyName, value).GetAwaiter().GetResult();
            }
        }

        void IUserProfiles.DeleteProfile(int userID, string propertyName)
        {
            int productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Deleting user profile.", userID, productID, propertyName);

            using (InternalSecurityContext dc = new InternalSecurityContext())
            {
                // No user or name check runs before the delete.
                dc.ProfileDeleteAsync(userID, productID, propertyName).GetAwaiter().GetResult();
            }
        }

        void IUserProfiles.SetDefaultProfile(string propertyName, string value, string optionalDefaultKey)
        {
            var productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Saving profile default.", productID, propertyName, optionalDefaultKey);

            using (InternalSecurityContext dc = new InternalSecurityContext())
            {
                // The name check runs after the context is opened but before any write. Because
                // this branch only runs for a null or empty name, the Data entry always holds
                // "Empty or Null".
                if (string.IsNullOrEmpty(propertyName))
                {
                    throw new ArgumentException($"Invalid property name when trying to save default preferences")
                    {
                        Data =
                        {
                            ["propertyName"] = string.IsNullOrEmpty(propertyName) ? "Empty or Null" : propertyName
                        }
                    };
                }
                dc.ProfileDefaultsInsertOrUpdateAsync(productID, propertyName, optionalDefaultKey, value, null, DateTime.Now).GetAwaiter().GetResult();
            }
            // The audit entry is written only after the store call returned, since any exception
            // above leaves the method first.
            var productName = ProductDataProvider.ProductName;

            Logging.Default.Audit("Default Profile Updated",
                new PropertyContext { PropertyName = propertyName, DefaultPropertyKey = optionalDefaultKey },
                new ProductContext { ProductName = productName });
        }

        void IUserProfiles.SetDefaultProfile(string propertyName, string value)
        {
            ((IUserProfiles)this).SetDefaultProfile(propertyName, value, null);
        }

        void IUserProfiles.DeleteDefaultProfile(string propertyName, string optionalDefaultKey)
        {
            var productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Deleting profile default.", productID, propertyName, optionalDefaultKey);

            using (InternalSecurityContext dc = new InternalSecurityContext())
            {
                // Deleting a default writes only a Verbose log line; no audit entry is made,
                // unlike SetDefaultProfile.
                dc.ProfileDefaultsDeleteAsync(productID, propertyName, optionalDefaultKey).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Forwards with a null key, removing the key-independent default.
        /// </summary>
        void IUserProfiles.DeleteDefaultProfile(string propertyName)
        {
            ((IUserProfiles)this).DeleteDefaultProfile(propertyName, null);
        }
        
        #endregion

        #region IUserAliases

        UserAliasInfo[] IUserAliases.GetUserAliases(int? userID, string alias)
        {
            Logging.Default.Verbose("Reading user aliases.", userID, alias);

            using (InternalSecurityReadOnlyContext dc = new Data.Internal.InternalSecurityReadOnlyContext())
            {
                // This is still a query, not a list, so the optional filters below compose into
                // one database query that runs at ToArray.
                var results = from a in dc.UserAliases
                              select new UserAliasInfo
                              {
                                  Alias = a.Alias,
                                  UserID = a.UserID,
                                  UserName = a.UserName
                              };

                // Without a userID, aliases of all users are candidates.
                if (userID.HasValue)
                {
                    results = results.Where(a => a.UserID == userID.Value);
                }

                // A null, empty or whitespace-only alias applies no alias filter, so passing
                // neither argument returns every alias.
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    results = results.Where(a => a.Alias == alias);
                }

                return results.ToArray();
            }
        }

        void IUserAliases.SaveUserAlias(int userID, string alias)
        {
            Logging.Default.Verbose("Saving user alias.", userID, alias);

            using (InternalSecurityContext dc = new InternalSecurityContext())
            {
                // One call both adds and updates, so saving the same pair twice does not fail
                // here.
                dc.UserAliasesInsertOrUpdateAsync(userID, alias).GetAwaiter().GetResult();
            }
        }

        void IUserAliases.DeleteUserAlias(int userID, string alias)
        {
            Logging.Default.Verbose("Deleting user alias.", userID, alias);

            using (InternalSecurityContext dc = new InternalSecurityContext())
            {
                dc.UserAliasesDeleteAsync(userID, alias).GetAwaiter().GetResult();
            }
        }

        #endregion

        #region IUserDataInternal

        RoleInfo[] IUserDataInternal.GetAllRoles(int userID)
        {
            // Blocks until the role lookup finishes; it uses the current product, whereas the
            // two-argument overload lets the caller choose the product.
            return GetAllRolesAsync(userID, ProductDataProvider.ProductID).ConfigureAwait(false).GetAwaiter().GetResult();
        }


        async Task<RoleInfo[]> IUserDataInternal.GetAllRolesAsync(int userID)
        {

            return await GetAllRolesAsync(userID, ProductDataProvider.ProductID).ConfigureAwait(false);
        }

        RoleInfo[] IUserDataInternal.GetAllRoles(int userID, int productID)
        {
            return GetAllRolesAsync(userID, productID).ConfigureAwait(false).GetAwaiter().GetResult();
        }
        /// <summary>
        /// The roles assigned to the user in the product (see GetRoles(int, int)).
        /// </summary>
        async Task<RoleInfo[]> GetAllRolesAsync(int userID, int productID)
        {
            // GetRoles runs synchronously with no await, so the returned task is already finished
            // when the caller receives it.
            return GetRoles(userID, productID);
        }

        UserInfo IUserDataInternal.CreateUser(string userName, string firstName, string lastName, string homePhone, string workPhone, string domain, string email,
            bool useADAuthentication, bool vendor_use_only)
        {
            // Forwards every argument in order to this class's CreateUser.
            return CreateUser(userName, firstName, lastName, homePhone, workPhone, domain, email, useADAuthentication, vendor_use_only);
        }

        MedicalGroupRestrictions IUserDataInternal.GetMedicalGroupRestrictions(int userID)
        {
            Logging.Default.Verbose("Reading medical group restrictions by user.", userID);

            using (var dc = new InternalSecurityReadOnlyContext())
            {
                //Instead of checking GetGlobalPermissionsPersistence().HasPermission(Permission.MedicalGroupRestriction)
                //check the table to see if anything exists, to save on the check.
                if (!dc.MedicalGroups.Any() ||
                    AuthorizationProvider.Current.IsAppPermissionAuthorized(Permission.IgnoreMedicalGroupRestrictions))
                {
                    return null;
                }
                // isReferring is true when the caller lacks
                // HonorReferringInMedicalGroupRestrictions; that flag is passed to the store
                // query.
                var isReferring = !(AuthorizationProvider.Current.IsAppPermissionAuthorized(Permission.HonorReferringInMedicalGroupRestrictions));
                return dc.GetMedicalGroupRestrictionsAsync(userID, isReferring).GetAwaiter().GetResult();
            }
        }

        UserRestrictionsAndMedicalGroups IUserDataInternal.GetUserMedicalGroupsAndRestrictions(int userID)
        {
            Logging.Default.Verbose("Reading medical group restrictions collection by user.", userID);
            // With IgnoreMedicalGroupRestrictions the object returns with only UserID set, and the
            // flags below keep their defaults.
            var toReturn = new UserRestrictionsAndMedicalGroups { UserID = userID };
            if (AuthorizationProvider.Current.IsAppPermissionAuthorized(Permission.IgnoreMedicalGroupRestrictions))
            {
                return toReturn;
            }
            var isReferring = !(AuthorizationProvider.Current.IsAppPermissionAuthorized(Permission.HonorReferringInMedicalGroupRestrictions));
            // The user counts as referring only through a role named exactly "Referring" in the
            // current product.
            var hasReferringRole = this.GetRoles(userID, ProductDataProvider.ProductID).Any(x => x.RoleName == "Referring");

            using (var dc = new InternalSecurityReadOnlyContext())
            {

                // Each distinct group of the user is processed once; a user in no group skips the
                // loop and keeps UserHasMedicalGroups false.
                var allMedicalGroupIDs = dc.UsersInMedicalGroups.Where(x => x.UserID == userID).Select(y => y.MedicalGroupID).Distinct().ToArray();

                for (int i = 0; i < allMedicalGroupIDs.Length; i++)
                {
                    var medGroupId = allMedicalGroupIDs[i];
                    //all users in this medical group is restricted to the same facilities, groups, and users. 
                    //These values are determiend when the user is put into the group.
                    var users = new List<int>();

                    // Each group costs two or three more queries. For a group with facilities {1,
                    // 2} and no patient groups, RestrictFacilities is true and
                    // RestrictPatientGroups is false.
                    var facility = dc.FacilityMedicalGroups.Where(x => x.MedicalGroupID == medGroupId).Select(x => x.FacilityID).Distinct().ToList();
                    var groups = dc.MedicalGroupPatientGroups.Where(x => x.MedicalGroupID == medGroupId).Select(x => x.PatientGroupName).Distinct().ToList();

                    if (isReferring)
                    {
                        // Peers are every member of the group, the user included, and are filled
                        // only when isReferring; otherwise the list stays empty and RestrictPeers
                        // is false.
                        users = dc.UsersInMedicalGroups.Where(x => x.MedicalGroupID == medGroupId).Select(x => x.UserID).Distinct().ToList();
                    }

                    toReturn.MedicalGroupRestrictionsList.Add(new MedicalGroupRestrictions
                    {
                        Facilities = facility,
                        RestrictFacilities = facility.Count != 0,
                        PatientGroups = groups,
                        RestrictPatientGroups = groups.Count != 0,
                        Peers = users,
                        RestrictPeers = isReferring
                    });

                    // Set inside the loop, so it becomes true as soon as one group was found.
                    toReturn.UserHasMedicalGroups = true;
                }
                toReturn.UserHasReferringRole = hasReferringRole;

                //If there are no medical groups in the database, don't apply medical group restrictions to any users.
                toReturn.MedicalGroupsDefined = dc.MedicalGroups.Any();
                // MedicalGroupsDefined is checked separately from the user's membership, so a user
                // with no group still learns whether any group exists at all.
                return toReturn;
            }
        }

        UserSessionData IUserDataInternal.GetSessionDataFromTicket(Guid authenticationTicket)
        {
            UserSessionData sessionData;
            using (var dc = new InternalSecurityReadOnlyContext())
            {
                // Each step returns null rather than throwing when the ticket, session or user is
                // missing or expired; expiry compares UTC times. SingleOrDefault throws if the
                // store holds more than one matching row.
                var ticket = dc.AuthenticationTickets.SingleOrDefault(t => t.AuthenticationTicketID == authenticationTicket);

                if (ticket == null || ticket.ExpirationUTC < DateTime.UtcNow) { return null; }

                var sessionID = ticket.SessionID;
                // The session is found through the ticket's SessionID, so a valid ticket whose
                // session is gone or expired still yields null.
                var session = dc.ActiveSessions.SingleOrDefault(s => s.SessionID == sessionID);

                if (session == null || session.ExpirationUtc < DateTime.UtcNow) { return null; }

                var user = dc.Users.SingleOrDefault(u => u.UserID == session.UserID);

                if (user == null) { return null; }

                // ExpirationUtc comes from the session, not the ticket, and the remaining fields
                // are copied from the user and session rows.
                sessionData = new UserSessionData
                {
                    ExpirationUtc = session.ExpirationUtc,
                    IsLimitedUse = session.IsLimitedUse,
                    UserID = user.UserID,
                    LastPasswordChangedDate = user.LastPasswordChangedDate,
                    NonHumanAccount = user.NonHumanAccount,
                    ProductID = session.ProductID,
                    SessionID = session.SessionID,
                    SessionScope = session.SessionScope,
                    UserName = user.UserName
                };
            }

            return sessionData;
        }

        UserInfo[] IUserDataInternal.GetUsersUnrestricted(UserFilter filter)
        {
            // Passes false as the second argument of GetFilteredUsers, as the other Unrestricted
            // members do with their filtered helpers.
            return GetFilteredUsers(filter, false);
        }

        UserDetailInfo[] IUserDataInternal.GetProductUsersDetailsUnrestricted()
        {
            return GetFilteredProductUsersDetails(false);
        }

        UserInfo[] IUserDataInternal.GetUsersByRoleGroupUnrestricted(string roleGroup)
        {
            return GetFilteredUsersByRoleGroup(roleGroup, false);
        }

        bool IUserDataInternal.IsUserInRole(int userID, string roleName, int productID)
        {
            // Forwards with the product given by the caller instead of the current product.
            return IsUserInRole(userID, roleName, productID);
        }

        async Task IUserDataInternal.UpdateVerifiedUserRolesAsync(int userId, IEnumerable<RoleInfo> newRoles, IEnumerable<RoleInfo> rolesToRemove)
        {
            // Removes rolesToRemove, then adds newRoles, and audits the change.
            await SetUserRolesAsync(userId, newRoles, rolesToRemove).ConfigureAwait(false);
        }

        UserInfo IUserDataInternal.GetUser(string securityID)
        {
            // Blocks on the asynchronous lookup; the async interface member below awaits the same
            // call.
            return this.GetUserAsync(securityID).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        async Task<UserInfo> IUserDataInternal.GetUserAsync(string securityID)
        {
            return await this.GetUserAsync(securityID).ConfigureAwait(false);
        }

        async Task<UserInfo> IUserDataInternal.GetUserByOIDAsync(string oid)
        {

            // Resolves the user by object identifier through this class's asynchronous lookup.
            return await GetUserByOIDAsync(oid).ConfigureAwait(false);
        }

        UserInfo IUserDataInternal.SaveUser(UserInfo userData, bool assignNewUserToMedicalGroups)
        {
            // Blocks until the save finishes; the flag is forwarded unchanged to SaveUserAsync.
            return SaveUserAsync(userData, assignNewUserToMedicalGroups).ConfigureAwait(false).GetAwaiter().GetResult();
        }
        #endregion
    }

}
