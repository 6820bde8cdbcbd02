/*
 * Holds the configure, write and read permission patterns of a RabbitMQ user on a virtual host.
 */
namespace RabbitMQ.InstallationSupport
{
    //All regex patterns are supported according to http://rabbitmq.github.io/rabbitmq-management/rabbitmqadmin.1.html
    public class UserVhostPermissions
    {
        /// <summary>
        /// Leaves all three patterns null until they are set.
        /// </summary>
        public UserVhostPermissions()
        {
        }

        public UserVhostPermissions(string configurePermission, string writePermission, string readPermission)
        {
            ConfigurePermission = configurePermission;
            WritePermission = writePermission;
            ReadPermission = readPermission;
        }

        public string ConfigurePermission { get; set; }
        public string WritePermission { get; set; }
        public string ReadPermission { get; set; }

        /// <summary>
        /// Sets all three to .*, a regex matching any resource name, and overwrites any values
        /// passed to the constructor.
        /// </summary>
        public void PopulateAllPermissionsOnEveryEntity()
        {
            ConfigurePermission = ".*";
            WritePermission = ".*";
            ReadPermission = ".*";
        }
    }
}
