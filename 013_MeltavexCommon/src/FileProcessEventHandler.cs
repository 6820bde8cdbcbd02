/*
 * Event argument types for file and page processing. Each copies its constructor arguments into
 * readonly fields, so a raised event's data cannot change afterwards. File-level args carry the
 * target file, job file and context, while page-level args carry the page number and total. The
 * error variants add the exception: job failures build on the directory-scan error type, and page
 * errors add retry details.
 */
using System;

namespace Meltavex.Common
{
    public class FileProcessEventArgs : EventArgs
    {
        public readonly string TargetFile;

        public readonly string JobFile;

        public readonly string Context;

        public FileProcessEventArgs(string targetFile, string jobFile, string context)
        {
            TargetFile = targetFile;
            JobFile = jobFile;
            Context = context;
        }
    }

    public class PageProcessEventArgs : EventArgs
    {
        public readonly string File;
        public readonly int Page;
        public readonly int TotalPages;

        public PageProcessEventArgs(string file, int page, int totalPages)
        {
            File = file;
            Page = page;
            TotalPages = totalPages;
        }
    }


    public class JobFailedEventArgs : Utilities.DirScan.ErrorArgs
    {
        public readonly string Context;
        public readonly string JobFile;

        public JobFailedEventArgs(string message, string targetFileName, string jobFile, string context, Exception ex)
            : base(message, targetFileName, ex)
        {
            Context = context;
            JobFile = jobFile;
        }

        /// <summary>
        /// Returns the base FileName, so job failures expose the target under the same TargetFile
        /// name used by FileProcessEventArgs.
        /// </summary>
        public string TargetFile { get { return FileName; } }
    }

    public class PageProcessErrorEventArgs : PageProcessEventArgs
    {
        public readonly Exception Exception;

        public readonly int RemainingTries;

        public readonly DateTime? NextTryTimeUTC;

        public PageProcessErrorEventArgs(string file, int page, int totalPages, Exception ex,
            int remainingRetries, DateTime? nextTryUTC)
            : base(file, page, totalPages)
        {
            Exception = ex;
            RemainingTries = remainingRetries;
            NextTryTimeUTC = nextTryUTC;
        }
    }
}
