using System;

namespace Meltavex.Common.Configuration
{
    #region ParameterType Enum
    /// <summary>
    /// The permitted parameter types for configuration parameters.
    /// </summary>
    public enum ConfigurationParameterType : int
    {
        /// <summary>
        /// Numeric values may be persisted; keep them stable.
        /// </summary>
        String = 0,
        Boolean = 1,
        Integer = 2
    }
    #endregion
}
