/*
 * Contract for a named service that can be started and stopped.
 */
namespace Meltavex.Common.Interfaces
{
    public interface IMeltavexServiceProvider
    {
        void Start();

        void Stop();

        string Name { get; }
    }
}
