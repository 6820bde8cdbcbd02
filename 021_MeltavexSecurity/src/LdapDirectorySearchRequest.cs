/*
 * Pairs a directory ID with a System.DirectoryServices.Protocols SearchRequest and a common-name
 * filter string, packaged as one serializable request.
 */
using System;
using System.Runtime.Serialization;
using System.DirectoryServices.Protocols;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class LdapDirectorySearchRequest
    {
        [DataMember]
        public int DirectoryID { get; set; }
        [DataMember]
        public SearchRequest SearchInfo { get; set; }
        [DataMember]
        public string CommonNameFilter { get; set; }
    }
}
