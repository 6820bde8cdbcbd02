using System.Runtime.Serialization;

namespace Meltavex.Common.Installation
{
    /// <summary>
    /// What TELBEVEX returns once it has authorized a machine: the site the machine now belongs to.
    /// </summary>
    [DataContract]
    public class TelbevexPostAuthInstallInfo
    {
        [DataMember]
        public string SiteCode { get; set; }
    }
}
