using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Meltavex.Utilities;
using Xunit;

namespace Meltavex.Tests.Utilities
{
    /// <summary>DirScan watching a folder and handing each file to an IFileProcessor.</summary>
    public sealed class DirScanTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "meltavex-dirscan-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        private sealed class Processor : IFileProcessor
        {
            public readonly ConcurrentDictionary<string, string> Seen = new ConcurrentDictionary<string, string>();
            public Exception Failure;

            public void Process(string filename)
            {
                Seen[Path.GetFileName(filename)] = File.ReadAllText(filename) + "@" + Path.GetDirectoryName(filename);
                if (Failure != null)
                    throw Failure;
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(15))
                Thread.Sleep(50);
            Assert.True(condition(), "timed out");
        }

        private void Drop(string relative, string content)
        {
            var path = Path.Combine(_folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        // Files dropped into the watched folder (and a subfolder) after Start are moved to _Processing, handed to the
        // processor and deleted once it succeeds; files of another pattern stay.
        [Fact]
        public void DroppedFilesAreProcessedAndRemoved()
        {
            var processor = new Processor();
            var scan = new DirScan(_folder, "*.dcm", processor, true);
            var processed = 0;
            scan.FileProcessed += (s, e) => Interlocked.Increment(ref processed);
            scan.Start();
            try
            {
                Thread.Sleep(300);
                Drop("a.dcm", "A");
                Drop(Path.Combine("study", "b.dcm"), "B");
                Drop("notes.txt", "N");

                WaitFor(() => processed == 2 && !Directory.EnumerateFiles(scan.ProcessingPath, "*", SearchOption.AllDirectories).Any());
            }
            finally
            {
                scan.Stop();
            }

            Assert.Equal("A@" + scan.ProcessingPath, processor.Seen["a.dcm"]);
            Assert.Equal("B@" + Path.Combine(scan.ProcessingPath, "study"), processor.Seen["b.dcm"]);
            Assert.Equal(new[] { "notes.txt" }, Directory.EnumerateFiles(_folder, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        }

        // A failed file goes to _Failed To Process when invalid or when retries are off, and to _Retry when the processor
        // timed out or retries are on; the failure is reported.
        [Theory]
        [InlineData("invalid", true, "_Failed To Process")]
        [InlineData("io", true, "_Retry")]
        [InlineData("io", false, "_Failed To Process")]
        [InlineData("timeout", false, "_Retry")]
        public void FailedFilesAreMovedAsideForRetryOrAsFailed(string failure, bool autoRetry, string folder)
        {
            var processor = new Processor
            {
                Failure = failure == "invalid" ? new InvalidFileException() : failure == "io" ? new IOException("locked") : (Exception)new TimeoutException(),
            };
            Drop("c.dcm", "C");
            var scan = new DirScan(_folder, "*.dcm", processor, autoRetry);
            var errors = new ConcurrentQueue<DirScan.ErrorArgs>();
            scan.ErrorOccurred += (s, e) => errors.Enqueue(e);
            scan.Start();
            try
            {
                WaitFor(() => File.Exists(Path.Combine(_folder, folder, "c.dcm")));
                WaitFor(() => errors.Any());
            }
            finally
            {
                scan.Stop();
            }

            Assert.Same(processor.Failure, errors.Single().Exception);
            Assert.Equal(Path.Combine(scan.ProcessingPath, "c.dcm"), errors.Single().FileName);
            Assert.False(File.Exists(Path.Combine(_folder, "c.dcm")));
        }

        // A file left in _Processing by an earlier run is handed back to the scan on Start and processed.
        [Fact]
        public void FileLeftInProcessingIsProcessedOnStart()
        {
            var processor = new Processor();
            Drop(Path.Combine("_Processing", "left.dcm"), "L");
            var scan = new DirScan(_folder, "*.dcm", processor, false);
            scan.Start();
            try
            {
                WaitFor(() => processor.Seen.ContainsKey("left.dcm") && !File.Exists(Path.Combine(scan.ProcessingPath, "left.dcm")));
            }
            finally
            {
                scan.Stop();
            }
        }
    }
}
