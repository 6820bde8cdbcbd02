using System.ServiceModel;

namespace Meltavex.Security
{
    /// <summary>
    /// Both operations return an int; the contract does not say whether it is the department ID or
    /// an affected-row count.
    /// </summary>
    [ServiceContract]
    public interface IChangeDepartment
    {
        /// <summary>
        /// Saves the department.
        /// </summary>
        /// <param name="dept">The department to save</param>
        /// <returns></returns>
        [OperationContract]
        int SaveDepartment(Department dept);
        /// <summary>
        /// Creates the department.
        /// </summary>
        /// <param name="dept">The department to create</param>
        /// <returns></returns>
        [OperationContract]
        int CreateDepartment(Department dept);
    }
}
