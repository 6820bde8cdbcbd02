using System;

namespace Meltavex.Common.Configuration
{
    #region Feature Enum
    /// <summary>
    /// Defines all configurable RView features.
    /// </summary>
    public enum Feature : int
    {
        /// <summary>
        /// The values are explicit, so keep them stable when adding features.
        /// </summary>
        MobileDevices = 0,
        AlphaFeatures = 1,
        BetaFeatures = 2,
        Mammography = 3
    }
    #endregion
}
