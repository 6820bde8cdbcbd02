/*
 * Holds one stored parameter record for binary or data contract serialization, keyed by a GUID,
 * with an expiry time, product, audit name and use counts. Each serialized property wraps a
 * private field, and its setter writes only when the new value differs. The constructor and the
 * deserialization callback both call Initialize, so any setup placed there runs whether an
 * instance is built in code or rebuilt by a serializer.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Meltavex.Security
{
    /// <summary>
    /// IsReference = true makes the data contract serializer write each instance once and refer to
    /// it by id afterward, so shared or cyclic references keep their identity.
    /// </summary>
    [Serializable]
    [DataContract(IsReference = true)]
    public class ExternalParametersLookup
    {
        #region Private fields

        // primary key fields
        private Guid _parameter_uid = default(Guid);

        // other fields
        private string _parameters;
        private DateTime? _expirationUtc = default(DateTime?);
        private int _productID;
        private string _auditAs;
        private int _totalUses;
        private int? _maximumUses = default(int?);


        #endregion

        #region Constructors and Initializers

        /// <summary>
        /// Initializes a new instance of the <see cref="ExternalParametersLookup"/> class.
        /// </summary>
        public ExternalParametersLookup()
        {

            Initialize();
        }

        #endregion

        #region Public properties

        /// <summary>
        /// The Order values fix the element order on the wire; renumbering them changes the
        /// serialized form that other endpoints read.
        /// </summary>
        [DataMember(Order = 1)]
        public Guid ParameterUid
        {
            get
            {
                return _parameter_uid;
            }
            set
            {
                if (_parameter_uid != value)
                {
                    _parameter_uid = value;
                }
            }
        }
        [DataMember(Order = 2)]
        public string Parameters
        {
            get
            {
                return _parameters;
            }
            set
            {
                if (_parameters != value)
                {
                    _parameters = value;
                }
            }
        }
        [DataMember(Order = 3)]
        public DateTime? ExpirationUtc
        {
            get
            {
                return _expirationUtc;
            }
            set
            {
                if (_expirationUtc != value)
                {
                    _expirationUtc = value;
                }
            }
        }
        [DataMember(Order = 4)]
        public int ProductID
        {
            get
            {
                return _productID;
            }
            set
            {
                if (_productID != value)
                {
                    _productID = value;
                }
            }
        }
        /// <summary>
        /// Product has no DataMember attribute, so the data contract serializer drops it, while
        /// binary serialization still keeps its backing field.
        /// </summary>
        public string Product { get; set; }
        [DataMember(Order = 5)]
        public string AuditAs
        {
            get
            {
                return _auditAs;
            }
            set
            {
                if (_auditAs != value)
                {
                    _auditAs = value;
                }
            }
        }
        [DataMember(Order = 6)]
        public int TotalUses
        {
            get
            {
                return _totalUses;
            }
            set
            {
                if (_totalUses != value)
                {
                    _totalUses = value;
                }
            }
        }
        /// <summary>
        /// Nullable, unlike TotalUses, so a record can carry no maximum at all; nothing in this
        /// class compares the two counts.
        /// </summary>
        [DataMember(Order = 7)]
        public int? MaximumUses
        {
            get
            {
                return _maximumUses;
            }
            set
            {
                if (_maximumUses != value)
                {
                    _maximumUses = value;
                }
            }
        }


        #endregion

        #region Initialize values

        /// <summary>
        /// Initialize values on an object level.
        /// </summary>
        private void Initialize()
        {
 
        }

        #endregion

        #region Deserialize values

        /// <summary>
        /// Initialize values on an object level.
        /// </summary>
        [OnDeserializing]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void OnDeserializing(StreamingContext context)
        {
            // The data contract serializer builds the object without running its constructor or
            // field initializers, so this callback, which runs before members are filled in, is
            // where Initialize gets its turn.
            Initialize();
        }
        #endregion
    }
}
