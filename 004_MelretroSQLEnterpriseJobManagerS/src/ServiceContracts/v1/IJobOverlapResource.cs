/*
 * Declares the WCF REST contract for overlapping job runs in a time window. A POST returns one
 * page of overlaps narrowed by a JSON list of filter properties. A GET returns the filters that
 * apply for a job name and the same window.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using System.ComponentModel;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// Both operations take start and end as DateTime query values, which WCF converts from text
    /// before the call; a value it cannot parse fails the request.
    /// </summary>
    [ServiceContract]
    public interface IJobOverlapResource
    {
        /// <summary>
        /// startTime and endTime are converted from the query string. offset, limit, jobName and
        /// sort stay as strings, and filterBy is the JSON body.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "/joboverlap/events?start={startTime}&end={endTime}&offset={offset}&limit={limit}&jobName={jobName}&sort={sortProperty}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        [Description("Returns overlapped jobs. Pages of 100 job by default.")]
        PaginationWrapper<JobOverlap> GetFilteredOverlapJobs(DateTime startTime, DateTime endTime, string offset, string limit, string jobName, string sortProperty, IList<FilterProperty> filterBy);

        /// <summary>
        /// Exposes the filter endpoint for overlapping jobs.
        /// </summary>
        [WebGet(UriTemplate = "/joboverlap/filters?jobName={jobName}&start={startTime}&end={endTime}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        [Description("Returns the available filters, and posible values for overlap jobs.")]
        IList<FilterProperty> GetOverlapJobFilters(string jobName, DateTime startTime, DateTime endTime);
    }
}
