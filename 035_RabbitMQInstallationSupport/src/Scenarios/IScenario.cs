namespace RabbitMQ.InstallationSupport.Scenarios
{
    /// <summary>
    /// One installation step for one kind of software.
    /// </summary>
    public interface IScenario
    {
        SoftwareType SoftwareType { get; }
        void Run();
    }
}
