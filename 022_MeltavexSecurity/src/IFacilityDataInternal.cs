namespace Meltavex.Security
{
    public interface IFacilityDataInternal : IFacilityData
    {
    }
}
