/*
 * Declares performance reads over a time window with filters, returned in a PaginationWrapper
 * though no offset or limit is passed, and a property summary of FilterTuple values.
 */
using System;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface IJobPerformanceDAO
    {
        IList<FilterTuple> GetPropertySummary(string property);
        PaginationWrapper<JobPerformance> GetJobPerformanceData(DateTime startDateTime, DateTime endDateTime, IList<FilterProperty> filterBy);
    }
}
