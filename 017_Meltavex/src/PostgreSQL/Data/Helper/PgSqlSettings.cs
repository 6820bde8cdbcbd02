/*
 * Default settings for the Main and Local instances, exposed as a replaceable, process-wide
 * Current.
 */
namespace PostgreSQL.Data.Helper
{
    public class PgSqlSettings : PgSqlSettingsBase, IPgSqlSettings
    {
        public const string MainInstanceDescription = "Main";

        public const string LocalInstanceDescription = "Local";

        public static IPgSqlSettings Current { get; set; } = new PgSqlSettings();

        /// <summary>
        /// Through the interface this flag is read-only: reading returns the base value, and
        /// setting throws NotSupportedException.
        /// </summary>
        bool IPgSqlSettings.UserInitiatedUpgrade
        {
            get
            {
                return UserInitiatedUpgrade;
            }
            set
            {
                throw new System.NotSupportedException();
            }
        }
    }
}
