/*
 * Carries a facility's image bytes and their formats, with its ID, name and modification time, as
 * a data contract without the address and contact members.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class FacilityImageData
    {
        [DataMember]
        public int FacilityID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public byte[] LargeImage { get; set; }
        [DataMember]
        public string LargeImageFormat { get; set; }
        [DataMember]
        public byte[] SmallImage { get; set; }
        [DataMember]
        public string SmallImageFormat { get; set; }
        [DataMember]
        public DateTime ModifiedTime { get; set; }
    }
}
