using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IJobTrendResource not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public IList<FilterProperty> GetJobTrendFilters() { throw new NotImplementedException(); }
        public PaginationWrapper<JobTrend> GetJobTrendFailure(Duration duration, DateTime startDateTime, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public PaginationWrapper<JobTrend> GetJobTrendFrequentlyRun(Duration duration, DateTime startDateTime, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public PaginationWrapper<JobTrend> GetJobTrendLongestRunning(Duration duration, DateTime startDateTime, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public PaginationWrapper<JobTrend> GetJobTrendDurationIncreaseInPercent(Duration duration, DateTime startDateTime, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public IList<JobHistoyRecord> GetJobTrendDuration(Duration duration, DateTime startDateTime, int jobId, int instanceId, JobTrendType trendType) { throw new NotImplementedException(); }
    }
}
