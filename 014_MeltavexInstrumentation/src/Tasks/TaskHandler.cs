/*
 * Declares the parameterless void callback that a RetryTask runs as its unit of work.
 */
namespace Meltavex.Instrumentation.Tasks
{
    public delegate void TaskHandler();
}
