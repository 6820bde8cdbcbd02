/*
 * A stack of activity entries whose top is the job's current activity.
 */
using System.Collections.Generic;

namespace Meltavex.BackgroundJobs
{
    internal class BackgroundJobActivityStack : Stack<BackgroundJobActivityItem>
    {
    }
}
