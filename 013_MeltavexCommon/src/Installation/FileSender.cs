using System;
using System.IO;
using System.Linq;
using System.Threading;
using Meltavex.Common.Interfaces;

namespace Meltavex.Common.Installation
{
    /// <summary>
    /// The FileSender makes it easy for installation and update controllers to send
    /// artifacts to the server without interfacing with the remoting layer.
    /// </summary>
    public class FileSender : FileSendBase<ICompressedFileStore>
    {
        #region Constructors
        public FileSender(Guid siteUID, string uploadDirectory, WaitHandle quitHandle)
            : base(siteUID, uploadDirectory, quitHandle)
        { }

        public FileSender(Guid siteUID, string uploadDirectory, ICompressedFileStore fileStore, WaitHandle quitHandle)
            :base(siteUID, uploadDirectory, fileStore,  quitHandle)
        {
        }

        public FileSender(Guid siteUID, string uploadDirectory, string destinationProduct, WaitHandle waitHandle) : base(siteUID, uploadDirectory, destinationProduct, waitHandle)
        { }
        #endregion

        #region Sends page
        
        /// <summary>
        /// Each page is hashed and compressed on its own, so the receiver checks and decompresses
        /// per page, not over the whole file.
        /// </summary>
        protected override void SendPage(ICompressedFileStore store, string uploadName, int pageNumber, int totalPages, byte[] data)
        {
            // Default to false since we optimistically compress if it will save bandwidth.
            bool isCompressed = false;

            // Compute the SHA256 hash off of the original file prior to any compression.
            byte[] fileHash = new System.Security.Cryptography.SHA256Managed().ComputeHash(data);

            // compress the data.
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so the memory stream stays readable after the gzip stream is
                // disposed; disposing the gzip stream flushes its final block, so the length must
                // not be read before then.
                using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true))
                {
                    gzip.Write(data, 0, data.Length);
                }

                // If the compressed data is smaller, send it instead.
                if (ms.Length < data.Length)
                {
                    data = ms.ToArray();
                    isCompressed = true;
                }
            }

            store.UploadFile(SiteUID, Meltavex.Common.Configuration.Settings.ProductName, uploadName, pageNumber, totalPages, isCompressed, fileHash, data);
        }


        #endregion
    }
}
