/*
 * Reads statistic records by filter and lists statistic names, either all or per product.
 */
namespace Meltavex.Instrumentation
{
    public interface IStatisticReader : IItemReader<StatisticInfo, StatisticInfoFilter>
    {
        string[] GetAllNames();
        string[] GetNames(string product);
    }

}
