using System.ServiceModel;

namespace Meltavex.Security
{
    /// <summary>
    /// WCF contract for reading departments; writes go through IChangeDepartment.
    /// </summary>
    [ServiceContract]
    public interface IReadDepartment
    {
        /// <summary>
        /// Gets all departments based on the filter
        /// </summary>
        /// <param name="filter">The filter (if NULL then all)</param>
        /// <returns></returns>
        [OperationContract]
        Department[] GetDepartments(DepartmentFilter filter);
        /// <summary>
        /// Gets the department ID.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="medicalgroup">The medicalgroup.</param>
        [OperationContract]
        int? GetDepartmentID(string name, int medicalgroup);
        /// <summary>
        /// Gets the department.
        /// </summary>
        /// <param name="id">The id.</param>
        [OperationContract]
        Department GetDepartment(int id);
    }
}
