/*
 * Publishes a TaskManager's progress as five trivial values grouped under "<taskName> Tasks": the
 * state, the task list, the current task, and the name and time of the last completed task. The
 * constructor subscribes to TaskCompleted. Each completion recomputes the state by comparing the
 * last completed task with the final entry of GetTaskList. Once the final task is reached, the
 * handler unsubscribes. Building the monitor registers nothing; a caller must pass
 * GetDataProviders to a host, as MonitorStartupTasks does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Meltavex.Instrumentation.Tasks;
using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics.Service.Support
{
    internal class TasksMonitor
    {
        private enum TasksState
        {
            Unknown = 0,
            Processing = 1,
            Complete = 2
        };

        private readonly TaskManager _taskManager;
        /// <summary>
        /// Stays Unknown until the first TaskCompleted event, so it never shows Processing before
        /// any task finishes.
        /// </summary>
        private TasksState _tasksState;

        private readonly AdHocDataProvider _tasksStateProvider;
        private readonly AdHocDataProvider _currentTaskNameProvider;
        private readonly AdHocDataProvider _lastCompletedTaskNameProvider;
        private readonly AdHocDataProvider _lastCompletedTaskTimeProvider;
        private readonly AdHocDataProvider _listOfTasksProvider;

        public TasksMonitor(TaskManager taskManager, string taskName = "Start Up")
        {
            _taskManager = taskManager;
            // With the default name "Start Up", the group path becomes "Start Up Tasks".
            taskName = taskName + " Tasks";
            _taskManager.TaskCompleted += TasksManagerOnTaskCompleted;
            _tasksStateProvider = new AdHocDataProvider(taskName, "Current State", 
                "The current state of the startup tasks.",InformationCost.Trivial, _taskStatesDelegate);
            _listOfTasksProvider = new AdHocDataProvider(taskName, "Tasks", "List of all tasks to be performed",
                InformationCost.Trivial, _listOfTasksDelegate);
            _lastCompletedTaskNameProvider = new AdHocDataProvider(taskName, "Last Task Completed", 
                "The name of the last successfully completed task",InformationCost.Trivial, _lastCompletedTaskNameDelegate);
            _lastCompletedTaskTimeProvider = new AdHocDataProvider(taskName, "Last Task Completion Time",
                "The time the previous task completed",InformationCost.Trivial, _lastCompletedTaskTimeDelegate);
            _currentTaskNameProvider = new AdHocDataProvider(taskName, "Current Task", "The current task",
                InformationCost.Trivial, _currentTaskNameDelegate);
        }

        private DiagnosticValue _taskStatesDelegate()
        {
            return new DiagnosticValue(_tasksState.ToString());
        }

        private DiagnosticValue _currentTaskNameDelegate()
        {
            return new DiagnosticValue(_taskManager.CurrentTaskName);
        }

        private DiagnosticValue _lastCompletedTaskNameDelegate()
        {
            return new DiagnosticValue(_taskManager.LastTaskCompleted);
        }

        private DiagnosticValue _lastCompletedTaskTimeDelegate()
        {
            return new DiagnosticValue(_taskManager.LastTaskCompletionTime);
        }

        private DiagnosticValue _listOfTasksDelegate()
        {
            var tasks = _taskManager.GetTaskList();
            // For example, a list of "Load" and "Connect" is shown as "Load, Connect", and an
            // empty list as an empty string.
            return new DiagnosticValue(string.Join(", ", tasks));
        }

        private void TasksManagerOnTaskCompleted(object sender, EventArgs eventArgs)
        {
            // With a task list of A, B and C, finishing A or B gives Processing and finishing C
            // gives Complete. Last() throws InvalidOperationException if the list is empty.
            _tasksState = _taskManager.LastTaskCompleted == _taskManager.GetTaskList().Last()
                ? TasksState.Complete
                : TasksState.Processing;

            if (_tasksState == TasksState.Processing)
                return;

            // After unsubscribing, later completions no longer change the state, so it stays
            // Complete.
            _taskManager.TaskCompleted -= TasksManagerOnTaskCompleted;
        }


        /// <summary>
        /// A new array is built on each call, in a fixed order, from the providers created once in
        /// the constructor.
        /// </summary>
        public IAdHocDataProvider[] GetDataProviders()
        {
            return new IAdHocDataProvider[]
            {
                _tasksStateProvider,
                _listOfTasksProvider,
                _currentTaskNameProvider,
                _lastCompletedTaskNameProvider,
                _lastCompletedTaskTimeProvider
            };
        }
    }
}
