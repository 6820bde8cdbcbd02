namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// Interface for a component that can apply configuration information to a managed
    /// object. Processors may be registered with a <see cref="Processor"/> which can 
    /// aggregate the configurations and send them on to processors as appropriate.
    /// </summary>
    public interface IConfigurationProcessor
    {
        /// <summary>
        /// Gets the type of configuration managed by this processor.
        /// </summary>
        string ConfigurationType
        {
            // Key that matches configurations to this processor.
            get;
        }

        /// <summary>
        /// Invoked when configuration should be applied.
        /// </summary>
        /// <param name="configuration"></param>
        void Process(Configuration configuration);

        /// <summary>
        /// Invoked when configuration should be reset to default.
        /// </summary>
        void RevertToDefault();
    }
}
