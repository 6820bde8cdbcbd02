using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class LdapDirectoryInfo
    {
        #region Public Properties

        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }

        [DataMember]
        public string ServerPort { get; set; }

        [DataMember]
        public string UserDN { get; set; }

        [DataMember]
        public string BaseSearchDN { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public int AuthenticationType { get; set; }

        [DataMember]
        public DateTime ModifiedTimeUTC { get; set; }

        #endregion
    }
}
