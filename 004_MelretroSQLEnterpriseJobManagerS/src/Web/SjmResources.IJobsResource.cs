using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IJobsResource not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public Job GetJobById(string jobid,string instanceid) { throw new NotImplementedException(); }
        public PaginationWrapper<JobScheduleItem> GetJobForTimeFrame(DateTime startDate, DateTime endDate, string offset, string limit) { throw new NotImplementedException(); }
        public void BulkStartJobs(IList<Job> jobList) { throw new NotImplementedException(); }
        public void BulkStopJobs(IList<Job> jobList) { throw new NotImplementedException(); }
        public void BulkEnableJobs(IList<Job> jobList) { throw new NotImplementedException(); }
        public void BulkDisableJobs(IList<Job> jobList) { throw new NotImplementedException(); }
        public void BulkDeleteJobs(IList<Job> jobList) { throw new NotImplementedException(); }
        public IList<Job> BulkRefreshJobs(IList<Job> jobList) { throw new NotImplementedException(); }
        public PaginationWrapper<Job> GetJobs(string offset, string limit, string sortProperty) { throw new NotImplementedException(); }
        public PaginationWrapper<Job> GetFilteredJobs(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public IList<FilterProperty> GetJobFilters() { throw new NotImplementedException(); }
        public IList<FilterProperty> GetShortJobFilters() { throw new NotImplementedException(); }
        public IList<JobStep> GetStepsByJobId(string jobId) { throw new NotImplementedException(); }
        public PaginationWrapper<JobHistoyRecord> GetJobHistory(string offset, string limit, string sortProperty, DateTime startDate, DateTime endDate, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public IList<FilterProperty> GetJobHistoryProperties() { throw new NotImplementedException(); }
        public JobSummary GetJobSummary() { throw new NotImplementedException(); }
        public IList<JobStepRecord> GetJobHistoryStepsById(string jobHistoryId) { throw new NotImplementedException(); }
        public string CreateScript (RemoteJob remotejob) { throw new NotImplementedException(); }
        public IList<FilterProperty> GetJobScheduleFilters() { throw new NotImplementedException(); }
        public IList<JobScheduleSummary> GetJobScheduleSummary(DateTime start, DateTime end) { throw new NotImplementedException(); }
        public IList<JobScheduleSummary> GetFilteredJobScheduleSummary(DateTime start, DateTime end, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public IList<JobScheduleItem> GetJobSchedulesByRange(DateTime start, DateTime end, int limit, int slot) { throw new NotImplementedException(); }
        public IList<JobScheduleItem> GetFilteredJobSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public ICollection<PaginationWrapper<JobScheduleItem>> GetJobSchedulesForDay(DateTime date, string offset, string limit, int slot) { throw new NotImplementedException(); }
        public ICollection<ICollection<PaginationWrapper<JobScheduleItem>>> GetJobSchedulesForWeek(DateTime date, string offset, string limit, int slot) { throw new NotImplementedException(); }
        public ICollection<PaginationWrapper<JobScheduleItem>> GetFilteredJobSchedulesForDay(DateTime date, string offset, string limit, int slot, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public ICollection<ICollection<PaginationWrapper<JobScheduleItem>>> GetFilteredJobSchedulesForWeek(DateTime date, string offset, string limit, int slot, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public PaginationWrapper<JobScheduleItem> GetFilteredJobForTimeFrame(DateTime startDate, DateTime endDate, string offset, string limit, string sortProperty, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public ICollection<JobSchedule> GetJobSchedules() { throw new NotImplementedException(); }
        public IList<Schedule> GetScheduleByJobId(string jobId, string instanceId) { throw new NotImplementedException(); }
        public bool CheckJobBeforeDeleting(string jobId, string instanceId) { throw new NotImplementedException(); }
        public Job GetJob(string instanceId, string jobName) { throw new NotImplementedException(); }
        public List<Instance> GetInstanceOfJob(string jobid) { throw new NotImplementedException(); }
        public IList<JobScheduleItem> GetJobSchedulePaging(DateTime start, DateTime end, int limit, int offset, IList<FilterProperty> filterBy, bool isSnapshot) { throw new NotImplementedException(); }
        public IList<int> GetJobSchedulePagingCount(DateTime start, DateTime end, IList<FilterProperty> filterBy, bool isSnapshot) { throw new NotImplementedException(); }
        public IList<int> GetJobSchedulesCountsByRange(DateTime start, DateTime end, IList<FilterProperty> filterBy, bool isSnapshot) { throw new NotImplementedException(); }
        public IList<List<string>> GetInstanceSnapshotSchedule(DateTime start, DateTime end, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public void BuildCalendarWithIds(DateTime start, DateTime end, string type, IList<int> ids) { throw new NotImplementedException(); }
    }
}
