using System;
using Meltavex.Common.Installation;
using Meltavex.Instrumentation;
using Meltavex.BackgroundJobs;
using System.Threading;

namespace Meltavex.SiteManagement
{
    class AutomaticServiceReStarter : BackgroundJobBase
    {

        DateTime _nextRestart;

        readonly string[] _servicesToRestart;
        


        public AutomaticServiceReStarter(string[] services)
            : base("Service ReStarter", ThreadPriority.BelowNormal)
        {
            // The first restart is due tomorrow, a little after midnight. 1.01 days past today's
            // midnight is 00:14:24 the next day.
            _nextRestart = DateTime.Today.AddDays(1.01);
            _servicesToRestart = services;
        }

        public override bool TryAction(WaitHandle quitHandle)
        {
            // Wait until it is likely not to bother an end user
            if (_nextRestart > DateTime.Now)
                return true;

            try
            {
                InstalledServices.Stop(_servicesToRestart);
                InstalledServices.Start(_servicesToRestart);
                //Update the next restart time.
                //We do nto need this to be exact, just close.
                //Set it where the date matchs but hours/mins/secs slightly advanced
                _nextRestart = _nextRestart.AddDays(1);

                // After a successful restart, poll hourly. The time check above returns early
                // until the next day's slot.
                Interval = TimeSpan.FromHours(1);
                return true;
            }
            catch (Exception ex)
            {
                Logging.Default.Verbose("Unable to automatically restart services.", ex);
                // _nextRestart is left unchanged on failure, so the restart is retried every five
                // minutes until it succeeds.
                Interval = TimeSpan.FromMinutes(5);
                return false;
            }
        }

    }
}
