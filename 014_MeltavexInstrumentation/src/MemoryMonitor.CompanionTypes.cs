/*
 * Companion types for a memory monitor: an event handler signature that receives the monitor and
 * its memory status, and an enumeration of memory performance counters.
 */
using Meltavex.Common.Configuration;

namespace Meltavex.Instrumentation
{
    // -------------------------------------------------------------------------
    public delegate void MemoryMonitorEventHandler(MemoryMonitor sender, MemoryMonitor.MemoryStatus state);
    // -------------------------------------------------------------------------

    // -------------------------------------------------------------------------
    public enum MemoryCounter
    {
        /// <summary>
        /// Members take implicit values from 0 upward in declaration order, so
        /// PercentCommittedBytesInUse is 0 and WriteCopiesSec is 29.
        /// </summary>
        PercentCommittedBytesInUse,
        AvailableBytes,
        AvailableKBytes,
        AvailableMBytes,
        CacheBytes,
        CacheBytesPeak,
        CacheFaultsSec,
        CommitLimit,
        CommittedBytes,
        DemandZeroFaultsSec,
        FreeSystemPageTableEntries,
        PageFaultsSec,
        PageReadsSec,
        PageWritesSec,
        PagesInputSec,
        PagesOutputSec,
        PagesSec,
        PoolNonpagedAllocs,
        PoolNonpagedBytes,
        PoolPagedAllocs,
        PoolPagedBytes,
        PoolPagedResidentBytes,
        SystemCacheResidentBytes,
        SystemCodeResidentBytes,
        SystemCodeTotalBytes,
        SystemDriverResidentBytes,
        SystemDriverTotalBytes,
        TransitionFaultsSec,
        TransitionPagesRePurposedSec,
        WriteCopiesSec,

        /// <summary>
        /// Count gets the value 30, the number of counters above it, so it can size arrays indexed
        /// by counter; a counter added after Count would fall outside that range.
        /// </summary>
        Count, // Count always needs to be last
    }
    // -------------------------------------------------------------------------
}
