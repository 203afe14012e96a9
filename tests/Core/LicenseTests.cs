/*
 * Checks that licence keys are refused. LicenseSummary.SummarizeKey runs on a well-formed trial
 * key and on malformed, empty and null keys, and each summary is checked field by field.
 * LicenseService's non-public CheckLicense is then invoked by reflection with such a summary. The
 * shared ConfigurationFacade expiry flag is saved beforehand and restored afterwards.
 */
using System;
using System.Reflection;
using BBS.License;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Stub;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Core.Services;
using Melretro.SQLEnterpriseJobManager.Core.Services.Licensing;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Core
{
    /// <summary>
    /// The licence check stays in force: no key is valid (the licence library is a stand-in that
    /// reads none), so every key, trials included, is refused and the licence counts as expired.
    /// </summary>
    public class LicenseTests
    {
        private const string Host = "127.0.0.1";

        /// <summary>
        /// Builds an unlimited 14-day trial for the configured product and scopes it to Host, so a
        /// refusal can't come from a badly shaped key.
        /// </summary>
        private static string TrialKey()
        {
            var lic = new BBSLic
            {
                ExpirationDate = DateTime.Now.AddDays(14),
                IsTrial = true,
                Limit1 = BBSLic.Unlimited,
                ProductID = (short)ConfigurationFacade.Instance.ProductId,
                ProductVersion = new Version(2, 0)
            };
            lic.SetScopeHash(Host);
            return lic.GetKeyString(BBSLic.GetHash("pw"));
        }

        [Fact]
        public void SummarizeKeyRefusesEveryKey()
        {
            // Empty and null keys are included to show they give the same refused summary instead
            // of throwing.
            foreach (var key in new[] { TrialKey(), "ABCDE-12345-FGHIJ-67890", string.Empty, null })
            {
                LicenseSummary summary = LicenseSummary.SummarizeKey(3, Host, key);

                Assert.Equal(LicenseStatus.KeyNotValid, summary.Status);
                Assert.False(summary.IsTrial);
                Assert.True(summary.Expiration <= DateTime.Now);
                Assert.False(string.IsNullOrEmpty(summary.Comment));
                // Even for a refused key, the summary carries back the server count and repository
                // host it was given.
                Assert.Equal(3, summary.MonitoredServers);
                Assert.Equal(Host, summary.Repository);
            }
        }

        [Fact]
        public void LicenseServiceCountsARefusedKeyAsExpired()
        {
            // The summary of a trial key is handed straight to the enforced check that
            // LicenseService runs on it.
            var service = new LicenseService(new StubDAOProvider());
            LicenseSummary summary = LicenseSummary.SummarizeKey(0, Host, TrialKey());
            // ConfigurationFacade.Instance is process-wide, so its flag is saved here for the
            // finally block to put back.
            bool wasExpired = ConfigurationFacade.Instance.LicenseExpired;
            try
            {
                // Cleared first, so the assertion below can only pass if CheckLicense set the
                // flag.
                ConfigurationFacade.Instance.LicenseExpired = false;
                typeof(LicenseService).GetMethod("CheckLicense", BindingFlags.Instance | BindingFlags.NonPublic)
                                      .Invoke(service, new object[] { true, summary });

                Assert.True(ConfigurationFacade.Instance.LicenseExpired);
                Assert.True(service.IsExpired());
                Assert.Equal(LicenseStatus.KeyNotValid, service.CurrentLicense.Status);
            }
            finally
            {
                ConfigurationFacade.Instance.LicenseExpired = wasExpired;
            }
        }
    }
}
