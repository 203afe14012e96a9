/*
 * Drives the background parts of the service against the process-wide stub data and real sockets.
 * It covers RepositoryManager with an unreachable and an unconfigured repository,
 * NetworkInstanceDiscovery whose scan finds nothing, NotificationSender mailing alerts to a local
 * SMTP listener, and the installer types found by reflection. Each test that changes shared state
 * (the repository connection info, the stub users and subscriptions, and the e-mail configuration)
 * saves it first and restores it in finally, because the same singletons serve every test class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Stub;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Core.Repository;
using Melretro.SQLEnterpriseJobManager.Core.Services.Discovery;
using Melretro.SQLEnterpriseJobManager.Core.Services.Notifications;
using Melretro.SQLEnterpriseJobManager.Service;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Core
{
    /// <summary>
    /// The jobs that run beside the REST API: the repository, network discovery, alert e-mails
    /// and the service installer.
    /// </summary>
    public class BackgroundJobsTests
    {
        [Fact]
        public void Repository_ThatCantBeReachedIsNotInitialized_AndTheScriptExportReplacesTheFile()
        {
            // ConnectionInfo is static, so it is saved here and put back in finally after the
            // Initialize calls below.
            SqlServerConnectionInfo was = RepositoryManager.ConnectionInfo;
            string file = Path.GetTempFileName();
            try
            {
                // Nothing listens on 127.0.0.1:1433; without retry, Initialize gives up.
                Assert.False(RepositoryManager.Initialize(new SqlServerConnectionInfo("127.0.0.1", "SQLEJMRepository") { ConnectionTimeout = 1 }, false));
                Assert.NotEqual(RepositoryConnectionStatus.Connected, RepositoryManager.RepositoryConnectionStatus);

                // No instance name: nothing is contacted, and the status and the error say why.
                Assert.False(RepositoryManager.Initialize(new SqlServerConnectionInfo("", "SQLEJMRepository"), false));
                Assert.False(RepositoryManager.Initialized);
                Assert.Equal(RepositoryConnectionStatus.NotConfigured, RepositoryManager.RepositoryConnectionStatus);
                // Once unconfigured, OpenConnection throws a CoreException carrying
                // RepositoryNotConfigured, while TryOpenConnection returns false and leaves its
                // out value null.
                var error = Assert.IsAssignableFrom<CoreException>(Record.Exception(() => RepositoryManager.OpenConnection()));
                Assert.Equal((int)CoreErrorCode.RepositoryNotConfigured, error.ErrorCode);
                ISqlConnection connection;
                Assert.False(RepositoryManager.TryOpenConnection(out connection));
                Assert.Null(connection);

                // The export starts the file anew.
                File.WriteAllText(file, "old script");
                // The export runs while the repository is unconfigured and still overwrites the
                // file instead of appending to it.
                RepositoryManager.ExportUpgradeScript(file);
                Assert.DoesNotContain("old script", File.ReadAllText(file));
            }
            finally
            {
                RepositoryManager.ConnectionInfo = was;
                File.Delete(file);
            }
        }

        [Fact]
        public void Discovery_SurvivesTheEnumeratorFailure_AndScansAgainOnItsClampedTimer()
        {
            // SqlDataSourceEnumerator throws under Mono: the scan finds nothing and the next scan is
            // still scheduled (the timer is restarted only once a scan has completed).
            FieldInfo timerField = typeof(NetworkInstanceDiscovery).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance);
            // The constructor's argument is clamped at both ends: 0 yields a 60 000 ms interval
            // and int.MaxValue yields 34 560 × 60 000 ms, as the checks below show.
            var discovery = new NetworkInstanceDiscovery(0);
            // The timer is private and is read by reflection, so renaming the field timer breaks
            // this test.
            var timer = (System.Timers.Timer)timerField.GetValue(discovery);

            Assert.True(SpinWait.SpinUntil(() => timer.Enabled, 10000));
            Assert.Equal(60 * 1000, timer.Interval);
            Assert.Empty(discovery.GetCurrentInstances());
            Assert.Equal(34560 * 60 * 1000.0, ((System.Timers.Timer)timerField.GetValue(new NetworkInstanceDiscovery(int.MaxValue))).Interval);
            // The facade's list of instances not yet managed is empty as well.
            Assert.Empty(ServiceFacade.Instance.InstanceService.GetNotManagedInstances());
        }

        private static AlertNotificationRequest Request(int ruleId, Severity severity, string affected)
        {
            // The rule name is built from the id, so rule 9701 is named "rule 9701", which the
            // mail subject and body below quote.
            return new AlertNotificationRequest { AlertRuleId = ruleId, AlertRuleName = "rule " + ruleId, AlertRuleSeverity = severity, AffectedObjectName = affected, Type = AlertType.Job };
        }

        [Fact]
        public void AlertNotifications_AreMailedOncePerRuleToTheSubscribersOfTheRuleAndOfItsSeverity()
        {
            StubDataSource data = StubDataSource.Instance;
            EmailNotificationConfiguration wasSaved = data.EmailNotificationConfiguration;
            // Ids start one past the highest existing user, so they cannot clash with users the
            // stub already holds.
            int userId = data.AllUsers.Max(u => u.Id) + 1;
            var users = new List<User>
            {
                new User { Id = userId, Name = "rule reader " + userId, EmailAddress = "rule@example.com" },
                new User { Id = userId + 1, Name = "severity reader " + userId, EmailAddress = "severity@example.com" }
            };
            var subscriptions = new List<UserSubscription>
            {
                new UserSubscription { UserId = userId, AlertRuleId = 9701 },
                new UserSubscription { UserId = userId + 1, Severity = Severity.Informational }
            };
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the e-mail configuration.
            var smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            try
            {
                users.ForEach(data.AllUsers.Add);
                subscriptions.ForEach(data.UserSubscriptions.Add);
                data.EmailNotificationConfiguration = new EmailNotificationConfiguration { SmtpServerName = "127.0.0.1", SmtpServerPort = ((IPEndPoint)smtp.LocalEndpoint).Port, FromAddr = "sjm@example.com", ReplyToAddr = "dba@example.com" };
                // The receiver starts before the sender runs, so the listener is being served when
                // the mail arrives; its result is the mail text searched below.
                Task<string> received = Task.Run(() => SmtpReceiver.ReceiveOneMail(smtp));

                // Both 9701 alerts have two readers: one user subscribes to rule 9701 and the
                // other to the Informational severity.
                var sender = new NotificationSender(new StubDAOProvider());
                sender.AddAlertToNotify(Request(9701, Severity.Informational, "job a"));
                sender.AddAlertToNotify(Request(9701, Severity.Informational, "job b"));
                // Nobody subscribes to this rule or to its severity: it is dropped.
                sender.AddAlertToNotify(Request(9702, Severity.OK, "job c"));
                // The minute's tick of the sender's timer.
                typeof(NotificationSender).GetMethod("TimeToSendNotifications", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(sender, new object[] { null, EventArgs.Empty });

                // One mail carries both affected jobs and is addressed to both subscribers; the
                // wait is bounded at thirty seconds.
                Assert.True(received.Wait(TimeSpan.FromSeconds(30)));
                string mail = received.Result;
                Assert.Contains("Subject: SQL Enterprise Job Manager Notification [rule 9701]", mail);
                // The severity subscriber is listed before the rule subscriber, so this check
                // depends on that order.
                Assert.Contains("To: severity@example.com, rule@example.com", mail);
                Assert.Contains("Job [job a] has been affected by Alert Rule [rule 9701]", mail);
                Assert.Contains("Job [job b] has been affected by Alert Rule [rule 9701]", mail);
                Assert.DoesNotContain("job c", mail);
                // No second connection is waiting, so the two alerts of one rule were mailed once,
                // not once each.
                Assert.False(smtp.Pending());
            }
            finally
            {
                smtp.Stop();
                // Removing the added users and subscriptions and restoring the configuration
                // leaves the shared stub as other tests expect it.
                users.ForEach(u => data.AllUsers.Remove(u));
                subscriptions.ForEach(s => data.UserSubscriptions.Remove(s));
                data.EmailNotificationConfiguration = wasSaved;
            }
        }

        [Fact]
        public void Installer_FoundAsInstallUtilFindsIt_InstallsTheServiceUnderTheNameItRunsUnder()
        {
            Assembly service = typeof(SjmProjectInstaller).Assembly;
            // As installutil does: every public Installer marked [RunInstaller(true)], with its parts.
            List<Installer> parts = service.GetExportedTypes()
                .Where(t => typeof(Installer).IsAssignableFrom(t) && t.GetCustomAttributes<RunInstallerAttribute>().Any(a => a.RunInstaller))
                .SelectMany(t => ((Installer)Activator.CreateInstance(t)).Installers.Cast<Installer>()).ToList();
            // The service Program.Main hands to ServiceBase.Run.
            Type serviceType = service.GetTypes().Single(t => t.IsSubclassOf(typeof(ServiceBase)));

            // The nonPublic flag lets a service class without a public constructor still be built.
            // Its ServiceName must equal the installer's, or the installed service would not be
            // the one that runs.
            using (var run = (ServiceBase)Activator.CreateInstance(serviceType, true))
            {
                Assert.Equal(run.ServiceName, parts.OfType<ServiceInstaller>().Single().ServiceName);
            }
            ServiceProcessInstaller process = parts.OfType<ServiceProcessInstaller>().Single();
            // LocalSystem needs no account name, so Username stays null.
            Assert.Equal(ServiceAccount.LocalSystem, process.Account);
            Assert.Null(process.Username);
        }
    }
}
