/*
 * Drives the job operations of SjmResources straight from test code and checks their results
 * against the in-memory stub data held by StubDataSource.Instance. Each test creates its own
 * instances with AddInstance, jobs with AddJob and recorded runs with AddRun. It then calls the
 * operations the way a caller would. Failures reported as HTTP errors are checked through
 * AssertStatus. Every instance, run and built calendar event a test adds is listed in the fields,
 * and Dispose takes them out of the shared singleton again, so tests running side by side do not
 * see each other's data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Constants;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Stub;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Service.Web;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Service
{
    /// <summary>
    /// The REST operations on SQL Agent jobs (single jobs, lists, bulk actions, history, schedules
    /// and the schedule calendar), called as the host calls them, on the in-memory DAO layer. Every
    /// test works on an instance, jobs and runs of its own, named with a unique tag.
    /// </summary>
    public class JobsOperationsTests : IDisposable
    {
        /// <summary>
        /// One operations object per test, because xUnit builds a new class instance for every
        /// test; all of them share the singleton stub data underneath.
        /// </summary>
        private readonly SjmResources _resources = new SjmResources();
        /// <summary>
        /// A 32-hex-digit GUID without dashes, put into every job and instance name. Filtering with
        /// NameHolds(_tag) therefore returns only this test's rows out of the shared data.
        /// </summary>
        private readonly string _tag = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Every history row AddRun puts into the shared JobHistories list, so Dispose can remove
        /// exactly those rows.
        /// </summary>
        private readonly List<JobHistory> _runs = new List<JobHistory>();
        /// <summary>
        /// Ids of the instances this test added. Dispose deletes them and the calendar events built
        /// for them.
        /// </summary>
        private readonly List<string> _instances = new List<string>();

        [Fact]
        public void Job_IsScriptedCreatedEditedRunAndDeleted()
        {
            // The agent starts out stopped so that the first ExecuteJob call below fails. The
            // agent is only started afterwards.
            string instance = AddInstance(AgentStatus.Stopped), name = "Load-" + _tag;
            // One step and two daily schedules. That gives the script one job header, one jobstep
            // call and two jobschedule calls.
            var definition = new RemoteJob { Name = name, Description = "Nightly load", Owner = new Owner { Name = "sa" }, RemoteSteps = new List<Step> { new Step { Name = "Extract" } }, RemoteSchedule = new List<Schedule> { new Schedule(NewSchedule("Nightly")) { RemoteId = -1 }, new Schedule(NewSchedule("Weekly")) { RemoteId = -1 } } };

            string script = _resources.CreateScript(definition);
            Assert.StartsWith("EXEC msdb.dbo.sp_add_job @job_name = N'" + name + "'", script);
            Assert.Contains("sp_add_jobstep @step_id=0,@step_name=N'Extract',", script);
            Assert.Contains("sp_add_jobschedule @enabled=1,@freq_type=4,", script);
            // One GO, on a line of its own, after the job, its step and each of its schedules.
            Assert.Equal(4, script.Split('\n').Count(line => line.Trim() == "GO"));
            Assert.True(_resources.CreateJob(instance, definition).Success);
            // The id is kept as a string because most id-taking operations parse it from a URL
            // segment.
            string id = _resources.GetJob(instance, name).Id.ToString();
            Assert.Equal(new[] { "Extract" }, _resources.GetStepsByJobId(id).Select(s => s.Name));
            Assert.Equal(new[] { "Nightly", "Weekly" }, _resources.GetScheduleByJobId(id, instance).Select(s => s.Name));
            Assert.Equal("Nightly load", _resources.GetRemoteJob(instance, name).Description);

            // NewName renames the job. Name still identifies which job to edit.
            _resources.UpdateJob(instance, new RemoteJob { Name = name, NewName = name + "-v2", Description = "Hourly load", Enabled = true, RemoteSteps = new List<Step> { new Step { Name = "Extract" }, new Step { Name = "Load" } } });
            RemoteJob edited = _resources.GetRemoteJob(instance, name + "-v2");
            // The rename keeps the job's id. Only the name used for lookups changes.
            Assert.Equal(id, edited.Id.ToString());
            Assert.Equal("Hourly load", edited.Description);
            Assert.True(edited.Enabled);
            Assert.Equal(new[] { "Extract", "Load" }, _resources.GetStepsByJobId(id).Select(s => s.Name));
            // After the rename, looking up the old name reports 404.
            AssertStatus(HttpStatusCode.NotFound, () => _resources.GetJob(instance, name));

            // The action dictionary here holds "enable" set to "false", which disables the job.
            _resources.EnableOrDisableJob(instance, id, Action("enable", "false"));
            Assert.False(_resources.GetJobById(id, instance).Enabled);

            // The job runs only while the agent of its instance runs.
            Assert.Throws<ServiceException>(() => _resources.ExecuteJob(instance, id, Action("execute", "true")));
            // ErrorCode is compared with the Success member of ActionResults, cast to int.
            Assert.Equal((int)ActionResults.Success, _resources.ChangeSQLServerAgentStatus(instance, AgentAction.Start).ErrorCode);
            _resources.ExecuteJob(instance, id, Action("execute", "true"));
            Assert.Equal(JobStatus.Executing, _resources.GetJobById(id, instance).Status);

            // The delete check reports false for this job, which is still executing.
            Assert.False(_resources.CheckJobBeforeDeleting(id, instance));
            // "v2" is not a numeric id, so the call is refused with 400 before any job is looked
            // up.
            AssertStatus(HttpStatusCode.BadRequest, () => _resources.DeleteJob(instance, "v2"));
            _resources.DeleteJob(instance, id);
            AssertStatus(HttpStatusCode.NotFound, () => _resources.GetJob(instance, name + "-v2"));
            // Checks the stub instance's own Jobs list too, not just the lookup, to show the job
            // itself was removed.
            Assert.DoesNotContain(StubDataSource.Instance.Instances.Single(i => i.Id.ToString() == instance).Jobs, j => j.Name == name + "-v2");

            // A job made on two instances is one job; edited down to one instance, it leaves the other.
            string second = AddInstance(AgentStatus.Running);
            // Empty lists for steps, schedules, alerts and operators, so the job is created with
            // nothing attached to it on either instance.
            var multi = new JobOnMultipleInstance { InstanceIds = new List<string> { instance, second }, RemoteJob = new RemoteJob { Name = "Multi-" + _tag, Owner = new Owner { Name = "sa" }, RemoteSteps = new List<Step>(), RemoteSchedule = new List<Schedule>(), Alerts = new List<JobAlert>(), Operators = new List<SysOperator>() } };
            Assert.True(_resources.CreateJobOnMultipleInstance(multi).Success);
            string multiId = _resources.GetJob(instance, "Multi-" + _tag).Id.ToString();
            Assert.Equal(new[] { instance, second }, _resources.GetInstanceOfJob(multiId).Select(i => i.Id.ToString()));
            // Refreshing by id alone returns one job per instance that holds it, in the same order
            // as the instances.
            Assert.Equal(new[] { instance, second }, _resources.BulkRefreshJobs(new List<Job> { new Job { Id = int.Parse(multiId) } }).Select(j => j.InstanceId.ToString()));
            // Editing with only the first instance in the list removes the job from the second.
            multi.InstanceIds = new List<string> { instance };
            _resources.UpdateJobOnMultipleInstance(multi);
            Assert.Equal(new[] { instance }, _resources.GetInstanceOfJob(multiId).Select(i => i.Id.ToString()));

            // Replaced under a new name, the job is found by that name only.
            _resources.DeleteAddNewJob(instance, multiId, new RemoteJob { Name = "Multi-" + _tag, NewName = "Single-" + _tag, RemoteSchedule = new List<Schedule>(), Alerts = new List<JobAlert>() });
            Assert.NotNull(_resources.GetJob(instance, "Single-" + _tag));
            AssertStatus(HttpStatusCode.NotFound, () => _resources.GetJob(instance, "Multi-" + _tag));
        }

        [Fact]
        public void Jobs_AreListedByFilterAndPageAndInspected()
        {
            // The agent is running so that nothing here depends on the agent state.
            string instance = AddInstance(AgentStatus.Running);
            Job first = AddJob(instance, "A-" + _tag), second = AddJob(instance, "B-" + _tag);

            // Sorted by name in descending order, B comes before A. Starting at 0 and taking one
            // row returns B, while TotalCount still counts both matches.
            PaginationWrapper<Job> page = _resources.GetFilteredJobs("0", "1", "-name", NameHolds(_tag));
            Assert.Equal(2, page.TotalCount);
            Assert.Equal(new[] { second.Name }, page.Page.Select(j => j.Name));
            Assert.Equal(first.Name, _resources.GetJobById(first.Id.ToString(), instance).Name);
            Assert.Equal(new[] { instance }, _resources.GetInstanceOfJob(second.Id.ToString()).Select(i => i.Id.ToString()));
            // The summary covers every job in the shared data, including other tests' jobs, so
            // only a lower bound can be checked.
            Assert.True(_resources.GetJobSummary().Total >= 2);

            AssertStatus(HttpStatusCode.NotFound, () => _resources.GetJob(instance, "C-" + _tag));
            // A non-numeric id gets 400 here, while an unknown name gets 404 in the line above.
            AssertStatus(HttpStatusCode.BadRequest, () => _resources.GetJobById("A", instance));
        }

        [Fact]
        public void BulkActions_StartStopEnableDisableRefreshAndDeleteTheJobs()
        {
            string instance = AddInstance(AgentStatus.Running);
            Job first = AddJob(instance, "A-" + _tag), second = AddJob(instance, "B-" + _tag);
            var both = new List<Job> { first, second };

            // Edited in bulk, the jobs keep the schedules they have.
            _resources.UpdateJob(instance, new RemoteJob { Name = first.Name, RemoteSchedule = new List<Schedule> { NewSchedule("Hourly") } });
            // The bulk edit lists only job and instance pairs and carries no schedules, so A's
            // schedule has to survive it.
            _resources.BulkEditJob(new BulkEditJob { JobInstancePair = both.Select(j => new JobInstancePair { JobId = j.Id, InstanceId = j.InstanceId }).ToList() });
            Assert.Equal(new[] { "Hourly" }, _resources.GetScheduleByJobId(first.Id.ToString(), instance).Select(s => s.Name));

            // Enabling both and then disabling A leaves A disabled and B enabled. Starting both
            // and then stopping B leaves A executing and B idle, as the refresh below shows.
            _resources.BulkEnableJobs(both);
            _resources.BulkDisableJobs(new List<Job> { first });
            _resources.BulkStartJobs(both);
            _resources.BulkStopJobs(new List<Job> { second });
            IList<Job> refreshed = _resources.BulkRefreshJobs(both);
            // The refreshed jobs come back in the order they were passed in, A first.
            Assert.Equal(new[] { false, true }, refreshed.Select(j => j.Enabled));
            Assert.Equal(new List<JobStatus> { JobStatus.Executing, JobStatus.Idle }, refreshed.Select(j => j.Status));

            // A job that no instance holds leaves nothing to start.
            Assert.Throws<ServiceException>(() => _resources.BulkStartJobs(new List<Job> { new Job { Id = -1 } }));

            // Deleted, the jobs go with their runs and the runs their schedules were to make.
            DateTime day = new DateTime(2043, 5, 6);
            AddRun(first, day.AddHours(1), RunOutcome.Succeeded, "Extract");
            // Builds calendar events for A over the day from its daily schedule. These events join
            // the recorded run in the calendar count.
            _resources.BuildCalendarWithIds(day, day.AddDays(1), "job", new List<int> { first.Id });
            // Counts calendar items of this test's jobs for the day. The same query is run before
            // and after the delete.
            Func<int> calendar = () => _resources.GetFilteredJobForTimeFrame(day, day.AddDays(1), null, null, null, NameHolds(_tag)).TotalCount;
            // More than the one recorded run, so the built scheduled runs are in the calendar too.
            Assert.True(calendar() > 1);
            _resources.BulkDeleteJobs(both);
            Assert.Equal(0, _resources.GetFilteredJobs(null, null, null, NameHolds(_tag)).TotalCount);
            Assert.Equal(0, calendar());
            // Deleting the jobs also took every run row AddRun recorded for them out of the shared
            // history.
            Assert.DoesNotContain(StubDataSource.Instance.JobHistories, _runs.Contains);
        }

        [Fact]
        public void History_ListsTheRunsOfTheJobsAndTheStepsOfARun()
        {
            // The instance id is not kept, since the job carries its own InstanceId.
            Job job = AddJob(AddInstance(AgentStatus.Running), "A-" + _tag);
            DateTime day = new DateTime(2041, 7, 14);
            // A failed run with two steps, one second apart. The row returned is the job-level
            // row, and its id is what the step lookup takes.
            JobHistory failed = AddRun(job, day.AddHours(1), RunOutcome.Failed, "Extract", "Load");
            // The same job ran on another instance at the same time.
            AddRun(new Job { Id = job.Id, InstanceId = job.InstanceId + 1, Name = "Elsewhere" }, day.AddHours(1), RunOutcome.Succeeded, "Other");
            AddRun(job, day.AddHours(2), RunOutcome.Succeeded, "Extract");
            // Two days later, outside the one-day window, so it is not listed.
            AddRun(job, day.AddDays(2), RunOutcome.Succeeded);

            // Window of the one day, sorted by run time latest first, starting at 0 and taking up
            // to 10. Only the 02:00 succeeded run and the 01:00 failed run come back.
            PaginationWrapper<JobHistoyRecord> runs = _resources.GetJobHistory("0", "10", "-run", day, day.AddDays(1), NameHolds(_tag));
            Assert.Equal(new List<RunOutcome> { RunOutcome.Succeeded, RunOutcome.Failed }, runs.Page.Select(r => r.RunStatus));
            Assert.Equal(new[] { "Extract", "Load" }, _resources.GetJobHistoryStepsById(failed.Id.ToString()).Select(s => s.StepName));
            // "last" is not a numeric id and is refused with 400.
            AssertStatus(HttpStatusCode.BadRequest, () => _resources.GetJobHistoryStepsById("last"));
        }

        [Fact]
        public void Schedules_AreAttachedDetachedAndTheirRunsMoved()
        {
            string instance = AddInstance(AgentStatus.Running);
            string id = AddJob(instance, "A-" + _tag).Id.ToString();

            // Both schedules have Status New, so both are attached in this order.
            _resources.UpdateJob(instance, new RemoteJob { Name = "A-" + _tag, RemoteSchedule = new List<Schedule> { NewSchedule("Daily"), NewSchedule("Hourly") } });
            IList<Schedule> attached = _resources.GetScheduleByJobId(id, instance);
            Assert.Equal(new[] { "Daily", "Hourly" }, attached.Select(s => s.Name));
            // The instance's schedule list and the list of all schedules hold exactly these two
            // for this fresh instance.
            Assert.Equal(new[] { "Daily", "Hourly" }, _resources.GetSchedulesOfAInstance(instance).Select(s => s.Name));
            Assert.Equal(2, _resources.GetAllSchedules().Count(s => s.InstanceId.ToString() == instance));
            // Each job-schedule link carries the RemoteId of its schedule, in the same order as
            // the attached list.
            Assert.Equal(attached.Select(s => s.RemoteId), _resources.GetJobSchedules().Where(s => s.JobId.ToString() == id).Select(s => s.ScheduleId));

            // A schedule sent back marked Deleted is detached. Leaving Hourly out of the list does
            // not remove it.
            attached[0].Status = EditStatus.Deleted;
            _resources.UpdateJob(instance, new RemoteJob { Name = "A-" + _tag, RemoteSchedule = new List<Schedule> { attached[0] } });
            Assert.Equal(new[] { "Hourly" }, _resources.GetScheduleByJobId(id, instance).Select(s => s.Name));
            // "main" is not a numeric instance id and is refused with 400.
            AssertStatus(HttpStatusCode.BadRequest, () => _resources.GetScheduleByJobId(id, "main"));

            // Runs are moved on the server's clock; the instance's clock is an hour behind it.
            StubDataSource.Instance.Instances.Single(i => i.Id.ToString() == instance).TimeDifference = 60;
            string other = AddJob(instance, "B-" + _tag).Id.ToString();
            // One-time schedule (freq type 1) whose times are HHMMSS integers: 90000 is 09:00:00
            // on the instance, 10:00 on the server. The end date and time are left open.
            var once = new Schedule { Name = "Once", Enabled = true, FreqType = 1, ActiveStartDate = 20400310, ActiveStartTime = 90000, ActiveEndDate = 99991231, ActiveEndTime = 235959, Status = EditStatus.New };
            // The script built for the definition passes the dates and times through unchanged,
            // without shifting them by the time difference.
            Assert.Contains("@active_start_date = 20400310,@active_end_date = 99991231,@active_start_time = 90000,", _resources.GetScheduleOfAScheduleDefinition(instance, new Schedule(once)).Description);
            // Runs daily, every hour (subday type 8), from 08:00 to 18:00 instance time across the
            // date range.
            var hours = new Schedule { Name = "Hours", Enabled = true, FreqType = 4, FreqInterval = 1, FreqSubdayType = 8, FreqSubdayInterval = 1, ActiveStartDate = 20400301, ActiveStartTime = 80000, ActiveEndDate = 20400331, ActiveEndTime = 180000, Status = EditStatus.New };
            _resources.UpdateJob(instance, new RemoteJob { Name = "A-" + _tag, RemoteSchedule = new List<Schedule> { once, hours } });
            // Read back to get the RemoteId the server assigned. The object sent in the line above
            // does not carry it.
            once = _resources.GetScheduleByJobId(id, instance).Single(s => s.Name == "Once");
            // Picked attaches this existing schedule to B, so A and B now share one schedule.
            once.Status = EditStatus.Picked;
            _resources.UpdateJob(instance, new RemoteJob { Name = "B-" + _tag, RemoteSchedule = new List<Schedule> { once } });
            DateTime day = new DateTime(2040, 3, 10);

            // The one-time schedule is shared with B: A gets one of its own at the new time, B keeps the old.
            _resources.UpdateJobSchedule(instance, once.RemoteId.ToString(), new JobScheduleItem { JobName = "A-" + _tag, OldStarTime = day.AddHours(10), StartTime = day.AddHours(15) });
            Schedule moved = _resources.GetScheduleByJobId(id, instance).Single(s => s.Name == "Once");
            Assert.NotEqual(once.RemoteId, moved.RemoteId);
            // 15:00 on the server is 14:00 on the instance, so the start time is stored as 140000.
            Assert.Equal(new[] { 20400310, 140000 }, new[] { moved.ActiveStartDate, moved.ActiveStartTime });
            Assert.Equal(day.AddHours(15), moved.ActiveStartDateTime);
            Assert.Equal(90000, _resources.GetScheduleByJobId(other, instance).Single().ActiveStartTime);

            // A's 11 o'clock hourly run moves to 11:30: the hours are cut around that day, resuming ten
            // minutes before the next run, and the moved run is a one-time schedule of its own.
            _resources.UpdateJobSchedule(instance, _resources.GetScheduleByJobId(id, instance).Single(s => s.Name == "Hours").RemoteId.ToString(), new JobScheduleItem { JobName = "A-" + _tag, OldStarTime = day.AddHours(11), StartTime = day.AddHours(11.5) });
            IList<Schedule> split = _resources.GetScheduleByJobId(id, instance);
            // Four pieces: the days before, the day up to 09:59:45, the day from 10:50:00, and the
            // days after.
            Assert.Equal(new[] { "20400301 80000-20400309 180000", "20400310 80000-20400310 95945", "20400310 105000-20400310 180000", "20400311 80000-20400331 180000" },
                split.Where(s => s.Name == "Hours").Select(s => s.ActiveStartDate + " " + s.ActiveStartTime + "-" + s.ActiveEndDate + " " + s.ActiveEndTime));
            Schedule single = split.Single(s => s.Name == "NewRunOnceSchedule");
            // The moved run is stored as 103000 on the instance clock, while ActiveStartDateTime
            // holds the server time, 11:30.
            Assert.Equal(new object[] { 20400310, 103000, day.AddHours(11.5) }, new object[] { single.ActiveStartDate, single.ActiveStartTime, single.ActiveStartDateTime });

            // A's own schedules are not B's: moving B's run for A changes nothing.
            _resources.UpdateJobSchedule(instance, once.RemoteId.ToString(), new JobScheduleItem { JobName = "A-" + _tag, OldStarTime = day.AddHours(10), StartTime = day.AddHours(12) });
            Assert.Equal(90000, _resources.GetScheduleByJobId(other, instance).Single().ActiveStartTime);
            // A's schedule count stays at the value it had after the split.
            Assert.Equal(split.Count, _resources.GetScheduleByJobId(id, instance).Count);

            // A run sent back as the client got it, its unset modifiedTime null in the JSON, is read.
            JobScheduleItem echoed = JsonHelper.FromJSON<JobScheduleItem>(new JobScheduleItem { JobName = "A-" + _tag, OldStarTime = day.AddHours(10), StartTime = day.AddHours(12) }.ToJSON());
            _resources.UpdateJobSchedule(instance, once.RemoteId.ToString(), echoed);
            Assert.Equal(90000, _resources.GetScheduleByJobId(other, instance).Single().ActiveStartTime);
            // B's run moves to five past one, five past midnight on the instance's clock.
            _resources.UpdateJobSchedule(instance, once.RemoteId.ToString(), new JobScheduleItem { JobName = "B-" + _tag, OldStarTime = day.AddHours(10), StartTime = day.AddMinutes(65) });
            Schedule early = _resources.GetScheduleByJobId(other, instance).Single();
            Assert.Equal(new object[] { 500, day.AddMinutes(65) }, new object[] { early.ActiveStartTime, early.ActiveStartDateTime });
        }

        [Fact]
        public void Calendar_PlacesTheRunsInTheirTimeSlots()
        {
            string instance = AddInstance(AgentStatus.Running);
            // Two jobs give three runs on the day: A at 01:00 succeeded, B at 01:40 failed, B at
            // 07:00 succeeded.
            Job first = AddJob(instance, "A-" + _tag), second = AddJob(instance, "B-" + _tag);
            // No other run falls on this day or near it.
            DateTime day = new DateTime(2042, 9, 21);
            AddRun(first, day.AddHours(1), RunOutcome.Succeeded);
            AddRun(second, day.AddHours(1).AddMinutes(40), RunOutcome.Failed);
            AddRun(second, day.AddHours(7), RunOutcome.Succeeded);

            // A fixed day far from the other tests' days, so the unfiltered count sees only these
            // three runs.
            Assert.Equal(3, _resources.GetJobForTimeFrame(day, day.AddDays(1), null, null).TotalCount);
            // Sorted latest first, the runs are 07:00, 01:40 and 01:00. The expected page skips
            // the first and takes two, so the 01:40 failed run and the 01:00 succeeded run are
            // left; both show hour 1.
            Assert.Equal(new[] { "1 Failed", "1 Succeeded" }, _resources.GetFilteredJobForTimeFrame(day, day.AddDays(1), "1", "2", "-startTime", NameHolds(_tag)).Page.Select(i => i.StartTime.Value.Hour + " " + i.Status));
            // The ScheduleStatus filter value "Failed" keeps only B's 01:40 run.
            Assert.Equal(new[] { second.Name }, _resources.GetFilteredJobForTimeFrame(day, day.AddDays(1), null, null, null, new List<FilterProperty> { new FilterProperty("ScheduleStatus", FilterOperator.Equals) { Values = new List<FilterTuple> { new FilterTuple("0", "Failed") } } }).Page.Select(i => i.JobName));
            // Hour slots: two runs between 1 and 2 o'clock, one at 7; the week holds that one day.
            Assert.Equal(new[] { 2, 1 }, _resources.GetJobSchedulesForDay(day, null, null, 1).Select(slot => slot.TotalCount));
            // Filtering on A's name leaves just the 1 o'clock slot with A's single run.
            Assert.Equal(new[] { 1 }, _resources.GetFilteredJobSchedulesForDay(day, null, null, 1, NameHolds("A-" + _tag)).Select(slot => slot.TotalCount));
            Assert.Equal(new[] { 2 }, _resources.GetJobSchedulesForWeek(day.AddDays(-3), null, null, 1).Select(week => week.Count));
            // The summary of the day counts its runs of the jobs the filter lets through.
            JobScheduleSummary summary = _resources.GetFilteredJobScheduleSummary(day, day.AddDays(1), NameHolds("B-" + _tag)).Single();
            Assert.Equal(new[] { 1, 1 }, new[] { summary.Completed, summary.Failed });

            // Built for A, the calendar also holds the run A's schedule will make at five; one item per hour slot.
            _resources.UpdateJob(instance, new RemoteJob { Name = first.Name, RemoteSchedule = new List<Schedule> { new Schedule(NewSchedule("At five")) { ActiveStartDate = 20420901, ActiveStartTime = 50000 } } });
            // The window ends one second before the next midnight.
            _resources.BuildCalendarWithIds(day, day.AddDays(1).AddSeconds(-1), "job", new List<int> { first.Id });
            // The 01:40 failed run shares the 1 o'clock slot with A's 01:00 run, so with one item
            // per slot it does not appear. A's built 05:00 run shows as Scheduled.
            Assert.Equal(new[] { "1 Succeeded", "5 Scheduled", "7 Succeeded" }, _resources.GetFilteredJobSchedulesByRange(day, day.AddDays(1), 1, 1, NameHolds(_tag)).Select(i => i.StartTime.Value.Hour + " " + i.Status));
            // The four items in start order are 01:00 succeeded, 01:40 failed, 05:00 scheduled and
            // 07:00 succeeded. The expected page is the second and third.
            Assert.Equal(new[] { "1 Failed", "5 Scheduled" }, _resources.GetJobSchedulePaging(day, day.AddDays(1), 2, 1, NameHolds(_tag), false).Select(i => i.StartTime.Value.Hour + " " + i.Status));
            // The snapshot takes the first run of each job.
            Assert.Equal(new[] { "1 Succeeded", "1 Failed" }, _resources.GetJobSchedulePaging(day, day.AddDays(1), 5, 0, NameHolds(_tag), true).Select(i => i.StartTime.Value.Hour + " " + i.Status));
            // Four items without the snapshot, two with it, one per job.
            Assert.Equal(new[] { 4, 2 }, new[] { false, true }.SelectMany(snapshot => _resources.GetJobSchedulePagingCount(day, day.AddDays(1), NameHolds(_tag), snapshot)));
            // The snapshot row starts with the instance id and name, then the first start,
            // 01:00:00, and the last end, 07:00:10: the 07:00 run plus its ten-second duration.
            Assert.Equal(new[] { instance, "JOBHOST-" + _tag, "09/21/2042 01:00:00", "09/21/2042 07:00:10" }, _resources.GetInstanceSnapshotSchedule(day, day.AddDays(1), NameHolds(_tag)).Single().Take(4));

            // An instance's maintenance windows fill the month from the start.
            StubDataSource.Instance.Instances.Single(i => i.Id.ToString() == instance).MaintenanceMode = new MaintenanceMode { hasMaintenance = HasMaintenance.Yes, RemoteSchedule = NewSchedule("Maintenance") };
            // The maintenance schedule runs daily, so there is one window per day from the start
            // of the 30-day month.
            Assert.Equal(30, _resources.GetInstanceSchedulesByRange(day, day, 10, 1).Count(i => i.IntanceId.ToString() == instance));
            // Runs of the instance's jobs, of A's job chain, of a task and maintenance windows, or in the snapshot each of them once.
            var chain = new JobChain { Id = first.Id, RootJobID = first.Id, InstanceId = first.InstanceId };
            // A negative id, derived from A's id, keeps this test's task apart from other tasks.
            // The instance name ties the task to this instance.
            var task = new WindowsTask { id = -first.Id, name = "T-" + _tag, instanceName = "JOBHOST-" + _tag };
            // One task run at 03:00 on the day.
            var taskRun = new TaskHistory { TaskId = task.id, DateTime = day.AddHours(3) };
            StubDataSource.Instance.Jobchain.Add(chain);
            StubDataSource.Instance.Tasks.Add(task);
            StubDataSource.Instance.TaskHistories.Add(taskRun);
            try
            {
                // The filter is on the instance name. Without the snapshot, the four counts are
                // job runs, chain runs, task runs and maintenance windows (4, 2, 1, 2). With the
                // snapshot, each source counts at most once per job (2, 1, 1, 1).
                Assert.Equal(new[] { 4, 2, 1, 2, 2, 1, 1, 1 }, new[] { false, true }.SelectMany(snapshot => _resources.GetJobSchedulesCountsByRange(day, day.AddDays(1), NameHolds(_tag, "Instance"), snapshot)));
                // Jobs only ("0") or tasks only ("1"); the maintenance windows stay.
                Func<string, List<FilterProperty>> ofKind = kind => new List<FilterProperty>(NameHolds(_tag, "Instance")) { new FilterProperty("JobTask", FilterOperator.Equals) { Values = new List<FilterTuple> { new FilterTuple(kind, kind) } } };
                // Kind "0" zeroes the task count and kind "1" zeroes the job and chain counts. The
                // maintenance windows count 2 either way.
                Assert.Equal(new[] { 4, 2, 0, 2, 0, 0, 1, 2 }, new[] { "0", "1" }.SelectMany(kind => _resources.GetJobSchedulesCountsByRange(day, day.AddDays(1), ofKind(kind), false)));
            }
            finally
            {
                StubDataSource.Instance.Jobchain.Remove(chain);
                StubDataSource.Instance.Tasks.Remove(task);
                StubDataSource.Instance.TaskHistories.Remove(taskRun);
            }
            // The filter list offers two choices for run duration.
            Assert.Equal(2, _resources.GetJobScheduleFilters().Single(f => f.Property == "RunDuration").Values.Count);

            // The window must end after it starts.
            Assert.Throws<ArgumentException>(() => _resources.GetJobForTimeFrame(day, day, null, null));
        }

        public void Dispose()
        {
            // Only calls RemoveInstances when the test added an instance.
            if (_instances.Count > 0)
                _resources.RemoveInstances(_instances.Select(int.Parse).ToList());
            // Takes the same lock as AddRun, so removing rows cannot interleave with another test
            // adding rows to the shared list.
            lock (StubDataSource.Instance.JobHistories)
                _runs.ForEach(run => StubDataSource.Instance.JobHistories.Remove(run));
            // ToList copies the matching events first, so the shared list is not changed while it
            // is being enumerated.
            foreach (JobScheduleItem built in StubDataSource.Instance.JobScheduleEvents.Where(e => _instances.Contains(e.IntanceId.ToString())).ToList())
                StubDataSource.Instance.JobScheduleEvents.Remove(built);
        }

        /// <summary>An instance of the test's own, with its agent in the given state.</summary>
        private string AddInstance(AgentStatus agent)
        {
            // Adds the instance through the DAO stub directly rather than through the operations,
            // with empty credential objects. The tag in the name lets the Instance filters find
            // it.
            Instance added = new InstanceDAOStub().AddInstance(new Instance { Name = "JOBHOST-" + _tag, Managed = true, ScheduledSeconds = 3600, AgentStatus = agent, Credentials = new Credentials(), WmiCredentials = new WMICredentials() });
            // Recorded before returning, so Dispose removes the instance even if a later assertion
            // fails.
            _instances.Add(added.Id.ToString());
            return added.Id.ToString();
        }

        private Job AddJob(string instance, string name)
        {
            // The job has just a name and an owner. It is read back by name to get the Id and
            // InstanceId the server assigned.
            Assert.True(_resources.CreateJob(instance, new RemoteJob { Name = name, Owner = new Owner { Name = "sa" } }).Success);
            return _resources.GetJob(instance, name);
        }

        /// <summary>
        /// A recorded run of the job lasting ten seconds, with one step a second after the other.
        /// </summary>
        private JobHistory AddRun(Job job, DateTime start, RunOutcome outcome, params string[] steps)
        {
            IList<JobHistory> histories = StubDataSource.Instance.JobHistories;
            lock (histories)
            {
                // New ids continue after the highest id in the shared list. An empty list starts
                // them at 1.
                int id = histories.Select(h => h.Id).DefaultIfEmpty(0).Max();
                // One row per step name, in order: step i gets StepId i + 1 and starts i seconds
                // after the run.
                List<JobHistory> rows = steps.Select((step, i) => new JobHistory { Id = ++id, JobId = job.Id, InstanceId = job.InstanceId, Instance = job.Instance, Name = step, StepId = i + 1, RemoteStepId = i + 1, Run = start.AddSeconds(i), RunStatus = outcome }).ToList();
                // The job-level row is added last and lasts ten seconds. It is the row AddRun
                // returns.
                rows.Add(new JobHistory { Id = ++id, JobId = job.Id, InstanceId = job.InstanceId, Instance = job.Instance, Name = job.Name, Run = start, RunDuration = 10, RunStatus = outcome });
                rows.ForEach(histories.Add);
                // Tracked so that Dispose removes every row, the step rows included.
                _runs.AddRange(rows);
                return rows.Last();
            }
        }

        private static Schedule NewSchedule(string name)
        {
            // Freq type 4 with interval 1 means daily, every day. Status New makes UpdateJob
            // attach it as a new schedule.
            return new Schedule { Name = name, Enabled = true, FreqType = 4, FreqInterval = 1, Status = EditStatus.New };
        }

        private static JobAction Action(string key, string value)
        {
            // The action dictionary holds the single key and value the operation reads.
            return new JobAction { Action = new Dictionary<string, string> { { key, value } } };
        }

        private static List<FilterProperty> NameHolds(string text, string property = "Name")
        {
            // A Like filter on the property, Name by default, with the text as both parts of its
            // single value.
            return new List<FilterProperty> { new FilterProperty(property, FilterOperator.Like) { Values = new List<FilterTuple> { new FilterTuple(text, text) } } };
        }

        private static void AssertStatus(HttpStatusCode status, Action call)
        {
            // The call must throw ResourceException. Its StatusCode carries the HTTP status the
            // host would send.
            Assert.Equal(status, Assert.Throws<ResourceException>(call).StatusCode);
        }
    }
}
