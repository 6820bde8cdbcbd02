/*
 * Read-only security context that passes false to the InternalSecurityContext constructor.
 */
using Npgsql;


namespace Meltavex.Security.Data.Internal
{
    public class InternalSecurityReadOnlyContext : InternalSecurityContext
    {
        public InternalSecurityReadOnlyContext() :
            base(false)
        {
        }
    }
}
