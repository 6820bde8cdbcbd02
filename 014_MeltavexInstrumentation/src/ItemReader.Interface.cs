/*
 * Returns items matching a filter that is constrained to filter the same item type.
 */
namespace Meltavex.Instrumentation
{
    public interface IItemReader<Item, Filter> where Filter : Meltavex.Instrumentation.IItemFilter<Item>
    {
        Item[] GetItems(Filter filter);
    }
}
