using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Transactions;

using Meltavex.Utilities.Cryptography;
using Meltavex.Data;
using static Meltavex.Instrumentation.Logging;
using Meltavex.Security.Data.Internal;

namespace Meltavex.Security
{
    //---------------------------------------------------------------------------------------------
    public partial class UserDataProvider : IUserDataInternal
    {
        //-----------------------------------------------------------------------------------------
        private async Task<UserInfo> SaveUserAsync(UserInfo userData, bool assignNewUserToMedicalGroups = true)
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
            using (var ts = new TransactionScope())
            {
                // The context is created inside the scope so its connection enlists in the ambient
                // transaction. The calls below are waited for on this thread, which holds the ambient
                // transaction (Mono's TransactionScope neither flows across awaits nor takes the
                // async flow option).
                using (var security = new InternalSecurityContext())
                {
                    // The reload uses the ID this call returns, not userData.UserID.
                    int userID = security.UsersInsertOrUpdateAsync(userData.UserID, userData.UserName, false, userData.FirstName, userData.LastName,
                        userData.HomePhone, userData.WorkPhone, userData.Domain, userData.UseADAuthentication, userData.Email,
                        userData.IsLdapUser, userData.AccountType, userData.OID).GetAwaiter().GetResult();

                    // Reloaded while the scope is still open. If this throws, Complete is never
                    // reached and disposing the scope rolls back the write.
                    saved = ((IUserData)this).GetUserAsync(userID).GetAwaiter().GetResult();
                }

                //-----------------------------------------------------------
                // Commit the transaction
                //-----------------------------------------------------------
                ts.Complete();
            }

            //---------------------------------------------------------------
            // When requested, grant a new user the medical groups of the creating user
            // (when the creating user's medical groups restrict what it sees).
            //---------------------------------------------------------------
            if (assignNewUserToMedicalGroups)
            {
                // Runs after the commit, outside the transaction. A failure here leaves the saved
                // user in place and still reaches the caller as an exception.
                await this.AddNewUserToCurrentUserMedicalGroupsAsync(userData.UserID, saved)
                          .ConfigureAwait(false);
            }

            // The reloaded record is returned, not the caller's object.
            return saved;
        } // end SaveUserAsync(..)
    } // end class UserDataProvider
}
