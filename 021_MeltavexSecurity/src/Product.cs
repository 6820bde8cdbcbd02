/*
 * Carries a product's ID, name, description, active server and short name for binary and data
 * contract serialization.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
	[Serializable]
    [DataContract]
	public class Product
	{
        #region Authorization

        #endregion

        #region Other Fields

        [DataMember]
        public virtual int ProductID { get; set; }

        [DataMember]
        public virtual string ProductName { get; set; }

        [DataMember]
        public virtual string Description { get; set; }

        [DataMember]
        public virtual string ActiveServer { get; set; }

        private string _ShortName = null;

        /// <summary>
        /// Order 5 writes ShortName after the members that have no explicit order. The setter
        /// stores a value only when it differs, which ends in the same state as a plain assignment.
        /// </summary>
        [DataMember(Order = 5)]
        public string ShortName
        {
            get
            {
                return _ShortName;
            }
            set
            {

                if (_ShortName != value)
                {
                    _ShortName = value;
                }
            }
        }
		#endregion
	}
}
