/*
 * Declares the WCF REST contract for job trend reports. A GET lists the usable filters. Four POST
 * reports rank jobs by failures, run frequency, run length and forecast duration increase over a
 * Duration window that begins at a start time. A last POST returns run history for one job
 * instance. The ranked reports share one shape: duration and start in the query string, a JSON
 * list of filter properties as the body, and a paginated JobTrend result.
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
    /// WCF REST contract for job trend reports.
    /// </summary>
    [ServiceContract]
    public interface IJobTrendResource
    {
        /// <summary>
        /// Returns items of the FilterProperty type that the ranked reports below take as their
        /// body.
        /// </summary>
        [OperationContract]
        [Description("Returns the available filters, and posible values for trends.")]
        [WebGet(UriTemplate = "/jobTrends/filters", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<FilterProperty> GetJobTrendFilters();

        /// <summary>
        /// duration binds from the query string, so its text must name a Duration value that WCF
        /// can convert. start must be a parseable date, or the request fails before reaching the
        /// implementation.
        /// </summary>
        [OperationContract]
        [Description("Returns the top 10 failed jobs in the given duration.")]
        [WebInvoke(Method = "POST", UriTemplate = "/jobTrends/trendfailure?duration={duration}&start={startDateTime}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        PaginationWrapper<JobTrend> GetJobTrendFailure(Duration duration, DateTime startDateTime, IList<FilterProperty> filterBy);

        /// <summary>
        /// Same inputs as the failure report; only the path segment and the ranking differ.
        /// </summary>
        [OperationContract]
        [Description("Returns the top 10 frequently running jobs in the given duration.")]
        [WebInvoke(Method = "POST", UriTemplate = "/jobTrends/trendfrequentlyrun?duration={duration}&start={startDateTime}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        PaginationWrapper<JobTrend> GetJobTrendFrequentlyRun(Duration duration, DateTime startDateTime, IList<FilterProperty> filterBy);

        /// <summary>
        /// Same inputs again; the path segment selects ranking by run length.
        /// </summary>
        [OperationContract]
        [Description("Returns the top 10 longest running jobs in the given duration.")]
        [WebInvoke(Method = "POST", UriTemplate = "/jobTrends/trendlongestrunning?duration={duration}&start={startDateTime}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        PaginationWrapper<JobTrend> GetJobTrendLongestRunning(Duration duration, DateTime startDateTime, IList<FilterProperty> filterBy);

        /// <summary>
        /// Same inputs again; the path segment selects ranking by forecast increase relative to the
        /// last run.
        /// </summary>
        [OperationContract]
        [Description("Returns the top 10 jobs where the forecasted duration increase is the highest percentage of the last run duration.")]
        [WebInvoke(Method = "POST", UriTemplate = "/jobTrends/durationincreaseinper?duration={duration}&start={startDateTime}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        PaginationWrapper<JobTrend> GetJobTrendDurationIncreaseInPercent(Duration duration, DateTime startDateTime, IList<FilterProperty> filterBy);

        /// <summary>
        /// Unlike the ranked reports, this POST reads every input from the query string: jobId and
        /// instanceId as integers and trendType as a JobTrendType name. It has no body parameter,
        /// and it returns a plain list of history records rather than a paginated wrapper.
        /// </summary>
        [OperationContract]
        [Description("Returns the top 100 jobs within specified duration.")]
        [WebInvoke(Method = "POST", UriTemplate = "/jobTrends/jobrunduration?duration={duration}&start={startDateTime}&jobId={jobId}&instanceId={instanceId}&trendType={trendType}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<JobHistoyRecord> GetJobTrendDuration(Duration duration, DateTime startDateTime, int jobId, int instanceId, JobTrendType trendType);
    }
}
