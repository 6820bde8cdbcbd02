namespace RabbitMQ.InstallationSupport.Scenarios
{
    public enum SoftwareType
    {
        Erlang,
        RabbitMq
    }
}
