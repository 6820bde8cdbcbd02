/*
 * Downloads install files page by page from a remote file store, either into memory or into a file
 * on disk. Every public GetFile, GetFile2 and GetFileAsync overload ends up in the stream version
 * of CopyFileFromRemote. That method picks a page-fetching delegate: the newer GetFile call
 * through FileGetter2, or the older compressed and uncompressed calls through FileGetter. A loop
 * then requests pages in order and writes each one to the destination stream. For a disk target,
 * data goes into a temp file beside the target, and a sibling ".state" XML file records progress
 * so that an interrupted multi-page download can resume. Static state is shared by all calls: the
 * per-page timeout and a flag that is cleared for the rest of the process once the store reports
 * the newer GetFile method missing.
 */
using System;
using System.IO;
using Meltavex.Common.Interfaces;
using Meltavex.Common.Remoting;
using System.IO.Compression;
using Meltavex.Instrumentation;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading;
using System.Runtime.Remoting;

namespace Meltavex.Common.Installation
{
    /// <summary>
    /// Just a convinience wrapper for transfering files from the install files repository
    /// </summary>
    public class FileTransfer
    {
        public static bool FileVersionEmptyOrZero(FileVersionInfo versionInfo)
        {
            if (versionInfo == null)
                return true;

            return versionInfo.FileMajorPart == 0 &&
                versionInfo.FileMinorPart == 0 &&
                    versionInfo.FileBuildPart == 0 &&
                    versionInfo.FilePrivatePart == 0;
        }

        public static Version ConvertFileVersionToSystemVersion(FileVersionInfo versionInfo)
        {
            if (versionInfo == null)
                return null;

            return new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
        }

        /// <summary>
        /// This event is never set, so it is used wherever no quit handle is given and every
        /// WaitOne(0) on it reports not signaled.
        /// </summary>
        private static ManualResetEvent _neverReset = new ManualResetEvent(false);

        /// <summary>
        /// Static and shared by every download in the process; each single page request must finish
        /// within this time, which defaults to ten minutes.
        /// </summary>
        private static TimeSpan _pageTimeout = TimeSpan.FromMinutes(10d);
        public static TimeSpan PageTimeout
        {
            get { return _pageTimeout; }
            set { _pageTimeout = value; }
        }

        // Cleared once the remote store turns out not to support the advanced GetFile method
        private static bool _useAdvancedInterface = true;

        #region Download state

        /// <summary>
        /// Reads and writes the ".state" file that sits next to a disk target, so the same shape
        /// must stay readable when an interrupted download is resumed.
        /// </summary>
        public static XmlSerializer DownloadStateSerializer = new XmlSerializer(typeof(DownloadState));

        /// <summary>
        /// Progress record for a resumable disk download; it is serialized only while a multi-page
        /// transfer is incomplete.
        /// </summary>
        public class DownloadState
        {
            /// <summary>
            /// Full path of the partial download file in the target's directory; bytes are appended
            /// to it on resume.
            /// </summary>
            public string TempFileName;
            /// <summary>
            /// Count of pages already written; the next request asks for this value plus one, so a
            /// state of 3 resumes at page 4.
            /// </summary>
            public int LastPageDownloaded;
            /// <summary>
            /// Version string or hyphenated hex of the hash that the partial file was downloaded
            /// for; a resume only goes ahead when the current request yields the same value.
            /// </summary>
            public string RequestingIdentifier;
            /// <summary>
            /// Page count reported by the most recent page response; zero until the first page
            /// arrives.
            /// </summary>
            public int TotalPages;
        }
        #endregion

