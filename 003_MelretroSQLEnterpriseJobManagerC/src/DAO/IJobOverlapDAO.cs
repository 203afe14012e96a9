/*
 * Declares reads of overlapping jobs within a time window, paged, sorted and narrowed by job name
 * and optional filters, plus a property summary and an update keyed by job name and a start and
 * end time.
 */
using System;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface IJobOverlapDAO
    {
        /// <summary>
        /// The two overloads differ only by the trailing filter list; offset and limit are nullable
        /// in both.
        /// </summary>
        PaginationWrapper<JobOverlap> GetOverlapJobsForTimeFrame(DateTime startTime, DateTime endTime,
                                                                int? offset, int? limit, string jobName, Sorter sorter);

        PaginationWrapper<JobOverlap> GetOverlapJobsForTimeFrame(DateTime startTime, DateTime endTime,
                                                                int? offset, int? limit, string jobName, Sorter sorter, IList<FilterProperty> filterBy);

        IList<FilterTuple> GetPropertySummary(string property);
        void UpdateOverlapJob(string jobName, DateTime startTime, DateTime endTime);
    }
}
