using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Meltavex.Configuration.Data
{
    /// <summary>
    ///     The context on configuration
    /// </summary>
    public class ConfigurationReadOnlyContext : ConfigurationContext
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationReadOnlyContext"/> class.
        /// </summary>
        public ConfigurationReadOnlyContext()
            : base(false)
        {
        }
    }

}
