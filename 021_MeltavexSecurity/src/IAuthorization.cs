using Meltavex.Security;

using System.ServiceModel;

namespace Meltavex.Security
{
    /// <summary>
    /// Provides authorization-related methods.
    /// </summary>
    [ServiceContract]
    public interface IAuthorization
    {
        /// <summary>
        /// Checks whether the current user is authorized on the server.
        /// </summary>
        [OperationContract]
        bool IsAuthorized();

        /// <summary>
        /// Checks whether the current user is authorized for a specific permission on the server.
        /// </summary>
        /// <param name="permission">A permission to check for.</param>
        [OperationContract]
        bool IsPermissionAuthorized<PermissionType>(PermissionType permission);

        /// <summary>
        /// Checks whether the specified user is authorized for a specific permission on the server.
        /// </summary>
        /// <param name="permission">A permission to check for.</param>
        /// <param name="userID">The ID of a user to check.</param>
        [OperationContract]
        bool IsPermissionAuthorized<PermissionType>(PermissionType permission, int userID);

        /// <summary>
        /// Authorizes the current user on the server. This method is suitable for checking whether the user have
        /// permissions to take concrete actions on the server.
        /// </summary>
        [OperationContract]
        void Authorize();

        /// <summary>
        /// Authorizes the given user on the server. This method is suitable for checking whether some other user
        /// have permissions to take concrete actions on the server.
        /// </summary>
        /// <param name="userID">The ID of the user to check.</param>
        [OperationContract]
        void AuthorizeUser(int userID);

        /// <summary>
        /// Authorizes the current user on the server for a specific permission.
        /// </summary>
        /// <param name="permission">A permission to check for.</param>
        [OperationContract]
        void AuthorizePermission<PermissionType>(PermissionType permission);

        /// <summary>
        /// Returns a permission set that describes what the calling user is authorized to do.
        /// </summary>
        [OperationContract]
        PermissionSet GetPermissions();

        /// <summary>
        /// Requests emergency access for the current user.
        /// </summary>
        [OperationContract]
        void RequestEmergencyAccess();
    }
}
