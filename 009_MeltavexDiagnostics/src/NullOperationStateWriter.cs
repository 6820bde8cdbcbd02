/*
 * An operation writer whose methods all do nothing, usable where a writer is required but nothing
 * should be recorded.
 */
using System;

namespace Meltavex.Diagnostics
{
    public class NullOperationStateWriter : IOperationStateWriter
    {
        public void BeginOperation()
        {
        }

        public void EndOperation(long elapsedTicks)
        {
        }

        public void EndOperation(long elapsedTicks, bool success)
        {
        }

        public void EndOperation(long elapsedTicks, Exception ex)
        {
        }
    }
}
