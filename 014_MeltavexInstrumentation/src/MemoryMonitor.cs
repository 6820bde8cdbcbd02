using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Meltavex.Instrumentation
{
    #region MemoryMonitor

    /// <summary>
    /// Used to monitor memory usage.
    /// </summary>
    public class MemoryMonitor
    {
        #region Statics

        /// <summary>
        /// Category name shared by every counter in the table; each counter is created as "Memory"
        /// plus one counter name from the lookup table.
        /// </summary>
        private static readonly string Memory;
        /// <summary>
        /// The order must match the MemoryCounter enum exactly, because GetMemoryCounter indexes
        /// this table by the enum's integer value; inserting or reordering a name here shifts every
        /// later counter to the wrong name.
        /// </summary>
        private static readonly string[] MemoryCounterLookupTable;
        /// <summary>
        /// Filled lazily by GetMemoryCounter, one slot per lookup table entry; a slot stays null if
        /// the counter could not be created.
        /// </summary>
        private static PerformanceCounter[] MemoryCounters;

        static MemoryMonitor()
        {
            Memory = "Memory";

            // Definitions for the memory counters.
            MemoryCounterLookupTable = new string[]
            {
                "% Committed Bytes In Use",         // PercentCommittedBytesInUse
                "Available Bytes",                  // AvailableBytes
                "Available KBytes",                 // AvailableKBytes
                "Available MBytes",                 // AvailableMBytes
                "Cache Bytes",                      // CacheBytes
                "Cache Bytes Peak",                 // CacheBytesPeak
                "Cache Faults/sec",                 // CacheFaultsSec
                "Commit Limit",                     // CommitLimit
                "Committed Bytes",                  // Committedbytes
                "Demand Zero Faults/sec",           // DemandZeroFaultsSec
                "Free System Page Table Entries",  // FreeSystemPageTableEntries
                "Page Faults/sec",                  // PageFaultsSec
                "Page Reads/sec",                   // PageReadsSec
                "Page Writes/sec",                  // PageWritesSec
                "Pages Input/sec",                  // PagesInputSec
                "Pages Output/sec",                 // PagesOutputSec
                "Pages/sec",                        // PagesSec
                "Pool Nonpaged Allocs",             // PoolNonpagedAllocs
                "Pool Nonpaged Bytes",              // PoolNonpagedBytes
                "Pool Paged Allocs",                // PoolPagedAllocs
                "Pool Paged Bytes",                 // PoolPagedBytes
                "Pool Paged Resident Bytes",        // PoolPagedResidentBytes
                "System Cache Resident Bytes",      // SystemCacheResidentBytes
                "System Code Resident Bytes",       // SystemCodeResidentBytes
                "System Code Total Bytes",          // SystemCodeTotalBytes
                "System Driver Resident Bytes",     // SystemDriverResidentBytes
                "System Driver Total Bytes",        // SystemDriverTotalBytes
                "Transition Faults/sec",            // TransitionFaultsSec
                "Transition Pages RePurposed/sec",  // TransitionPagesRePurposedSec
                "Write Copies/sec"                  // WriteCopiesSec
            };

            // Build a storage array for the counters.
            MemoryCounters = new PerformanceCounter[30];
        } // End of: MemoryMonitor

        #endregion

        #region Memory Monitor

        /// <summary>
        /// Monitors the current process, using the configured maximum memory percentage as the
        /// threshold.
        /// </summary>
        public MemoryMonitor() :
            this(Process.GetCurrentProcess(), AppSettings.MaximumMemoryUsagePercent)
        { 
        }

        /// <summary>
        /// Default check period of 100 ms; this field is initialised before the constructor body
        /// runs, so the timer below starts with it.
        /// </summary>
        private TimeSpan _timerInterval = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// The timer is created and started here, so MemoryStatusUpdated can fire on a thread-pool
        /// thread before the caller has subscribed.
        /// </summary>
        public MemoryMonitor(Process process, int maxMemoryUsagePercent)
        {
            _process = process;
            // Clamps the threshold into 1..100; for example 0 becomes 1 and 250 becomes 100.
            _maxMemoryUsagePercent = Math.Min(100, Math.Max(1, maxMemoryUsagePercent));
            // The first callback runs one interval after construction and then repeats every
            // interval.
            _monitorTimer = new Timer(MemoryMonitorCallback, null, _timerInterval, _timerInterval);
        } // End of: MemoryMonitor

        #endregion

        #region Events

        public event MemoryMonitorEventHandler MemoryStatusUpdated;
        /// <summary>
        /// Runs on the timer thread. Any exception from a subscriber is traced and swallowed, so
        /// the timer keeps running and callers never see it.
        /// </summary>
        protected virtual void OnMemoryStatusUpdated(MemoryStatus ms)
        {
            try
            {
                // The null check and the call read the field separately, so a handler removed on
                // another thread in between can cause a NullReferenceException; the catch below
                // then handles it.
                if (MemoryStatusUpdated != null)
                    MemoryStatusUpdated(this, ms);
            }
            catch (Exception ex)
            {
                // The exception message is appended to this text after a single space.
                string message = Strings.ErrorReportingMemoryUsage;
                Trace.WriteLine(string.Format("{0} {1}", message, ex.Message));
            }
        } // End of: OnMemoryStatusUpdated

        #endregion

        #region Types

        /// <summary>
        /// Native memory query used by GlobalMemoryStatus.
        /// </summary>
        public class Win32
        {
            [DllImport("Kernel32.dll", SetLastError = true)]
            public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUS lpBuffer);

            /// <summary>
            /// The field order and sizes must match the native layout: two uints plus seven ulongs
            /// come to 64 bytes, which is the dwLength value set before each call.
            /// </summary>
            public struct MEMORYSTATUS
            {
                public uint dwLength;
                public uint dwMemoryLoad;
                public ulong ullTotalPhys;
                public ulong ullAvailPhys;
                public ulong ullTotalPageFile;
                public ulong ullAvailPageFile;
                public ulong ullTotalVirtual;
                public ulong ullAvailVirtual;
                public ulong ullAvailExtendedVirtual;
            }

        } // End of: Win32

        /// <summary>
        /// The thresholds behind these values are computed in CurrentMemoryStatus.
        /// </summary>
        public enum MemoryStatus
        {
            OK,   // Memory usage included criteria is normal
            Low,  // A lower warning threshold defined internal to this class has been exceeded.
            Critical, // A higher warning threshold defined internal to this class has been exceeded.
        }

        /// <summary>
        /// Not referenced in this class.
        /// </summary>
        public enum SystemQuality
        {
            Unknown,
            Good,
            Low,
            Poor
        }

        #endregion

        #region File Data

        // The process being monitored.
        private Process _process = null;

        // Maximum memory usage as indicated in the configuration file.
        private int _maxMemoryUsagePercent = 60;

        // The timer that drives the memory status updates.
        private Timer _monitorTimer = null;

        // This object contains the statistics from the memory manager.
        private static Win32.MEMORYSTATUS _memorystatus;

        // For thread safety.
        private static readonly object _lockObject = new object();

        #endregion

        #region Memory Monitor

        /// <summary>
        /// Gets amount of physical memory, in bytes, left for the process to use without causing a general protection exception.
        /// </summary>
        public static ulong AvailableBytes
        {
            // The counter value is a float, and the cast to ulong truncates any fraction. A
            // counter that cannot be created reads as 0 rather than throwing.
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.AvailableBytes);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Run the ctor first before getting this value. User Extended Virtual Memory.
        /// </summary>
        public static ulong AvailableExtendedVirtualMemory
        {
            // Every access makes a fresh native call. Reading several fields one after another can
            // therefore mix snapshots taken at different times.
            get { return GlobalMemoryStatus.ullAvailExtendedVirtual; }
        }

        /// <summary>
        /// Gets the size of the physical memory, in kilobytes, left for the process to use without causing a general protection exception.
        /// </summary>
        public static float AvailableKBytes
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.AvailableKBytes);
                return PC == null ? 0 : PC.NextValue();
            }
        }

        /// <summary>
        /// Gets the size of the physical memory, in megabytes, left for the process to use without causing a general protection exception.
        /// </summary>
        public static float AvailableMBytes
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.AvailableMBytes);
                return PC == null ? 0 : PC.NextValue();
            }
        }

        /// <summary>
        /// Run the ctor first before getting this value. User Available Page File.
        /// </summary>
        public static ulong AvailablePageFile
        {
            get { return GlobalMemoryStatus.ullAvailPageFile; }
        }

        /// <summary>
        /// Run the ctor first before getting this value. User Available Physical mem.
        /// </summary>
        public static ulong AvailablePhysicalMemory
        {
            get { return GlobalMemoryStatus.ullAvailPhys; }
        }

        /// <summary>
        /// Run the ctor first before getting this value. User Available Virtual Memory.
        /// </summary>
        public static ulong AvailableVirtualMemory
        {
            get { return GlobalMemoryStatus.ullAvailVirtual; }
        }

        /// <summary>
        /// Gets the size, in bytes, of the portion of the working set that has been used repeatedly and has not been paged out since the last usage.
        /// </summary>
        public static ulong CacheBytes
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.CacheBytes);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Gets the maximum size, in bytes, that the cache working set has attained since the last reboot.
        /// </summary>
        public static ulong CacheBytesPeak
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.CacheBytesPeak);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Gets the number of faults per second that occur when a page sought in the file system cache is not found and must be retrieved either from elsewhere in memory (a soft fault) or from disk (a hard fault).
        /// </summary>
        public static float CacheFaultsSec
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.CacheFaultsSec);
                return PC == null ? 0 : PC.NextValue();
            }
        }

        /// <summary>
        /// Gets the size, in bytes, of the current commit limit for the operating system. If the paging files are expanded, this can increase.
        /// 
        /// If Committed Bytes is near the commit limit, then the total size of the paging file(s) can be increased.
        /// </summary>
        public static ulong CommitLimit
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.CommitLimit);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Gets the amount of committed virtual memory, in bytes.
        /// 
        /// It is also the sum of the Process(_Total)\Page File Bytes counter.
        /// 
        /// If Committed Bytes is near the commit limit, then the total size of the paging file(s) can be increased.
        /// </summary>
        public static ulong CommittedBytes
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.CommittedBytes);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Gets the rate at which pages are found by page faults that are filled by being taken from the free page list (chances are that the page contains nothing, so the Operating System does not bother to pull it in from the disk).
        /// 
        /// On IA-64 computers, this counter might not be the average number of demand zero faults handled each second. It may contain the total number of faults.
        /// 
        /// Use this counter to monitor the approximate number of pages used per second.
        /// </summary>
        public static float DemandZeroFaultsSec
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.DemandZeroFaultsSec);
                return PC == null ? 0 : PC.NextValue();
            }
        }

        /// <summary>
        /// Gets the number of page table entries (PTEs) not currently used on the system.
        /// </summary>
        public static ulong FreeSystemPageTableEntries
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.FreeSystemPageTableEntries);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Interval at which memory usage is evaluated.
        /// </summary>
        public TimeSpan MemoryCheckInterval
        {
            get { return _timerInterval; }
            set
            {
                _timerInterval = value;
                // Reschedules the running timer, so the next callback comes one new interval from
                // now.
                _monitorTimer.Change(_timerInterval, _timerInterval);
            }
        }

        /// <summary>
        /// Run the ctor first before getting this value. Current Memory load.
        /// </summary>
        public static ulong MemoryLoad
        {
            get { return GlobalMemoryStatus.dwMemoryLoad; }
        }

        /// <summary>
        /// Refreshes the shared static buffer under the lock and returns a copy of the struct, so
        /// callers cannot see a half-written buffer. A failed native call is ignored, and the
        /// previous or zeroed values are returned instead.
        /// </summary>
        public static Win32.MEMORYSTATUS GlobalMemoryStatus
        {
            get
            {
                lock (_lockObject)
                {
                    // The native call requires the struct size to be set in dwLength first. The
                    // value 64 is the size of MEMORYSTATUS as laid out above.
                    _memorystatus.dwLength = 64;
                    Win32.GlobalMemoryStatusEx(ref _memorystatus);
                    return _memorystatus;
                }
            }
        }

        /// <summary>
        /// Take thresholds into account to determine whether memory usage is OK, Low, or Critical.
        /// </summary>
        public MemoryStatus CurrentMemoryStatus
        {
            // Worked example on a 64-bit process with maxmem 60: the status is Critical above 60%
            // system load and Low above 39% (60 × 0.65). On a 32-bit process it is Critical above
            // 45.9% (60 × 0.765) and Low above about 29.8%.
            get
            {
                // 32-bit processes use a lower critical threshold; the low threshold is 65% of the critical one.
                float criticalFactor = IntPtr.Size < 8 ? 0.765f : 1f;
                float lowFactor = criticalFactor * 0.65f;

                // Refreshes the process snapshot; the values compared below come from the global
                // memory status and the GC instead.
                _process.Refresh();

                // The memory load is a percentage in the range 0..100, so the cast to int cannot
                // overflow.
                int systemMemPercent = (int)MemoryLoad;

                // Get the total managed memory, then convert.
                int managedMem = (int)(GC.GetTotalMemory(false) / 1048576);

                // Get the max memory usage specified by the user. No conversion required.
                int maxmem = _maxMemoryUsagePercent;

                // Get the total virtual file size and convert to MB.
                int pagefilesize = (int)(TotalVirtualMemory / 1048576 * 0.7);

                MemoryStatus status = MemoryStatus.OK;
                // Either the system load or the managed heap alone is enough to trigger a status;
                // the Critical check runs first, so it wins over Low.
                if (systemMemPercent > maxmem * criticalFactor || managedMem > pagefilesize * criticalFactor)
                {
                    status = MemoryStatus.Critical;
                }
                else if (systemMemPercent > maxmem * lowFactor || managedMem > pagefilesize * lowFactor)
                {
                    status = MemoryStatus.Low;
                }

                return status;
            }
        }

        /// <summary>
        /// Gets the size, in bytes, of the non-paged system memory currently being used by the active process.
        /// </summary>
        public long NonpagedSystemMemorySize
        {
            get
            {
                if (_process != null)
                {
                    return _process.NonpagedSystemMemorySize64;
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the size, in bytes, of the paged system memory currently being used by the active process.
        /// </summary>
        public long PagedMemorySize
        {
            get
            {
                if (_process != null)
                {
                    return _process.PagedMemorySize64;
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the rate at which the number of pages faulted by the system where page was retrieved from elsewhere in memory.
        /// 
        /// This includes soft faults and Transition Faults where the page contains valid data (say you had in an application that wrote to the disk, and that was then deleted. It's most likely that the data will still exist elsewhere on disk, and therefore most likely this Operating System will be quick to find the data).
        /// 
        /// Use this counter to monitor system performance.
        /// </summary>
        public static float PageFaultsSec
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.PageFaultsSec);
                return PC == null ? 0 : PC.NextValue();
            }
        }

        /// <summary>
        /// Gets the rate at wich the disk was read to resolve hard page faults. 
        /// 
        /// It shows the number of read operations, without regard to the number of pages retrieved in each operation. 
        /// 
        /// Opposite to the Page Faults/sec, this counter displays only hard page fault rate.
        /// 
        /// A Hard Page Fault is when the Operating System sends a request to the disk to pull off the chunk of memory it needs (page file fault).
        /// 
        /// This hard page fault sends a request to the disk that it must locate the data. When the disk locates the data it sends it to the requester and puts it into memory in rare cases.
        /// </summary>
        public static float PageReadsSec
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.PageReadsSec);
                return PC == null ? 0 : PC.NextValue();
            }
        }

        /// <summary>
        /// Gets the rate at which pages are written to disk to free up space in physical memory. 
        /// 
        /// Pages are written to disk only if they are changed while in physical memory, so they are likely to hold data, not code.
        /// 
        /// This counter shows write operations, without regard to the number of pages written in each operation. Use this counter to monitor the total amount of data being sent to the disk for this reason.
        /// </summary>
        public static float PageWritesSec
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.PageWritesSec);
                return PC == null ? 0 : PC.NextValue();
            }
        }

        /// <summary>
        /// Gets the rate at which pages are read from disk to resolve hard page faults. 
        /// 
        /// Use this counter to monitor the total amount of data being pulled off the disk for this reason.
        /// 
        /// This counter counts all hard faults, including those in the file data normally accessed directly by an application. 
        /// 
        /// A Hard Page Fault is when the Operating System sends a request to the disk to pull off the chunk of memory it needs (page file fault). 
        /// 
        /// This hard page fault sends a request to the disk that it must locate the data. 
        /// 
        /// When the disk locates the data it sends it to the requester and puts it into memory in rare cases.
        /// </summary>
        public static float PagesInputSec
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.PagesInputSec);
                return PC == null ? 0 : PC.NextValue();
            }
        }

        /// <summary>
        /// Gets the rate at which pages are written to disk to free up space in physical memory. 
        /// 
        /// Pages are written to disk only if they are changed while in physical memory, so they are likely to hold data, not code.
        /// 
        /// This counter counts all writes from the cache to the disk, including those in the file data normally accessed directly by an application. 
        /// 
        /// Use this counter to monitor the total amount of data being sent to the disk for this reason.
        /// </summary>
        public static float PagesOutputSec
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.PagesOutputSec);
                return PC == null ? 0 : PC.NextValue();
            }
        }

        /// <summary>
        /// Gets the number of pages read from the disk or written to the disk to resolve hard page faults. 
        /// 
        /// (Soft) Page faults occur when a process requires code or data that is not in its working set (its space in physical memory, also called Process(_Total)\Working Set). 
        /// 
        /// It counts numbers of pages, and can be used to determine the amount of memory being swapped to disk.
        /// </summary>
        public static float PagesSec
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.PagesSec);
                return PC == null ? 0 : PC.NextValue();
            }
        }

        /// <summary>
        /// Gets the maximum size, in bytes, of the Paged Mem Size.
        /// </summary>
        public long PeakPagedMemorySize
        {
            get
            {
                if (_process != null)
                {
                    return _process.PeakPagedMemorySize64;
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the maximum amount of virtual memory, in bytes, that the associated process has requested.
        /// </summary>
        public long PeakVirtualMemorySize
        {
            get
            {
                if (_process != null)
                {
                    return _process.PeakVirtualMemorySize64;
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the maximum amount of physical memory, in bytes, that the process has requested for exclusive use since it was started.
        /// </summary>
        public long PeakWorkingSet
        {
            get
            {
                if (_process != null)
                {
                    return _process.PeakWorkingSet64;
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets a percentage that indicates how much of the committed bytes are currently in use (the formula is: Committed Bytes / Commit Limit * 100).
        /// 
        /// Within the above formula, the Commit Limit is the Physical Memory counter (CommittedBytes + AvailableBytes). The Commit Limit grows when you increase the size of RAM.
        /// 
        /// Use this counter to monitor the extent to which the committed bytes, a measure of virtual memory use, approach maximum size.
        /// 
        /// If Committed Bytes compared to the Commit Limit value is near 100%, then the total size of the paging file(s) needs to be increased.
        /// </summary>
        public static float PercentCommittedBytesInUse
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.PercentCommittedBytesInUse);
                return PC == null ? 0 : PC.NextValue();
            }
        }

        /// <summary>
        /// Gets the number of allocations made by the operating system from the nonpaged pool. 
        /// 
        /// This pool contains system-wide objects that cannot be paged to disk when they are not being used. 
        /// 
        /// This is an accumulating counter that can be used to determine, over time, whether there is a memory leak in kernel-mode processes.
        /// </summary>
        public static ulong PoolNonpagedAllocs
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.PoolNonpagedAllocs);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Gets the number of kilobytes from the nonpaged pool currently in use by the operating system for objects, (allocated space). 
        /// 
        /// The nonpaged pool is an area of system memory that cannot be paged to disk when they are not being used.
        /// </summary>
        public static ulong PoolNonpagedBytes
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.PoolNonpagedBytes);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Gets the number of allocations from the paged pool made by the operating system for objects, (allocated space) and not freed. 
        /// 
        /// Use this counter to determine over time whether there is a memory leak in kernel-mode processes.
        /// </summary>
        public static ulong PoolPagedAllocs
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.PoolPagedAllocs);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Gets the size in bytes of the paged pool, an area of the system memory that is allocated for objects (i.e. allocated spaces) that can be moved to the paging file when they are not being used. 
        /// 
        /// Monitor the kilobytes used in the paged pool and determine over time if there are memory leaks in kernel-mode processes.
        /// </summary>
        public static ulong PoolPagedBytes
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.PoolPagedBytes);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Gets the size in bytes of the resident portion, (currently loaded into memory, and unavailable to the disk), of the paged pool, which is an area of the system memory that is allocated for objects that can be moved to the paging file when they are not being used. 
        /// 
        /// These are objects such as Single and Multi Pagable Pool Pages. This page is a memory address where the Operating System stored parts of memory that doesn't fit the physical RAM. This is a counter used to estimate swapping that is going on.
        /// </summary>
        public static ulong PoolPagedResidentBytes
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.PoolPagedResidentBytes);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Gets the size, in bytes, of memory that cannot be shared with other processes. 
        /// 
        /// This is memory reserved by a process and is not shareable (ie, node only).
        /// </summary>
        public long PrivateMemorySize
        {
            get
            {
                if (_process != null)
                {
                    return _process.PrivateMemorySize64;
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the number of bytes that are being used by the system cache. 
        /// 
        /// The system cache is a global area where recently processed input/output keeps its data marked.
        /// </summary>
        public static ulong SystemCacheResidentBytes
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.SystemCacheResidentBytes);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Gets the size in bytes (amount used), of that memory that is used by the operating system to store executable code for the system.
        /// 
        /// This memory does not include the memory needed by applications.
        /// 
        /// Monitor alongside the Process(_Total)\Working Set and Process(_Total)\Virtual Bytes to determine the breakdown of memory utilized.
        /// </summary>
        public static ulong SystemCodeResidentBytes
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.SystemCodeResidentBytes);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Gets the total memory elements (not size in bytes) managed by the the operating system for executable code. 
        /// 
        /// These elements are allocated in real memory or backed by pages in a paging file.
        /// 
        /// Use this counter with System\SS Resident Code bytes & Process\Code Bytes to analyze memory use.
        /// </summary>
        public static ulong SystemCodeTotalBytes
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.SystemCodeTotalBytes);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Gets the amount of memory allocated (amount used), for paged and nonpaged system driver code. In bytes.
        /// 
        /// Pay close attention to this value when diagosing memory leaks.
        /// </summary>
        public static ulong SystemDriverResidentBytes
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.SystemDriverResidentBytes);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Gets the total memory allocated for paged and nonpaged pool system code. 
        /// 
        /// This code includes kernel drivers and kernel base code. This is expressed in elements here, not bytes. Allocated spaces, paged or nonpaged are "pages" in the Operating System.
        /// 
        /// When diagnosing memory leaks, be aware of your system components (number of kernel drivers, protectors, monitors, loggers, etc) that inhibit potentially high counts in here, which is normal.
        /// </summary>
        public static ulong SystemDriverTotalBytes
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.SystemDriverTotalBytes);
                return (ulong)(PC == null ? 0 : PC.NextValue());
            }
        }

        /// <summary>
        /// Run the ctor first before getting this value.
        /// </summary>
        public static ulong TotalPageFile
        {
            get { return GlobalMemoryStatus.ullTotalPageFile; }
        }

        /// <summary>
        /// Run the ctor first before getting this value. Total physical usage.
        /// </summary>
        public static ulong TotalPhysicalMemory
        {
            get { return GlobalMemoryStatus.ullTotalPhys; }
        }

        /// <summary>
        /// Run the ctor first before getting this value. Virtual Memory.
        /// </summary>
        public static ulong TotalVirtualMemory
        {
            get { return GlobalMemoryStatus.ullTotalVirtual; }
        }

        /// <summary>
        /// Gets the rate at wich page faults occur when code and data for a page must be demand-paged either from elsewhere in memory (a Transition Fault) or from disk (a hard fault).
        /// </summary>
        public static float TransitionFaultsSec
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.TransitionFaultsSec);
                return PC == null ? 0 : PC.NextValue();
            }
        }

        /// <summary>
        /// Gets the rate at which dirty (modified) pages are being written to disk and have been reclaimed while remaining on the standby list.
        /// 
        /// Note that these are dirty pages that have not been incorporated into the process' working set (a Transition Page RePurposed).
        /// </summary>
        public static float TransitionPagesRePurposedSec
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.TransitionPagesRePurposedSec);
                return PC == null ? 0 : PC.NextValue();
            }
        }

        /// <summary>
        /// Gets the amount of virtual memory, in bytes, that the associated process has reserved for use.
        /// </summary>
        public long VirtualMemorySize
        {
            get
            {
                if (_process != null)
                {
                    return _process.VirtualMemorySize64;
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the percentage of virtual memory used.
        /// </summary>
        public double VirtualMemorySizePercent
        {
            get
            {
                if (_process != null)
                {
                    // Fraction of virtual address space in use, from 0 to 1; for example, 1 GiB
                    // available out of 4 GiB gives 0.75.
                    return 1.0f - ((double)GlobalMemoryStatus.ullAvailVirtual / GlobalMemoryStatus.ullTotalVirtual);
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the amount of physical memory, in bytes, allocated for the associated process.
        /// </summary>
        public long WorkingSet
        {
            get
            {
                if (_process != null)
                {
                    return _process.WorkingSet64;
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the average number of pages/second written to the paging file(s) to write modified pages in the page cache to disk.
        /// 
        /// These are all page writings due to cache flushes to disk to free memory (from the standby list page cache), not just paging. 
        /// 
        /// Dirty pages are written to disk only if they are changed while in physical memory.
        /// </summary>
        public static float WriteCopiesSec
        {
            get
            {
                PerformanceCounter PC = GetMemoryCounter(MemoryCounter.WriteCopiesSec);
                return PC == null ? 0 : PC.NextValue();
            }
        }

        #endregion

        #region PerformanceCounter helper functions

        /// <summary>
        /// Creates the counter on first use and caches it. If creation fails, the slot stays null
        /// and every later call tries to create it again. There is no locking, so concurrent first
        /// calls may each create a counter.
        /// </summary>
        public static PerformanceCounter GetMemoryCounter(MemoryCounter counter)
        {
            // If the counter has not been initialized, then do it now.
            if (MemoryCounters[(int)counter] == null)
            {
                try
                {
                    // This throws on machines where the counter is missing or cannot be read; the
                    // catch below leaves the slot null, and the property accessors then report 0.
                    MemoryCounters[(int)counter] = new PerformanceCounter(Memory, MemoryCounterLookupTable[(int)counter]);
                }
                catch
                {
                    // we handle this inside the main accessor functions.
                }
            }


            return MemoryCounters[(int)counter];
        }

        public void Refresh()
        {
            _process.Refresh();
        }

        #endregion

        #region Timer callback

        /// <summary>
        /// Runs on a thread-pool thread every interval; the status is recomputed on each tick.
        /// </summary>
        private void MemoryMonitorCallback(object state)
        {
            OnMemoryStatusUpdated(CurrentMemoryStatus);
        }

        #endregion
    }

    #endregion
}
