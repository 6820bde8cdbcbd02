/*
 * Records an operation's start, then its completion with elapsed ticks and success or failure.
 */
using System;

namespace Meltavex.Diagnostics
{
    public interface IOperationStateWriter
    {
        void BeginOperation();

        void EndOperation(long elapsedTicks);

        void EndOperation(long elapsedTicks, Exception ex);

        void EndOperation(long elapsedTicks, bool success);
    }
}
