using System;
using System.Runtime.Serialization;
using Meltavex.Common.Configuration;
using Meltavex.Instrumentation;
using Meltavex.Security;

namespace Meltavex.Common.Installation
{
    /// <summary>
    /// Describes this machine to TELBEVEX when it is authorized with an activation key
    /// (IInstallationStore.Authorize).
    /// </summary>
    [DataContract]
    public class MachineInfo
    {
        [DataMember]
        public string ComputerName { get; set; }

        [DataMember]
        public string SecurityID { get; set; }

        [DataMember]
        public string SiteCode { get; set; }

        [DataMember]
        public string OperatingSystem { get; set; }

        [DataMember]
        public string UserName { get; set; }

        /// <summary>
        /// Gets the information about the current machine. The machine SID comes from the Windows
        /// account database; where the host has none, it is left empty and the rest is still sent.
        /// </summary>
        public static MachineInfo GetInfo()
        {
            var info = new MachineInfo
            {
                ComputerName = Environment.MachineName,
                SiteCode = CompanySettings.SiteCode,
                OperatingSystem = Environment.OSVersion.ToString(),
                UserName = string.Format("{0}\\{1}", Environment.UserDomainName, Environment.UserName)
            };

            try
            {
                info.SecurityID = Win32.GetLocalMachineSID();
            }
            catch (Exception ex)
            {
                Logging.Default.Warning("Unable to get the machine SID.", ex);
            }

            return info;
        }
    }
}
