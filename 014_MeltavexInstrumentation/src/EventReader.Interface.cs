/*
 * Reads events by filter, counts events matching a filter, and lists applications.
 */
namespace Meltavex.Instrumentation
{
    public interface IEventReader : IItemReader<EventInfo, EventInfoFilter>
    {
        string[] GetApplications(string productName);
        int GetEventCount(EventFilter filter);
    }
}
