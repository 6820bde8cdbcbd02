/*
 * Overrides the base installer's three naming properties with fixed text. The service name and
 * display name are identical, so changing one without the other makes them differ.
 */
using Microsoft.Win32;

using Meltavex.Instrumentation;
using Meltavex.Common.Installation;
using Meltavex.Security;
using Meltavex.Installation;

namespace Meltavex.SiteManagement
{
    public class InstallationManagerServiceInstaller : MeltavexServiceInstaller
    {
        public override string RootServiceName
        {
            get { return "Meltavex Installation Manager"; }
        }

        public override string RootDisplayName
        {
            get { return "Meltavex Installation Manager"; }
        }

        public override string ServiceDescription
        {
            get { return "Meltavex Installation Service Installs Meltavex products on managed systems."; }
        }
    }
}
