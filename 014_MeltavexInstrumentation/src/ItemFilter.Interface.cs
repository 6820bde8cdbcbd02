/*
 * Predicate contract that decides whether a single item passes.
 */
namespace Meltavex.Instrumentation
{
    public interface IItemFilter<Item>
    {
        bool Matches(Item item);
    }
}
