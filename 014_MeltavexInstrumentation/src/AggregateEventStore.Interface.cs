/*
 * WCF service contract that stores a batch of event aggregates for one system under one date.
 */
using System;
using System.ServiceModel;

namespace Meltavex.Instrumentation
{
    [ServiceContract]
    public interface IAggregateEventStore
    {
        [OperationContract]
        void AddByDate(Guid systemID, DateTime date, params Meltavex.Instrumentation.DTOs.EventAggregate[] events);
    }
}
