/*
 * Routes job, job-history and schedule requests to ServiceFacade.Instance.JobService. String ids
 * pass through ToId with a label and go on as strings. GetJobById and GetJob are the only members
 * here that turn a null job into a 404 ResourceException. Two members reach the same service
 * method, GetJobForTimeFrame: the unfiltered one fills a fifth argument with null, and the
 * filtered one uses a six-argument form. All other members forward their arguments and results
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IJobsResource on the jobs, their history and their schedules (JobService).
    /// </summary>
    public partial class SjmResources
    {
        public Job GetJobById(string jobid,string instanceid)
        {
            // Both ids are converted, the job id first and the instance id second, while the error
            // message keeps the caller's raw strings.
            Job job = ServiceFacade.Instance.JobService.GetJobById(ToId(jobid, "job id").ToString(), ToId(instanceid, "instance id").ToString());
            // A null job means nothing matched that pair, e.g. job "7" on instance "3" gives "The
            // job 7 of the instance 3 does not exist." with NotFound.
            if (job == null)
                throw new ResourceException(string.Format("The job {0} of the instance {1} does not exist.", jobid, instanceid), HttpStatusCode.NotFound);
            return job;
        }

        public PaginationWrapper<JobScheduleItem> GetJobForTimeFrame(DateTime startDate, DateTime endDate, string offset, string limit)
        {
            // The fifth argument is passed as null, where GetFilteredJobForTimeFrame below passes
            // a sort property and filters instead.
            return ServiceFacade.Instance.JobService.GetJobForTimeFrame(startDate, endDate, offset, limit, null);
        }

        public void BulkStartJobs(IList<Job> jobList)
        {
            // Each bulk job action hands the whole list to a single service call, unlike chain
            // starts, which make one call per chain.
            ServiceFacade.Instance.JobService.BulkStart(jobList);
        }

        public void BulkStopJobs(IList<Job> jobList)
        {
            ServiceFacade.Instance.JobService.BulkStop(jobList);
        }

        public void BulkEnableJobs(IList<Job> jobList)
        {
            ServiceFacade.Instance.JobService.BulkEnable(jobList);
        }

        public void BulkDisableJobs(IList<Job> jobList)
        {
            ServiceFacade.Instance.JobService.BulkDisable(jobList);
        }

        public void BulkDeleteJobs(IList<Job> jobList)
        {
            ServiceFacade.Instance.JobService.BulkDelete(jobList);
        }

        public IList<Job> BulkRefreshJobs(IList<Job> jobList)
        {
            return ServiceFacade.Instance.JobService.BulkRefresh(jobList);
        }

        public PaginationWrapper<Job> GetJobs(string offset, string limit, string sortProperty)
        {
            // The paging values arrive as strings and are passed on unparsed.
            return ServiceFacade.Instance.JobService.GetJobs(offset, limit, sortProperty);
        }

        public PaginationWrapper<Job> GetFilteredJobs(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.JobService.GetFilteredJobs(offset, limit, sortProperty, filterBy);
        }

        public IList<FilterProperty> GetJobFilters()
        {
            return ServiceFacade.Instance.JobService.GetJobFilters();
        }

        public IList<FilterProperty> GetShortJobFilters()
        {
            return ServiceFacade.Instance.JobService.GetShortJobFilters();
        }

        public IList<JobStep> GetStepsByJobId(string jobId)
        {
            // The service method is GetStepByJobId, in the singular, and it takes only the job id,
            // with no instance id unlike GetJobById.
            return ServiceFacade.Instance.JobService.GetStepByJobId(ToId(jobId, "job id").ToString());
        }

        public PaginationWrapper<JobHistoyRecord> GetJobHistory(string offset, string limit, string sortProperty, DateTime startDate, DateTime endDate, IList<FilterProperty> filterBy)
        {
            // This forwards to GetJobhistory with the arguments in the order they were received.
            return ServiceFacade.Instance.JobService.GetJobhistory(offset, limit, sortProperty, startDate, endDate, filterBy);
        }

        public IList<FilterProperty> GetJobHistoryProperties()
        {
            return ServiceFacade.Instance.JobService.GetJobHistoryFilterProperties();
        }

        public JobSummary GetJobSummary()
        {
            return ServiceFacade.Instance.JobService.GetJobSummary();
        }

        public IList<JobStepRecord> GetJobHistoryStepsById(string jobHistoryId)
        {
            // The history id is converted like the job ids, under its own label.
            return ServiceFacade.Instance.JobService.GetJobHistoryStepsById(ToId(jobHistoryId, "job history id").ToString());
        }

        public string CreateScript (RemoteJob remotejob)
        {
            // This forwards to the service's CreateStript and returns its string result.
            return ServiceFacade.Instance.JobService.CreateStript(remotejob);
        }

        public IList<FilterProperty> GetJobScheduleFilters()
        {
            return ServiceFacade.Instance.JobService.GetJobScheduleFilters();
        }

        public IList<JobScheduleSummary> GetJobScheduleSummary(DateTime start, DateTime end)
        {
            return ServiceFacade.Instance.JobService.GetJobScheduleSummary(start, end);
        }

        public IList<JobScheduleSummary> GetFilteredJobScheduleSummary(DateTime start, DateTime end, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.JobService.GetFilteredJobScheduleSummary(start, end, filterBy);
        }

        public IList<JobScheduleItem> GetJobSchedulesByRange(DateTime start, DateTime end, int limit, int slot)
        {
            // Unlike the day and week views, limit and slot here are already ints rather than
            // strings.
            return ServiceFacade.Instance.JobService.GetJobSchedulesByRange(start, end, limit, slot);
        }

        public IList<JobScheduleItem> GetFilteredJobSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.JobService.GetFilteredJobSchedulesByRange(start, end, limit, slot, filterBy);
        }

        public ICollection<PaginationWrapper<JobScheduleItem>> GetJobSchedulesForDay(DateTime date, string offset, string limit, int slot)
        {
            return ServiceFacade.Instance.JobService.GetJobSchedulesForDay(date, offset, limit, slot);
        }

        public ICollection<ICollection<PaginationWrapper<JobScheduleItem>>> GetJobSchedulesForWeek(DateTime date, string offset, string limit, int slot)
        {
            // The week result has one more level of nesting than the day view's collection of
            // paged items.
            return ServiceFacade.Instance.JobService.GetJobSchedulesForWeek(date, offset, limit, slot);
        }

        public ICollection<PaginationWrapper<JobScheduleItem>> GetFilteredJobSchedulesForDay(DateTime date, string offset, string limit, int slot, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.JobService.GetFilteredJobSchedulesForDay(date, offset, limit, slot, filterBy);
        }

        public ICollection<ICollection<PaginationWrapper<JobScheduleItem>>> GetFilteredJobSchedulesForWeek(DateTime date, string offset, string limit, int slot, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.JobService.GetFilteredJobSchedulesForWeek(date, offset, limit, slot, filterBy);
        }

        public PaginationWrapper<JobScheduleItem> GetFilteredJobForTimeFrame(DateTime startDate, DateTime endDate, string offset, string limit, string sortProperty, IList<FilterProperty> filterBy)
        {
            // This reaches the six-argument GetJobForTimeFrame, so the sort property and filters
            // are passed where the unfiltered form passes only null.
            return ServiceFacade.Instance.JobService.GetJobForTimeFrame(startDate, endDate, offset, limit, sortProperty, filterBy);
        }

        public ICollection<JobSchedule> GetJobSchedules()
        {
            return ServiceFacade.Instance.JobService.GetJobSchedules();
        }

        public IList<Schedule> GetScheduleByJobId(string jobId, string instanceId)
        {
            // Both ids are converted in the same order as GetJobById, job first and instance
            // second.
            return ServiceFacade.Instance.JobService.GetScheduleByJobId(ToId(jobId, "job id").ToString(), ToId(instanceId, "instance id").ToString());
        }

        public bool CheckJobBeforeDeleting(string jobId, string instanceId)
        {
            // The service's answer is returned without any 404, so the caller decides what a false
            // result means.
            return ServiceFacade.Instance.JobService.CheckJobBeforeDeleting(ToId(jobId, "job id").ToString(), ToId(instanceId, "instance id").ToString());
        }

        public Job GetJob(string instanceId, string jobName)
        {
            // Only the instance id is converted, and jobName goes on as raw text. The message
            // quotes it, e.g. instance "3" and name "Backup" give "The instance 3 has no job named
            // 'Backup'."
            Job job = ServiceFacade.Instance.JobService.GetJob(ToId(instanceId, "instance id").ToString(), jobName);
            if (job == null)
                throw new ResourceException(string.Format("The instance {0} has no job named '{1}'.", instanceId, jobName), HttpStatusCode.NotFound);
            return job;
        }

        public List<Instance> GetInstanceOfJob(string jobid)
        {
            // Takes a job id alone and returns the service's list of instances for it.
            return ServiceFacade.Instance.JobService.GetInstanceOfJob(ToId(jobid, "job id").ToString());
        }

        public IList<JobScheduleItem> GetJobSchedulePaging(DateTime start, DateTime end, int limit, int offset, IList<FilterProperty> filterBy, bool isSnapshot)
        {
            // Here limit and offset are ints and come in the order limit, then offset, the reverse
            // of the string-paged methods above.
            return ServiceFacade.Instance.JobService.GetJobSchedulePaging(start, end, limit, offset, filterBy, isSnapshot);
        }

        public IList<int> GetJobSchedulePagingCount(DateTime start, DateTime end, IList<FilterProperty> filterBy, bool isSnapshot)
        {
            // Takes the same window, filters and snapshot flag as GetJobSchedulePaging, but no
            // limit or offset, and returns the service's list of ints.
            return ServiceFacade.Instance.JobService.GetJobSchedulePagingCount(start, end, filterBy, isSnapshot);
        }

        public IList<int> GetJobSchedulesCountsByRange(DateTime start, DateTime end, IList<FilterProperty> filterBy, bool isSnapshot)
        {
            return ServiceFacade.Instance.JobService.GetJobSchedulesCountsByRange(start, end, filterBy, isSnapshot);
        }

        public IList<List<string>> GetInstanceSnapshotSchedule(DateTime start, DateTime end, IList<FilterProperty> filterBy)
        {
            // Returns the list of string lists exactly as the service builds it.
            return ServiceFacade.Instance.JobService.GetInstanceSnapshotSchedule(start, end, filterBy);
        }

        public void BuildCalendarWithIds(DateTime start, DateTime end, string type, IList<int> ids)
        {
            // Returns nothing, and hands the service the window, the type text and the list of ids
            // unchanged.
            ServiceFacade.Instance.JobService.BuildCalendarWithIds(start, end, type, ids);
        }
    }
}
