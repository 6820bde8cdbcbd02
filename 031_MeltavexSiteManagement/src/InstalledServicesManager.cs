/*
 * Forwards each IServiceManagement call to the static InstalledServices helpers. It derives from
 * MarshalByRefObject so a caller in another application domain gets a proxy to this instance
 * rather than a copy.
 */
using System;
using Meltavex.Common.Installation;
using Meltavex.Instrumentation;
using Meltavex.BackgroundJobs;

namespace Meltavex.SiteManagement
{
    internal class InstalledServicesManager : MarshalByRefObject, IServiceManagement
    {
        /// <summary>
        /// These members are explicit interface implementations, so they can only be reached
        /// through an IServiceManagement reference.
        /// </summary>
        void IServiceManagement.StopServices()
        {
            Meltavex.Common.Installation.InstalledServices.StopAll();
        }

        void IServiceManagement.StopServices(params string[] servicesToExclude)
        {
            Meltavex.Common.Installation.InstalledServices.StopAllExcept(servicesToExclude);
        }

        void IServiceManagement.StartServices()
        {
            Meltavex.Common.Installation.InstalledServices.StartAll();
        }

        void IServiceManagement.StartServices(params string[] servicesToExclude)
        {
            Meltavex.Common.Installation.InstalledServices.StartAllExcept(servicesToExclude);
        }

        /// <summary>
        /// A restart stops every service before starting any.
        /// </summary>
        void IServiceManagement.RestartServices()
        {
            Meltavex.Common.Installation.InstalledServices.StopAll();
            Meltavex.Common.Installation.InstalledServices.StartAll();
        }

    }
}
