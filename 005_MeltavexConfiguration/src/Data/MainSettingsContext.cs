using System.Data.Common;

using Npgsql;
using NpgsqlTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Meltavex.Configuration.Data;
using Meltavex.Data;

using DbHelper = Meltavex.Data.DbHelper;

namespace Meltavex.Configuration.Data
{
    /// <summary>
    ///     Settings context for the "Main" database.
    /// </summary>
    public class MainSettingsContext : SettingsContextBase
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="MainSettingsContext"/> class.
        /// </summary>
        public MainSettingsContext()
            : base(DbHelper.DefaultConnectionStringSource.GetConnectionString(false), false)
        {
        }
    }
}
