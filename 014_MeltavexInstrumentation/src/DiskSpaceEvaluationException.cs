/*
 * An Exception subclass that adds nothing beyond a constructor taking only a message.
 */
using System;

namespace Meltavex.Instrumentation
{
    public class DiskSpaceEvaluationException : Exception
    {
        public DiskSpaceEvaluationException(string message)
            : base(message)
        {
        }
    }
}
