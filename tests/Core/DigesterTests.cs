/*
 * Checks each link of the digester chain on its own, then several digests running at once.
 * AlertRuleValidator decides from a rule's configurations whether an object matches.
 * ProcesorHandler derives status, counts and run durations from a collected instance. StoreHandler
 * writes collected categories, schedules and jobs into the stub data and links them by stored ids,
 * and AlertHandler raises alerts for matches and clears those no longer matched. Handlers are
 * chained through NextHandler and share a DigesterSummary passed by ref, so each can be run alone
 * with a fresh summary; tests that add to the shared StubDataSource remove it again in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Collector;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Stub;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Services.Digester;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Core
{
    /// <summary>
    /// The digester chain: the alert rule validator, then the procesor, store and alert handlers.
    /// </summary>
    [Collection("CoreStub")]
    public class DigesterTests
    {
        /// <summary>
        /// Builds one configuration, by default an enabled include filter.
        /// </summary>
        private static AlertConfiguration Config(string property, FilterOperator op, string value, FilterAction action = FilterAction.Include, bool enabled = true)
        {
            return new AlertConfiguration { Property = property, FilterOperator = op, Value = value, FilterAction = action, Enabled = enabled };
        }

        /// <summary>
        /// Wraps the configurations in an otherwise empty rule and checks them against one job.
        /// </summary>
        private static bool Matches(Job job, params AlertConfiguration[] configurations)
        {
            return new AlertRuleValidator<Job>(new AlertRule { Configurations = configurations.ToList() }, job).Validate();
        }

        /// <summary>
        /// Runs one handler with a fresh summary and a token that never cancels, and returns the
        /// summary it filled.
        /// </summary>
        private static DigesterSummary Handle(DataHandler handler, Instance instance)
        {
            var summary = new DigesterSummary();
            handler.Handle(instance, CancellationToken.None, ref summary);
            return summary;
        }

        [Fact]
        public void ValidatorOrsOnePropertyAndAndsTheProperties()
        {
            var job = new Job { Name = "Backup1", Category = "Maintenance", Status = JobStatus.Idle };

            // Configurations on the same property are ORed: "nightly" misses, but "BACKUP1"
            // matches "Backup1" because Equals ignores case.
            Assert.True(Matches(job, Config("Name", FilterOperator.Equals, "nightly"), Config("Name", FilterOperator.Equals, "BACKUP1")));
            // Configurations on different properties are ANDed: Name matches, but Category
            // "Maintenance" is not "Reports", so the job fails.
            Assert.False(Matches(job, Config("Name", FilterOperator.Equals, "backup1"), Config("Category", FilterOperator.Equals, "Reports")));
            // A disabled configuration is skipped, leaving the Name match to decide alone.
            Assert.True(Matches(job, Config("Name", FilterOperator.Equals, "backup1"), Config("Category", FilterOperator.Equals, "Reports", enabled: false)));
            // An Exclude filter that matches rejects the job.
            Assert.False(Matches(job, Config("Name", FilterOperator.Equals, "backup1", FilterAction.Exclude)));
            // Enum properties are compared by their integer value written as a string.
            Assert.True(Matches(job, Config("Status", FilterOperator.Equals, ((int)JobStatus.Idle).ToString())));
            // A rule with no configurations matches nothing.
            Assert.False(new AlertRuleValidator<Job>(new AlertRule(), job).Validate());
        }

        [Fact]
        public void ValidatorReadsLikePatternsRangesAndNestedPaths()
        {
            var job = new Job { Name = "Backup_db1", JobRunDetails = new JobRunDetails { LastRunDuration = 42 } };

            // Like follows SQL wildcards without regard to case: % is any run of characters, so
            // "backup%" matches "Backup_db1".
            Assert.True(Matches(job, Config("Name", FilterOperator.Like, "backup%")));
            // _ stands for exactly one character, here matching both the literal underscore and
            // the final 1.
            Assert.True(Matches(job, Config("Name", FilterOperator.Like, "Backup_db_")));
            // Patterns are anchored at both ends: "%db" fails because the name ends in 1.
            Assert.False(Matches(job, Config("Name", FilterOperator.Like, "%db")));
            // Range takes "low|high" with the low end included: 42 lies in 42 to 50, while 43 to
            // 50 leaves it out.
            Assert.True(Matches(job, Config("JobRunDetails.LastRunDuration", FilterOperator.Range, "42|50")));
            Assert.False(Matches(job, Config("JobRunDetails.LastRunDuration", FilterOperator.Range, "43|50")));
            // A path through a null object, here JobRunDetails, gives no match rather than an
            // error.
            Assert.False(Matches(new Job(), Config("JobRunDetails.LastRunDuration", FilterOperator.Range, "0|50")));
        }

        [Fact]
        public void ProcesorSetsTheStatusFromTheConnectionError()
        {
            // Each connection error with the status it should give: CoreException codes map to
            // their own statuses, and any other exception to GeneralError.
            var cases = new Dictionary<Exception, InstanceStatus>
            {
                { new CoreException(CoreErrorCode.SqlServerConnectionFailure, "no route"), InstanceStatus.ConnectionFailure },
                { new CoreException(CoreErrorCode.SqlVersionNotSupported, "too old"), InstanceStatus.VersionNotSupported },
                { new CoreException(CoreErrorCode.SqlServerAuthFailure, "login failed"), InstanceStatus.AuthenticationFailure },
                { new InvalidOperationException("broken"), InstanceStatus.GeneralError }
            };
            foreach (var error in cases)
            {
                var instance = new Instance { InstanceConnectionException = error.Key, AgentStatus = AgentStatus.Running };
                Handle(new ProcesorHandler(), instance);

                Assert.Equal(error.Value, instance.Status);
                // The exception message becomes the status text, and a running agent status is
                // reset to Unknown.
                Assert.Equal(error.Key.Message, instance.StatusText);
                Assert.Equal(AgentStatus.Unknown, instance.AgentStatus);
            }

            // With no connection error the instance is Online and its agent status is left as
            // collected.
            var online = new Instance { AgentStatus = AgentStatus.Running };
            Handle(new ProcesorHandler(), online);
            Assert.Equal(InstanceStatus.Online, online.Status);
            Assert.Equal(AgentStatus.Running, online.AgentStatus);
        }

        [Fact]
        public void ProcesorCountsFailedJobsAndTakesTheLatestWholeRun()
        {
            // Three history rows of one job: two with step 0 and a later one with step 1.
            var start = new DateTime(2024, 1, 1);
            var histories = new List<JobHistory>
            {
                new JobHistory { RemoteStepId = 0, Run = start, RunDuration = 10 },
                new JobHistory { RemoteStepId = 0, Run = start.AddHours(1), RunDuration = 20 },
                new JobHistory { RemoteStepId = 1, Run = start.AddHours(2), RunDuration = 30 }
            };
            var instance = new Instance
            {
                Jobs = new List<Job>
                {
                    new Job { JobRunDetails = new JobRunDetails { LastRunOutcome = RunOutcome.Failed }, Histories = histories },
                    new Job { JobRunDetails = new JobRunDetails { LastRunOutcome = RunOutcome.Succeeded } },
                    new Job()
                }
            };

            Handle(new ProcesorHandler(), instance);

            // Every job counts toward NumberJobs, and only the job whose last outcome is Failed
            // counts as a failure.
            Assert.Equal(3, instance.NumberJobs);
            Assert.Equal(1, instance.NumberJobsFailure);
            // The latest step-0 row, one hour in with 20 s, gives the duration; the step-1 row at
            // two hours with 30 s is passed over.
            Assert.Equal(20, instance.Jobs[0].JobRunDetails.LastRunDuration);
            // A job with no run details is left without them.
            Assert.Null(instance.Jobs[2].JobRunDetails);
        }

        [Fact]
        public void StoreKeepsOnlineDataLinkedAndOnlyTheStatusOfAnOfflineInstance()
        {
            StubDataSource data = StubDataSource.Instance;
            // An instance with no categories, schedules or jobs, under an id one above the highest
            // in the stub.
            var stored = new Instance { Id = data.Instances.Max(i => i.Id) + 1, Name = "store", Categories = new List<Category>(), Schedules = new List<Schedule>(), Jobs = new List<Job>() };
            // Builds a fresh copy of what the server holds, as each collection would, with the
            // given status; r2 names a category that does not exist but carries remote category id
            // 7.
            Func<InstanceStatus, Instance> collected = status => new Instance
            {
                Id = stored.Id, Name = stored.Name, Status = status,
                Categories = new List<Category> { new Category { Name = "Backups", RemoteId = 7 } },
                Schedules = new List<Schedule> { new Schedule { Name = "nightly", RemoteId = 70 } },
                Jobs = new List<Job>
                {
                    new Job { Name = "backup", RemoteId = "r1", Category = "Backups", Schedules = new List<JobSchedule> { new JobSchedule { RemoteScheduleId = 70 } } },
                    new Job { Name = "renamed category", RemoteId = "r2", Category = "Old name", RemoteCategoryId = 7 }
                }
            };
            data.Instances.Add(stored);
            var jobs = new List<Job>();
            JobHistory run = null;
            try
            {
                Instance online = collected(InstanceStatus.Online);
                // Keeps the collected job objects so they can be taken out of the stub in finally.
                jobs.AddRange(online.Jobs);
                Handle(new StoreHandler(new StubDAOProvider()), online);

                // One category is stored, and both jobs point to it and to the instance, r2
                // matched by its remote category id despite the old name.
                int categoryId = stored.Categories.Single().Id;
                Assert.Equal(new[] { "r1", "r2" }, stored.Jobs.Select(j => j.RemoteId));
                Assert.All(stored.Jobs, j => Assert.Equal(categoryId, j.CategoryId));
                Assert.All(stored.Jobs, j => Assert.Equal(stored.Id, j.InstanceId));
                // The job's remote schedule 70 is turned into the stored schedule's id.
                Assert.Equal(stored.Schedules.Single(s => s.RemoteId == 70).Id, stored.Jobs[0].Schedules.Single().ScheduleId);

                Instance offline = collected(InstanceStatus.ConnectionFailure);
                offline.Schedules.Add(new Schedule { Name = "hourly", RemoteId = 71 });
                // An offline collection updates only the status: the new hourly schedule is not
                // added.
                Handle(new StoreHandler(new StubDAOProvider()), offline);

                Assert.Equal(InstanceStatus.ConnectionFailure, stored.Status);
                Assert.Single(stored.Schedules);

                // Collected again without r2, and r1 without its schedule: r2 is no longer stored, nor its
                // run, and r1 has no schedule left.
                run = new JobHistory { JobId = stored.Jobs[1].Id, Instance = stored.Name, Name = "renamed category" };
                // The run is tied to r2's stored id, so it is expected to go when r2 does.
                data.JobHistories.Add(run);
                Instance again = collected(InstanceStatus.Online);
                again.Jobs.RemoveAt(1);
                again.Jobs[0].Schedules = null;
                // A collection without r2 removes the stored job and its run, and a null schedule
                // list on r1 empties its stored schedules.
                Handle(new StoreHandler(new StubDAOProvider()), again);
                Assert.Equal(new[] { "r1" }, data.Jobs.Where(j => j.InstanceId == stored.Id).Select(j => j.RemoteId));
                Assert.DoesNotContain(run, data.JobHistories);
                Assert.Empty(data.Jobs.Single(j => j.InstanceId == stored.Id).Schedules);
            }
            finally
            {
                data.Instances.Remove(stored);
                jobs.ForEach(j => data.Jobs.Remove(j));
                data.JobHistories.Remove(run);
            }
        }

        [Fact]
        public void AlertHandlerRaisesMatchingJobsAndClearsTheRest()
        {
            // Rules created on this DAO are deleted again in finally.
            var rules = new AlertRuleDAOStub();
            AlertRule rule = rules.CreateAlertRule(new AlertRule { Name = "digest failing", Enabled = true, AlertType = AlertType.Job });
            rules.AddAlertRuleConfiguration(rule, Config("Name", FilterOperator.Like, "failing%"));
            AlertRule disabled = rules.CreateAlertRule(new AlertRule { Name = "digest disabled", Enabled = false, AlertType = AlertType.Job });
            // The disabled rule would match every job, so any alert from it would show it was not
            // skipped.
            rules.AddAlertRuleConfiguration(disabled, Config("Name", FilterOperator.Like, "%"));
            // An open alert on job 9071, the good job, which the rule does not match in this
            // digest.
            var open = new Alert { AlertRuleId = rule.Id, TargetId = 9071, TargetParentId = 9007 };
            rules.GetById(rule.Id).Alerts.Add(open);
            // An instance alert is stored without a parent.
            AlertRule down = rules.CreateAlertRule(new AlertRule { Name = "digest down", Enabled = true, AlertType = AlertType.Instance });
            rules.AddAlertRuleConfiguration(down, Config("Name", FilterOperator.Like, "down%"));
            var openOfInstance = new Alert { AlertRuleId = down.Id, TargetId = 9007 };
            // An open instance alert; "down%" does not match "failing instance", so it is expected
            // to be cleared.
            rules.GetById(down.Id).Alerts.Add(openOfInstance);
            // The job rule would match the instance's name too, but is checked on jobs only.
            var instance = new Instance
            {
                Id = 9007, Name = "failing instance",
                Jobs = new List<Job> { new Job { Id = 9070, Name = "failing job", Instance = "failing instance" }, new Job { Id = 9071, Name = "good job" } }
            };
            var raised = new List<Alert>();
            // AlertCreator is swapped for a delegate that records each new alert and returns it
            // unchanged, so the test can read what was raised.
            var handler = new AlertHandler(rules) { AlertCreator = alert => { raised.Add(alert); return alert; } };
            try
            {
                Handle(handler, instance);

                // Exactly one alert comes from the job rule, on the failing job, with the instance
                // as its parent.
                Alert alert = raised.Single(a => a.AlertRuleId == rule.Id);
                Assert.Equal(9070, alert.TargetId);
                Assert.Equal("failing job", alert.TargetName);
                Assert.Equal(9007, alert.TargetParentId);
                Assert.Equal("failing instance", alert.TargetParentName);
                Assert.DoesNotContain(raised, a => a.AlertRuleId == disabled.Id);
                // Alerts whose targets no longer match are cleared, both the job alert and the
                // instance alert.
                Assert.True(open.Cleared);
                Assert.True(openOfInstance.Cleared);
            }
            finally
            {
                rules.DeleteAlertRule(down.Id);
                rules.DeleteAlertRule(rule.Id);
                rules.DeleteAlertRule(disabled.Id);
            }
        }

        [Fact]
        public void DigestsRunningAtOnceStoreEachJobOnceAndRaiseTheirAlerts()
        {
            StubDataSource data = StubDataSource.Instance;
            // Two instances whose msdb holds failing jobs not stored yet (id 0), a hundred and one.
            Func<int, int, Instance> onServer = (id, count) => new Instance
            {
                Id = id, Name = "at once " + id, Categories = new List<Category>(), Schedules = new List<Schedule>(),
                Jobs = Enumerable.Range(1, count).Select(n => new Job { Name = "failing " + n, RemoteId = n.ToString(), Category = "Backups", JobRunDetails = new JobRunDetails { LastRunOutcome = RunOutcome.Failed } }).ToList()
            };
            Instance[] instances = { onServer(97003, 100), onServer(97004, 1) };
            var rules = new AlertRuleDAOStub();
            AlertRule rule = rules.CreateAlertRule(new AlertRule { Name = "digests at once", Enabled = true, AlertType = AlertType.Job });
            rules.AddAlertRuleConfiguration(rule, Config("Name", FilterOperator.Like, "failing%"));
            var dao = new InstanceDAOStub();
            foreach (Instance instance in instances)
                data.Instances.Add(instance);
            try
            {
                // The first instance is collected and digested twice at once (a collect-now during its
                // scheduled run), the second beside it.
                var collected = new List<Instance>();
                // A limit of 3 fits the three connections, which include the first instance twice.
                var batch = new Batch(dao) { MaxNumberOfInstances = 3 };
                batch.OnDataReadyToDigest += (sender, args) => collected.Add(args.ResultInstance);
                batch.StartCollecting(new[] { instances[0], instances[0], instances[1] }.Select(i => new InstanceConnection(i)).ToList());
                var digester = new Digester(new StubDAOProvider());
                // DigestInstance returns a task per collected instance; all three run together,
                // two of them on the same instance.
                Task.WaitAll(collected.Select(c => digester.DigestInstance(c, CancellationToken.None)).ToArray());

                foreach (Instance instance in instances)
                {
                    List<Job> stored = data.Jobs.Where(j => j.InstanceId == instance.Id).ToList();
                    // Each remote id is stored once despite the double digest; ordering by
                    // int.Parse puts 2 before 10, which string order would not.
                    Assert.Equal(Enumerable.Range(1, instance.Jobs.Count).Select(n => n.ToString()), stored.Select(j => j.RemoteId).OrderBy(r => int.Parse(r)));
                    // Alerts of each instance target exactly its stored jobs, one each, with no
                    // duplicate from the second digest.
                    Assert.Equal(stored.Select(j => (int?)j.Id).OrderBy(id => id), rules.GetById(rule.Id).Alerts.Where(a => a.TargetParentId == instance.Id).Select(a => a.TargetId).OrderBy(id => id));
                }
            }
            finally
            {
                // Removes both instances through the DAO, then deletes the rule.
                foreach (Instance instance in instances)
                    dao.RemoveInstance(instance.Id);
                rules.DeleteAlertRule(rule.Id);
            }
        }

        /// <summary>
        /// Stands in as the next handler and only records that it was called.
        /// </summary>
        private class NextHandlerProbe : DataHandler
        {
            public bool Reached;

            public override void Handle(Instance instance, CancellationToken cancellationToken, ref DigesterSummary summary)
            {
                Reached = true;
            }
        }

        [Fact]
        public void ACancelledDigestStopsBeforeTheNextHandler()
        {
            var next = new NextHandlerProbe();
            var summary = new DigesterSummary();

            // The token is already cancelled, so the processor throws OperationCanceledException
            // without passing the instance on.
            Assert.Throws<OperationCanceledException>(() => new ProcesorHandler { NextHandler = next }.Handle(new Instance(), new CancellationToken(true), ref summary));
            Assert.False(next.Reached);
            // With a token that never cancels, the same chain reaches the probe.
            Handle(new ProcesorHandler { NextHandler = next }, new Instance());
            Assert.True(next.Reached);
        }
    }
}
