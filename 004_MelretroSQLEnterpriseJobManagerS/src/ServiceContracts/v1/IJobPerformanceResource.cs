/*
 * Declares the WCF REST contract for job performance. A GET lists the filter properties and their
 * values. A POST takes a start and end time in the query string plus a JSON list of filter
 * properties as its body, and returns paginated performance records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// WCF REST contract for job performance data; both members carry OperationContract.
    /// </summary>
    [ServiceContract]
    public interface IJobPerformanceResource
    {
        /// <summary>
        /// Takes no arguments and returns FilterProperty items, the same type the POST below
        /// accepts as its body.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/jobperformance/filters", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns the available filters, and posible values for trends.")]
        IList<FilterProperty> GetJobPerformanceFilters();

        /// <summary>
        /// Only the two dates come from the URI; filterBy is read from the JSON body. Unlike other
        /// paginated endpoints, the template has no offset or limit.
        /// </summary>
        [OperationContract]
        [Description("Returns the performance data for given filters and duration.")]
        [WebInvoke(Method = "POST", UriTemplate = "/jobperformance/performanceData?start={startDateTime}&end={endDateTime}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        PaginationWrapper<JobPerformance> GetJobPerformanceData(DateTime startDateTime, DateTime endDateTime, IList<FilterProperty> filterBy);
    }
}
