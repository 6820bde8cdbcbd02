/*
 * Defines a runnable self-test and a collection that exposes several such tests.
 */
using System.Collections.Generic;
namespace Meltavex.Diagnostics
{
    public interface ISelfTest
    {
        void RunTest();
    }

    public interface ISelfTestCollection
    {
        IEnumerable<ISelfTest> Tests { get; }
    }
}
