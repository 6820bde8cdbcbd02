/*
 * Wraps a caller-supplied handler as a RetryTask named "Finishing Up" that is retried every 30
 * seconds.
 */
namespace Meltavex.Instrumentation.Tasks
{
	public class FinishUpTask : RetryTask
	{
        public FinishUpTask(TaskHandler finishUpTask)
		{
            RetryInterval = System.TimeSpan.FromSeconds(30);
			Description = "Finishing Up";
			TaskMethod = finishUpTask;
		}
	}
}
