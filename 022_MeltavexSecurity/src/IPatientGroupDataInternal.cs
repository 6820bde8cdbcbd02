namespace Meltavex.Security
{
    public interface IPatientGroupDataInternal : IPatientGroupData
    {
    }
}
