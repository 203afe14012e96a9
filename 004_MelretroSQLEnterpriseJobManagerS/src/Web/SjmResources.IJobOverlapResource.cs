/*
 * Forwards the job-overlap queries to ServiceFacade.Instance.JobOverlapService, passing every
 * argument and result through unchanged.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IJobOverlapResource (JobOverlapService).
    /// </summary>
    public partial class SjmResources
    {
        public PaginationWrapper<JobOverlap> GetFilteredOverlapJobs(DateTime startTime, DateTime endTime, string offset, string limit, string jobName, string sortProperty, IList<FilterProperty> filterBy)
        {
            // The time window, paging strings, job name, sort and filters go to the service in
            // this same order, with nothing parsed or checked here.
            return ServiceFacade.Instance.JobOverlapService.GetFilteredOverlapJobs(startTime, endTime, offset, limit, jobName, sortProperty, filterBy);
        }

        public IList<FilterProperty> GetOverlapJobFilters(string jobName, DateTime startTime, DateTime endTime)
        {
            // Here jobName comes first, while the filtered query above takes it after the window
            // and the paging values.
            return ServiceFacade.Instance.JobOverlapService.GetOverlapJobFilters(jobName, startTime, endTime);
        }
    }
}
