/*
 * Serves job-trend queries from ServiceFacade.Instance.JobTrendService. The four list methods
 * differ only in the JobTrendType they pass, and each casts both enums to int for one shared
 * GetJobTrendData call. GetJobTrendDuration instead hands the enums over uncast, together with one
 * job id and one instance id, and gets back history records rather than a paged trend list.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IJobTrendResource (JobTrendService): the duration is the break type and
    /// each trend list its own trend type.
    /// </summary>
    public partial class SjmResources
    {
        public IList<FilterProperty> GetJobTrendFilters()
        {
            return ServiceFacade.Instance.JobTrendService.GetJobTrendFilters();
        }

        public PaginationWrapper<JobTrend> GetJobTrendFailure(Duration duration, DateTime startDateTime, IList<FilterProperty> filterBy)
        {
            // Both enums travel as their underlying int values, so renumbering a member of
            // Duration or JobTrendType changes what the service receives.
            return ServiceFacade.Instance.JobTrendService.GetJobTrendData((int)duration, (int)JobTrendType.TopFailure, startDateTime, filterBy);
        }

        public PaginationWrapper<JobTrend> GetJobTrendFrequentlyRun(Duration duration, DateTime startDateTime, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.JobTrendService.GetJobTrendData((int)duration, (int)JobTrendType.MostFrequent, startDateTime, filterBy);
        }

        public PaginationWrapper<JobTrend> GetJobTrendLongestRunning(Duration duration, DateTime startDateTime, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.JobTrendService.GetJobTrendData((int)duration, (int)JobTrendType.LongestRunning, startDateTime, filterBy);
        }

        public PaginationWrapper<JobTrend> GetJobTrendDurationIncreaseInPercent(Duration duration, DateTime startDateTime, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.JobTrendService.GetJobTrendData((int)duration, (int)JobTrendType.HighestPercentage, startDateTime, filterBy);
        }

        public IList<JobHistoyRecord> GetJobTrendDuration(Duration duration, DateTime startDateTime, int jobId, int instanceId, JobTrendType trendType)
        {
            // jobId and instanceId arrive as ints, so they skip the ToId conversion that the
            // string ids elsewhere in this class go through.
            return ServiceFacade.Instance.JobTrendService.GetJobTrendDuration(duration, startDateTime, jobId, instanceId, trendType);
        }
    }
}
