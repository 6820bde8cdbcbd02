using System.ServiceModel;

namespace Meltavex.Common.Interfaces
{
    /// <summary>
    /// Interface for site downloads 
    /// </summary>
    [ServiceContract]
    public interface ICompressedFileStore
    {
        /// <summary>
        /// Gets a page of a compressed file.
        /// </summary>
        [OperationContract(Name = "GetCompressedFile1")]
        byte[] GetCompressedFile(string machineSID, string file, int page, out int totalPages);

        /// <summary>
        /// Pages are fetched one call at a time; totalPages tells the caller how many to request.
        /// </summary>
        [OperationContract(Name = "GetCompressedFile2")]
        byte[] GetCompressedFile(string machineSID, string file, VersionQualifier versionQualifier, int page, out int totalPages);

        /// <summary>
        /// pageHash comes with each page, and fileIsCompressed tells the caller whether the
        /// returned bytes still need decompressing.
        /// </summary>
        [OperationContract]
        byte[] GetFile(string machineSID, string file, VersionQualifier versionQualifier
                            , int page, out int totalPages, out byte[] pageHash, out bool fileIsCompressed);

        /// <summary>
        /// Uploads a compressed file to the remote administrator
        /// </summary>
        [OperationContract(Name = "UploadCompressedFile1")]
        void UploadCompressedFile(System.Guid sendingSite, string product, string file, int page, int totalPages, byte[] data);


        /// <summary>
        /// Uploads a file to the remote administrator
        /// </summary>
        [OperationContract(Name = "UploadCompressedFile2")]
        void UploadCompressedFile(System.Guid sendingSite, string product, string file, int page, int totalPages, byte[] data, bool fileIsCompressed);


        /// <summary>
        /// Each call carries one page together with its hash and the page count.
        /// </summary>
        [OperationContract]
        void UploadFile(System.Guid sendingSite, string product, string file, int page, int totalPages, bool isCompressed, byte[] pageHash, byte[] data);
    }
}
