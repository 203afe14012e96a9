using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IJobOverlapResource not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public PaginationWrapper<JobOverlap> GetFilteredOverlapJobs(DateTime startTime, DateTime endTime, string offset, string limit, string jobName, string sortProperty, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public IList<FilterProperty> GetOverlapJobFilters(string jobName, DateTime startTime, DateTime endTime) { throw new NotImplementedException(); }
    }
}
