/*
 * Contracts for publishing items singly or in batches, and for an analysis service that tracks
 * features and reports its status.
 */
using System;

namespace Meltavex.Instrumentation.AnalysisService
{
    public interface IPublisher<T>
    {
        void Publish(T data);
        void Publish(System.Collections.Generic.IEnumerable<T> data);
    }
    public interface IAnalysisService : IStatusProvider<IAnalysisService>
    {
        DateTime ApplicationStartTime { get; set; }
        void TrackFeature(string feature);
        void Publish();
    }
}
