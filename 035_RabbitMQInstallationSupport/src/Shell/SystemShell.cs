/*
 * Runs external executables as hidden child processes and manages environment variables and
 * processes for the installer, reporting each step through Current.Logger. Run and TryRun both go
 * through Execute, which checks that the executable exists, quotes each argument, captures stdout
 * and stderr line by line and waits with an optional timeout. Run turns a nonzero exit code into a
 * logged exception, while TryRun hands the results back for the caller to judge. SecretArgument
 * values reach the process, but only their masked text appears in reports. Current.Logger and
 * Current.FileSystem must be set before any run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace RabbitMQ.InstallationSupport.Shell
{
    public class SystemShell : IShell
    {
        /// <summary>
        /// An argument containing any of these is wrapped in double quotes. Backslash and colon are
        /// included, so every full Windows path gets quoted; so are blanks, which would split the argument.
        /// </summary>
        static char[] _cmdReservedChars = new char[] { ':', '&', '\\', '<', '>', '^', '|', '"', ' ', '\t' };
        /// <summary>
        /// When set, exception reports include the full ToString text with the stack trace instead
        /// of only the message.
        /// </summary>
        readonly bool _verboseMode;

        public SystemShell(bool verboseMode)
        {
            _verboseMode = verboseMode;
        }

        void IShell.Run(ShellCommand command, params object[] arguments)
        {
            // A null timeout makes Execute wait for the process without limit.
            Run(command, timeout: null, arguments);
        }

        void IShell.Run(ShellCommand command, TimeSpan timeout, params object[] arguments)
        {
            Run(command, timeout, arguments);
        }

        private void Run(ShellCommand command, TimeSpan? timeout, params object[] arguments)
        {
            var argumentsText = GetDisplayString(arguments);
            Report($"[RUN] {command.ExecutionFile} {argumentsText}");

            // The error case builds one exception, attaches the command, masked arguments, exit
            // code and both outputs to its Data, logs it and then throws it to the caller.
            var result = Execute(command, timeout, arguments);
            if (result.ExitCode != 0)
            {
                Exception exception = new Exception($"Command {command} was executed with errors.");
                exception.Data["Command"] = command.ToString();
                exception.Data["Arguments"] = argumentsText;
                exception.Data["ExitCode"] = result.ExitCode;
                exception.Data["ErrorOutput"] = result.ErrorOutput;
                exception.Data["Output"] = result.Output;
                Current.Logger.Error(exception.ToString());
                throw exception;
            }
        }

        /// <summary>
        /// Unlike Run, a nonzero exit code is returned in the results and not thrown; a missing
        /// executable or a start failure still throws.
        /// </summary>
        ExecutionResults IShell.TryRun(ShellCommand command, params object[] arguments)
        {
            Report($"[TRY RUN] {command.ExecutionFile} {GetDisplayString(arguments)}");
            return Execute(command, timeout: null, arguments);
        }

        ExecutionResults IShell.TryRun(ShellCommand command, TimeSpan timeout, params object[] arguments)
        {
            Report($"[TRY RUN] {command.ExecutionFile} {GetDisplayString(arguments)}");
            return Execute(command, timeout, arguments);
        }

        /// <summary>
        /// SecretArgument.ToString returns its masked text, so secrets never reach this string. A
        /// null array gives an empty string.
        /// </summary>
        private static string GetDisplayString(object[] arguments)
        {
            return string.Join(" ", arguments ?? Array.Empty<string>());
        }

        void IShell.Report(string message)
        {
            Report(message);
        }

        /// <summary>
        /// Logged as an error with the exception attached; verbose mode switches the message to the
        /// stack-trace form.
        /// </summary>
        void IShell.Report(Exception exception)
        {
            var message = _verboseMode
                ? exception.ToString()
                : exception.Message;

            Current.Logger.Error(message, exception);
        }

        string IShell.GetEnvironmentVariable(string variable, EnvironmentVariableTarget target)
        {
            return Environment.GetEnvironmentVariable(variable, target);
        }

        /// <summary>
        /// Sets the same value once for each listed target; an empty targets list changes nothing.
        /// </summary>
        void IShell.SetEnvironmentVariable(string variable, string value, params EnvironmentVariableTarget[] targets)
        {
            foreach (EnvironmentVariableTarget target in targets)
            {
                Environment.SetEnvironmentVariable(variable, value, target);
            }
        }

        void IShell.AddToPathEnvironmentVariable(string path, params EnvironmentVariableTarget[] targets)
        {
            foreach (EnvironmentVariableTarget target in targets)
            {
                string pathEnvironmentVariable = Environment.GetEnvironmentVariable("PATH", target);
                // The check is a substring match on the whole PATH value. For example, C:\Tools
                // counts as present when C:\Tools\bin is listed, and a new entry is appended after
                // a semicolon.
                if (!pathEnvironmentVariable.Contains(path))
                {
                    pathEnvironmentVariable += ";" + path;
                    Report($"Add {path} to PATH for {target}");
                    Environment.SetEnvironmentVariable("PATH", pathEnvironmentVariable, target);
                    // PATH is read back so that the report shows the value actually stored for
                    // that target.
                    pathEnvironmentVariable = Environment.GetEnvironmentVariable("PATH", target);
                    Report($"Now PATH for {target} is: {pathEnvironmentVariable}");
                }
            }
        }

        /// <summary>
        /// Kills every process with that name without waiting for it to exit; when none is running
        /// it does nothing.
        /// </summary>
        void IShell.KillProcessByName(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                Current.Shell.Report("Killing process with name " + process.ProcessName);
                process.Kill();
            }
        }

        void IShell.WaitForProcessToFinishByName(string processName, TimeSpan timeout)
        {
            // The cast truncates, so 60.9 s waits 60000 ms. Processes are awaited in turn, so the
            // total wait can reach the count times the timeout, and a process still running
            // afterwards is left alone.
            var timeoutInSeconds = (int)timeout.TotalSeconds;
            var processesToWaitFor = Process.GetProcessesByName(processName);
            Current.Shell.Report($"Processes with name {processName} found: {processesToWaitFor.Length}");
            foreach (var process in processesToWaitFor)
            {
                Current.Shell.Report($"Awaiting process with name {processName} to exit for {timeoutInSeconds} seconds...");
                process.WaitForExit(timeoutInSeconds * 1000);
            }
        }

        /// <summary>
        /// The Process target is always set, so processes started later by this one inherit
        /// ERLANG_HOME. Machine is added only on request.
        /// </summary>
        void IShell.SetErlangHomeEnvironmentVariable(System.Version erlangVersion, bool systemVariableToo)
        {
            var erlangRootFolder = Current.FileSystem.GetErlangRootFolder(erlangVersion);
            var targets = new List<EnvironmentVariableTarget> { EnvironmentVariableTarget.Process };
            if (systemVariableToo) targets.Add(EnvironmentVariableTarget.Machine);
            Current.Shell.Report("Set " + FileSystem.ErlangHomeEnvironmentVariableName + " process " + (systemVariableToo ? "and system " : string.Empty) + "environment variable to '" + erlangRootFolder + "'");
            Current.Shell.SetEnvironmentVariable(FileSystem.ErlangHomeEnvironmentVariableName, erlangRootFolder, targets.ToArray());
        }

        /// <summary>
        /// Plain reports go to the logger at notify level; exception reports use the error level
        /// above.
        /// </summary>
        private static void Report(string message) => Current.Logger.Notify(message);

        private ExecutionResults Execute(ShellCommand command, TimeSpan? timeout, params object[] arguments)
        {
            // The missing-file check runs before any process is created and names the file and
            // folder separately.
            if (!Current.FileSystem.FileExists(command.ExecutionPath))
            {
                throw new Exception("Can't find executable file '" + command.ExecutionFile + "' in " + command.BaseFolder);
            }
            var startInfo = new ProcessStartInfo
            {
                FileName = command.ExecutionPath,
                WorkingDirectory = command.BaseFolder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            };

            // Only here is SecretArgument.Value unwrapped; every other argument is converted with
            // ToString, and each result is then escaped and joined with blanks.
            if (arguments?.Any() == true)
            {
                var processedArguments = arguments.Select(a =>
                {
                    if (a is SecretArgument sa) return sa.Value;
                    return a.ToString();
                });
                startInfo.Arguments = string.Join(" ", processedArguments.Select(a => EscapeArgument(a)));
            }

            var process = new Process { StartInfo = startInfo };
            StringBuilder output = new StringBuilder();
            StringBuilder errorOutput = new StringBuilder();
            // Output lines are logged as they arrive: stdout at verbose level and stderr as
            // warnings. Null Data marks the end of a stream and is skipped.
            process.OutputDataReceived += (object e, DataReceivedEventArgs args) =>
            {
                if (args.Data != null)
                {
                    Current.Logger.Verbose(args.Data);
                    output.AppendLine(args.Data);
                }
            };
            process.ErrorDataReceived += (object e, DataReceivedEventArgs args) =>
            {
                if (args.Data != null)
                {
                    Current.Logger.Warning(args.Data);
                    errorOutput.AppendLine(args.Data);
                }
            };
            try
            {
                process.Start();

                // Asynchronous reading starts right after Start, so full pipe buffers cannot block
                // the child while this thread waits.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // The cast applies before the multiply, so 90.5 s gives 90000 ms and 0.5 s gives 0
                // ms. A zero or negative timeout waits without limit. If the process is still
                // running when a timed wait ends, it is killed and its exit is awaited.
                if (timeout != null && timeout.Value.TotalSeconds > 0)
                {
                    int Timeout = (int)timeout.Value.TotalSeconds * 1000;
                    if (!process.WaitForExit(Timeout))
                    {
                        process.Kill();
                        process.WaitForExit(Timeout);
                    }
                }
                else
                {
                    process.WaitForExit();
                }

                // The exit code is read only after a wait has returned, and the text holds
                // whatever lines the handlers collected by then.
                return new ExecutionResults
                {
                    ExitCode = process.ExitCode,
                    ErrorOutput = errorOutput.ToString(),
                    Output = output.ToString(),
                };
            }
            catch (Exception ex)
            {
                // Adds the command path and masked arguments to the exception's Data and rethrows
                // it with its original stack.
                ex.Data["Command"] = command.ExecutionPath;
                ex.Data["Arguments"] = GetDisplayString(arguments);
                throw;
            }
            finally
            {
                // The Process is disposed on every path, after the results have been copied out or
                // the exception has been rethrown.
                process.Dispose();
            }
        }
        /// <summary>
        /// The result is one argument as cmd-style parsing expects it. abc stays abc, C:\x becomes
        /// "C:\x", and he"llo first becomes he\"llo and is then quoted because it now holds a
        /// backslash. An argument that already begins and ends with a quote, including a lone ", is
        /// returned unchanged.
        /// </summary>
        internal static string EscapeArgument(string argument)
        {
            // If its escaped already we should not add "
            if (argument.StartsWith("\"") && argument.EndsWith("\""))
            {
                return argument;
            }

            if (argument.Contains('\"'))
            {
                argument = argument.Replace("\"", "\\\"");
            }

            // we only need to put quotes around reserved chars
            return argument.IndexOfAny(_cmdReservedChars) > -1 ? $"\"{argument}\"" : argument;
        }
    }
}
