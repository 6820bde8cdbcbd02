/*
 * Base for commands the shell runs. Subclasses set the folder and executable name, and
 * ExecutionPath joins them into the path that the shell checks for, starts and uses as display
 * text.
 */
using System.IO;

namespace RabbitMQ.InstallationSupport.Shell
{
    public abstract class ShellCommand
    {
        public string BaseFolder { get; protected set; }
        public string ExecutionFile { get; protected set; }
        public string ExecutionPath => Path.Combine(BaseFolder, ExecutionFile);

        public override string ToString()
        {
            return ExecutionPath;
        }
    }
}
