using System;
using System.Timers;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Licensing
{
    /// <summary>
    /// A timer-based license monitor. Periodically calls LicenseService.CheckLicenseIfIntervalExpired() to ensure license state is correct.
    /// </summary>
    public class LicenseMonitor
    {
        static Logger logger = Logger.GetLogger(typeof(LicenseMonitor));

        private readonly Timer timer;

        /// <summary>
        /// The timer polls once a minute, but the service runs an enforced check only after a full
        /// day has passed since the last one.
        /// </summary>
        public LicenseMonitor()
        {
            logger.Info("Initialize license monitor");
            timer = new Timer { Interval = 60 * 1000 }; // 60 seconds
            timer.Elapsed += TimerElapsed;
            timer.Start();
        }

        // Event fires on configured interval.
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped before the check and restarted after it, so Elapsed callbacks
            // cannot overlap while a check is slow.
            timer.Stop();
            CheckLicense();
        }

        // Call license service check
        private void CheckLicense()
        {
            logger.Debug("Start checking license");
            ServiceFacade.Instance.LicenseService.CheckLicenseIfIntervalExpired(TimeSpan.FromDays(1));
            timer.Start();
        }
    }
}
