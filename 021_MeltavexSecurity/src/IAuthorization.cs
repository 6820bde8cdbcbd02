using Meltavex.Security;

using System.ServiceModel;
using System.Threading.Tasks;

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

        [OperationContract]
        Task<bool> IsAuthorizedAsync();

        /// <summary>
        /// Checks whether the current user is authorized for a specific permission on the server.
        /// </summary>
        /// <param name="permission">A permission to check for.</param>
        bool IsPermissionAuthorized<PermissionType>(PermissionType permission);

        Task<bool> IsPermissionAuthorizedAsync<PermissionType>(PermissionType permission);

        /// <summary>
        /// Checks whether the current user is authorized for a specific permission, by its name, on the server.
        /// </summary>
        /// <param name="permission">The name of a permission to check for.</param>
        [OperationContract]
        bool IsPermissionAuthorized(string permission);

        [OperationContract]
        Task<bool> IsPermissionAuthorizedAsync(string permission);

        /// <summary>
        /// Checks whether the specified user is authorized for a specific permission on the server.
        /// </summary>
        /// <param name="permission">A permission to check for.</param>
        /// <param name="userID">The ID of a user to check.</param>
        bool IsPermissionAuthorized<PermissionType>(PermissionType permission, int userID);

        Task<bool> IsPermissionAuthorizedAsync<PermissionType>(PermissionType permission, int userID);

        /// <summary>
        /// Checks whether the specified user is authorized for a specific permission, by its name, on the server.
        /// </summary>
        /// <param name="permission">The name of a permission to check for.</param>
        /// <param name="userID">The ID of a user to check.</param>
        [OperationContract(Name = "IsPermissionAuthorizedByPermissionUserID")]
        bool IsPermissionAuthorized(string permission, int userID);

        [OperationContract(Name = "IsPermissionAuthorizedByPermissionUserIDAsync")]
        Task<bool> IsPermissionAuthorizedAsync(string permission, int userID);

        /// <summary>
        /// Authorizes the current user on the server. This method is suitable for checking whether the user have
        /// permissions to take concrete actions on the server.
        /// </summary>
        [OperationContract]
        void Authorize();

        [OperationContract]
        Task AuthorizeAsync();

        /// <summary>
        /// Authorizes the given user on the server. This method is suitable for checking whether some other user
        /// have permissions to take concrete actions on the server.
        /// </summary>
        /// <param name="userID">The ID of the user to check.</param>
        [OperationContract]
        void AuthorizeUser(int userID);

        [OperationContract]
        Task AuthorizeUserAsync(int userID);

        /// <summary>
        /// Authorizes the current user on the server for a specific permission.
        /// </summary>
        /// <param name="permission">A permission to check for.</param>
        void AuthorizePermission<PermissionType>(PermissionType permission);

        Task AuthorizePermissionAsync<PermissionType>(PermissionType permission);

        /// <summary>
        /// Authorizes the current user on the server for a specific permission, by its name.
        /// </summary>
        /// <param name="permission">The name of a permission to check for.</param>
        [OperationContract]
        void AuthorizePermission(string permission);

        [OperationContract]
        Task AuthorizePermissionAsync(string permission);

        /// <summary>
        /// Authorizes the current user on the server when the user holds at least one of the permissions.
        /// </summary>
        /// <param name="permissions">The permissions to check for.</param>
        void AuthorizeAnyPermissions<PermissionType>(PermissionType[] permissions);

        Task AuthorizeAnyPermissionsAsync<PermissionType>(PermissionType[] permissions);

        /// <summary>
        /// Authorizes the current user on the server when the user holds at least one of the permissions, by their names.
        /// </summary>
        /// <param name="permissions">The names of the permissions to check for.</param>
        [OperationContract]
        void AuthorizeAnyPermissions(string[] permissions);

        [OperationContract]
        Task AuthorizeAnyPermissionsAsync(string[] permissions);

        /// <summary>
        /// Returns a permission set that describes what the calling user is authorized to do.
        /// </summary>
        [OperationContract]
        PermissionSet GetPermissions();

        [OperationContract]
        Task<PermissionSet> GetPermissionsAsync();

        /// <summary>
        /// Requests emergency access for the current user.
        /// </summary>
        [OperationContract]
        void RequestEmergencyAccess();

        [OperationContract]
        Task RequestEmergencyAccessAsync();
    }
}
