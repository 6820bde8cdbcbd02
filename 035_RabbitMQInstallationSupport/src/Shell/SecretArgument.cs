/*
 * Wraps a command-line value so that reports and display strings show DisplayText, a run of
 * asterisks, while the shell passes Value to the started process.
 */
namespace RabbitMQ.InstallationSupport.Shell
{
    public class SecretArgument
    {

        public string Value { get; set; }
        public override string ToString()
        {
            return DisplayText;
        }
        public string DisplayText { get; set; } = "**********************";
    }
}
