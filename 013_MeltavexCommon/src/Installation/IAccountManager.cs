namespace Meltavex.Common.Installation
{
    /// <summary>
    /// Interface to abstract away system details
    /// </summary>
    public interface IAccountManager
    {
        /// <summary>
        /// Returns true if <param name="accountName"/> is a valid Windows user
        /// </summary>
        bool IsValidUser(string accountName);

        /// <summary>
        /// Ensures that the Windows administrator account exists
        /// </summary>
        void EnsureAdminUserExists(string accountName, string encryptedPassword);

        /// <summary>
        /// Ensures that the non-administrator server service account exists
        /// </summary>
        void EnsureNonAdminUserExists(string accountName, string encryptedPassword);

        /// <summary>
        /// Returns true if the credentials are valid 
        /// </summary>
        bool CredentialsAreValid(string accountName, string encryptedPassword);

        /// <summary>
        /// Updates Windows account
        /// </summary>
        void UpdateWindowsUserPassword(string accountName, string newPassword, string oldPassword);
    }
}
