using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

// The library keeps process-wide state (settings stores, logging, the default connection-string source): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Meltavex.Tests.CertificateTestsFirst", "Meltavex.Tests")]

namespace Meltavex.Tests
{
    /// <summary>
    /// Runs the certificate-store tests first, the rest in xunit's own order. Run after other classes in the same Mono process,
    /// a certificate just put in the store is now and then read back without its private key (cause not found); run first
    /// (or alone) they pass every time.
    /// </summary>
    public class CertificateTestsFirst : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
            testCollections.OrderBy(c => c.DisplayName.Contains("Utilities.CryptographyTests") ? 0 : 1);
    }
}
