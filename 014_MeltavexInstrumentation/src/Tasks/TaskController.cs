/*
 * Declares a parameterless delegate type with no return value for task callbacks.
 */
using Meltavex.Common.Configuration;
using Meltavex.Common.Logging;

namespace Meltavex.Instrumentation.Tasks
{
    public delegate void TaskHandler();
}
