/*
 * Contract for a process's status record (statistic name, process name and last heartbeat time)
 * and for a provider that reads and replaces it.
 */
using System;

namespace Meltavex.Common.Interfaces
{
    public interface ICommonProcessStatus
    {
        string StatisticName { get; set; }
        string ProcessName { get; set; }
        DateTime Heartbeat { get; set; }
    }

    public interface ICommonProcessStatusProvider
    {
        ICommonProcessStatus GetCommonProcessStatus();
        void SetCommonProcessStatus(ICommonProcessStatus status);
    }
}
