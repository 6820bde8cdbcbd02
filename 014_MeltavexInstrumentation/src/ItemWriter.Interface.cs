/*
 * Writes items singly or as arrays; the filter property type is unconstrained.
 */
namespace Meltavex.Instrumentation
{
    public interface IItemWriter<Item, ItemFilter>
    {
        void Add(Item newItem);
        void AddRange(Item[] newItems);
        ItemFilter Filter { get; set; }
    }
}
