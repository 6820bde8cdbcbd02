using System;
using System.IO;
using Meltavex.Common.Configuration;
using Xunit;

namespace Meltavex.Tests.Configuration
{
    public class LicenceTests
    {
        // The check stays in force here: no licence file means no licence, and a file without the vendor's signature is refused.
        [Fact]
        public void Licence_AbsentOrUnsigned_IsRefused()
        {
            Assert.False(License.Exists);
            var absent = Assert.Throws<ApplicationException>(() => License.Current);
            Assert.Equal("Unable to load license.", absent.Message);
            Assert.IsType<FileNotFoundException>(absent.InnerException);

            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".License.signed");
            File.WriteAllText(path, "<License><Product>Meltavex</Product><Expiration>2099-01-01</Expiration></License>");
            try
            {
                var unsigned = Assert.Throws<ApplicationException>(() => License.Apply(path));
                Assert.Equal("Unable to apply new license. Some features may not be available.", unsigned.Message);
                Assert.Throws<ApplicationException>(() => License.Current);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
