using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	/// <summary>
	/// Stub for overlap data access. Every member throws NotImplementedException, so any caller
	/// that reaches it fails at once rather than getting empty results.
	/// </summary>
	internal class JobOverlapDAOStub : IJobOverlapDAO
	{
		public PaginationWrapper<JobOverlap> GetOverlapJobsForTimeFrame(DateTime startTime, DateTime endTime, int? offset, int? limit, string jobName, Sorter sorter)
		{
			throw new NotImplementedException();
		}

		public PaginationWrapper<JobOverlap> GetOverlapJobsForTimeFrame(DateTime startTime, DateTime endTime, int? offset, int? limit, string jobName, Sorter sorter, IList<FilterProperty> filterBy)
		{
			throw new NotImplementedException();
		}

		public IList<FilterTuple> GetPropertySummary(String property)
		{
			throw new NotImplementedException();
		}

		public void UpdateOverlapJob(string jobName, DateTime startTime, DateTime endTime)
		{
			throw new NotImplementedException();
		}
	}
}
