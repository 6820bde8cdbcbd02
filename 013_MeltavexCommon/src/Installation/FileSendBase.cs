using System;
using System.IO;
using System.Linq;
using System.Threading;
using Meltavex.Common.Interfaces;
using Meltavex.Common.Remoting;
using Meltavex.Instrumentation;

namespace Meltavex.Common.Installation
{
    /// <summary>
    /// Sends the files found in an upload directory to a remote store, one page at a time, and
    /// removes each file once all of its pages have been sent. Subclasses decide how a page is
    /// handed to the store (SendPage).
    /// </summary>
    /// <typeparam name="TStore">The remote store interface the pages are sent to.</typeparam>
    public abstract class FileSendBase<TStore> where TStore : class
    {
        /// <summary>
        /// The name under which the remote store is hosted.
        /// </summary>
        public const string StoreName = "FileStore";

        private readonly string _uploadDirectory;
        private readonly WaitHandle _quitHandle;
        private readonly TStore _store;
        private readonly string _destinationProduct;

        #region Constructors
        /// <summary>
        /// Sends to the store at the preferred connect point.
        /// </summary>
        protected FileSendBase(Guid siteUID, string uploadDirectory, WaitHandle quitHandle)
        {
            SiteUID = siteUID;
            _uploadDirectory = uploadDirectory;
            _quitHandle = quitHandle ?? new ManualResetEvent(false);
        }

        /// <summary>
        /// Sends to the given store.
        /// </summary>
        protected FileSendBase(Guid siteUID, string uploadDirectory, TStore store, WaitHandle quitHandle)
            : this(siteUID, uploadDirectory, quitHandle)
        {
            _store = store;
        }

        /// <summary>
        /// Sends to the store at the preferred connect point of the destination product.
        /// </summary>
        protected FileSendBase(Guid siteUID, string uploadDirectory, string destinationProduct, WaitHandle quitHandle)
            : this(siteUID, uploadDirectory, quitHandle)
        {
            _destinationProduct = destinationProduct;
        }
        #endregion

        /// <summary>
        /// The site the files are sent from.
        /// </summary>
        public Guid SiteUID { get; private set; }

        /// <summary>
        /// The directory whose files are sent.
        /// </summary>
        public string UploadDirectory
        {
            get { return _uploadDirectory; }
        }

        /// <summary>
        /// The size of one page; the last page of a file may be shorter.
        /// </summary>
        public int PageSize { get; set; } = new FileInformation().PageSize;

        /// <summary>
        /// Sends one page of a file. Pages are numbered from 1 to totalPages.
        /// </summary>
        protected abstract void SendPage(TStore store, string uploadName, int pageNumber, int totalPages, byte[] data);

        /// <summary>
        /// Sends every file of the upload directory (oldest first) and deletes each one after its
        /// last page was sent. Stops between pages when the quit handle is set; a file that was not
        /// sent completely stays and is sent again from its first page on the next call.
        /// </summary>
        /// <returns>The number of files sent.</returns>
        public int SendFiles()
        {
            var directory = new DirectoryInfo(_uploadDirectory);
            if (!directory.Exists)
                return 0;

            int sent = 0;
            TStore store = null;
            foreach (var file in directory.GetFiles().OrderBy(f => f.LastWriteTimeUtc))
            {
                if (_quitHandle.WaitOne(0, false))
                    break;

                if (store == null)
                    store = GetStore();

                if (!SendFile(store, file))
                    break;

                file.Delete();
                sent++;
            }
            return sent;
        }

        private bool SendFile(TStore store, FileInfo file)
        {
            using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int totalPages = Math.Max(1, (int)((stream.Length + PageSize - 1) / PageSize));
                for (int page = 1; page <= totalPages; page++)
                {
                    if (_quitHandle.WaitOne(0, false))
                        return false;

                    var data = new byte[(int)Math.Min(PageSize, stream.Length - stream.Position)];
                    int read = 0;
                    while (read < data.Length)
                    {
                        int count = stream.Read(data, read, data.Length - read);
                        if (count == 0)
                            throw new EndOfStreamException(string.Format("The file '{0}' became shorter while it was sent.", file.FullName));
                        read += count;
                    }

                    Logging.Default.Verbose(string.Format("Sending page {0} of {1} of '{2}'.", page, totalPages, file.Name));
                    SendPage(store, file.Name, page, totalPages, data);
                }
            }
            return true;
        }

        /// <summary>
        /// The store given to the constructor, else the remote store at the preferred connect point
        /// (of the destination product, when one was given).
        /// </summary>
        protected virtual TStore GetStore()
        {
            if (_store != null)
                return _store;

            ConnectPoint connectPoint = string.IsNullOrEmpty(_destinationProduct)
                ? ConnectPointManager.GetPreferredConnectPoint()
                : ConnectPointManager.GetPreferredConnectPoint(_destinationProduct);
            return RemotingHelper.GetRemoteObject<TStore>(StoreName, connectPoint);
        }
    }
}
