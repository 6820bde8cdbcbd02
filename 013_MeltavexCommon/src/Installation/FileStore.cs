/*
 * Implements IFileStore on the client side by forwarding each read to a remote IFileStore named
 * "FileStore" at the preferred connect point. Every call resolves the connect point and the remote
 * object afresh, logs the request verbosely and returns the remote result unchanged, including the
 * page count. The interface overloads without a VersionQualifier pass null, and uploads are
 * refused.
 */
using System;
using System.Linq;
using Meltavex.Common.Interfaces;
using Meltavex.Common.Remoting;

namespace Meltavex.Common.Installation
{
    /// <summary>
    /// The FileStore class is used when you need to get files from another location (the FileProvider)
    /// </summary>
    public class FileStore : MarshalByRefObject, IFileStore
    {
        /// <summary>
        /// Forwards a single page request; totalPages is whatever the remote store reports.
        /// </summary>
        private byte[] GetFile(string machineSID, string file, VersionQualifier versionQualifier, TimeSpan? maxTimeWait, int page, out int totalPages)
        {
            var preferredConnectPoint = ConnectPointManager.GetPreferredConnectPoint();

            // get the file.
            var fileProvider = RemotingHelper.GetRemoteObject<IFileStore>("FileStore", preferredConnectPoint);
            Instrumentation.Logging.Default.Verbose(string.Format("The file '{0}' has been requested, getting file from {1}.", file, preferredConnectPoint));
            return fileProvider.GetFile(machineSID, file, versionQualifier, maxTimeWait, page, out totalPages);
        }

        /// <summary>
        /// Uses the same routing as GetFile but returns only the remote file's information.
        /// </summary>
        private FileInformation GetFileInformation(string machineSID, string file, VersionQualifier versionQualifier)
        {
            var preferredConnectPoint = ConnectPointManager.GetPreferredConnectPoint();

            Instrumentation.Logging.Default.Verbose(string.Format("Information for the file '{0}' has been requested, getting info from {1}.", file, preferredConnectPoint));
            // get the file.
            var fileProvider = RemotingHelper.GetRemoteObject<IFileStore>("FileStore", preferredConnectPoint);
            return fileProvider.GetFileInformation(machineSID, file, versionQualifier);
        }

        #region IFileStore Members

        byte[] IFileStore.GetFile(string machineSID, string file, VersionQualifier versionQualifier, TimeSpan? maxTimeWait, int page, out int totalPages)
        {
            return GetFile(machineSID,  file, versionQualifier, maxTimeWait, page, out totalPages);
        }

        byte[] IFileStore.GetFile(string machineSID,  string file, TimeSpan? maxTimeWait, int page, out int totalPages)
        {
            return GetFile(machineSID, file, null, maxTimeWait, page, out totalPages);
        }

        FileInformation IFileStore.GetFileInformation(string machineSID, string file)
        {
            return GetFileInformation(machineSID,  file, null);
        }

        FileInformation IFileStore.GetFileInformation(string machineSID, string file, VersionQualifier versionQualifier)
        {
            return GetFileInformation(machineSID, file, versionQualifier);
        }

        /// <summary>
        /// Always throws NotSupportedException, because this store only reads from the remote
        /// provider.
        /// </summary>
        void IFileStore.UploadFile(Guid sendingSite, string product, string file, int page, int totalPages, byte[] data)
        {
            throw new NotSupportedException("This file store does not accept file uploads.");
        }

        #endregion
    }
}
