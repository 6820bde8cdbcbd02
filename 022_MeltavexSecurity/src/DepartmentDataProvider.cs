/*
 * Reads and writes department records through the internal security data contexts. Saves go
 * through a writable context that calls an insert-or-update routine and blocks until it finishes.
 * Reads open a read-only context, build a LINQ query and map each row to a Department with
 * ToDepartment. CreateDepartment prepares the object and then hands it to SaveDepartment. The
 * static Current field holds one shared instance behind the internal interface.
 */
using Meltavex.HealthInformation.Data;
using Meltavex.Instrumentation;
using System;
using System.Linq;


namespace Meltavex.Security
{
    internal class DepartmentDataProvider : IDepartmentDataInternal
    {
        int IChangeDepartment.SaveDepartment(Department department)
        {
            Logging.Default.Verbose("Saving department.", department.DepartmentID, department.DepartmentName, department.Description, department.MedicalGroupID, department.Enabled);
            using (var context = new Data.Internal.InternalSecurityContext())
            {
                // GetAwaiter().GetResult() waits synchronously for the async call and rethrows its
                // original exception rather than wrapping it in an AggregateException.
                return context.DepartmentsInsertOrUpdateAsync(department.DepartmentID, department.DepartmentName, department.Description, department.MedicalGroupID, department.Enabled).GetAwaiter().GetResult();
            }
        }

        int IChangeDepartment.CreateDepartment(Department dept)
        {
            // This changes the caller's object: any ID or Enabled value the caller set is
            // overwritten before the save.
            dept.DepartmentID = 0;
            dept.Enabled = true;

            return ((IChangeDepartment)this).SaveDepartment(dept);
        }

        Department[] IReadDepartment.GetDepartments(DepartmentFilter filter)
        {
            // A null filter becomes an empty one, so no conditions are added and every department
            // is returned.
            filter = filter ?? new DepartmentFilter();
            Logging.Default.Verbose("Reading all Departments in medicalgroup", filter.MedicalGroupID?.ToString());
            using (var dbcontext = new Data.Internal.InternalSecurityReadOnlyContext())
            {
                var query = from d in dbcontext.Departments select d;

                // Each non-null criterion adds a Where, and the criteria combine with AND; for
                // example, groups {3, 5} with Enabled true keeps only enabled rows in group 3 or
                // 5.
                if (filter.MedicalGroupID != null)
                    query = query.Where(d => filter.MedicalGroupID.Contains(d.MedicalGroupID));

                if (filter.Enabled != null)
                    query = query.Where(d => d.Enabled == filter.Enabled);

                if (filter.DepartmentID != null)
                    query = query.Where(d => d.DepartmentID == filter.DepartmentID);

                if (filter.DepartmentName != null)
                    query = query.Where(d => d.DepartmentName == filter.DepartmentName);

                if (filter.Description != null)
                    query = query.Where(d => d.Description == filter.Description);

                // ToArray runs the query inside the using block, so the rows are read before the
                // context is disposed.
                return query.Select(d => d.ToDepartment()).ToArray();
            }
        }


        int? IReadDepartment.GetDepartmentID(string name, int medicalgroup)
        {
            Logging.Default.Verbose("Reading DepartmentID from DepartmentName", name);
            using (var dbcontext = new Data.Internal.InternalSecurityReadOnlyContext())
            {
                // The cast to int? makes a missing row give null rather than 0. SingleOrDefault
                // throws if the name matches more than one row in the group.
                return dbcontext.Departments.Where(d => d.DepartmentName == name && d.MedicalGroupID == medicalgroup)
                    .Select(d => (int?)d.DepartmentID).SingleOrDefault();
            }
        }

        Department IReadDepartment.GetDepartment(int id)
        {
            Logging.Default.Verbose("Reading Department by DepartmentID", id.ToString());
            using (var dbcontext = new Data.Internal.InternalSecurityReadOnlyContext())
            {
                // SingleOrDefault throws if more than one row has this ID.
                return dbcontext.Departments.Where(d => d.DepartmentID == id).SingleOrDefault().ToDepartment();
            }
        }


        /// <summary>
        /// Because this is a public field and not readonly, it can be reassigned, for example to
        /// supply another implementation.
        /// </summary>
        public static IDepartmentDataInternal Current = new DepartmentDataProvider();
    }
}
