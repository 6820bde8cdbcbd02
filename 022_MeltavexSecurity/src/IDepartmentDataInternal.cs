namespace Meltavex.Security
{
    [System.ServiceModel.ServiceContract] // the DepartmentDataService contract: reads and writes under one name
    public interface IDepartmentDataInternal : IReadDepartment, IChangeDepartment
    {
    }
}
