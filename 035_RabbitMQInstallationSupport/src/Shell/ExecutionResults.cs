/*
 * Carries the exit code of a finished process and the standard output and error text captured
 * while it ran.
 */
namespace RabbitMQ.InstallationSupport.Shell
{
    public class ExecutionResults
    {
        public int ExitCode { get; set; }
        public string Output { get; set; }
        public string ErrorOutput { get; set; }
    }
}
