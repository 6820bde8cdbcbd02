using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Transactions;

using Meltavex.Utilities.Cryptography;
using Meltavex.Data;
using Meltavex.Instrumentation.Logging;
using Meltavex.Security.Data.Internal;

namespace Meltavex.Security
{
    //---------------------------------------------------------------------------------------------
    public partial class UserDataProvider : IUserDataInternal
    {
        //-----------------------------------------------------------------------------------------
        async Task<UserInfo> IUserDataInternal.SaveUserAsync(UserInfo userData, bool assignNewUserToMedicalGroups)
        {
            //---------------------------------------------------------------
            // Store empty contact values as null
            //---------------------------------------------------------------
            if (String.IsNullOrEmpty(userData.HomePhone))
                userData.HomePhone = null;

            if (String.IsNullOrEmpty(userData.WorkPhone))
                userData.WorkPhone = null;

            if (String.IsNullOrEmpty(userData.Email))
                userData.Email = null;

            // Logged after the normalisation above, so empty contact values show up as null, the
            // same as they are stored.
            Default.Verbose("Saving user.", userData.UserID,
                userData.UserName, 0,
                userData.FirstName, userData.LastName, userData.HomePhone, userData.WorkPhone, userData.Domain,
                userData.UseADAuthentication, userData.Email);

            // Assigned inside the transaction scope but returned after it, so it only holds the
            // reloaded record once the scope has completed.
            UserInfo saved;

            //---------------------------------------------------------------
            // Save the user and alias records inside of a single
            // transaction so everything gets rolled back if something goes wrong.
            //---------------------------------------------------------------
            using (var ts = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                // The context is created inside the scope so its connection enlists in the ambient
                // transaction. The async flow option keeps that transaction attached across the
                // awaits below.
                using (var security = new InternalSecurityContext())
                {
                    // The reload uses the ID this call returns, not userData.UserID.
                    int userID = await security.UsersInsertOrUpdateAsync(userData.UserID, userData.UserName, false, userData.FirstName, userData.LastName,
                        userData.HomePhone, userData.WorkPhone, userData.Domain, userData.UseADAuthentication, userData.Email,
                        userData.IsLdapUser, userData.AccountType, userData.OID).ConfigureAwait(false);

                    // Reloaded while the scope is still open. If this throws, Complete is never
                    // reached and disposing the scope rolls back the write.
                    saved = await ((IUserData)this).GetUserAsync(userID).ConfigureAwait(false);
                }

                //-----------------------------------------------------------
                // Commit the transaction
                //-----------------------------------------------------------
                ts.Complete();
            }

            //---------------------------------------------------------------
            // When requested, grant access to any medical groups that the new user
            // should have access to based on what their new privileges/roles are.
            //---------------------------------------------------------------
            if (assignNewUserToMedicalGroups)
            {
                // Runs after the commit, outside the transaction. A failure here leaves the saved
                // user in place and still reaches the caller as an exception.
                await this.AssignNewUserToMedicalGroupsByPermissionsAsync(userData.UserID, saved)
                          .ConfigureAwait(false);
            }

            // The reloaded record is returned, not the caller's object.
            return saved;
        } // end SaveUserAsync(..)
    } // end class UserDataProvider
}
