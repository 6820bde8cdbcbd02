/*
 * Holds one aggregated group of events as a serializable record: how many occurred, plus their
 * message, error code, severity, priority and product.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Instrumentation.DTOs
{
    [DataContract, Serializable]
    public class EventAggregate
    {
        public int Quantity { get; set; }

        public string Message { get; set; }

        public int ErrorCode { get; set; }

        public string Severity { get; set; }

        public int Priority { get; set; }

        public string Product { get; set; }
    }
}
