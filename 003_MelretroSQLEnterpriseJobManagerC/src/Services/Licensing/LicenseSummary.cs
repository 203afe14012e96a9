using System;
using BBS.License;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Licensing
{
    /// <summary>
    /// What a licence key allows, set against the servers monitored now. Status OK is 0, so every
    /// summary starts as KeyNotValid and only a key the licence library reads can change that.
    /// </summary>
    public class LicenseSummary
    {
        public string KeyString { get; set; }

        public string Repository { get; set; }

        public LicenseStatus Status { get; set; }

        public bool IsTrial { get; set; }

        public bool IsPermanent { get; set; }

        public bool IsUnlimited { get; set; }

        public bool IsEnterprise { get; set; }

        /// <summary>
        /// DateTime.MinValue for a key that is not valid, so such a licence reads as expired.
        /// </summary>
        public DateTime Expiration { get; set; }

        public int DaysToExpire { get; set; }

        public bool LicenseAboutToExpire { get; set; }

        public int LicensedServers { get; set; }

        public int MonitoredServers { get; set; }

        /// <summary>
        /// Why the key was refused; empty for a key that is accepted.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Reads the key with the licence library and checks it against this product, the
        /// repository it was scoped to, today's date and the number of monitored servers. A key
        /// the library does not read gives KeyNotValid.
        /// </summary>
        public static LicenseSummary SummarizeKey(int monitoredServers, string repository, string key)
        {
            var summary = new LicenseSummary
            {
                KeyString = key,
                Repository = repository,
                MonitoredServers = monitoredServers,
                Status = LicenseStatus.KeyNotValid,
                Expiration = DateTime.MinValue
            };

            var lic = new BBSLic();
            if (string.IsNullOrEmpty(key) || !lic.LoadKeyString(key))
            {
                summary.Comment = "The license key is not valid.";
                return summary;
            }

            if (lic.ProductID != ConfigurationFacade.Instance.ProductId || !lic.MatchesScope(repository))
            {
                summary.Comment = "The license key is not for this product or repository.";
                return summary;
            }

            summary.IsTrial = lic.IsTrial;
            summary.Expiration = lic.ExpirationDate;
            summary.IsPermanent = lic.ExpirationDate == DateTime.MaxValue;
            summary.IsUnlimited = lic.Limit1 == BBSLic.Unlimited;
            summary.LicensedServers = lic.Limit1;
            summary.DaysToExpire = summary.IsPermanent ? int.MaxValue : (int)Math.Ceiling((lic.ExpirationDate - DateTime.Now).TotalDays);

            if (!summary.IsPermanent && DateTime.Now >= lic.ExpirationDate)
                summary.Status = LicenseStatus.Expired;
            else if (!summary.IsUnlimited && monitoredServers > lic.Limit1)
                summary.Status = LicenseStatus.CountExceeded;
            else
                summary.Status = LicenseStatus.OK;

            // Same warning thresholds as LicenseService: 7 days for a trial, 14 otherwise.
            summary.LicenseAboutToExpire = summary.Status == LicenseStatus.OK && !summary.IsPermanent
                                           && summary.DaysToExpire < (summary.IsTrial ? 7 : 14);
            return summary;
        }

        public override string ToString()
        {
            return string.Format("Status={0}, Trial={1}, Expiration={2}, LicensedServers={3}, MonitoredServers={4}, Repository={5}{6}",
                                 Status, IsTrial, Expiration, IsUnlimited ? "Unlimited" : LicensedServers.ToString(), MonitoredServers,
                                 Repository, string.IsNullOrEmpty(Comment) ? string.Empty : ", " + Comment);
        }
    }
}
