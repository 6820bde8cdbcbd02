namespace Meltavex.Security
{
    public interface IDepartmentDataInternal : IReadDepartment, IChangeDepartment
    {
    }
}
