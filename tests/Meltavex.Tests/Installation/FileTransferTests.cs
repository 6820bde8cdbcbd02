using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Meltavex.Common.Installation;
using Meltavex.Common.Interfaces;
using Meltavex.Common.Remoting;
using Meltavex.Tests.Remoting;
using Xunit;

namespace Meltavex.Tests.Installation
{
    /// <summary> The remote file store: stubs/FileStore (FileStore.exe) started on a temporary folder holding a 5 MB file (3 pages). </summary>
    public sealed class FileStoreServer : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "meltavex-filestore-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = WcfHost.FreePort();
        public readonly byte[] Content = new byte[5000000];
        readonly Process _process;

        public FileStoreServer()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "served"));
            new Random(13).NextBytes(Content);
            File.WriteAllBytes(Path.Combine(Folder, "served", "setup.bin"), Content);
            string exe = new Uri(typeof(Meltavex.Stubs.FileStore.FolderFileStore).Assembly.CodeBase).LocalPath; // beside Meltavex.dll (not a shadow copy)
            bool mono = Type.GetType("Mono.Runtime") != null;
            string arguments = string.Format("\"{0}\" {1}", Path.Combine(Folder, "served"), Port);
            _process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + arguments : arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            });
            var started = _process.StandardOutput.ReadLineAsync();
            if (!started.Wait(30000) || started.Result?.StartsWith("FileStore serving") != true)
            {
                Dispose();
                throw new InvalidOperationException("FileStore.exe did not start: " + (started.IsCompleted ? started.Result : null));
            }
        }

        public ICompressedFileStore Store => RemotingHelper.GetRemoteObject<ICompressedFileStore>("FileStore", "127.0.0.1", Port);

        public void Dispose()
        {
            _process.StandardInput.Close();
            if (!_process.WaitForExit(5000))
                _process.Kill();
            Directory.Delete(Folder, true);
        }
    }

    public class FileTransferTests : IClassFixture<FileStoreServer>
    {
        readonly FileStoreServer _server;

        public FileTransferTests(FileStoreServer server) { _server = server; }

        /// <summary> Passes pages through from the remote store, noting which were asked for; interrupts once where told. </summary>
        class WatchedStore : ICompressedFileStore
        {
            readonly ICompressedFileStore _remote;
            public readonly List<int> Pages = new List<int>();
            public readonly ManualResetEvent Quit = new ManualResetEvent(false);
            public int QuitAfterPage, CorruptHashOfPage, DelayPage;

            public WatchedStore(ICompressedFileStore remote) { _remote = remote; }

            public byte[] GetFile(string machineSID, string file, VersionQualifier versionQualifier, int page, out int totalPages, out byte[] pageHash, out bool fileIsCompressed)
            {
                Pages.Add(page);
                if (page == DelayPage)
                    Thread.Sleep(1000);
                byte[] data = _remote.GetFile(machineSID, file, versionQualifier, page, out totalPages, out pageHash, out fileIsCompressed);
                if (page == CorruptHashOfPage)
                    pageHash[0] ^= 0xFF;
                if (page == QuitAfterPage)
                    Quit.Set();
                return data;
            }

            public byte[] GetCompressedFile(string machineSID, string file, int page, out int totalPages) => throw new NotImplementedException();
            public byte[] GetCompressedFile(string machineSID, string file, VersionQualifier versionQualifier, int page, out int totalPages) => throw new NotImplementedException();
            public void UploadCompressedFile(Guid sendingSite, string product, string file, int page, int totalPages, byte[] data) => throw new NotImplementedException();
            public void UploadCompressedFile(Guid sendingSite, string product, string file, int page, int totalPages, byte[] data, bool fileIsCompressed) => throw new NotImplementedException();
            public void UploadFile(Guid sendingSite, string product, string file, int page, int totalPages, bool isCompressed, byte[] pageHash, byte[] data) => throw new NotImplementedException();
        }

        string Target() => Path.Combine(_server.Folder, "downloads-" + Guid.NewGuid().ToString("N"), "setup.bin");

        // A file of a few megabytes downloads page by page (GZip, SHA-256 per page) from the remote FileStore over .NET
        // Remoting, intact; a file the store does not have comes back as FileNotFoundException.
        [Fact]
        public void FileDownloadsIntactFromTheRemoteStore()
        {
            string to = Target();
            var version = new VersionQualifier { Hash = new SHA256Managed().ComputeHash(_server.Content) };

            FileTransfer.GetFile("setup.bin", to, version, null, _server.Store, null);

            Assert.Equal(_server.Content, File.ReadAllBytes(to));
            Assert.False(File.Exists(to + ".state"));
            Assert.Throws<FileNotFoundException>(() => FileTransfer.GetFile("absent.bin", Target(), null, null, _server.Store, null));
        }

        // A download stopped after page 1 (quit requested, or page 2's hash not matching) keeps its pages and a .state
        // file; the next call fetches only the remaining pages, page 2 again, and the file is intact.
        [Theory]
        [InlineData(1, 0)]
        [InlineData(0, 2)]
        public void InterruptedDownloadResumesWherePagesStopped(int quitAfterPage, int corruptHashOfPage)
        {
            string to = Target();
            var store = new WatchedStore(_server.Store) { QuitAfterPage = quitAfterPage, CorruptHashOfPage = corruptHashOfPage };

            if (corruptHashOfPage != 0)
                Assert.Throws<CorruptedPageException>(() => FileTransfer.GetFile("setup.bin", to, null, null, store, store.Quit));
            else
                FileTransfer.GetFile("setup.bin", to, null, null, store, store.Quit);
            Assert.False(File.Exists(to));
            Assert.True(File.Exists(to + ".state"));

            var resumed = new WatchedStore(_server.Store);
            FileTransfer.GetFile("setup.bin", to, null, null, resumed, null);

            Assert.Equal(new[] { 2, 3 }, resumed.Pages);
            Assert.Equal(_server.Content, File.ReadAllBytes(to));
            Assert.False(File.Exists(to + ".state"));
        }

        // A quit during the update of an installed file leaves that file as it was.
        [Fact]
        public void QuitDuringAnUpdateKeepsTheInstalledFile()
        {
            string to = Target();
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.WriteAllText(to, "installed");
            var store = new WatchedStore(_server.Store) { QuitAfterPage = 1 };
            FileTransfer.GetFile("setup.bin", to, null, null, store, store.Quit);
            Assert.Equal("installed", File.ReadAllText(to));
        }

        // A download that runs out of time stops at the page in hand: nothing reaches the caller's stream after the
        // TimeoutException.
        [Fact]
        public void DownloadPastItsMaximumWaitStops()
        {
            var store = new WatchedStore(_server.Store) { DelayPage = 2 };
            var stream = new MemoryStream();
            Assert.Throws<TimeoutException>(() => FileTransfer.GetFile("setup.bin", stream, null, TimeSpan.FromMilliseconds(300), store, null));
            long written = stream.Length;
            Thread.Sleep(1500);
            Assert.Equal(written, stream.Length);
        }
    }
}
