using System;

namespace RabbitMQ.InstallationSupport.Shell
{
    /// <summary>
    /// Runs commands and reports progress. Run throws on a non-zero exit code, TryRun returns it.
    /// </summary>
    public interface IShell
    {
        void Run(ShellCommand command, params object[] arguments);
        void Run(ShellCommand command, TimeSpan timeout, params object[] arguments);
        ExecutionResults TryRun(ShellCommand command, params object[] arguments);
        ExecutionResults TryRun(ShellCommand command, TimeSpan timeout, params object[] arguments);
        void Report(string message);
        void Report(Exception exception);
        string GetEnvironmentVariable(string variable, EnvironmentVariableTarget target);
        void SetEnvironmentVariable(string variable, string value, params EnvironmentVariableTarget[] targets);
        void AddToPathEnvironmentVariable(string path, params EnvironmentVariableTarget[] targets);
        void KillProcessByName(string processName);
        void WaitForProcessToFinishByName(string processName, TimeSpan timeout);
        void SetErlangHomeEnvironmentVariable(System.Version erlangVersion, bool systemVariableToo);
    }
}
