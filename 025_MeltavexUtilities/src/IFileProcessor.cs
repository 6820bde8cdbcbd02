/*
 * Contract for a component that handles one file given its name.
 */
namespace Meltavex.Utilities
{
    public interface IFileProcessor
    {
        void Process(string filename);
    }
}
