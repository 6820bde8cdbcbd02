/*
 * Result of a password update: it echoes the request and reports database, Windows and product
 * outcomes as bit flags, alongside the base request ID, machine SID and error.
 */
using System;
using System.Runtime.Serialization;
using Meltavex.Common.Interfaces;

namespace Meltavex.Common.Interfaces
{
    [Serializable]
    [DataContract]
    public class PasswordUpdateResponse : TelbevexResponse
    {
        public PasswordUpdateResponse() { }

        /// <summary>
        /// The base copy fills only RequestID, MachineSID and Error; UpdateRequest and the three
        /// statuses stay at their defaults.
        /// </summary>
        public PasswordUpdateResponse(TelbevexResponse response)
            : base(response) { }

        [Flags]
        public enum DatabaseAuthorizationStatus
        {
            None = 0,
            InMain = 1,
            InLocal = 2
        }

        [Flags]
        public enum WindowsAuthorizationStatus
        {
            None = 0,
            Created = 1,
            NewPasswordIsCurrent = 2,
            OldPasswordIsCurrent = 4
        }

        [Flags]
        public enum ProductAuthorizationStatus
        {
            None = 0,
            InRIS = 1,
            InPACS = 2,
            Created = 4
        }

        [DataMember]
        public PasswordUpdateRequest UpdateRequest { get; set; }

        /// <summary>
        /// Bits combine, e.g. InMain | InLocal = 3 when the account is in both.
        /// </summary>
        [DataMember]
        public DatabaseAuthorizationStatus DatabaseStatus { get; set; }

        [DataMember]
        public WindowsAuthorizationStatus WindowsStatus { get; set; }

        [DataMember]
        public ProductAuthorizationStatus ProductStatus { get; set; }
    }
}
