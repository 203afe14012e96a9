using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// Job resource contact definition
    /// </summary>
    [ServiceContract]
    public interface IJobsResource
    {
        /// <summary>
        /// Gets a job by id
        /// </summary>
        /// <returns>job</returns>
        [OperationContract]
        [Description("Get jobs by id")]
        [WebInvoke(Method = "GET", UriTemplate = "/jobs/{jobid}/{instanceid}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        Job GetJobById(string jobid,string instanceid);

        /// <summary>
        /// Gets all the jobs list in time frame
        /// </summary>
        /// <returns>job list object</returns>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/jobs/schedule?start={startDate}&end={endDate}&offset={offset}&limit={limit}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Get all jobs in time frame\u200B")]
        PaginationWrapper<JobScheduleItem> GetJobForTimeFrame(DateTime startDate, DateTime endDate, string offset, string limit);

        /// <summary>
        /// Bulk start jobs
        /// </summary>
        /// <returns></returns>
        [WebInvoke(Method = "PUT", UriTemplate = "/jobs/bulkStart",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void BulkStartJobs(IList<Job> jobList);

        /// <summary>
        /// Bulk Stop jobs
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/jobs/bulkStop",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void BulkStopJobs(IList<Job> jobList);

        /// <summary>
        /// Bulk Enable jobs
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "/jobs/bulkEnable",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void BulkEnableJobs(IList<Job> jobList);

        /// <summary>
        /// Bulk Disable jobs
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/jobs/bulkDisable",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void BulkDisableJobs(IList<Job> jobList);

        /// <summary>
        /// Bulk delete jobs
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/jobs/bulkDelete",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void BulkDeleteJobs(IList<Job> jobList);

        /// <summary>
        /// Bulk Refresh jobs
        /// </summary>
        /// <returns></returns>
        [WebInvoke(Method = "PUT", UriTemplate = "/jobs/bulkRefresh",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        IList<Job> BulkRefreshJobs(IList<Job> jobList);

        /// <summary>
        /// Gets jobs list
        /// </summary>
        /// <param name="offset">starting point</param>
        /// <param name="limit">number of jobs to get</param>
        /// <param name="sortProperty">property to sort by</param>
        /// <returns>jobs list</returns>
        [OperationContract]
        [WebGet(UriTemplate = "/jobs/?offset={offset}&limit={limit}&sort={sortProperty}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns managed jobs. Pages of 100 jobs by default.")]
        PaginationWrapper<Job> GetJobs(string offset, string limit, string sortProperty);

        /// <summary>
        /// Get jobs  filtered
        /// </summary>
        /// <param name="offset">starting point</param>
        /// <param name="limit">number of jobs to get</param>
        /// <param name="sortProperty">property to sort by</param>
        /// <returns>jobs list</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/jobs/?offset={offset}&limit={limit}&sort={sortProperty}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns managed jobs. Pages of 100 jobs by default. Can be filtered.")]
        PaginationWrapper<Job> GetFilteredJobs(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy);

        /// <summary>
        /// Gets Job's filtering options
        /// </summary>
        /// <returns>filters list</returns>
        [OperationContract]
        [WebGet(UriTemplate = "/jobs/filters",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns the available filters, and posible values for jobs.")]
        IList<FilterProperty> GetJobFilters();

        /// <summary>
        /// Gets job name and instance name filtering options
        /// </summary>
        /// <returns>filter properties list</returns>
        [OperationContract]
        [WebGet(UriTemplate = "/jobs/shortfilters",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns name and instance name filters, and possible values for jobs.")]
        IList<FilterProperty> GetShortJobFilters();

        /// <summary>
        /// Gets Steps by job id
        /// </summary>
        ///<param name="jobId">Job Id to get steps</param>
        /// <returns>list of job steps</returns>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/jobs/{jobId}/step",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        IList<JobStep> GetStepsByJobId(string jobId);

        /// <summary>
        /// Gets access to the job history
        /// </summary>
        /// <returns>history records list</returns>
        [WebInvoke(Method = "POST", UriTemplate = "/jobs/history?offset={offset}&limit={limit}&startDate={startDate}&endDate={endDate}&sort={sortProperty}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        PaginationWrapper<JobHistoyRecord> GetJobHistory(string offset, string limit, string sortProperty, DateTime startDate, DateTime endDate, IList<FilterProperty> filterBy);

        /// <summary>
        /// Gets Job's history filtering options
        /// </summary>
        /// <returns>filters list</returns>
        [WebInvoke(Method = "GET", UriTemplate = "/jobs/history/filters",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        IList<FilterProperty> GetJobHistoryProperties();



        /// <summary>
        /// Job summary of jobs 
        /// </summary>
        /// <returns>Job summary of jobs</returns>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/jobs/summary",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        JobSummary GetJobSummary();

        /// <summary>
        /// Returns the step records of one job history run, identified by jobHistoryId. The first
        /// segment under /jobs is a history record id, not a job id, even though it sits where
        /// /jobs/{jobId}/step takes a job id. Only the last literal segment ("historySteps" or
        /// "step") tells the two routes apart, so renaming either literal, or making it a variable,
        /// makes both templates match the same URLs. A UriTemplate path variable can only bind to a
        /// string parameter, so the id stays a string here and is converted by whatever implements
        /// this contract.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "/jobs/{jobHistoryId}/historySteps",
          RequestFormat = WebMessageFormat.Json,
          ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        IList<JobStepRecord> GetJobHistoryStepsById(string jobHistoryId);

        /// <summary>
        /// Create script
        /// </summary>
        /// <returns>Script value</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/script",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        string CreateScript (RemoteJob remotejob);

        /// <summary>
        /// Gets Job's Schedule filtering options
        /// </summary>
        /// <returns>filters list</returns>
        [OperationContract]
        [WebGet(UriTemplate = "/jobs/schedule/filters",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        IList<FilterProperty> GetJobScheduleFilters();

        /// <summary>
        /// Gets all jobs summary in a given date range
        /// </summary>
        /// <returns></returns>
        [WebGet(UriTemplate = "/jobs/schedule/summary?start={start}&end={end}",
        RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        IList<JobScheduleSummary> GetJobScheduleSummary(DateTime start, DateTime end);

        /// <summary>
        /// Gets the filtered job schedule summary, using filters
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/jobs/schedule/summary?start={start}&end={end}",
        RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Gets the filtered job schedule summary, using filters")]
        IList<JobScheduleSummary> GetFilteredJobScheduleSummary(DateTime start, DateTime end, IList<FilterProperty> filterBy);

        /// <summary>
        /// Get all jobs schedule for the given start and end dates
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="limit">total records </param>
        /// <param name="slot">Time frame slot</param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "/jobs/schedule/events?start={start}&end={end}&limit={limit}&slot={slot}",
        RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get all jobs schedule for the given start and end dates\u200B")]
        IList<JobScheduleItem> GetJobSchedulesByRange(DateTime start, DateTime end, int limit, int slot);

        /// <summary>
        /// Get all filtered jobs schedule for the given start and end dates
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="filterBy"></param>
        ///  <param name="limit">total records </param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/jobs/schedule/events?start={start}&end={end}&limit={limit}&slot={slot}",
        RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get all filtered jobs schedule for the given start and end dates\u200B")]
        IList<JobScheduleItem> GetFilteredJobSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy);

        /// <summary>
        /// Get all jobs schedule for the given target date
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "/jobs/schedule/daySchedule?targetDate={date}&offset={offset}&limit={limit}&slot={slot}",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get all jobs schedule for the given target date\u200B")]
        ICollection<PaginationWrapper<JobScheduleItem>> GetJobSchedulesForDay(DateTime date, string offset, string limit, int slot);


        /// <summary>
        /// Get all jobs schedule for a week given a start date
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "/jobs/schedule/weekSchedule?startDate={date}&offset={offset}&limit={limit}&slot={slot}",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get all jobs schedule for a week given a start date\u200B")]
        ICollection<ICollection<PaginationWrapper<JobScheduleItem>>> GetJobSchedulesForWeek(DateTime date, string offset, string limit, int slot);

        /// <summary>
        /// Get jobs schedule for the given target date, using filters.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="filterBy"></param>
        ///  <param name="limit">total records </param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/jobs/schedule/daySchedule?targetDate={date}&offset={offset}&limit={limit}&slot={slot}",
        RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get jobs schedule for the given target date, using filters.\u200B")]
        ICollection<PaginationWrapper<JobScheduleItem>> GetFilteredJobSchedulesForDay(DateTime date, string offset, string limit, int slot, IList<FilterProperty> filterBy);


        /// <summary>
        /// Get all jobs schedule for a week given a start date, using filters.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/jobs/schedule/weekSchedule?startDate={date}&offset={offset}&limit={limit}&slot={slot}",
        RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get all jobs schedule for a week given a start date, using filters.\u200B")]
        ICollection<ICollection<PaginationWrapper<JobScheduleItem>>> GetFilteredJobSchedulesForWeek(DateTime date, string offset, string limit, int slot, IList<FilterProperty> filterBy);

        /// <summary>
        /// Get all jobs in time frame, using filters.
        /// </summary>
        /// <returns>job list object</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/jobs/schedule?start={startDate}&end={endDate}&offset={offset}&limit={limit}&sort={sortProperty}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Get all jobs in time frame, using filters.\u200B")]
        PaginationWrapper<JobScheduleItem> GetFilteredJobForTimeFrame(DateTime startDate, DateTime endDate, string offset, string limit, string sortProperty, IList<FilterProperty> filterBy);

        /// <summary>
        /// Gets the relations between jobs and schedules
        /// </summary>
        /// <returns>job schedule objects</returns>
        [OperationContract]
        [WebGet(UriTemplate = "/schedules",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Gets the relations between jobs and schedules")]
        ICollection<JobSchedule> GetJobSchedules();

        /// <summary>
        /// Get schedule list by JobId
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="instanceId"></param>
        /// <returns>schedule list</returns>
        [WebInvoke(Method = "GET", UriTemplate = "/jobs/{jobId}/instances/{instanceId}/schedules",
        RequestFormat = WebMessageFormat.Json,
        ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        IList<Schedule> GetScheduleByJobId(string jobId, string instanceId);

        /// <summary>
        /// Checks if job to be deleted is part of job chain
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/jobs/checkjobinchain/{jobId}/{instanceId}",
        RequestFormat = WebMessageFormat.Json,
        ResponseFormat = WebMessageFormat.Json)]
        [Description("Checks if the job to be deleted is part of job chain")]
        bool CheckJobBeforeDeleting(string jobId, string instanceId);

        /// <summary>
        /// Get job from id and name
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "/jobs/instance/{instanceId}/job",
        RequestFormat = WebMessageFormat.Json,
        ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        Job GetJob(string instanceId, string jobName);

        /// <summary>
        /// Get notificated operators
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/jobs/alert/operators",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Get intersected operator names\u200B")]
        List<string> GetAlertNotificationOperators(IList<Job> jobList);

        /// <summary>
        /// GetInstance of Job
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/jobs/checkinstance/{jobid}",
           RequestFormat = WebMessageFormat.Json,
           ResponseFormat = WebMessageFormat.Json)]
        [Description("Check if the job is a single instance or multi-instance job")]
        List<Instance> GetInstanceOfJob(string jobid);

        /// <summary>
        /// GetJobSchedulePaging with Cache
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/jobs/schedule/getjobschedulepaging/events?start={start}&end={end}&limit={limit}&offset={offset}&isSnapshot={isSnapshot}",
       RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get Job Schedule Paging for the given start and end dates\u200B")]
        IList<JobScheduleItem> GetJobSchedulePaging(DateTime start, DateTime end, int limit, int offset, IList<FilterProperty> filterBy, bool isSnapshot);

        /// <summary>
        /// GetJobSchedulePagingCount with Cache
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/jobs/schedule/getjobschedulepagingcount/events?start={start}&end={end}&isSnapshot={isSnapshot}",
      RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get Job Schedule Paging Total Count for the given start and end dates\u200B")]
        IList<int> GetJobSchedulePagingCount(DateTime start, DateTime end, IList<FilterProperty> filterBy, bool isSnapshot);

        /// <summary>
        /// Get Job Schedule count by range with Cache
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "/jobs/schedule/getjobschedulescountsbyrange/events?start={start}&end={end}&isSnapshot={isSnapshot}",
      RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get Job Schedule count by range for the given start and end dates\u200B")]
        [OperationContract]
        IList<int> GetJobSchedulesCountsByRange(DateTime start, DateTime end, IList<FilterProperty> filterBy, bool isSnapshot);

        /// <summary>
        /// Get instance snapshot schedule for the given start and end dates
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="filterBy"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/jobs/schedule/getinstancesnapshotschedule/events?start={start}&end={end}",
      RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get instance snapshot schedule\u200B for the given start and end dates")]
        IList<List<string>> GetInstanceSnapshotSchedule(DateTime start, DateTime end, IList<FilterProperty> filterBy);

        /// <summary>
        /// Build calendar with Ids
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/jobs/schedule/buildcalendarwithids/events?start={start}&end={end}&type={type}",
     RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Build calendar with Ids")]
        void BuildCalendarWithIds(DateTime start, DateTime end, string type, IList<int> ids);
    }
}
