/*
 * Wraps the caller's object-hosting handler as a RetryTask named "Host Remoting Objects", retried
 * every 30 seconds until it succeeds.
 */
namespace Meltavex.Instrumentation.Tasks
{
	public class HostRemotingObjectsTask : RetryTask
	{
        public HostRemotingObjectsTask(TaskHandler hostObjectsMethod)
		{
            RetryInterval = System.TimeSpan.FromSeconds(30);
			Description = "Host Remoting Objects";
            TaskMethod = hostObjectsMethod;
		}
	}
}
