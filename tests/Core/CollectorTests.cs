/*
 * Exercises the collector against the shared in-memory StubDataSource. It covers the work checker,
 * which tracks which instances of a schedule group are still being digested, and the batch, which
 * collects a list of connections in turn and hands each result on. It also covers the scheduler,
 * which keeps one timer group per interval, and the collector service from a scheduled run or a
 * collect-now through storing and alerting. The service tests swap the stub's shared connection
 * list only around service construction, and remove whatever they add in finally blocks so later
 * tests see the data as before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Core.Collector;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Impl;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Stub;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions.Collector;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Core.Services;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Core
{
    /// <summary>
    /// The collector: schedule groups of instances, batches that collect them, and the work checker
    /// that restarts a group once all of it is digested.
    /// </summary>
    [Collection("CoreStub")]
    public class CollectorTests
    {
        [Fact]
        public void WorkCheckerReportsAGroupOnceAllItsInstancesAreDone()
        {
            var checker = new WorkChecker();
            var completed = new List<ulong>();
            checker.OnWorkCompleted += (sender, args) => completed.Add(args.GroupId);

            // A second registration of a group already in progress is refused with false, and the
            // instance it names is not added: completing 7 later is refused too.
            Assert.True(checker.RegisterNewWork(300, new[] { 3, 5 }));
            Assert.False(checker.RegisterNewWork(300, new[] { 7 }));
            // Each instance completes once: the repeated 3 and the never-registered 7 return
            // false, and with 5 still pending no event has fired yet.
            Assert.True(checker.RegisterCompletedWork(300, 3));
            Assert.False(checker.RegisterCompletedWork(300, 3));
            Assert.False(checker.RegisterCompletedWork(300, 7));
            Assert.Empty(completed);

            // CompleteWorkFor takes bare instance ids with no group: 5 is the last pending
            // instance of group 300, which finishes it, while 9 belongs to no group and is passed
            // over.
            checker.CompleteWorkFor(new[] { 5, 9 });

            // The event names group 300 exactly once and the group is dropped from the checker, so
            // the same id can be registered anew.
            Assert.Equal(new ulong[] { 300 }, completed);
            Assert.Equal(0, checker.CountWorksInProgress);
            Assert.True(checker.RegisterNewWork(300, new[] { 3 }));
        }

        [Fact]
        public void BatchCollectsEachConnectionInTurnAndKeepsFailures()
        {
            // The first stub instance can be read back, while id -5 is one the stub does not hold,
            // so its collection fails and is expected back as a result carrying the error, not as
            // a thrown exception.
            Instance known = StubDataSource.Instance.Instances.First();
            var connections = new List<InstanceConnection>
            {
                new InstanceConnection(known),
                new InstanceConnection { Id = -5, Name = "gone", ScheduledSeconds = 900 }
            };
            var batch = new Batch(new InstanceDAOStub()) { BatchId = 4, MaxNumberOfInstances = 1 };
            // Two connections against a limit of one are refused with a configuration exception;
            // the same batch then runs with the limit raised to two.
            Assert.Throws<InvalidDataCollectorConfigurationException>(() => batch.StartCollecting(connections));

            var digested = new List<Instance>();
            var goneStillPending = new List<bool>();
            bool busyAtCompletion = false;
            batch.MaxNumberOfInstances = 2;
            // Records, as each result is handed on, whether -5 still counts as being collected:
            // true while the known instance is handed on, false by the time -5's own result is.
            batch.OnDataReadyToDigest += (sender, args) => { digested.Add(args.ResultInstance); goneStillPending.Add(batch.IsColletingInstance(-5)); };
            // Reads IsBusy inside the completion event: the batch still counts as busy while
            // completion handlers run, and idle only after StartCollecting returns.
            batch.OnCompleted += (sender, args) => busyAtCompletion = batch.IsBusy;

            // StartCollecting returns only once every connection is handled, so the assertions
            // below need no wait.
            batch.StartCollecting(connections);

            // Results come in the order of the list; the failed one keeps its exception and takes
            // its name and interval from the connection, here "gone" and 900 s.
            Assert.Equal(new[] { known.Id, -5 }, digested.Select(i => i.Id));
            Assert.Null(digested[0].InstanceConnectionException);
            Assert.NotNull(digested[1].InstanceConnectionException);
            Assert.Equal("gone", digested[1].Name);
            Assert.Equal(900UL, digested[1].ScheduledSeconds);
            Assert.Equal(new[] { true, false }, goneStillPending);
            Assert.True(busyAtCompletion);
            Assert.False(batch.IsBusy);
        }

        [Fact]
        public void SchedulerGroupsInstancesByIntervalAndMovesThemWhenItChanges()
        {
            // Instances added elsewhere without an interval (0 s) can't have a timer; they are set
            // aside while the scheduler is built.
            IList<InstanceConnection> connections = StubDataSource.Instance.InstanceConnections;
            List<InstanceConnection> unscheduled = connections.Where(c => c.ScheduledSeconds == 0).ToList();
            unscheduled.ForEach(c => connections.Remove(c));
            // The scheduler groups managed connections only; the first of them is moved to a new
            // interval and set back in finally.
            List<InstanceConnection> managed = connections.Where(c => c.Managed).ToList();
            InstanceConnection moved = managed.First();
            ulong seconds = moved.ScheduledSeconds;
            try
            {
                // The constructor reads the connections through the DAO, so the count per interval
                // must match grouping the managed ones by ScheduledSeconds.
                var scheduler = new InstanceScheduler(new InstanceDAOStub());
                foreach (var group in managed.GroupBy(c => c.ScheduledSeconds))
                {
                    Assert.Equal(group.Count(), scheduler.GetInstanceGroupCountBySchedule(group.Key));
                }

                // Moving one instance out leaves its old group one short: with three managed
                // instances on 3600 s, two are expected to remain.
                int left = managed.Count(c => c.ScheduledSeconds == seconds) - 1;
                var raised = new List<InstanceConnectionsArgs>();
                // OnNeedToCollect is raised from the group's timer, off the test thread, so the
                // handler signals an event the test waits on for up to five seconds.
                var fired = new ManualResetEventSlim();
                scheduler.OnNeedToCollect += (sender, args) => { raised.Add(args); fired.Set(); };

                // A group of its own starts at once; its timer raises the group with its instances.
                moved.ScheduledSeconds = 1;
                // UpdateInstanceConfiguration rereads the given ids, takes the instance out of its
                // old group and puts it in a new 1 s group.
                scheduler.UpdateInstanceConfiguration(new[] { moved.Id });
                Assert.Equal(left, scheduler.GetInstanceGroupCountBySchedule(seconds));
                Assert.True(fired.Wait(5000));
                // The raised group id is 1, the same as the new interval in seconds, and the group
                // holds the moved instance alone.
                Assert.Equal(1UL, raised.Single().GroupId);
                Assert.Equal(new[] { moved.Id }, raised.Single().Instances.Select(i => i.Id));

                scheduler.RemoveInstanceConfiguration(new[] { moved.Id });
                // Removing the instance leaves no instance in the 1 s group.
                Assert.Equal(0, scheduler.GetInstanceGroupCountBySchedule(1));
            }
            finally
            {
                // Restores the interval and puts back the zero-interval connections taken out at
                // the start, since the list is shared with other tests.
                moved.ScheduledSeconds = seconds;
                unscheduled.ForEach(connections.Add);
            }
        }

        [Fact]
        public void CollectingAnInstanceStoresItsJobsAndAlertsTheFailedOne()
        {
            StubDataSource data = StubDataSource.Instance;
            // A fresh tag keeps the instance and rule names unique, so nothing else in the shared
            // stub can match them.
            string tag = Guid.NewGuid().ToString("N");
            // An instance as its msdb holds it: a schedule and two jobs not stored yet (id 0), one
            // failed, and a two-hour run of theirs.
            var instance = new Instance
            {
                Id = 97002, Name = "collect-" + tag, Managed = true, ScheduledSeconds = 3600, Credentials = new Credentials(),
                Categories = new List<Category>(), Schedules = new List<Schedule> { new Schedule { Id = 4, RemoteId = 4, Name = "nightly" } },
                Jobs = new List<Job>
                {
                    new Job { Name = "backup", RemoteId = "1", Category = "Backups", Schedules = new List<JobSchedule> { new JobSchedule { ScheduleId = 4 } }, JobRunDetails = new JobRunDetails { LastRunOutcome = RunOutcome.Succeeded } },
                    new Job { Name = "failing", RemoteId = "2", Category = "Backups", JobRunDetails = new JobRunDetails { LastRunOutcome = RunOutcome.Failed } }
                }
            };
            // A stored run of the failing job lasting 7200 s, which the digest is expected to take
            // as that job's last run duration.
            var run = new JobHistory { Instance = instance.Name, Name = "failing", Run = DateTime.Now, RunDuration = 7200, RunStatus = RunOutcome.Failed };
            var connection = new InstanceConnection(instance);
            // The rule matches jobs whose last run outcome equals Failed, written as its integer
            // value, the form in which the validator compares enums.
            AlertRule rule = ServiceFacade.Instance.AlertRuleService.CreateAlertRule(new AlertRule
            {
                Name = "collected failures " + tag, AlertType = AlertType.Job, Enabled = true,
                Configurations = new List<AlertConfiguration> { new AlertConfiguration { Property = "JobRunDetails.LastRunOutcome", Value = ((int)RunOutcome.Failed).ToString(), FilterOperator = FilterOperator.Equals, Enabled = true } }
            });
            // The stub's own alert list for this rule, read while the collector fills it from its
            // own threads.
            IList<Alert> alerts = data.AlertRules.Single(r => r.Id == rule.Id).Alerts;
            // Re-queried on each call, since jobs are added to the stub while the digest runs.
            Func<List<Job>> stored = () => data.Jobs.Where(j => j.InstanceId == instance.Id).ToList();
            // Snapshot of the shared connections, put back right after the service is built.
            List<InstanceConnection> others = data.InstanceConnections.ToList();
            data.Instances.Add(instance);
            data.JobHistories.Add(run);
            try
            {
                // A job made with CreateJob is in msdb from then on: collected, it is stored once and its failure alerted.
                var jobDao = new JobDAOStub();
                jobDao.CreateJob(connection, new RemoteJob { Name = "made", Owner = new Owner { Name = "sa" }, CategoryName = "Backups" }, false, false);
                jobDao.GetJob(instance.Id, "made").JobRunDetails.LastRunOutcome = RunOutcome.Failed;
                CollectorService collector;
                // The service picks up its connections when constructed, so for that moment the
                // stub holds only this one; the finally restores the rest even if construction
                // throws.
                data.InstanceConnections.Clear();
                data.InstanceConnections.Add(connection);
                try { collector = new CollectorService(new StubDAOProvider()); }
                finally { others.ForEach(data.InstanceConnections.Add); }
                collector.StartCollector();
                // Asks for an immediate collection of this instance instead of waiting for its
                // hour-long schedule.
                collector.CollectNow(new List<CollectorRequest> { new CollectorRequest { InstanceId = instance.Id } });

                // Waits up to 20 s for three stored jobs (backup, failing and made) and at least
                // two alerts, one for each failed job.
                Assert.True(SpinWait.SpinUntil(() => alerts.Count > 1 && stored().Count == 3, 20000));
                // Every job names the category "Backups", and collection adds it to the instance
                // only once, with one id shared by every stored job.
                Category backups = instance.Categories.Single();
                Assert.Equal("Backups", backups.Name);
                Assert.All(stored(), j => Assert.Equal(backups.Id, j.CategoryId));
                // The remote schedule 4 ends up linked to the stored backup job.
                Assert.Equal(4, stored().Single(j => j.Name == "backup").Schedules.Single().ScheduleId);
                // Alerts target exactly the stored jobs other than backup, the one whose last run
                // succeeded.
                Assert.Equal(stored().Where(j => j.Name != "backup").Select(j => (int?)j.Id).OrderBy(id => id), alerts.Select(a => a.TargetId).OrderBy(id => id));
                Assert.Equal(7200, stored().Single(j => j.Name == "failing").JobRunDetails.LastRunDuration);
                // Alert ids are unique across the rules, as the repository numbers them.
                Assert.All(alerts, a => Assert.Single(data.AlertRules.Where(r => r.Alerts != null).SelectMany(r => r.Alerts), o => o.Id == a.Id));
            }
            finally
            {
                // Removes everything added to the shared stub, including the stored jobs and the
                // rule.
                data.Instances.Remove(instance);
                data.JobHistories.Remove(run);
                data.InstanceConnections.Remove(connection);
                stored().ForEach(j => data.Jobs.Remove(j));
                ServiceFacade.Instance.AlertRuleService.DeleteAlertRule(rule.Id.ToString());
            }
        }

        /// <summary>
        /// The in-memory DAO layer, except that the collector reads each instance as InstanceDAO
        /// does: from SQL Server, over SqlClient.
        /// </summary>
        private class SqlCollectingProvider : StubDAOProvider, IDAOProvider
        {
            /// <summary>
            /// Hides the base method with new; because the class lists IDAOProvider again, calls
            /// made through the interface reach this method and not the stub's.
            /// </summary>
            public new IInstanceDAO GetInstanceDAO() { return new SqlCollectingInstanceDAO(); }
        }

        private class SqlCollectingInstanceDAO : InstanceDAOStub, IInstanceDAO
        {
            /// <summary>
            /// Only the remote read goes to InstanceDAO, and so over SqlClient to the named server;
            /// storing and every other call stay on the inherited stub.
            /// </summary>
            public new Instance GetRemoteInstanceData(InstanceConnection connection) { return new InstanceDAO(null).GetRemoteInstanceData(connection); }
        }

        [Fact]
        public void AnInstanceThatCantBeReachedIsStoredAsAConnectionFailureWithItsAlert_OnEachScheduledRun()
        {
            StubDataSource data = StubDataSource.Instance;
            // Named pipes are not supported under Mono: SqlClient fails at once, as for a server
            // that can't be reached. The id is one no other test gives: once the instance is gone,
            // the run already scheduled finds no connection to digest, and its group stops.
            var instance = new Instance
            {
                Id = 97001, Name = "np:127.0.0.1", Managed = true,
                ScheduledSeconds = 1, Status = InstanceStatus.Online, Credentials = new Credentials(), Jobs = new List<Job>()
            };
            var connection = new InstanceConnection(instance);
            List<InstanceConnection> others = data.InstanceConnections.ToList();
            // True once any instance rule holds an uncleared alert for this instance.
            Func<bool> alerted = () => data.AlertRules.Where(r => r.AlertType == AlertType.Instance).SelectMany(r => r.Alerts).Any(a => a.TargetId == instance.Id && !a.Cleared);
            data.Instances.Add(instance);
            try
            {
                // The collector schedules the managed instances it finds: this one only.
                CollectorService collector;
                // The same pattern as the collect test: the service is built while the stub holds
                // only this connection, then the rest are restored.
                data.InstanceConnections.Clear();
                data.InstanceConnections.Add(connection);
                try { collector = new CollectorService(new SqlCollectingProvider()); }
                finally { others.ForEach(data.InstanceConnections.Add); }
                collector.StartCollector();

                // With a 1 s interval the first scheduled run fails at once; waits up to 20 s for
                // both the status and its alert.
                Assert.True(SpinWait.SpinUntil(() => instance.Status == InstanceStatus.ConnectionFailure && alerted(), 20000));
                // The status text carries the failure message, which names the server.
                Assert.Contains("np:127.0.0.1", instance.StatusText);
                // Once digested, the group is scheduled again and collected anew.
                instance.Status = InstanceStatus.Online;
                // The status was set back by hand, so seeing the failure again shows a second
                // scheduled run.
                Assert.True(SpinWait.SpinUntil(() => instance.Status == InstanceStatus.ConnectionFailure, 20000));
            }
            finally
            {
                // Removes the instance, its connection, and every alert targeting its id from
                // every rule.
                data.Instances.Remove(instance);
                data.InstanceConnections.Remove(connection);
                foreach (AlertRule rule in data.AlertRules)
                    rule.Alerts.Where(a => a.TargetId == instance.Id).ToList().ForEach(a => rule.Alerts.Remove(a));
            }
        }
    }
}
