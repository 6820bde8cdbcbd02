using Meltavex.Utilities;
using Xunit;

namespace Meltavex.Tests.Utilities
{
    /// <summary>BodyLocationHelper places exam codes (its keyword lists come from the Strings resources) on a body grid.</summary>
    public class BodyLocationTests
    {
        [Theory]
        [InlineData("mw_cthead", "MW_CTKNEE_R", true)]                   // head vs right knee
        [InlineData("MW_CTCHEST", "MW_CTABDOMEN", false)]               // neighbouring torso rows
        [InlineData("MW_CTSHOULDER_L", "MW_CTSHOULDER_R", true)]        // sides apart
        [InlineData("MW_CTSHOULDER", "MW_CTELBOW_L", false)]            // unsided shoulder: its left mirror is near
        [InlineData("PETB_PETCTTUMORWB_STAR", "MW_TOTALBODY", false)]   // both full body
        [InlineData("PETB_PETCTTUMORWB_STAR", "MW_CTHEAD", true)]       // full body vs anything else
        [InlineData("MW_CTHEAD", "DX_UNKNOWN", false)]                  // unknown code: never distant
        public void ExamsAreInDifferentAreasWhenFarApartOnTheGrid(string a, string b, bool expected)
        {
            Assert.Equal(expected, BodyLocationHelper.InDifferentAreas(a, b));
            Assert.Equal(expected, BodyLocationHelper.InDifferentAreas(b, a));
        }
    }
}
