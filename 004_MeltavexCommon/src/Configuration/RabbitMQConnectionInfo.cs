/*
 * Builds a connect point from the address of the preferred "Database" connect point and the port
 * TenantHelper gives for the "RabbitMQ" service under "Database". Any failure getting the database
 * point surfaces as an ApplicationException, with no inner exception.
 */
namespace Meltavex.Common.Configuration
{
    using System;
    using Meltavex.Common.Remoting;
    using Meltavex.Remote.Client;

    public static class RabbitMQConnectionInfo
    {
        public static ConnectPoint GetRabbitMQConnectionSettings()
        {
            string address;

            try
            {
                address = ConnectPointManager.GetPreferredConnectPoint("Database").Address;
            }
            catch
            {
                throw new ApplicationException("The 'Database' connect point is not available but is required to initialize the 'Rabbit MQ' connect point.");
            }

            int port = TenantHelper.GetDefaultPortForService("Database", "RabbitMQ");
            return new ConnectPoint(address, port);
        }
    }
}
