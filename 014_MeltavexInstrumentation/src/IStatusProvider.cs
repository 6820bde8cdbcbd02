/*
 * Generic contract for reading a component's status and resetting it.
 */
namespace Meltavex.Instrumentation
{
    public interface IStatusProvider<StatusType>
    {
        StatusType GetStatus();
        void ResetStatus();
    }
}
