using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	/// <summary>
	/// In-memory overlap data over the job history records of StubDataSource. RunDuration counts
	/// seconds, so a run lasts from Run to Run + RunDuration.
	/// </summary>
	internal class JobOverlapDAOStub : IJobOverlapDAO
	{
		// The overlap set of the last UpdateOverlapJob call, one target run and one overlapping run
		// per entry, as p_GetOverlappingJobs leaves it for p_GetOverlapJobInfo.
		private IList<JobOverlap> overlaps = new List<JobOverlap>();

		public PaginationWrapper<JobOverlap> GetOverlapJobsForTimeFrame(DateTime startTime, DateTime endTime, int? offset, int? limit, string jobName, Sorter sorter)
		{
			return GetOverlapJobsForTimeFrame(startTime, endTime, offset, limit, jobName, sorter, null);
		}

		/// <summary>
		/// Filters and sorter apply to the overlapping run. As in JobOverlapDAO, every entry of the
		/// page holds only its own target and overlapping run.
		/// </summary>
		public PaginationWrapper<JobOverlap> GetOverlapJobsForTimeFrame(DateTime startTime, DateTime endTime, int? offset, int? limit, string jobName, Sorter sorter, IList<FilterProperty> filterBy)
		{
			UpdateOverlapJob(jobName, startTime, endTime);
			Dictionary<JobOverlapViewer, JobOverlap> byRun = overlaps.ToDictionary(o => o.overlapJob[0]);
			IList<JobOverlapViewer> runs = byRun.Keys.ToList();
			if (filterBy != null)
			{
				foreach (FilterProperty filter in filterBy)
				{
					runs = StubUtils.Instance.FilterList(runs, filter);
				}
			}
			runs = SortHelper.Instance.SortList(runs, sorter);
			int totalCount = runs.Count;

			runs = runs.Skip(offset ?? 0).Take(limit ?? totalCount).ToList();
			return new PaginationWrapper<JobOverlap>(runs.Select(r => byRun[r]).ToList(), totalCount);
		}

		/// <summary>
		/// Distinct values of one JobHistoyRecord property among the overlapping runs of the last
		/// UpdateOverlapJob call.
		/// </summary>
		public IList<FilterTuple> GetPropertySummary(String property)
		{
			if (string.IsNullOrEmpty(property))
			{
				throw new DAOException(Messages.FilterInvalidProperty);
			}
			var info = typeof(JobHistoyRecord).GetProperty(StringHelper.Instance.FirstCharToUpper(property));
			if (info == null)
			{
				throw new DAOException(Messages.FilterJobsInvalidProperty);
			}
			return overlaps.Select(o => info.GetValue(o.overlapJob[0], null)).Where(v => v != null).Distinct().Select(v => new FilterTuple(v.ToString(), v.ToString())).ToList();
		}

		/// <summary>
		/// Pairs each run of jobName starting within [startTime, endTime] with every run of another
		/// job going on at the same time; conflictTime is the seconds they share.
		/// </summary>
		public void UpdateOverlapJob(string jobName, DateTime startTime, DateTime endTime)
		{
			IList<JobHistoyRecord> records = StubDataSource.Instance.JobHistoryRecord.ToList();
			overlaps = (from target in records
						where target.JobName == jobName && target.Run >= startTime && target.Run <= endTime
						from other in records
						where other.JobName != jobName && other.Run < target.Run.AddSeconds(target.RunDuration) && other.Run.AddSeconds(other.RunDuration) > target.Run
						select new JobOverlap
						{
							targetJob = new List<JobOverlapViewer> { Viewer(target) },
							overlapJob = new List<JobOverlapViewer> { Viewer(other) },
							conflictTime = (int)(new[] { target.Run.AddSeconds(target.RunDuration), other.Run.AddSeconds(other.RunDuration) }.Min() - new[] { target.Run, other.Run }.Max()).TotalSeconds
						}).ToList();
		}

		private static JobOverlapViewer Viewer(JobHistoyRecord run)
		{
			return new JobOverlapViewer { JobHistoryId = run.JobHistoryId, JobId = run.JobId, JobName = run.JobName, InstanceName = run.InstanceName, Run = run.Run, endTime = run.Run.AddSeconds(run.RunDuration), RunDuration = run.RunDuration, RunStatus = run.RunStatus };
		}
	}
}
