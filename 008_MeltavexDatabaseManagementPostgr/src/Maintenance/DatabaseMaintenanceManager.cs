namespace Meltavex.Database.Management
{
    /// <summary>
    /// Gives the processors that maintain each database of one kind.
    /// </summary>
    public abstract class DatabaseMaintenanceManager
    {
        public abstract DatabaseMaintenanceProcessor[] GetProcessors();
    }
}
