/*
 * Describes a facility's images by presence flags and format text rather than bytes; unlike
 * FacilityImageData, no image content travels with it.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class FacilityImageInfo
    {
        [DataMember]
        public int FacilityID { get; set; }
        [DataMember]
        public string FacilityName { get; set; }
        /// <summary>
        /// Nothing in this class ties this flag to LargeImageFormat being set.
        /// </summary>
        [DataMember]
        public bool HasLargeImage { get; set; }
        [DataMember]
        public string LargeImageFormat { get; set; }
        [DataMember]
        public bool HasSmallImage { get; set; }
        [DataMember]
        public string SmallImageFormat { get; set; }
        [DataMember]
        public DateTime ModifiedTime { get; set; }
    }
}
