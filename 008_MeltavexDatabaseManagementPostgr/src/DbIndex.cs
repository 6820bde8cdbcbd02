/*
 * Holds an index's schema and name; FullName joins them, so schema "site" and name "ix" give
 * "site.ix".
 */
namespace Meltavex.Database.Management.PostgreSql
{
    internal class DbIndex
    {
        public string Name
            {
            get; set;
            }
        public string SchemaName
            {
            get; set;
            }

        public string FullName
            {
            get
                {
                return SchemaName + "." + Name;
                }
            }
        }
}
