// Stand-in for the remote "FileStore" server that 013 FileTransfer and FileStore download from (not in this tree).
// It hosts IFileStore and ICompressedFileStore with Meltavex.Common.Remoting.RemotingHelper (.NET Remoting,
// tcp://127.0.0.1:<port>/FileStore) and serves the files of the folder it is given. Everything it returns is worked
// out from the files themselves: pages of FileInformation.PageSize bytes (1-based), the page count, the SHA-256 of
// each page (of the uncompressed bytes, as FileTransfer.VerifyHash checks it) and of the whole file, pages GZip-
// compressed where the interface asks for it. The folder holds one version of each file: a VersionQualifier's
// Hash must equal the file's SHA-256; its version string is not looked at. Uploads are refused, as by 013 FileStore.
// Start: mono FileStore.exe <folder> <port>   (runs until its standard input closes)
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Meltavex.Common.Interfaces;
using Meltavex.Common.Remoting;

namespace Meltavex.Stubs.FileStore
{
    public class FolderFileStore : MarshalByRefObject, IFileStore, ICompressedFileStore
    {
        private readonly string _folder;
        private readonly int _pageSize = new FileInformation().PageSize;

        public FolderFileStore(string folder)
        {
            _folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2 || !Directory.Exists(args[0]) || !int.TryParse(args[1], out int port))
            {
                Console.Error.WriteLine("usage: FileStore.exe <folder> <port>");
                return 2;
            }
            RemotingHelper.PrepareHost(port, false);
            RemotingHelper.HostObjectForRemoteAccess(new FolderFileStore(args[0]), "FileStore");
            Console.WriteLine("FileStore serving {0} at {1}", args[0], RemotingHelper.GetRemoteObjectUri("FileStore", "127.0.0.1", port));
            while (Console.In.ReadLine() != null)
            {
            }
            return 0;
        }

        // The one hosted instance lives as long as the host.
        public override object InitializeLifetimeService() => null;

        public byte[] GetFile(string machineSID, string file, VersionQualifier versionQualifier, int page, out int totalPages, out byte[] pageHash, out bool fileIsCompressed)
        {
            byte[] data = ReadPage(Locate(file, versionQualifier), page, out totalPages);
            pageHash = Hash(data);
            fileIsCompressed = true;
            return Compress(data);
        }

        public byte[] GetCompressedFile(string machineSID, string file, int page, out int totalPages) => GetCompressedFile(machineSID, file, null, page, out totalPages);

        public byte[] GetCompressedFile(string machineSID, string file, VersionQualifier versionQualifier, int page, out int totalPages) => Compress(ReadPage(Locate(file, versionQualifier), page, out totalPages));

        public byte[] GetFile(string machineSID, string file, TimeSpan? maxTimeWait, int page, out int totalPages) => GetFile(machineSID, file, null, maxTimeWait, page, out totalPages);

        public byte[] GetFile(string machineSID, string file, VersionQualifier versionQualifier, TimeSpan? maxTimeWait, int page, out int totalPages) => ReadPage(Locate(file, versionQualifier), page, out totalPages);

        public FileInformation GetFileInformation(string machineSID, string file) => GetFileInformation(machineSID, file, null);

        public FileInformation GetFileInformation(string machineSID, string file, VersionQualifier versionQualifier)
        {
            string path = Locate(file, versionQualifier);
            return new FileInformation
            {
                Name = file,
                Length = new FileInfo(path).Length,
                HashCode = Hash(File.ReadAllBytes(path)),
                VersionString = FileVersionInfo.GetVersionInfo(path).FileVersion,
                PageSize = _pageSize,
            };
        }

        public void UploadFile(Guid sendingSite, string product, string file, int page, int totalPages, byte[] data) => throw Refused();

        public void UploadCompressedFile(Guid sendingSite, string product, string file, int page, int totalPages, byte[] data) => throw Refused();

        public void UploadCompressedFile(Guid sendingSite, string product, string file, int page, int totalPages, byte[] data, bool fileIsCompressed) => throw Refused();

        public void UploadFile(Guid sendingSite, string product, string file, int page, int totalPages, bool isCompressed, byte[] pageHash, byte[] data) => throw Refused();

        private static Exception Refused() => new NotSupportedException("This file store does not accept file uploads.");

        private string Locate(string file, VersionQualifier versionQualifier)
        {
            string path = Path.GetFullPath(Path.Combine(_folder, file ?? string.Empty));
            if (!path.StartsWith(_folder, StringComparison.Ordinal) || !File.Exists(path))
                throw new FileNotFoundException("The file store has no such file.", file);
            if (versionQualifier?.Hash != null && !Hash(File.ReadAllBytes(path)).SequenceEqual(versionQualifier.Hash))
                throw new FileNotFoundException("The file store has no such version of the file.", file);
            return path;
        }

        private byte[] ReadPage(string path, int page, out int totalPages)
        {
            using (var stream = File.OpenRead(path))
            {
                totalPages = Math.Max(1, (int)((stream.Length + _pageSize - 1) / _pageSize));
                if (page < 1 || page > totalPages)
                    throw new ArgumentOutOfRangeException(nameof(page), page, "The file has no such page.");
                stream.Position = (long)(page - 1) * _pageSize;
                var data = new byte[Math.Min(_pageSize, stream.Length - stream.Position)];
                for (int read = 0, n; read < data.Length; read += n)
                {
                    if ((n = stream.Read(data, read, data.Length - read)) == 0)
                        throw new IOException("The file changed while it was read.");
                }
                return data;
            }
        }

        private static byte[] Hash(byte[] data)
        {
            using (var sha = new SHA256Managed())
                return sha.ComputeHash(data);
        }

        private static byte[] Compress(byte[] data)
        {
            using (var compressed = new MemoryStream())
            {
                using (var zip = new GZipStream(compressed, CompressionMode.Compress, true))
                    zip.Write(data, 0, data.Length);
                return compressed.ToArray();
            }
        }
    }
}
