/*
 * Records one user's membership in a product: the user's ID and name, a comment, an enabled flag
 * and license acceptance.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class Membership
    {
        #region Public fields

        [DataMember]
        public virtual int UserID { get; set; }
        [DataMember]
        public virtual string UserName { get; set; }
        [DataMember]
        public virtual int ProductID { get; set; }
        [DataMember]
        public virtual string Comment { get; set; }
        [DataMember]
        public virtual bool Enabled { get; set; }
        /// <summary>
        /// Nullable, so acceptance can be unknown as well as true or false.
        /// </summary>
        [DataMember]
        public virtual bool? AcceptedLicense { get; set; }

        #endregion
    }
}
