namespace Meltavex.Configuration
{   
    /// <summary>    
    /// Used for retrieving a list of supported features.
    /// </summary>    
    public interface ISupportedFeature
    {
        /// <summary>
        /// Lists the feature names; IsAvailable checks a single name.
        /// </summary>
        string[] GetAllFeatures();
        bool IsAvailable(string featureName);

    }
}
