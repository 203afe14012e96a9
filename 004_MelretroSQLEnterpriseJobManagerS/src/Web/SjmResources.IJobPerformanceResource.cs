using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IJobPerformanceResource not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public IList<FilterProperty> GetJobPerformanceFilters() { throw new NotImplementedException(); }
        public PaginationWrapper<JobPerformance> GetJobPerformanceData(DateTime startDateTime, DateTime endDateTime, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
    }
}
