/*
 * Describes a product by ID, full name, description and short name for serialization.
 */
using System;
using System.Runtime.Serialization;
namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class ProductInfo
    {
        [DataMember]
        public int ProductID { get; set; }
        [DataMember]
        public string ProductName { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string ShortName { get; set; }
    }
}
