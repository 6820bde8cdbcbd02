using System;
using System.Runtime.Serialization;

namespace Meltavex.Security.Filters
{
    /// <summary>
    /// Search filter for roles; a blank product name matches no product.
    /// </summary>
    [Serializable]
    [DataContract]
    public class RoleFilter
    {
        #region Public fields

        [DataMember]
        public string ProductName;
        #endregion
    }
}
