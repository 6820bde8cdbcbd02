/*
 * A RetryTask that, in debug mode, fails every 2 seconds until a debugger is attached or its
 * maximum wait has passed, two minutes by default. Only constructors given buildIsDebug true turn
 * debug mode on; the others leave it false, so the task succeeds on its first run.
 */
using System;
using System.Diagnostics;

namespace Meltavex.Instrumentation.Tasks
{
	public class WaitForDebuggerToAttachTask : RetryTask
	{
		private readonly bool _isDebugMode;

		public WaitForDebuggerToAttachTask() : this(TimeSpan.FromMinutes(2)) {}
		public WaitForDebuggerToAttachTask(bool buildIsDebug) : this(TimeSpan.FromMinutes(2), buildIsDebug) { }
		public WaitForDebuggerToAttachTask(TimeSpan maxWaitTime) : this(maxWaitTime, null) {}
		public WaitForDebuggerToAttachTask(TimeSpan maxWaitTime, bool buildIsDebug) : this(maxWaitTime, new Nullable<Boolean>(buildIsDebug)) {}

		/// <summary>
		/// This default is always replaced by the constructor's maxWaitTime.
		/// </summary>
		private readonly TimeSpan _maxWaitTime = TimeSpan.FromMinutes(2);
		private readonly Stopwatch _stopwatch = new Stopwatch();

		private WaitForDebuggerToAttachTask(TimeSpan maxWaitTime, Nullable<bool> buildIsDebug)
		{
			if(buildIsDebug.HasValue)
			{
				_isDebugMode = buildIsDebug.Value;
			}
			_maxWaitTime = maxWaitTime;
            RetryInterval = TimeSpan.FromSeconds(2);
			Description = "Waiting for debugger.";
            TaskMethod = Waiter;
			// The clock starts at construction, not at first run, so time spent on earlier tasks
			// counts toward the limit.
			_stopwatch.Start();
		}

		private void Waiter()
		{
			if(!_isDebugMode)
			{
				return;
			}
			if (_stopwatch.Elapsed > _maxWaitTime)
			{
				return;
			}
			if(!Debugger.IsAttached)
			{
				throw new Exception("Waiting for a debugger to attach.");
			}
		}
	}
}
