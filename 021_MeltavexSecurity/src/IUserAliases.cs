using System.ServiceModel;

namespace Meltavex.Security
{
    /// <summary>
    /// Provides method that handles manipulatinon of user aliases.
    /// </summary>
    [ServiceContract]
    public interface IUserAliases
    {
        /// <summary>
        ///  Retrieves the user aliases for a given user.
        /// </summary>
        /// <param name="userID">ID of a user.</param>
        [OperationContract]
        UserAliasInfo[] GetUserAliases(int? userID, string alias);

        /// <summary>
        ///  Creates/updates the user aliases for a given user.
        /// </summary>
        /// <param name="userID">ID of a user.</param>
        [OperationContract]
        void SaveUserAlias(int userID, string alias);

        /// <summary>
        /// Deletes the user alias specified.  If it is either empty or a restricted alias,
        //  or if the user ID is invalid, it will append an error to 
        //  the return value.
        /// </summary>
        /// <param name="userID">ID of a user.</param>
        /// <param name="alias">alias to delete</param>
        [OperationContract]
        void DeleteUserAlias(int userID, string alias);
    }

}
