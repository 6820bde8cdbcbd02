using System.ServiceModel;

namespace Meltavex.Utilities
{
    /// <summary>
    /// A FileProcessor receives and processes files selected by the DirScan.
    /// Overloading is not allowed.
    /// </summary>
    [ServiceContract]
    public interface IFileProcessor
    {
        /// <summary>
        /// Runs on a worker task with the full path inside _Processing.
        /// </summary>
        [OperationContract]
        void Process(string filename);
    }
}
