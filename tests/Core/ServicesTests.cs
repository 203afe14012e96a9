/*
 * Exercises the job, filter and instance services through the service facade against the shared
 * in-memory data, and the sort helper on its own. Tests read StubDataSource's lists directly to
 * build expectations. Those that add runs or instances put them into the shared lists themselves
 * and remove them in a finally block, so the data is as before for the next test. Paging
 * arguments, ids and sort text are passed as strings, as a web caller would send them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Stub;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Core.Services;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Core
{
    /// <summary>
    /// The Core tests change the shared in-memory data (StubDataSource), so they run one at a time
    /// and apart from the other collections.
    /// </summary>
    [CollectionDefinition("CoreStub", DisableParallelization = true)]
    public class CoreStubCollection { }

    /// <summary>
    /// Paging, id checks, sorting, filter values, the schedule calendar and schedule upserts of the
    /// services, on the in-memory DAO layer.
    /// </summary>
    [Collection("CoreStub")]
    public class ServicesTests
    {
        [Fact]
        public void PagesTakeDefaultsSortAndRefuseBadText()
        {
            JobService jobs = ServiceFacade.Instance.JobService;
            IList<Job> all = StubDataSource.Instance.Jobs;

            // With null offset, size and sort, TotalCount counts every job while the page holds at
            // most 100 of them.
            PaginationWrapper<Job> first = jobs.GetJobs(null, null, null);
            Assert.Equal(all.Count, first.TotalCount);
            Assert.Equal(Math.Min(all.Count, 100), first.Page.Count);

            // The first argument is an item offset, not a page number: with ids sorted descending,
            // "2" and "3" skip two jobs and take the next three.
            PaginationWrapper<Job> page = jobs.GetJobs("2", "3", "-id");
            Assert.Equal(all.OrderByDescending(j => j.Id).Skip(2).Take(3).Select(j => j.Id), page.Page.Select(j => j.Id));

            // A negative offset and a size that is not a number both come back as
            // ServiceException.
            Assert.Throws<ServiceException>(() => jobs.GetJobs("-1", "3", null));
            Assert.Throws<ServiceException>(() => jobs.GetJobs("0", "ten", null));
        }

        [Fact]
        public void IdsMustBeNumbersAndNotNegative()
        {
            JobService jobs = ServiceFacade.Instance.JobService;
            Job job = StubDataSource.Instance.Jobs.First();

            // GetJobById returns the very object held in the shared list, found by job id together
            // with instance id.
            Assert.Same(job, jobs.GetJobById(job.Id.ToString(), job.InstanceId.ToString()));
            // Unlike the paging arguments, bad ids are not wrapped: a negative id gives
            // ArgumentException and text that is not a number gives FormatException.
            Assert.Throws<ArgumentException>(() => jobs.GetJobById("-1", "1"));
            Assert.Throws<FormatException>(() => jobs.GetJobById("one", "1"));
            Assert.Throws<ArgumentException>(() => jobs.GetScheduleByJobId("1", "-1"));
        }

        [Fact]
        public void SorterTakesTheDirectionFromTheSignAndReachesNestedProperties()
        {
            // A leading minus selects descending order and is stripped from the property name.
            Sorter desc = SortHelper.Instance.GetSingleSorter("-name");
            Assert.Equal("name", desc.Property);
            Assert.Equal(SortDirection.Desc, desc.Direction);
            Assert.Equal(SortDirection.Asc, SortHelper.Instance.GetSingleSorter("name").Direction);
            // GetSingleSorter takes a single sort field and refuses two.
            Assert.Throws<ArgumentException>(() => SortHelper.Instance.GetSingleSorter("name", "id"));

            Func<string, long, Job> job = (name, duration) => new Job { Name = name, JobRunDetails = new JobRunDetails { LastRunDuration = duration } };
            var jobs = new List<Job> { job("b", 30), job("c", 10), job("a", 20) };

            // The sorter's lowercase "name" still finds Job.Name, so the lookup matches despite
            // the differing case; descending gives c, b, a.
            Assert.Equal(new[] { "c", "b", "a" }, SortHelper.Instance.SortList(jobs, desc).Select(j => j.Name));
            // LastRunDuration is a property of Job.JobRunDetails, one level down.
            Assert.Equal(new[] { "c", "a", "b" }, SortHelper.Instance.SortList(jobs, new Sorter("lastRunDuration", SortDirection.Asc)).Select(j => j.Name));
            // A property no job has leaves the list as it is and hands back the same list object.
            Assert.Same(jobs, SortHelper.Instance.SortList(jobs, new Sorter("nothing", SortDirection.Asc)));
        }

        [Fact]
        public void FilterServiceOffersValuesByPropertyType()
        {
            FilterService service = ServiceFacade.Instance.FilterService;

            // An enum property gives one value per member, keyed by the member's numeric value and
            // shown by its name.
            IList<FilterTuple> status = service.GetFiltersOf(typeof(Job), "Status");
            Assert.Equal(Enum.GetValues(typeof(JobStatus)).Length, status.Count);
            Assert.Equal(((int)JobStatus.Idle).ToString(), status.Single(t => t.Display == "Idle").Key);
            // The boolean Enabled gives the keys "1" and then "0".
            Assert.Equal(new[] { "1", "0" }, service.GetFiltersOf(typeof(Job), "Enabled").Select(t => t.Key));
            Assert.Equal(new[] { "Job", "Task" }, service.GetFiltersOf(typeof(JobScheduleItem), "JobTask").Select(t => t.Display));

            IList<FilterTuple> actions = service.GetFiltersOf(typeof(WindowsTask), "actionTypeTask");
            Assert.NotEmpty(actions);
            // The action types are offered, but without ComHandler.
            Assert.DoesNotContain(actions, t => t.Display == "ComHandler");

            // Other types ask the DAO; like filters take free text and get no values.
            var filters = new List<FilterProperty> { new FilterProperty("Name", FilterOperator.Like), new FilterProperty("Category", FilterOperator.Equals) };
            // The delegate given here is what AddFiltersTo asks for values; it answers with the
            // property name as a single key, so Category gets one value keyed "Category", while
            // Name, a like filter, gets none.
            service.AddFiltersTo(typeof(Job), filters, property => new List<FilterTuple> { new FilterTuple(property, property) });
            Assert.Empty(filters[0].Values);
            Assert.Equal("Category", filters[1].Values.Single().Key);
        }

        [Fact]
        public void CalendarSplitsADayIntoSlotsAndAWeekIntoDaysWithRuns()
        {
            var day = new DateTime(2047, 5, 6);
            // Boundary runs: the second is one second before the 10:15 slot starts, the fourth is
            // the day's last second, and the sixth lies exactly seven days on, so a week count of
            // 2 shows the week ends before that instant.
            var runs = new[] { day.AddHours(10), day.AddHours(10).AddSeconds(899), day.AddHours(10).AddMinutes(15), day.AddSeconds(86399), day.AddDays(6).AddHours(12), day.AddDays(7) }
                .Select(run => new JobHistory { Name = "core calendar", Instance = "Instance 1", Run = run }).ToList();
            // Only these runs count, whatever other tests have recorded.
            var mine = new List<FilterProperty> { new FilterProperty("Name", FilterOperator.Equals) { Values = { new FilterTuple("core calendar", "core calendar") } } };
            IList<JobHistory> histories = StubDataSource.Instance.JobHistories;
            // The runs go into the shared history list itself, which is why the finally block must
            // take them out again.
            runs.ForEach(histories.Add);
            try
            {
                JobService jobs = ServiceFacade.Instance.JobService;

                // Four slots an hour: 10:00-10:14:59 holds two runs, then 10:15 and 23:45; empty slots are left out.
                Assert.Equal(new[] { 2, 1, 1 }, jobs.GetFilteredJobSchedulesForDay(day, null, null, 4, mine).Select(p => p.TotalCount));
                // Paging applies to each slot.
                Assert.Single(jobs.GetFilteredJobSchedulesForDay(day, "1", "5", 4, mine).First().Page);
                // The slot count is clamped to 1..6, so 0 gives hours.
                Assert.Equal(new[] { 3, 1 }, jobs.GetFilteredJobSchedulesForDay(day, null, null, 0, mine).Select(p => p.TotalCount));
                // A week is the seven days from the date, days without runs left out.
                Assert.Equal(2, jobs.GetFilteredJobSchedulesForWeek(day, null, null, 1, mine).Count);
                // A time frame whose start equals its end is refused.
                Assert.Throws<ArgumentException>(() => jobs.GetJobForTimeFrame(day, day, null, null, null));
            }
            finally
            {
                // Each added run is removed again, so the shared list is back as it was.
                runs.ForEach(h => histories.Remove(h));
            }
        }

        [Fact]
        public void SchedulesAreKeptOncePerRemoteIdAndSynchronizeDropsTheRest()
        {
            InstanceService instances = ServiceFacade.Instance.InstanceService;
            IList<Instance> stored = StubDataSource.Instance.Instances;
            // The id is one above the highest stored, so it matches no existing instance; the
            // instance starts with no schedules and one category whose id and remote id are 2.
            var instance = new Instance { Id = stored.Max(i => i.Id) + 1, Schedules = new List<Schedule>(), Categories = new List<Category> { new Category { Id = 2, RemoteId = 2 } } };
            stored.Add(instance);
            try
            {
                Schedule saved = instances.SaveSchedule(new Schedule { InstanceId = instance.Id, RemoteId = 9001, Name = "first" });
                // A second save with the same remote id 9001 updates the first record instead of
                // adding one, so both results share an id and the stored name is the later one.
                Schedule again = instances.SaveSchedule(new Schedule { InstanceId = instance.Id, RemoteId = 9001, Name = "renamed" });
                Schedule other = instances.SaveSchedule(new Schedule { InstanceId = instance.Id, RemoteId = 9002, Name = "other" });

                Assert.Equal(saved.Id, again.Id);
                Assert.Equal("renamed", instance.Schedules.Single(s => s.RemoteId == 9001).Name);
                // The expected count is read before the call runs: two schedules are stored, so 2
                // - 1 = 1 is removed and only 9002 is left.
                Assert.Equal(instance.Schedules.Count - 1, instances.SynchronizeSchedules(instance.Id, new List<Schedule> { other }));
                Assert.Equal(new[] { 9002 }, instance.Schedules.Select(s => s.RemoteId));
                // New ones take an id no other has.
                Assert.NotEqual(other.Id, instances.SaveSchedule(new Schedule { InstanceId = instance.Id, RemoteId = 9003 }).Id);
                // With a category of id 2 already there, the new category gets id 3.
                Assert.Equal(3, instances.SaveCategory(new Category { InstanceId = instance.Id, RemoteId = 3 }).Id);
                // A null schedule is refused with ServiceException.
                Assert.Throws<ServiceException>(() => instances.SaveSchedule(null));
            }
            finally
            {
                // The instance is taken out again so that other tests see the shared list as it
                // was.
                stored.Remove(instance);
            }
        }
    }
}
