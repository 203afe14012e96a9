/*
 * Declares trend reads: history records for one job on one instance over a Duration from a start
 * time, and trend data selected by integer break and trend types with filters.
 */
using System;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface IJobTrendDAO
    {
        IList<FilterTuple> GetPropertySummary(string property);
        /// <summary>
        /// This call takes a JobTrendType enum, while GetJobTrendData takes its trend type as a
        /// plain int.
        /// </summary>
        IList<JobHistoyRecord> GetJobTrendDuration(Duration duration, DateTime startDateTime, int jobId, int instanceId, JobTrendType trendType);
        PaginationWrapper<JobTrend> GetJobTrendData(int breakType, int trendType, DateTime startDateTime, IList<FilterProperty> filterBy);
    }
}
