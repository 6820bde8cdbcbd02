/*
 * Wraps the department data provider behind three department interfaces so it can be marshalled by
 * reference. Every member except the ID lookup first calls Authorize on the current authorization
 * provider before forwarding.
 */
using System;
using Meltavex.Instrumentation;

namespace Meltavex.Security;

public class DepartmentDataService : MarshalByRefObject, IDepartmentDataInternal, IReadDepartment, IChangeDepartment
{
    /// <summary>
    /// This is cached once at type initialization, while AuthorizationProvider.Current is read anew
    /// on each call below.
    /// </summary>
    private static IDepartmentDataInternal _Departments = DepartmentDataProvider.Current;

    #region IReadDepartment members

    int? IReadDepartment.GetDepartmentID(string name, int medicalgroup)
    {
        return _Departments.GetDepartmentID(name, medicalgroup);
    }

    Department[] IReadDepartment.GetDepartments(DepartmentFilter filter)
    {
        // We need authentication to load the departments
        AuthorizationProvider.Current.Authorize();

        return _Departments.GetDepartments(filter);
    }

    Department IReadDepartment.GetDepartment(int id)
    {
        // We need authentication to load the department
        AuthorizationProvider.Current.Authorize();

        return _Departments.GetDepartment(id);
    }

    #endregion

    #region IChangeDepartment members

    int IChangeDepartment.SaveDepartment(Department dept)
    {
        AuthorizationProvider.Current.Authorize();

        return _Departments.SaveDepartment(dept);
    }

    int IChangeDepartment.CreateDepartment(Department dept)
    {
        AuthorizationProvider.Current.Authorize();

        return _Departments.CreateDepartment(dept);
    }

    #endregion
}
