using Xunit;

// The library keeps process-wide state (settings stores, logging, the default connection-string source): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
