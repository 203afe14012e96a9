/*
 * Declares the data-access contract for jobs and what hangs on them: steps, schedules, history,
 * categories, owners, operators and performance objects. Some calls take an InstanceConnection,
 * while others are keyed only by job id, instance id or names. Paged reads return a
 * PaginationWrapper built from offset, limit, a Sorter and, in most overloads, a FilterProperty
 * list. Bulk calls take jobs grouped under an integer key, except BulkRefresh, which takes plain
 * ids.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface IJobDAO
    {
        IList<Job> GetJobsByName(string jobName);
        /// <summary>
        /// GetJobById and GetJobByIdFull take the same job id and instance id pair, and both return
        /// a Job.
        /// </summary>
        Job GetJobById(int jobId, int instanceId);
        Job GetJobByIdFull(int jobId, int instanceId);
        /// <summary>
        /// Here offset and limit are nullable, unlike in GetPagedJobs, so a caller may pass null
        /// for either.
        /// </summary>
        PaginationWrapper<JobScheduleItem> GetJobScheduleForTimeFrame(DateTime startDateTime, DateTime endDateTime,
            int? offset, int? limit, Sorter sorter,
            IList<FilterProperty> filterBy);

        /// <summary>
        /// StartStopJob and EnableDisableJob pick their action through the JobAction argument
        /// rather than through separate methods.
        /// </summary>
        void StartStopJob(InstanceConnection instanceConnection, int jobId, JobAction jobaction);
        void DeleteJob(InstanceConnection instanceConnection, int jobId);
        void DeleteJobByName(InstanceConnection instanceConnection, string jobName);
        Job RefreshData(int jobId, int instanceId);
        void EnableDisableJob(InstanceConnection instanceConnection, int jobId, JobAction jobAction);
        /// <summary>
        /// Each of these bulk calls takes jobs grouped in lists under an integer key and returns
        /// nothing.
        /// </summary>
        void BulkStart(IDictionary<int, IList<Job>> jobDictionary);
        void BulkStop(IDictionary<int, IList<Job>> jobDictionary);
        void BulkEnable(IDictionary<int, IList<Job>> jobDictionary);
        void BulkDisable(IDictionary<int, IList<Job>> jobDictionary);
        void BulkDelete(IDictionary<int, IList<Job>> jobDictionary);
        IList<Job> BulkRefresh(IList<int> jobIdList);
        PaginationWrapper<Job> GetPagedJobs(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy);
        PaginationWrapper<Job> GetPagedJobs(int offset, int limit, Sorter sorter);
        IList<FilterTuple> GetPropertySummary(string property);
        IList<FilterTuple> GetHistoryPropertySummary(string stringProperty);
        /// <summary>
        /// Both GetHistoryJobPage overloads bound history by startDate and endDate and differ only
        /// in the extra filter list.
        /// </summary>
        PaginationWrapper<JobHistoyRecord> GetHistoryJobPage(int offset, int limit, Sorter sorter, DateTime startDate, DateTime endDate);
        PaginationWrapper<JobHistoyRecord> GetHistoryJobPage(int offset, int limit, Sorter sorter, DateTime startDate, DateTime endDate, IList<FilterProperty> filterBy);
        IList<JobStep> GetStepById(int jobId);
        void StartJobByStep(InstanceConnection instanceConnection, int jobId, string stepName);
        /// <summary>
        /// AddJob returns a Job and takes a flag for multi-instance jobs; a second UpdateJob
        /// overload takes an InstanceConnection and a RemoteJob instead of a Job.
        /// </summary>
        Job AddJob(Job job, bool isMultiInstanceJob);
        Job UpdateJob(Job job);
        bool JobExist(int jobId, int instanceId);
        JobStep AddJobStep(JobStep jobStep);
        JobStep UpdateJobStep(JobStep jobStep);
        JobSchedule AddJobSchedule(JobSchedule jobSchedule, int instance_id);
        /// <summary>
        /// One AddJobHistory overload takes a single record plus an IUnitOfWork and returns the
        /// record. The other takes a collection and returns nothing, so only the first lets the
        /// caller supply the unit of work.
        /// </summary>
        JobHistory AddJobHistory(JobHistory jobHistory, IUnitOfWork unitOfWork);
        void AddJobHistory(ICollection<JobHistory> jobHistory);
        /// <summary>
        /// GetJobIdByRemoteId maps an instance id plus a string remote id to an int job id;
        /// GetJobStepIdByRemoteId does the same for a step under a job, with an int remote id.
        /// </summary>
        int GetJobIdByRemoteId(int instanceId, string jobRemoteId);
        int GetJobStepIdByRemoteId(int jobId, int jobStepRemoteId);
        JobSchedule GetJobScheduleByJobAndSchedule(int jobId, int scheduleId, int instance_id);
        /// <summary>
        /// DeleteJobsOfInstanceThatAreNotIn, DeleteJobStepsThatAreNotIn and
        /// DeleteJobSchedulesThatAreNotIn each take the items to keep next to an owning id and
        /// return an int.
        /// </summary>
        int DeleteJobsOfInstanceThatAreNotIn(int instanceId, ICollection<Job> jobs);
        JobSummary GetJobSummary();
        IList<JobStepRecord> GetJobHistoryStepsById(int jobHistoryId);
        int DeleteJobStepsThatAreNotIn(int jobId, IList<JobStep> steps);
        int DeleteJobSchedulesThatAreNotIn(int jobId, int instance_id, IList<JobSchedule> schedules);
        /// <summary>
        /// CreateScript turns a RemoteJob into a string, while CreateJob takes the RemoteJob with
        /// an InstanceConnection and two flags.
        /// </summary>
        string CreateScript(RemoteJob remoteJob);
        IList<string> GetJobCategories(InstanceConnection instanceConnection, string serverType);
        /// <summary>
        /// GetIntersectedCategories and GetIntersectedSysOperators take a list of connections,
        /// where their single-connection counterparts take one.
        /// </summary>
        IList<string> GetIntersectedCategories(List<InstanceConnection> instanceConnections, string serverType);
        IList<Owner> GetJobOwner(InstanceConnection instanceConnection);
        void CreateJob(InstanceConnection instanceConnection, RemoteJob remoteJob, bool isMultiInstanceJob, bool createFromEditMulti);
        IList<JobScheduleSummary> GetJobScheduleSummary(DateTime start, DateTime end, IList<FilterProperty> filterBy);
        /// <summary>
        /// GetJobSchedulesByRange and GetInstanceSchedulesByRange share one signature: a time
        /// range, a limit, a slot number and filters.
        /// </summary>
        IList<JobScheduleItem> GetJobSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy);
        IList<KeyValuePair<string, string>> GetStepTypes(InstanceConnection instanceConnection);
        IList<string> GetListRunAsUser(InstanceConnection instanceConnection, string stepType);
        IList<FilterTuple> GetSchedulePropertySummary(string property);
        IList<PerformanceName> GetPerformanceObjects(InstanceConnection instanceConnection);
        PerformanceObject GetPerformanceObject(InstanceConnection instanceConnection, string objectName);
        RemoteJob GetRemoteJob(InstanceConnection instanceConnection, string jobName);
        void UpdateJob(InstanceConnection connection, RemoteJob remoteJob);
        IList<Domain.SysOperator> GetSysOperators(InstanceConnection instanceConnection);
        IList<Domain.SysOperator> GetIntersectedSysOperators(List<InstanceConnection> instanceConnections);
        /// <summary>
        /// EditSchedule finds the job by name on the given connection and returns an int.
        /// </summary>
        int EditSchedule(string jobName, InstanceConnection instancaConnection, Schedule scheduleToUpdate);
        ICollection<JobSchedule> GetJobSchedules();
        IList<Schedule> GetScheduleByJobId(int jobID, int instanceID, InstanceConnection instanceConnection);
        bool CheckJobBeforeDeleting(int jobId, int instanceId);
        Job GetJob(int instanceId, string jobName);
        List<string> GetAlertNotificationOperators(IList<Job> jobList);
        IList<JobScheduleItem> GetInstanceSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy);
        void DeleteAllRelatedJobData(InstanceConnection instanceConnection, int jobId, int instanceID);
        /// <summary>
        /// This method updates job id reference in all the job depenedent tables when user updates a job
        /// </summary>
        void UdpdateJobIdOnMultiInstEdit(int oldjobId, int newjobid, int instanceId);
        /// <summary>
        /// This method returns instance of a job.
        /// </summary>
        List<Instance> GetInstanceOfJob(int jobid);
        /// <summary>
        /// For getting defined schedule of an instance or cluster group
        /// </summary>
        List<Schedule> ReadAllSchedulesOfInstance(InstanceConnection instanceConnection);
        /// <summary>
        /// The paging call returns schedule items. GetJobSchedulePagingCount and
        /// GetJobSchedulesCountsByRange return lists of ints for the same range, filters and
        /// isSnapshot flag.
        /// </summary>
        IList<JobScheduleItem> GetJobSchedulePaging(DateTime start, DateTime end, int limit, int offset, IList<FilterProperty> filterBy, bool isSnapshot);
        IList<int> GetJobSchedulePagingCount(DateTime start, DateTime end, IList<FilterProperty> filterBy, bool isSnapshot);
        IList<int> GetJobSchedulesCountsByRange(DateTime start, DateTime end, IList<FilterProperty> filterBy, bool isSnapshot);
        IList<List<string>> GetInstanceSnapshotSchedule(DateTime start, DateTime end, IList<FilterProperty> filterBy);
        /// <summary>
        /// BuildCalendarWithIds takes a string type beside the id list, and like
        /// GenerateJobScheduleById it returns nothing.
        /// </summary>
        void BuildCalendarWithIds(DateTime start, DateTime end, string type, IList<int> ids);
        void GenerateJobScheduleById(int jobID);
    }
}
