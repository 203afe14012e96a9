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

            _resources.UpdateAlertRule(agents.Id.ToString(), new AlertRule { Name = "B agents off " + tag, AlertType = AlertType.Instance, Enabled = false });
            AlertRule updated = _resources.GetAlertRule(agents.Id.ToString());
            Assert.Equal("B agents off " + tag, updated.Name);
            Assert.False(updated.Enabled);

            AssertStatus(HttpStatusCode.BadRequest, () => _resources.GetAlertRule("one"));
            AssertStatus(HttpStatusCode.NotFound, () => _resources.UpdateAlertRule(int.MaxValue.ToString(), new AlertRule { Name = "none " + tag }));

            _resources.DeleteAlertRule(failures.Id.ToString());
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
                    ServiceFacade.Instance.AlertRuleService.SaveAlert(AlertType.Job, new Alert { AlertRuleId = rule.Id, TargetId = target, TargetParentId = 1, TargetName = "job " + target });
                ServiceFacade.Instance.AlertRuleService.ClearAlert(AlertType.Job, rule.Id, 13, 1);

                PaginationWrapper<Alert> all = _resources.GetActiveAlertsOfARule(rule.Id.ToString(), null, null);
                Assert.Equal(new[] { 11, 12 }, all.Page.Select(a => a.TargetId.Value));
                PaginationWrapper<Alert> second = _resources.GetActiveAlertsOfARule(rule.Id.ToString(), "1", "1");
                Assert.Equal(2, second.TotalCount);
                Assert.Equal(12, second.Page.Single().TargetId);

                Alert first = all.Page[0];
                Assert.True(_resources.DismissAlert(rule.Id.ToString(), first.Id.ToString()).Success);
                Assert.Equal(new[] { true, false }, _resources.GetAlertRule(rule.Id.ToString()).Alerts.Take(2).Select(a => a.Dismissed));

                Assert.Throws<ServiceException>(() => _resources.DismissAlert(rule.Id.ToString(), "999"));
                AssertStatus(HttpStatusCode.BadRequest, () => _resources.DismissAlert(rule.Id.ToString(), "first"));
                AssertStatus(HttpStatusCode.NotFound, () => _resources.GetActiveAlertsOfARule(int.MaxValue.ToString(), null, null));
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
                Assert.Equal("late " + tag, _resources.GetCompleteJobChain(a.Id.ToString()).Alerts.Single().Name);

                _resources.UpdateJobChain(new JobChain { Id = b.Id, RootJobID = root.Id, InstanceId = root.InstanceId, NewName = "chain B renamed " + tag });
                PaginationWrapper<JobChain> page = _resources.GetFilteredJobChain("0", "10", "-name", new List<FilterProperty> { Like("Name", tag) });
                Assert.Equal(new[] { "chain B renamed " + tag, "chain A " + tag }, page.Page.Select(c => c.Name));

                // Starting runs the root job on a thread of its own; stopping stops every running job.
                _resources.BulkStartStop(new JobChainDetail_Action { JobChains = new List<JobChain> { a, b }, JobChainAction = ChainAction("execute", "true") });
                Assert.True(SpinWait.SpinUntil(() => _resources.GetJobChainStatus(a.Id.ToString()) == JobChainStatus.Executing, 10000));
                Assert.Equal(JobStatus.Executing, root.Status);
                _resources.BulkStartStop(new JobChainDetail_Action { JobChains = new List<JobChain> { a, b }, JobChainAction = ChainAction("execute", "false") });
                Assert.Equal(JobChainStatus.Canceled, _resources.GetJobChainStatus(a.Id.ToString()));
                Assert.Equal(JobChainStatus.Canceled, _resources.GetJobChainStatus(b.Id.ToString()));
                Assert.Equal(JobStatus.Idle, root.Status);

                _resources.BulkEnable(new List<JobChain> { a, b });
                _resources.EnableOrDisableJobChain(b.Id.ToString(), ChainAction("enable", "false"));
                Assert.True(_resources.GetJobChainById(a.Id.ToString()).Enabled);
                Assert.False(_resources.GetJobChainById(b.Id.ToString()).Enabled);
                Assert.Throws<ArgumentException>(() => _resources.EnableOrDisableJobChain(b.Id.ToString(), ChainAction("execute", "true")));
                AssertStatus(HttpStatusCode.BadRequest, () => _resources.GetJobChainById("A"));

                IList<JobChainRelation> left = _resources.UpdateJobToJobChain(a.Id.ToString(), new UpdateJobChainRelation { deletedRelation = new List<JobChainRelation> { added[1] } });
                Assert.Equal(new[] { root.Id }, left.Select(r => r.SuccessorJobId));

                _resources.DeleteJobChain(root.InstanceId.ToString(), a.Id.ToString());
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
        public void JobTrends_GiveTheRunsOfAJobSinceTheStart()
        {
            int jobId = -Math.Abs(Guid.NewGuid().GetHashCode() % 1000000) - 1;
            DateTime start = new DateTime(2014, 3, 1);
            var records = new[] { start.AddDays(-1), start, start.AddDays(5) }.Select(run => new JobHistoyRecord { JobId = jobId, JobName = "trend " + jobId, Run = run }).ToList();
            records.ForEach(StubDataSource.Instance.JobHistoryRecord.Add);
            try
            {
                Assert.Equal(new[] { start, start.AddDays(5) }, _resources.GetJobTrendDuration(Duration.Week, start, jobId, 1, JobTrendType.LongestRunning).Select(r => r.Run));
                Assert.Subset(new HashSet<string>(_resources.GetJobTrendFilters().Select(f => f.Property)), new HashSet<string> { "Instance", "Name", "Category", "RunDuration" });
            }
            finally
            {
                records.ForEach(r => StubDataSource.Instance.JobHistoryRecord.Remove(r));
            }
        }

        [Fact]
        public void JobPerformance_IsFilteredByJob()
        {
            string tag = Guid.NewGuid().ToString("N");
            var records = new[] { "backup " + tag, "reindex " + tag }.Select(name => new JobPerformance { JobName = name, Instance = "HOST-" + tag }).ToList();
            records.ForEach(StubDataSource.Instance.JobPerformance.Add);
            try
            {
                DateTime end = DateTime.Now;
                Assert.Equal(2, _resources.GetJobPerformanceData(end.AddDays(-7), end, new List<FilterProperty> { Like("JobName", tag) }).TotalCount);
                var backup = new FilterProperty("JobName", FilterOperator.Equals) { Values = new List<FilterTuple> { new FilterTuple("backup " + tag, "backup") } };
                Assert.Same(records[0], _resources.GetJobPerformanceData(end.AddDays(-7), end, new List<FilterProperty> { backup }).Page.Single());
                Assert.Contains(_resources.GetJobPerformanceFilters(), f => f.Property == "RunDuration" && f.FilterOperator == FilterOperator.Range);
            }
            finally
            {
                records.ForEach(r => StubDataSource.Instance.JobPerformance.Remove(r));
            }
        }

        [Fact]
        public void JobOverlap_RefusesATimeFrameThatEndsBeforeItStarts()
        {
            DateTime start = DateTime.Now;
            Assert.Throws<ArgumentException>(() => _resources.GetFilteredOverlapJobs(start, start.AddHours(-1), null, null, "backup", null, null));
            Assert.Throws<ArgumentException>(() => _resources.GetFilteredOverlapJobs(start, start, "0", "10", "backup", null, new List<FilterProperty>()));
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
