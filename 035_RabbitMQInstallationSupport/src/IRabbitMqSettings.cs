namespace RabbitMQ.InstallationSupport
{
    public interface IRabbitMqSettings
    {
        string ErlangCookie { get; set; }
        string DefaultMeltavexVhost { get; }
    }
}
