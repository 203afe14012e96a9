/*
 * Passes the job-performance filter list and data query straight to
 * ServiceFacade.Instance.JobPerformanceService.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IJobPerformanceResource (JobPerformanceService).
    /// </summary>
    public partial class SjmResources
    {
        public IList<FilterProperty> GetJobPerformanceFilters()
        {
            return ServiceFacade.Instance.JobPerformanceService.GetJobPerformanceFilters();
        }

        public PaginationWrapper<JobPerformance> GetJobPerformanceData(DateTime startDateTime, DateTime endDateTime, IList<FilterProperty> filterBy)
        {
            // Unlike the other paged lists in this class, no offset, limit or sort is passed; only
            // the window and the filters reach the service.
            return ServiceFacade.Instance.JobPerformanceService.GetJobPerformanceData(startDateTime, endDateTime, filterBy);
        }
    }
}
