using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Stub;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Service.Web;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Service
{
    /// <summary>
    /// The alert rule, active alert, job chain, job trend, job performance and job overlap
    /// operations of SjmResources, called as the web host calls them, on the in-memory DAO layer.
    /// Every test works on rules, chains and records of its own, named with a unique tag.
    /// </summary>
    public class AlertsAndChainsOperationsTests
    {
        private readonly SjmResources _resources = new SjmResources();

        [Fact]
        public void AlertRules_AreCreatedListedSummedUpUpdatedAndDeleted()
        {
            string tag = Guid.NewGuid().ToString("N");
            AlertRule failures = _resources.CreateAlertRule(new AlertRule
            {
                Name = "A failures " + tag, AlertType = AlertType.Job, Enabled = true,
                Configurations = new List<AlertConfiguration> { new AlertConfiguration { Property = "JobRunDetails.LastRunOutcome", Value = ((int)RunOutcome.Failed).ToString(), FilterAction = FilterAction.Include, FilterOperator = FilterOperator.Equals, Enabled = true } }
            });
            AlertRule agents = _resources.CreateAlertRule(new AlertRule { Name = "B agents " + tag, AlertType = AlertType.Instance, Enabled = true });

            // A rule on failed jobs restarts the job.
            Assert.Equal(AlertAction.StartJob, _resources.GetAlertRule(failures.Id.ToString()).AlertAction);

            PaginationWrapper<AlertRule> page = _resources.GetFilteredAlertRules("-name", "0", "10", new List<FilterProperty> { Like("Name", tag) });
            Assert.Equal(2, page.TotalCount);
            Assert.Equal(new[] { agents.Id, failures.Id }, page.Page.Select(r => r.Id));
            IList<AlertRule> summary = _resources.GetAlertRulesSummary(null, "name").Where(r => r.Name.EndsWith(tag)).ToList();
            Assert.Equal(new[] { agents.Id, failures.Id }, summary.Select(r => r.Id));
            Assert.All(summary, r => Assert.Equal(0, r.ActiveAlertsCount));
            Assert.True(_resources.ExecuteSingleAction(agents.Id.ToString(), new ActionInItem(ItemAction.Refresh)).Success);

            _resources.UpdateAlertRule(agents.Id.ToString(), new AlertRule { Name = "B agents off " + tag, AlertType = AlertType.Instance, Enabled = false });
            AlertRule updated = _resources.GetAlertRule(agents.Id.ToString());
            Assert.Equal("B agents off " + tag, updated.Name);
            Assert.False(updated.Enabled);

            // The conditions given replace the stored ones, each kept once.
            _resources.UpdateAlertRule(failures.Id.ToString(), new AlertRule { Name = "A failures " + tag, AlertType = AlertType.Job, Enabled = true, Configurations = new List<AlertConfiguration> { new AlertConfiguration { Property = "Name", Value = tag, FilterAction = FilterAction.Include, FilterOperator = FilterOperator.Like, Enabled = true } } });
            AlertConfiguration kept = _resources.GetAlertRuleConfiguration(failures.Id.ToString()).Single();
            Assert.Equal("Name", kept.Property);

            // A condition added beside a kept one takes an id of its own.
            _resources.UpdateAlertRule(failures.Id.ToString(), new AlertRule { Name = "A failures " + tag, AlertType = AlertType.Job, Enabled = true, Configurations = new List<AlertConfiguration> { kept, new AlertConfiguration { Property = "Name", Value = "other " + tag, FilterAction = FilterAction.Include, FilterOperator = FilterOperator.Like, Enabled = true } } });
            Assert.Equal(2, _resources.GetAlertRuleConfiguration(failures.Id.ToString()).Select(c => c.Id).Distinct().Count());

            AssertStatus(HttpStatusCode.BadRequest, () => _resources.GetAlertRule("one"));
            AssertStatus(HttpStatusCode.NotFound, () => _resources.UpdateAlertRule(int.MaxValue.ToString(), new AlertRule { Name = "none " + tag }));

            // A rule created after a delete takes a new id.
            _resources.DeleteAlertRule(failures.Id.ToString());
            AlertRule later = _resources.CreateAlertRule(new AlertRule { Name = "C later " + tag, AlertType = AlertType.Job });
            Assert.True(later.Id > agents.Id);
            _resources.DeleteAlertRule(later.Id.ToString());
            _resources.DeleteAlertRule(agents.Id.ToString());
            AssertStatus(HttpStatusCode.NotFound, () => _resources.GetAlertRule(agents.Id.ToString()));
        }

        [Fact]
        public void ActiveAlerts_ArePagedWithoutTheClearedOnes_AndDismissed()
        {
            string tag = Guid.NewGuid().ToString("N");
            AlertRule rule = _resources.CreateAlertRule(new AlertRule { Name = "active " + tag, AlertType = AlertType.Job, Enabled = true });
            try
            {
                // Three jobs raise an alert; the third one clears again.
                foreach (int target in new[] { 11, 12, 13 })
                    ServiceFacade.Instance.AlertRuleService.SaveAlert(AlertType.Job, new Alert { AlertRuleId = rule.Id, TargetId = target, TargetParentId = 1, TargetName = "job " + target, TargetParentName = target == 11 ? "HOST-A" : "HOST-B" });
                ServiceFacade.Instance.AlertRuleService.ClearAlert(AlertType.Job, rule.Id, 13, 1);

                // Summed up without the cleared alert, for an instance or a job with an active alert.
                Assert.Equal(2, _resources.GetAlertRulesSummary(null, "name").Single(r => r.Id == rule.Id).ActiveAlertsCount);
                Assert.Equal(1, _resources.GetAlertRulesSummaryforInstance("HOST-B", null, null).Single(r => r.Id == rule.Id).ActiveAlertsCount);
                Assert.DoesNotContain(_resources.GetAlertRulesSummaryforJob("job 13", null, null), r => r.Id == rule.Id);

                PaginationWrapper<Alert> all = _resources.GetActiveAlertsOfARule(rule.Id.ToString(), null, null);
                Assert.Equal(new[] { 11, 12 }, all.Page.Select(a => a.TargetId.Value));
                PaginationWrapper<Alert> second = _resources.GetActiveAlertsOfARule(rule.Id.ToString(), "1", "1");
                Assert.Equal(2, second.TotalCount);
                Assert.Equal(12, second.Page.Single().TargetId);

                // Narrowed by job or instance name, paged as above.
                Assert.Equal(new[] { 12 }, _resources.GetActiveAlertsJobsOfARule(rule.Id.ToString(), "job 12", null, null).Page.Select(a => a.TargetId.Value));
                PaginationWrapper<Alert> jobs = _resources.GetActiveAlertsJobsOfARule(rule.Id.ToString(), "job 1", "1", "1");
                Assert.Equal(2, jobs.TotalCount);
                Assert.Equal(12, jobs.Page.Single().TargetId);
                Assert.Equal(new[] { 12 }, _resources.GetActiveAlertsInstanceOfARule(rule.Id.ToString(), "HOST-B", null, null).Page.Select(a => a.TargetId.Value));
                Assert.Equal(new[] { 11 }, _resources.GetActiveAlertsInstanceOfARule(rule.Id.ToString(), "HOST", "0", "1").Page.Select(a => a.TargetId.Value));

                Alert first = all.Page[0];
                Assert.True(_resources.DismissAlert(rule.Id.ToString(), first.Id.ToString()).Success);
                Assert.Equal(new[] { true, false }, _resources.GetAlertRule(rule.Id.ToString()).Alerts.Take(2).Select(a => a.Dismissed));
                Assert.True(_resources.ExecuteSingleAction(rule.Id.ToString(), new ActionInItem(ItemAction.Dismiss)).Success);
                Assert.All(_resources.GetAlertRule(rule.Id.ToString()).Alerts, a => Assert.True(a.Dismissed));

                Assert.Throws<ServiceException>(() => _resources.DismissAlert(rule.Id.ToString(), "999"));
                AssertStatus(HttpStatusCode.BadRequest, () => _resources.DismissAlert(rule.Id.ToString(), "first"));
                AssertStatus(HttpStatusCode.NotFound, () => _resources.GetActiveAlertsOfARule(int.MaxValue.ToString(), null, null));
                AssertStatus(HttpStatusCode.NotFound, () => _resources.GetActiveAlertsJobsOfARule(int.MaxValue.ToString(), "job 12", null, null));
                AssertStatus(HttpStatusCode.NotFound, () => _resources.GetActiveAlertsOfAJobChain(int.MaxValue.ToString(), null, null));
                AssertStatus(HttpStatusCode.BadRequest, () => _resources.DismissJobChainAlert("alert"));
            }
            finally
            {
                _resources.DeleteAlertRule(rule.Id.ToString());
            }
        }

        [Fact]
        public void JobChains_AreBuiltRunStoppedEnabledAndDeleted()
        {
            string tag = Guid.NewGuid().ToString("N");
            Job[] jobs = StubDataSource.Instance.Jobs.ToList().GroupBy(j => j.InstanceId)
                .First(g => g.Count() > 1 && StubDataSource.Instance.InstanceConnections.Any(c => c.Id == g.Key)).Take(2).ToArray();
            Job root = jobs[0], next = jobs[1];
            JobStatus rootStatus = root.Status, nextStatus = next.Status;

            // Disabled chains, so that the collector's trigger leaves them alone.
            JobChain a = _resources.CreateJobChain(new JobChain { Name = "chain A " + tag, RootJobID = root.Id, InstanceId = root.InstanceId, Alerts = new List<JobChainAlert> { new JobChainAlert { Name = "late " + tag } } });
            JobChain b = _resources.CreateJobChain(new JobChain { Name = "chain B " + tag, RootJobID = root.Id, InstanceId = root.InstanceId });
            try
            {
                IList<JobChainRelation> added = _resources.AddJobToJobChain(a.Id.ToString(), new List<JobChainRelation>
                {
                    new JobChainRelation { SuccessorJobId = root.Id, RootJobId = root.Id, InstanceId = root.InstanceId },
                    new JobChainRelation { PredecessorJobId = root.Id, SuccessorJobId = next.Id, RootJobId = root.Id, InstanceId = next.InstanceId, Level = 1 }
                });
                Assert.Equal(new[] { root.Id, next.Id }, _resources.GetJobChainDetailById(a.Id.ToString()).JobRelationship.Select(r => r.SuccessorJobId));
                JobChainAlert late = _resources.GetCompleteJobChain(a.Id.ToString()).Alerts.Single();
                Assert.Equal("late " + tag, late.Name);

                // The chain alert's alerts, paged without the cleared one, and dismissed.
                foreach (bool cleared in new[] { false, false, true })
                    late.Alerts.Add(new Alert { Cleared = cleared });
                PaginationWrapper<Alert> chainAlerts = _resources.GetActiveAlertsOfAJobChain(late.Id.ToString(), "1", "1");
                Assert.Equal(2, chainAlerts.TotalCount);
                Assert.Single(chainAlerts.Page);
                Assert.True(_resources.DismissJobChainAlert(late.Id.ToString()).Success);
                Assert.All(late.Alerts, x => Assert.True(x.Dismissed));

                _resources.UpdateJobChain(new JobChain { Id = b.Id, RootJobID = root.Id, InstanceId = root.InstanceId, NewName = "chain B renamed " + tag, Description = "about " + tag });
                PaginationWrapper<JobChain> page = _resources.GetFilteredJobChain("0", "10", "-name", new List<FilterProperty> { Like("Name", tag) });
                Assert.Equal(new[] { "chain B renamed " + tag, "chain A " + tag }, page.Page.Select(c => c.Name));
                JobChain renamed = _resources.GetJobChainById(b.Id.ToString());
                Assert.Equal(new object[] { JobChainStatus.Unknown, root.Instance, "about " + tag }, new object[] { renamed.Status, renamed.Instance, renamed.Description });

                // Starting runs the root job on a thread of its own; stopping stops every running job.
                _resources.BulkStartStop(new JobChainDetail_Action { JobChains = new List<JobChain> { a, b }, JobChainAction = ChainAction("execute", "true") });
                Assert.True(SpinWait.SpinUntil(() => _resources.GetJobChainStatus(a.Id.ToString()) == JobChainStatus.Executing, 10000));
                Assert.Equal(JobStatus.Executing, root.Status);
                _resources.BulkStartStop(new JobChainDetail_Action { JobChains = new List<JobChain> { a, b }, JobChainAction = ChainAction("execute", "false") });
                Assert.Equal(JobChainStatus.Canceled, _resources.GetJobChainStatus(a.Id.ToString()));
                Assert.Equal(JobChainStatus.Canceled, _resources.GetJobChainStatus(b.Id.ToString()));
                Assert.Equal(JobStatus.Idle, root.Status);

                _resources.BulkEnable(new List<JobChain> { a, b });
                int disabled = _resources.GetJobChainSummary().DisabledJobChain;
                _resources.EnableOrDisableJobChain(b.Id.ToString(), ChainAction("enable", "false"));
                Assert.Equal(disabled + 1, _resources.GetJobChainSummary().DisabledJobChain);
                Assert.True(_resources.GetJobChainById(a.Id.ToString()).Enabled);
                Assert.False(_resources.GetJobChainById(b.Id.ToString()).Enabled);
                Assert.Throws<ArgumentException>(() => _resources.EnableOrDisableJobChain(b.Id.ToString(), ChainAction("execute", "true")));
                Assert.Throws<ArgumentException>(() => _resources.ExecuteJobChain(a.Id.ToString(), ChainAction("execute", "maybe")));
                AssertStatus(HttpStatusCode.BadRequest, () => _resources.GetJobChainById("A"));

                IList<JobChainRelation> left = _resources.UpdateJobToJobChain(a.Id.ToString(), new UpdateJobChainRelation { deletedRelation = new List<JobChainRelation> { added[1] } });
                Assert.Equal(new[] { root.Id }, left.Select(r => r.SuccessorJobId));

                _resources.DeleteJobChain(root.InstanceId.ToString(), a.Id.ToString());
                Assert.Empty(_resources.GetJobChainDetailById(a.Id.ToString()).JobRelationship);
                AssertStatus(HttpStatusCode.NotFound, () => _resources.GetActiveAlertsOfAJobChain(late.Id.ToString(), null, null));
                _resources.BulkDelete(new List<JobChain> { b });
                Assert.Empty(_resources.GetFilteredJobChain(null, null, null, new List<FilterProperty> { Like("Name", tag) }).Page);
            }
            finally
            {
                root.Status = rootStatus;
                next.Status = nextStatus;
            }
        }

        [Fact]
        public void JobTrends_RankTheJobsOfTheWeek_AndGiveTheRunsOfAJobSinceTheStart()
        {
            int jobId = -Math.Abs(Guid.NewGuid().GetHashCode() % 1000000) - 2;
            string tag = "trend " + jobId;
            DateTime start = new DateTime(2014, 3, 1);
            // A: 3 runs in the week before the start (2 failed, longest 300 s, last one 28.57% over
            // the average); B: 2 runs, none failed, longest 600 s, last one 71.43% over. A's runs
            // from the start on are outside the week.
            var records = new List<JobHistoyRecord>
            {
                Run(jobId, "A " + tag, start.AddDays(-6), 100, RunOutcome.Failed), Run(jobId, "A " + tag, start.AddDays(-6).AddHours(1), 300),
                Run(jobId, "A " + tag, start.AddDays(-1), 300, RunOutcome.Failed), Run(jobId, "A " + tag, start, 5000, RunOutcome.Failed),
                Run(jobId, "A " + tag, start.AddDays(5), 5000, RunOutcome.Failed), Run(jobId - 1, "B " + tag, start.AddDays(-3), 100), Run(jobId - 1, "B " + tag, start.AddDays(-2), 600)
            };
            records.ForEach(StubDataSource.Instance.JobHistoryRecord.Add);
            try
            {
                var byTag = new List<FilterProperty> { Like("Name", tag) };
                Assert.Equal(new[] { 2 }, _resources.GetJobTrendFailure(Duration.Week, start, byTag).Page.Select(t => t.Count));
                PaginationWrapper<JobTrend> frequent = _resources.GetJobTrendFrequentlyRun(Duration.Week, start, byTag);
                Assert.Equal(new[] { "A " + tag, "B " + tag }, frequent.Page.Select(t => t.JobName));
                Assert.Equal(new[] { 3, 2 }, frequent.Page.Select(t => t.Count));
                Assert.Equal(new[] { 2.0, 1.0 }, frequent.Page[0].JobTrendDataPointList.Select(p => p.Count));
                Assert.Equal(new[] { 600, 300 }, _resources.GetJobTrendLongestRunning(Duration.Week, start, byTag).Page.Select(t => t.Count));
                Assert.Equal(new[] { 71.43, 28.57 }, _resources.GetJobTrendDurationIncreaseInPercent(Duration.Week, start, byTag).Page.Select(t => Math.Round(t.HighestPercent, 2)));
                Assert.Equal(new[] { start, start.AddDays(5) }, _resources.GetJobTrendDuration(Duration.Week, start, jobId, 1, JobTrendType.LongestRunning).Select(r => r.Run));
                Assert.Subset(new HashSet<string>(_resources.GetJobTrendFilters().Select(f => f.Property)), new HashSet<string> { "Instance", "Name", "Category", "RunDuration" });
            }
            finally
            {
                records.ForEach(r => StubDataSource.Instance.JobHistoryRecord.Remove(r));
            }
        }

        [Fact]
        public void JobPerformance_IsFilteredByJobAndLastRun()
        {
            string tag = Guid.NewGuid().ToString("N");
            DateTime end = DateTime.Now;
            // The third job last ran 200 days ago, outside the week; they ran 1000, 2000 and 3000 s.
            var records = new[] { "backup " + tag, "reindex " + tag, "old " + tag }.Select((name, i) => new JobPerformance { JobName = name, Instance = "HOST-" + tag, LastRunDate = end.AddDays(i < 2 ? -1 : -200), RunDuration = 1000 * (i + 1) }).ToList();
            records.ForEach(StubDataSource.Instance.JobPerformance.Add);
            try
            {
                Assert.Equal(2, _resources.GetJobPerformanceData(end.AddDays(-7), end, new List<FilterProperty> { Like("JobName", tag) }).TotalCount);
                var backup = new FilterProperty("Name", FilterOperator.Equals) { Values = new List<FilterTuple> { new FilterTuple("backup " + tag, "backup") } };
                Assert.Same(records[0], _resources.GetJobPerformanceData(end.AddDays(-7), end, new List<FilterProperty> { backup }).Page.Single());
                var longRuns = new FilterProperty("RunDuration", FilterOperator.Range) { Values = { new FilterTuple("1800|2400", "1800|2400") } };
                Assert.Same(records[1], _resources.GetJobPerformanceData(end.AddDays(-7), end, new List<FilterProperty> { Like("JobName", tag), longRuns }).Page.Single());
                Assert.Contains(_resources.GetJobPerformanceFilters(), f => f.Property == "RunDuration" && f.FilterOperator == FilterOperator.Range);
            }
            finally
            {
                records.ForEach(r => StubDataSource.Instance.JobPerformance.Remove(r));
            }
        }

        [Fact]
        public void JobOverlap_PairsTheRunsOfAJobWithTheOtherJobsRunningMeanwhile()
        {
            string tag = Guid.NewGuid().ToString("N");
            string target = "target " + tag, backup = "backup " + tag, reindex = "reindex " + tag;
            DateTime start = new DateTime(2031, 5, 1), day = start.AddHours(1);
            // The target runs at 01:00 and 06:00 (and two days before, outside the time frame):
            // backup shares 300 s of the first run, reindex 60 s of the second; reindex at 03:00
            // shares nothing.
            var records = new List<JobHistoyRecord>
            {
                Run(1, target, day, 600), Run(1, target, day.AddHours(5), 600), Run(1, target, day.AddDays(-2), 600), Run(2, backup, day.AddDays(-2), 600),
                Run(2, backup, day.AddMinutes(5), 600), Run(3, reindex, day.AddHours(5).AddMinutes(-1), 120), Run(3, reindex, day.AddHours(2), 60)
            };
            records.ForEach(StubDataSource.Instance.JobHistoryRecord.Add);
            try
            {
                PaginationWrapper<JobOverlap> all = _resources.GetFilteredOverlapJobs(start, start.AddDays(1), null, null, target, "runDuration", null);
                Assert.Equal(new[] { 60, 300 }, all.Page.Select(o => o.conflictTime));
                Assert.Equal(new[] { backup }, all.Page[1].overlapJob.Select(v => v.JobName));
                Assert.Equal(new[] { day }, all.Page[1].targetJob.Select(v => v.Run));
                PaginationWrapper<JobOverlap> second = _resources.GetFilteredOverlapJobs(start, start.AddDays(1), "1", "1", target, "-runDuration", new List<FilterProperty>());
                Assert.Equal(2, second.TotalCount);
                Assert.Equal(60, second.Page.Single().conflictTime);

                FilterProperty byJob = _resources.GetOverlapJobFilters(target, start, start.AddDays(1)).Single(f => f.Property == "JobName");
                Assert.Equal(new[] { backup, reindex }, byJob.Values.Select(v => v.Key).OrderBy(k => k));
                byJob.Values = byJob.Values.Where(v => v.Key == backup).ToList();
                Assert.Equal(300, _resources.GetFilteredOverlapJobs(start, start.AddDays(1), null, null, target, null, new List<FilterProperty> { byJob }).Page.Single().conflictTime);
            }
            finally
            {
                records.ForEach(r => StubDataSource.Instance.JobHistoryRecord.Remove(r));
            }
            Assert.Throws<ArgumentException>(() => _resources.GetFilteredOverlapJobs(start, start.AddHours(-1), null, null, "backup", null, null));
            Assert.Throws<ArgumentException>(() => _resources.GetFilteredOverlapJobs(start, start, "0", "10", "backup", null, new List<FilterProperty>()));
        }

        private static JobHistoyRecord Run(int jobId, string name, DateTime run, int seconds, RunOutcome status = RunOutcome.Succeeded)
        {
            return new JobHistoyRecord { JobId = jobId, JobName = name, InstanceName = "HOST", Run = run, RunDuration = seconds, RunStatus = status };
        }

        private static FilterProperty Like(string property, string value)
        {
            return new FilterProperty(property, FilterOperator.Like) { Values = new List<FilterTuple> { new FilterTuple(value, value) } };
        }

        private static JobChainAction ChainAction(string key, string value)
        {
            var action = new JobChainAction();
            action.Action.Add(key, value);
            return action;
        }

        private static ResourceException AssertStatus(HttpStatusCode status, Action call)
        {
            ResourceException ex = Assert.Throws<ResourceException>(call);
            Assert.Equal(status, ex.StatusCode);
            return ex;
        }
    }
}
