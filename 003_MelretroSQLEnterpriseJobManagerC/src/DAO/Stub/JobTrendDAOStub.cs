/*
 * Builds job trend figures from the shared StubDataSource job history. GetJobTrendData cuts a
 * window from the break type and groups its runs per job and instance. NewJobTrend turns each
 * group into a JobTrend, and the results are filtered through StubUtils with the private matchers.
 * Only the ten best by the trend type's score are kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	public class JobTrendDAOStub : IJobTrendDAO
	{
		public IList<FilterTuple> GetPropertySummary(string stringProperty)
		{
			if (string.IsNullOrEmpty(stringProperty))
			{
				throw new DAOException(Messages.FilterInvalidProperty);
			}

			var property = typeof(JobTrend).GetProperty(StringHelper.Instance.FirstCharToUpper(stringProperty));
			if (property == null)
			{
				throw new DAOException(Messages.FilterJobsInvalidProperty);
			}

			IEnumerable<FilterTuple> filter;

			if (property.PropertyType == typeof(Instance))
			{
				filter = StubDataSource.Instance.Instances.Select(i => new FilterTuple(i.Id.ToString(CultureInfo.InvariantCulture), i.Name));
			}
			else
			{
				filter = StubDataSource.Instance.JobTrend
					.Where(j => property.GetValue(j, null) != null)
					.GroupBy(j => property.GetValue(j, null))
					.Select(g => new FilterTuple(g.Key.ToString(), g.Key.ToString()));
			}

			return filter.ToList();
		}

		public IList<JobHistoyRecord> GetJobTrendDuration(Duration duration, DateTime startDateTime, int jobId, int instanceId, JobTrendType trendType)
		{
			// Runs of jobId at or after startDateTime, in source order, copied into a new list.
			IList<JobHistoyRecord> trends = new List<JobHistoyRecord>(StubDataSource.Instance.JobHistoryRecord.Where(jobTrends => jobTrends.Run >= startDateTime && jobTrends.JobId == jobId));
			return trends;
		}

		bool ListElementsAreEqualToJobTrendProperty(object value, IEnumerable<FilterTuple> list)
		{
			if (value is Instance)
			{
				var instanceProperty = value as Instance;
				return list.Any(valuePair => valuePair.Key.Equals(instanceProperty.Id.ToString(CultureInfo.InvariantCulture)));
			}

			if (value != null && value.GetType().IsEnum)
			{
				return list.Any(valuePair => valuePair.Key.Equals(((int)value).ToString(CultureInfo.InvariantCulture)));
			}

			if (value is bool)
			{
				return list.Any(valuePair => valuePair.Key.Equals(Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture)));
			}

			return value != null && list.Any(valuePair => valuePair.Key.Equals(value.ToString()));
		}

		/// <summary>
		/// Substring form of the matcher above, with an Instance matched on its name.
		/// </summary>
		bool ListElementsContainsJobTrendProperty(object value, IEnumerable<FilterTuple> list)
		{
			if (value is Instance)
			{
				var instanceProperty = value as Instance;
				return list.Any(valuePair => instanceProperty.Name.Contains(valuePair.Key));
			}

			if (value != null && value.GetType().IsEnum)
			{
				return list.Any(valuePair => ((int)value).ToString(CultureInfo.InvariantCulture).Contains(valuePair.Key));
			}

			if (value is bool)
			{
				return list.Any(valuePair => Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture).Contains(valuePair.Key));
			}

			return value != null && list.Any(valuePair => value.ToString().Contains(valuePair.Key));
		}

		/// <summary>
		/// As p_GetTopJobTrendData over the job history records: the runs of the break period (day:
		/// the day from startDateTime on; week, month, year: the period ending before it) are summed
		/// up per job and instance, filtered, and the top jobs by the trend type come first
		/// (TopFailure: failed runs, MostFrequent: runs, LongestRunning: longest run in seconds,
		/// HighestPercentage: last run over the average duration, in percent); a job scoring 0 is left
		/// out. Data points are per hour (day), day (week, month) or month (year).
		/// </summary>
		public PaginationWrapper<JobTrend> GetJobTrendData(int breakType, int trendType, DateTime startDateTime, IList<FilterProperty> filterBy)
		{
			// Break types 1, 2 and 3 reach back a week, a month or a year before startDateTime;
			// type 0 and any other value start at startDateTime.
			DateTime from = breakType == 1 ? startDateTime.AddDays(-7) : breakType == 2 ? startDateTime.AddMonths(-1) : breakType == 3 ? startDateTime.AddYears(-1) : startDateTime;
			// Only type 0 ends a day later. Any other window closes at startDateTime, so a type
			// outside 0 to 3 gets an empty window and no trends.
			DateTime to = breakType == 0 ? startDateTime.AddDays(1) : startDateTime;
			// Gives the end of a run's data point. A run at 10:25 belongs to the hour ending 11:00
			// (day), to the month ending on the next month's first (year), or else to the day
			// ending at the next midnight.
			Func<DateTime, DateTime> pointEnd = breakType == 0 ? d => d.Date.AddHours(d.Hour + 1) : breakType == 3 ? d => new DateTime(d.Year, d.Month, 1).AddMonths(1) : (Func<DateTime, DateTime>)(d => d.Date.AddDays(1));
			// Type 0 counts failed runs and type 2 takes the longest duration; any other type
			// counts runs. Max never sees an empty set, since each group holds a run.
			Func<IEnumerable<JobHistoyRecord>, int> count = runs => trendType == 0 ? runs.Count(r => r.RunStatus == RunOutcome.Failed) : trendType == 2 ? runs.Max(r => r.RunDuration) : runs.Count();

			// The window is half-open, [from, to). Each group is ordered by Run, so the last run
			// NewJobTrend picks is the latest.
			IList<JobTrend> trends = StubDataSource.Instance.JobHistoryRecord.Where(r => r.Run >= from && r.Run < to).ToList()
				.GroupBy(r => new { r.JobId, r.InstanceName }).Select(g => NewJobTrend(g.OrderBy(r => r.Run).ToList(), count, pointEnd)).ToList();
			if (filterBy != null)
			{
				var filterMethods = new Dictionary<string, Func<object, IEnumerable<FilterTuple>, bool>>
				{
					{"equals", ListElementsAreEqualToJobTrendProperty},
					{"like", ListElementsContainsJobTrendProperty}
				};
				// Filters act on the built JobTrend objects rather than on the runs.
				foreach (var filterProperty in filterBy)
				{
					// The "name" filter of GetJobTrendFilters is the job's name.
					if (filterProperty.Property.ToLower().Equals("name")) filterProperty.Property = "JobName";
					trends = StubUtils.Instance.FilterList(trends, filterProperty, filterMethods);
				}
			}
			Func<JobTrend, double> score = t => trendType == 3 ? t.HighestPercent : t.Count;
			// A score of zero or less drops out, so under type 3 a job whose last run was not
			// longer than its average is gone. Ties keep group order.
			trends = trends.Where(t => score(t) > 0).OrderByDescending(score).Take(TopJobs).ToList();
			// The total is the size of this top list, not the number of jobs before the cut.
			return new PaginationWrapper<JobTrend>(trends, trends.Count);
		}

		private const int TopJobs = 10;

		/// <summary>
		/// Expects runs non-empty and ordered by Run. Category and InstanceId are looked up by job
		/// and instance name, giving null and 0 when missing. Durations 60, 60 and 120 average 80,
		/// giving HighestPercent (120 - 80) * 100 / 80 = 50.
		/// </summary>
		private static JobTrend NewJobTrend(IList<JobHistoyRecord> runs, Func<IEnumerable<JobHistoyRecord>, int> count, Func<DateTime, DateTime> pointEnd)
		{
			JobHistoyRecord last = runs.Last();
			double average = runs.Average(r => r.RunDuration);
			JobTrend job = StubDataSource.Instance.JobTrend.FirstOrDefault(j => j.JobId == last.JobId && j.Instance == last.InstanceName);
			Instance instance = StubDataSource.Instance.Instances.FirstOrDefault(i => i.Name == last.InstanceName);
			// Points follow run order, oldest first. Day runs at 10:05, 10:40 and 11:15 give a
			// point ending 11:00 with two runs and one ending 12:00 with one.
			return new JobTrend
			{
				JobId = last.JobId, JobName = last.JobName, Instance = last.InstanceName, InstanceId = instance == null ? 0 : instance.Id,
				Category = job == null ? null : job.Category, LastRunDate = last.Run, RunDuration = last.RunDuration,
				MinDuration = runs.Min(r => r.RunDuration), MaxDuration = runs.Max(r => r.RunDuration), AvgDuration = average, TrendDuration = average,
				Count = count(runs), ExecutionCount = runs.Count, HighestPercent = average == 0 ? 0 : (last.RunDuration - average) * 100 / average,
				JobTrendDataPointList = runs.GroupBy(r => pointEnd(r.Run)).Select(p => new JobTrendDataPoint { EndPointDate = p.Key, Count = count(p), JobDurationForJob = p.Average(r => r.RunDuration) }).ToList()
			};
		}
	}
}
