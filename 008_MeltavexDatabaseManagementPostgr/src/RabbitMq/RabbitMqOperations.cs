namespace Meltavex.Database.Management.RabbitMq
{
    /// <summary>
    /// Display names of the maintenance operations run against RabbitMQ.
    /// </summary>
    public class RabbitMqOperations
    {
        public static string UpdateRabbitMQ = "Update RabbitMQ";
    }
}