        /// <summary>
        /// Disk-target path: finds or creates the temp file and its download state, streams pages
        /// into it, saves the state if pages remain, and then either moves the temp file over the
        /// target or, on quit, deletes it unless a state file keeps it for a later resume.
        /// </summary>
        private static void CopyFileFromRemote(string file, string to, VersionQualifier version, TimeSpan? maxWaitTime, ICompressedFileStore store, WaitHandle quitHandle)
        {
            if (quitHandle == null)
                quitHandle = _neverReset;

            FileInfo fileInfo = new FileInfo(to);
            // The state file name is the full target path plus ".state", for example
            // setup.msi.state.
            FileInfo downloadStateFile = new FileInfo(fileInfo.FullName + ".state");

            if (!fileInfo.Directory.Exists)
            {
                fileInfo.Directory.Create();
            }

            FileInfo tempFile = null; // the file we download into (unique so as to prevent locking conflicts when updating).
            // This might be already downloaded, or we're about to create it
            DownloadState downloadState = null;

            // If the state information exists, try to open that and then
            // get the temp file from the download state
            if (downloadStateFile.Exists)
            {
                try
                {
                    XmlSerializer ser = DownloadStateSerializer;
                    using (FileStream fs = downloadStateFile.OpenRead())
                    {
                        downloadState = (DownloadState)ser.Deserialize(fs);
                    }
                    // The state file is deleted as soon as it has been read, so a fresh one exists
                    // only if the finally block below writes it again.
                    downloadStateFile.Delete();
                }
                catch (Exception ex)
                {
                    // An unreadable state file is deleted and logged, and the download then starts
                    // from scratch.
                    Logging.Default.Verbose("Unable to convert state file into object.", ex);
                    try
                    {
                        downloadStateFile.Delete();
                    }
                    catch (Exception ex3)
                    {
                        Logging.Default.Verbose("Unable to delete invalid state file.", ex3);
                    }
                }

                // If we have a download state but we don't have a matching file,
                // just start over
                if (downloadState != null)
                {
                    bool isMatch = false;
                    // The version string takes precedence over the hash, which is compared in
                    // BitConverter's hyphenated hex form. With no version, or one carrying neither
                    // a string nor a hash, any stored state is accepted.
                    if (version != null && !String.IsNullOrEmpty(version.VersionString)) isMatch = version.VersionString == downloadState.RequestingIdentifier;
                    else if (version != null && version.Hash != null) isMatch = BitConverter.ToString(version.Hash) == downloadState.RequestingIdentifier;
                    else isMatch = true; // both are null, and that is fine

                    if (isMatch)
                    {
                        // A matching state whose temp file has vanished is dropped, so the
                        // download restarts at page 1 into a new temp file.
                        tempFile = new FileInfo(downloadState.TempFileName);
                        if (!tempFile.Exists)
                        {
                            // Be sure we don't refernce the download state file
                            // if it isn't usable. Although, this file should have
                            // been deleted already...
                            downloadState = null;
                            tempFile = null;
                        }
                    }
                    else
                    {
                        Logging.Default.Verbose("Download state existed for this file but isn't being used because of the version information did not match.", downloadStateFile.FullName);
                        downloadState = null;
                    }
                }
            }

            // If we are downloading because we don't have a temp file yet,
            // create one now
            if (tempFile == null)
            {

                // Copy the file locally, but to a temporary file.
                // This way, if the transfer is interruputed, we
                // won't have corruption / unrecoverable problems.

                // Use a file name, but delete the file
                // so we can just write into that same name
                FileInfo nonUniqueTempFile = new FileInfo(System.IO.Path.GetTempFileName());
                // Only the generated name is kept; the file is placed in the target's directory,
                // so the final MoveTo stays within one folder.
                tempFile = new FileInfo(System.IO.Path.Combine(fileInfo.Directory.FullName, nonUniqueTempFile.Name));
                // GetTempFileName creates a zero-byte file in the system temp folder, and that
                // file is removed here because only its name is reused.
                nonUniqueTempFile.Delete();
            }

            // A new state starts at page 0 and records the identifier under the same precedence
            // rules that are used when matching, so a later run can recognise it.
            if (downloadState == null)
            {
                downloadState = new DownloadState();
                downloadState.TempFileName = tempFile.FullName;
                downloadState.LastPageDownloaded = 0;
                if (version != null)
                {
                    if (!String.IsNullOrEmpty(version.VersionString))
                        downloadState.RequestingIdentifier = version.VersionString;
                    else if (version.Hash != null)
                        downloadState.RequestingIdentifier = BitConverter.ToString(version.Hash);
                }
            }

            // Append mode keeps the bytes of a resumed temp file and writes new pages after them;
            // for a new temp file it simply creates the file.
            using (FileStream outStream = tempFile.Open(FileMode.Append, FileAccess.Write, FileShare.None))
            {
                try
                {
                    CopyFileFromRemote(file, (Stream)outStream, version, maxWaitTime, store, quitHandle, downloadState);
                }
                finally // Be sure the outstream is closed
                {
                    // State is saved only for multi-page downloads that stopped early, whether by
                    // quit, timeout or exception. For example, 3 of 5 pages is saved, while 5 of 5
                    // or a single-page file is not. Any exception still propagates after this
                    // block.
                    if (downloadState.TotalPages > 1 && downloadState.LastPageDownloaded < downloadState.TotalPages)
                    {
                        XmlSerializer ser = DownloadStateSerializer;

                        try
                        {
                            using (FileStream fs = downloadStateFile.Open(FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                ser.Serialize(fs, downloadState);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.Default.Verbose("Error writing download state information.", ex);
                        }
                    }
                } // outStream gets closed here
            }

            // A quit request leaves the target untouched. The temp file is deleted only if no
            // state file was written, so a download that stopped partway can resume later.
            if (quitHandle.WaitOne(0, false))
            {
                // Quit was requested, so don't move the temp file into
                // the final spot.
                try
                {
                    if (!File.Exists(downloadStateFile.FullName))
                        tempFile.Delete();
                }
                catch (Exception ex2)
                {
                    ex2.Data["FileName"] = tempFile.FullName;
                    Logging.Default.Error("Unable to delete file that was only partially downloaded.", ErrorSeverity.Minor, ex2);
                }
            }
            else // move the temp file to the final spot
            {
                // Read-only and similar attributes are cleared first so that the delete, and the
                // move onto the same path, can succeed.
                if (fileInfo.Exists)
                {
                    fileInfo.Attributes = FileAttributes.Normal;
                    fileInfo.Delete(); // so file attributes / locks can't prevent copying the temp file over top
                }
                tempFile.MoveTo(fileInfo.FullName);
            }
        }

        /// <summary>
        /// In-memory download that always starts at page 1 with a fresh state, so nothing is
        /// resumed or persisted; the whole file is returned as one array.
        /// </summary>
        private static byte[] CopyFileFromRemote(string file, VersionQualifier version, TimeSpan? maxWaitTime, ICompressedFileStore store, WaitHandle quitHandle)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                DownloadState downloadState = new DownloadState();
                CopyFileFromRemote(file, stream, version, maxWaitTime, store, quitHandle, downloadState);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A null hash skips the check. Otherwise the SHA-256 of the data must equal the given
        /// hash, compared as BitConverter hex strings, or CorruptedPageException is thrown.
        /// </summary>
        public static void VerifyHash(byte[] data, byte[] hash)
        {
            if (hash != null)
            {
                byte[] computedHash = new SHA256Managed().ComputeHash(data);
                if (BitConverter.ToString(computedHash).Equals(BitConverter.ToString(hash)) == false)
                    throw new CorruptedPageException();
            }
        }

        /// <summary>
        /// Fetches one page by its 1-based number and reports the total page count through the out
        /// parameter; the copy loop runs it through BeginInvoke so it can enforce PageTimeout.
        /// </summary>
        private delegate byte[] GetFilePageDelegate(int page, out int totalPages);

        #region Class to deal with unsupported compression interface without special code

        /// <summary>
        /// Uses either ICompressedFileStore or IFileStore depending on which is
        /// supported by the remote endpoint.
        /// </summary>
        private class FileGetter
        {
            /// <summary>
            /// Store passed in by the caller; when it is null, the page methods connect to the
            /// preferred connect point themselves.
            /// </summary>
            public ICompressedFileStore compressedStore;
            public string machineSID;
            public string file;
            public VersionQualifier versionQualifier;
            /// <summary>
            /// Written by FileGetter2 on every page through out parameters, and then used to verify
            /// that same page.
            /// </summary>
            public byte[] pageHash;
            public bool pageIsCompressed;
            /// <summary>
            /// Cleared for ".smc" and ".zip" files on the older path, which sends those files
            /// through the plain IFileStore call.
            /// </summary>
            public bool useCompressedStore;

            /// <summary>
            /// Older path with a caller-supplied store: every page arrives compressed and is
            /// gunzipped before it is returned, with no hash check.
            /// </summary>
            public byte[] GetCompressedFilePage(int page, out int totalPages)
            {
                Logging.Default.Verbose(string.Format("Getting page {1} from (compressed) store for {0}.", machineSID, page));
                return Decompress(compressedStore.GetCompressedFile(machineSID,
                    file, versionQualifier, page, out totalPages));
            }

            /// <summary>
            /// Older path without a store. It resolves the preferred connect point again for each
            /// page, then uses the compressed remote interface or the plain IFileStore one
            /// depending on useCompressedStore.
            /// </summary>
            public byte[] CompressedGetUncompressedFilePage(int page, out int totalPages)
            {
                totalPages = 0;

                ConnectPoint connectionpoint = ConnectPointManager.GetPreferredConnectPoint();

                if (useCompressedStore)
                {
                    ICompressedFileStore store = RemotingHelper.GetRemoteObject<ICompressedFileStore>("FileStore", connectionpoint);
                    string pageDescription = page.ToString();
                    if (page > 1) pageDescription = string.Format("{0} of {1}", page, totalPages);
                    Logging.Default.Verbose(string.Format("Getting page {1} from (compressed) remote store ({2}) for {0}.", machineSID, pageDescription, connectionpoint));

                    return Decompress(store.GetCompressedFile(machineSID,
                         file, versionQualifier, page, out totalPages));
                }

                IFileStore ostore = RemotingHelper.GetRemoteObject<IFileStore>("FileStore", connectionpoint);
                string opageDescription = page.ToString();
                if (page > 1) opageDescription = string.Format("{0} of {1}", page, totalPages);
                Logging.Default.Verbose(string.Format("Getting page {1} from (uncompressed) remote store ({2}) for {0}.", machineSID, opageDescription, connectionpoint));
                // The plain interface returns page bytes unchanged, so no decompression or hash
                // check happens here.
                byte[] data = ostore.GetFile(machineSID, file, versionQualifier, null, page, out totalPages);
                Logging.Default.Verbose("Page retrieved from remote store.");
                return data;
            }
        }
        #endregion

        #region Class to deal with unsupported compression interface with special code for unsupported messages

        private class FileGetter2
        {
            /// <summary>
            /// One logging context reused for every page of a download; its "page" entry is
            /// overwritten on each call.
            /// </summary>
            public Logging.Context context;
            public FileGetter getter;

            /// <summary>
            /// Newer path using the caller's store. Each page comes back with a hash and a
            /// compressed flag, is decompressed if flagged, and is verified against the hash.
            /// </summary>
            public byte[] GetFilePage(int page, out int totalPages)
            {
                context["page"] = page.ToString();
                Logging.Default.Verbose(string.Format("Getting page from remote store.", new object[] { }), (string)null, context);
                byte[] data = null;
                totalPages = 0;
                try
                {
                    // The hash and compressed flag are written straight into the shared FileGetter
                    // fields, which the checks below then read.
                    data = getter.compressedStore.GetFile(getter.machineSID, getter.file, getter.versionQualifier, page, out totalPages, out getter.pageHash, out getter.pageIsCompressed);
                }
                catch (RemotingException ex)
                {
                    // A store without this method causes later downloads in the process to take
                    // the older FileGetter path. The current download still fails with the
                    // rethrown exception.
                    if (ex.Message.StartsWith("The method 'GetFile' was not found on the interface", StringComparison.CurrentCultureIgnoreCase))
                    {
                        _useAdvancedInterface = false;
                    }
                    throw;
                }

                // The total is added to the log context only for multi-page files.
                if (totalPages > 1)
                {
                    context["total pages"] = totalPages.ToString();
                }

                // Verify the page once it has been decompressed
                if (getter.pageIsCompressed) data = Decompress(data);
                VerifyHash(data, getter.pageHash);

                return data;
            }

            /// <summary>
            /// Same as GetFilePage, but it connects to the preferred connect point for each page
            /// instead of using a supplied store, and it records that point in the log context.
            /// </summary>
            public byte[] GetPreferredStoreFilePage(int page, out int totalPages)
            {
                ConnectPoint connectionpoint = ConnectPointManager.GetPreferredConnectPoint();
                context["page"] = page.ToString();
                context["store"] = connectionpoint.ToString();
                ICompressedFileStore store = RemotingHelper.GetRemoteObject<ICompressedFileStore>("FileStore", connectionpoint);

                Logging.Default.Verbose(string.Format("Getting page from remote store.", new object[] { }), (string)null, context);
                byte[] data = null;
                totalPages = 0;
                try
                {
                    data = store.GetFile(getter.machineSID, getter.file, getter.versionQualifier, page, out totalPages, out getter.pageHash, out getter.pageIsCompressed);
                }
                catch (RemotingException ex)
                {
                    if (ex.Message.StartsWith("The method 'GetFile' was not found on the interface", StringComparison.CurrentCultureIgnoreCase))
                    {
                        _useAdvancedInterface = false;
                    }
                    throw;
                }

                if (totalPages > 1)
                {
                    context["total pages"] = totalPages.ToString();
                }

                if (getter.pageIsCompressed) data = Decompress(data);
                VerifyHash(data, getter.pageHash);

                return data;
            }
        }

        #endregion

        /// <summary>
        /// Builds the page getter and runs the page loop, either inline or on a worker thread
        /// bounded by maxWaitTime. The download state passed in decides which page comes first.
        /// </summary>
        private static void CopyFileFromRemote(string file, Stream to, VersionQualifier version, TimeSpan? maxWaitTime, ICompressedFileStore store, WaitHandle quitHandle, DownloadState downloadState)
        {
            FileGetter getter = new FileGetter();
            getter.compressedStore = store;
            getter.file = file;
            getter.versionQualifier = version;
            // The machine identifier is sent with every page request on all fetch paths.
            getter.machineSID = MachineIdentity.GetMachineIdentifier();
            getter.useCompressedStore = true;
            getter.pageHash = null;
            getter.pageIsCompressed = false;

            if (quitHandle == null)
                quitHandle = _neverReset;

            GetFilePageDelegate pageGetter = null;
            // The static flag is read once per download, so a switch to the older path applies
            // from the next download onward.
            if (_useAdvancedInterface)
            {
                FileGetter2 getter2 = new FileGetter2();
                getter2.getter = getter;

                // create a context that is reused throughout the various log entry writes
                getter2.context = new Logging.Context("MachineSID", getter2.getter.machineSID);

                // A supplied store is used directly; without one, each page connects to the
                // preferred connect point.
                if (getter2.getter.compressedStore != null)
                {
                    pageGetter = new GetFilePageDelegate(getter2.GetFilePage);
                }
                else
                {
                    pageGetter = new GetFilePageDelegate(getter2.GetPreferredStoreFilePage);
                }
            }
            else
            {
                string ext = Path.GetExtension(getter.file).ToLower();
                // For example "Setup.ZIP" lowers to ".zip", so that file is fetched through the
                // plain IFileStore interface when no store is given.
                if (ext.Equals(".smc") || ext.Equals(".zip")) getter.useCompressedStore = false;
                if (getter.compressedStore != null)
                    pageGetter = new GetFilePageDelegate(getter.GetCompressedFilePage);
                else
                    pageGetter = new GetFilePageDelegate(getter.CompressedGetUncompressedFilePage);
            }

            // If they gave a maximum wait time, start a separate
            // thread to get the file
            if (maxWaitTime != null)
            {
                CopyFileFromRemoteDelegate dlgt = new CopyFileFromRemoteDelegate(CopyFileFromRemote);
                // The thread stops at its next page once the caller quits or the time runs out, and is
                // waited for, so it writes nothing into the stream or the download state after this.
                using var stop = new ManualResetEvent(false);
                // The worker receives "stop" as its quit handle, not the caller's handle, so both
                // the caller's quit and the time limit reach it through that one event.
                IAsyncResult ar = dlgt.BeginInvoke(pageGetter, to, stop, downloadState, null, null);
                TimeSpan maxTimeWait = maxWaitTime.Value;
                // The result is 0 when the worker finishes, 1 when the caller quits, and
                // WaitTimeout when maxWaitTime elapses first.
                int signaled = WaitHandle.WaitAny(new[] { ar.AsyncWaitHandle, quitHandle }, maxTimeWait, true);
                stop.Set();
                // The worker can still be inside a page request here, so this wait may last up to
                // PageTimeout before the worker sees "stop".
                ar.AsyncWaitHandle.WaitOne();
                // A timeout throws even if the worker has since finished; otherwise EndInvoke
                // rethrows any exception the worker raised.
                if (signaled == WaitHandle.WaitTimeout)
                {
                    // Timeout
                    TimeoutException tex = new TimeoutException(String.Format("maxWaitTime exceeded getting file {0} from remote store", getter.file));
                    tex.Data["Timeout"] = maxTimeWait;
                    throw tex;
                }
                else dlgt.EndInvoke(ar);
            }
            else CopyFileFromRemote(pageGetter, to, quitHandle, downloadState);

            // The completion message is logged only when no quit was requested, although a quit
            // during the last page still leaves the file complete.
            if (quitHandle.WaitOne(0, false) == false)
            {
                Logging.Default.Verbose(String.Format("The file '{0}' has been retrieved.", getter.file));
            }
        }

        /// <summary>
        /// Signature of the page loop below, so it can run on a worker thread through BeginInvoke.
        /// </summary>
        private delegate void CopyFileFromRemoteDelegate(GetFilePageDelegate fileGetter, Stream destinationStream, WaitHandle quitHandle, DownloadState downloadState);

        /// <summary>
        /// Requests pages from LastPageDownloaded + 1 upward, appends each one to the stream, and
        /// updates the state after every page.
        /// </summary>
        private static void CopyFileFromRemote(GetFilePageDelegate fileGetter, Stream destinationStream, WaitHandle quitHandle, DownloadState downloadState)
        {
            int totalPages = 0;
            byte[] data = null;
            while (true)
            {
                // Page numbers are 1-based; a fresh state with 0 downloaded asks for page 1.
                IAsyncResult ar = fileGetter.BeginInvoke(downloadState.LastPageDownloaded + 1, out totalPages, null, null);
                // A page that takes longer than PageTimeout ends the download with a
                // TimeoutException that carries the page number and the timeout.
                if (ar.AsyncWaitHandle.WaitOne(PageTimeout, true) == false)
                {
                    TimeoutException tex = new TimeoutException();
                    tex.Data["Page"] = (downloadState.LastPageDownloaded + 1).ToString();
                    tex.Data["Timeout"] = PageTimeout;
                    throw tex;
                }

                // EndInvoke rethrows any exception from the page getter, such as
                // CorruptedPageException or a RemotingException.
                data = fileGetter.EndInvoke(out totalPages, ar);

                destinationStream.Write(data, 0, data.Length);

                downloadState.LastPageDownloaded++;
                // The total is refreshed from every response, so the state saved on a stop
                // reflects the latest count.
                downloadState.TotalPages = totalPages;

                // For example, with 5 pages, after page 3 the count of 3 is less than 5, so the
                // loop goes on. A reported total of 0 or 1 ends the loop after the first page.
                // Quit is checked only between pages.
                if (downloadState.LastPageDownloaded < totalPages)
                {
                    if (quitHandle.WaitOne(0, false))
                        // Quit if requested - we do it here so we can always save the partially downloaded file
                        return;
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Null or empty input is returned as it is; anything else is read as GZip data and
        /// returned in full as a new array.
        /// </summary>
        public static byte[] Decompress(byte[] data)
        {
            if (data == null || data.Length == 0)
                return data;

            Logging.Default.Verbose(String.Format("Decompressing {0} bytes.", data.Length));
            using (MemoryStream dest = new MemoryStream())
            {
                CopyFromGZIPToUncompressed(data, dest);
                return dest.ToArray();
            }
        }

        private static void CopyFromGZIPToUncompressed(byte[] data, Stream dest)
        {
            if (data == null) return;

            // Decompress the data.
            using (MemoryStream source = new MemoryStream(data))
            {
                using (GZipStream sourceZip = new GZipStream(source, CompressionMode.Decompress))
                {
                    // Read
                    int intRead;
                    byte[] buffer = new byte[500];
                    bool stop = false;
                    while (!stop)
                    {
                        // Reads 500 bytes at a time until Read returns 0, which marks the end of
                        // the decompressed data.
                        intRead = sourceZip.Read(buffer, 0, 500);
                        if (intRead > 0)
                        {
                            dest.Write(buffer, 0, intRead); // Writes read data to destination conversion stream
                        }

                        // Are we done?
                        stop = intRead > 0 ? false : true;
                    }
                } // GZipStream will get closed here
            } // MemoryStream will get closed here
        }

        #region Wrapper functions to hide the stream approch unless the caller wants the stream approach
        /// <summary>
        /// Downloads into memory with a fresh state, so nothing is resumed, and no store is
        /// supplied, so pages come from the preferred connect point.
        /// </summary>
        [Obsolete("Use GetFile2 and convert the byte array to a stream if that is required.", false)]
        public static MemoryStream GetFile(string file)
        {
            return GetFile(file, (VersionQualifier)null, null);
        }

        [Obsolete("Use GetFile2 and convert the byte array to a stream if that is required.", false)]
        public static MemoryStream GetFile(string file, VersionQualifier version)
        {
            return GetFile(file, version, null);
        }

        [Obsolete("Use GetFile2 and convert the byte array to a stream if that is required.", false)]
        public static MemoryStream GetFile(string file, TimeSpan? maxWaitTime)
        {
            return GetFile(file, (VersionQualifier)null, maxWaitTime);
        }

        [Obsolete("Use GetFile2 and convert the byte array to a stream if that is required.", false)]
        public static MemoryStream GetFile(string file, VersionQualifier version, TimeSpan? maxWaitTime)
        {
            MemoryStream outStream = new MemoryStream();
            CopyFileFromRemote(file, outStream, version, maxWaitTime, null, null, new DownloadState());
            // The position is reset so the caller reads from the first byte and not from the end
            // that was left after writing.
            outStream.Position = 0;
            return outStream;
        }
        #endregion

        #region Wrapper functions to convert stream approach to byte approach
        /// <summary>
        /// Byte-array overloads pass no store and start from a fresh state each time; only the
        /// quitHandle overload lets the caller stop between pages.
        /// </summary>
        public static byte[] GetFile2(string file, VersionQualifier version, TimeSpan? maxWaitTime)
        {
            return CopyFileFromRemote(file, version, maxWaitTime, null, null);
        }

        public static byte[] GetFile2(string file, VersionQualifier version)
        {
            return CopyFileFromRemote(file, version, null, null, null);
        }

        public static byte[] GetFile2(string file, VersionQualifier version, WaitHandle quitHandle)
        {
            return CopyFileFromRemote(file, version, null, null, quitHandle);
        }

        public static byte[] GetFile2(string file, TimeSpan? maxWaitTime)
        {
            return CopyFileFromRemote(file, null, maxWaitTime, null, null);
        }

        public static byte[] GetFile2(string file)
        {
            return CopyFileFromRemote(file, null, null, null, null);
        }
        #endregion

        #region Wrapper functions to hide stream approach of internal implementation from caller
        /// <summary>
        /// The only disk overload that accepts a store; the other path overloads pass null and
        /// fetch through the preferred connect point.
        /// </summary>
        public static void GetFile(string file, string to, VersionQualifier version, TimeSpan? maxWaitTime, ICompressedFileStore store, WaitHandle quitHandle)
        {
            CopyFileFromRemote(file, to, version, maxWaitTime, store, quitHandle);
        }

        /// <summary>
        /// The caller's stream receives the pages after any bytes it already holds, and a fresh
        /// state means the download always starts at page 1.
        /// </summary>
        public static void GetFile(string file, Stream to, VersionQualifier version, TimeSpan? maxWaitTime, ICompressedFileStore store, WaitHandle quitHandle)
        {
            CopyFileFromRemote(file, to, version, maxWaitTime, store, quitHandle, new DownloadState());
        }

        public static void GetFile(string file, string to, VersionQualifier version, TimeSpan? maxWaitTime)
        {
            CopyFileFromRemote(file, to, version, maxWaitTime, null, null);
        }

        public static void GetFile(string file, string to, TimeSpan? maxWaitTime)
        {
            CopyFileFromRemote(file, to, null, maxWaitTime, null, null);
        }

        public static void GetFile(string file, string to, VersionQualifier version)
        {
            CopyFileFromRemote(file, to, version, null, null, null);
        }

        public static void GetFile(string file, string to, VersionQualifier version, TimeSpan? maxWaitTime, WaitHandle quitHandle)
        {
            CopyFileFromRemote(file, to, version, maxWaitTime, null, quitHandle);
        }

        public static void GetFile(string file, string to)
        {
            CopyFileFromRemote(file, to, null, null, null, null);
        }

        /// <summary>
        /// Runs the disk download on the thread pool with no overall wait limit; only PageTimeout
        /// and the optional quit handle bound it.
        /// </summary>
        public static System.Threading.Tasks.Task GetFileAsync(string file, string to, VersionQualifier version = null, WaitHandle quit = null) => System.Threading.Tasks.Task.Run(() => CopyFileFromRemote(file, to, version, null, null, quit));
        #endregion
    }
}
