namespace Meltavex.SiteManagement.PreAuthorizedSetup.StaticClasses
{
    /// <summary>
    /// Shared mutable state for the setup steps, with no synchronisation between threads.
    /// </summary>
    public static class Steps
    {        
        public static int NumberOfSteps { get; set; }
        public static int CurrentStep { get; set; }
        /// <summary>
        /// Read by GetMeltavexProductInstallPath, so it must be set before any install path is
        /// computed.
        /// </summary>
        public static string SelectedDrive { get; set; }
        public static string OperatingSystem { get; set; }
    }
}
