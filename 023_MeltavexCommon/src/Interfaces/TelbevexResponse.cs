/*
 * Base response data keyed by RequestID and MachineSID; success is judged only by whether Error is
 * null.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Common.Interfaces
{
    [Serializable]
    [DataContract]
    public class TelbevexResponse
    {
        public TelbevexResponse()
        {
        }

        /// <summary>
        /// Copies RequestID, MachineSID and Error; a null argument throws NullReferenceException.
        /// </summary>
        public TelbevexResponse(TelbevexResponse response)
        {
            this.RequestID = response.RequestID;
            this.MachineSID = response.MachineSID;

            this.Error = response.Error;
        }
        [DataMember]
        public long RequestID { get; set; }

        [DataMember]
        public string MachineSID { get; set; }

        [DataMember]
        public Exception Error { get; set; }

        /// <summary>
        /// Computed rather than a data member, so receivers derive it from Error.
        /// </summary>
        public bool WasSuccess { get { return this.Error == null; } }
    }
}
