/*
 * Exposes the job operations of the service layer over an IJobDAO and an ILogRecordDAO, both taken
 * once from the DAO provider in the constructor. Read methods parse string ids, paging and sort
 * arguments, call the DAO, and usually log a DAOException before rethrowing it as a
 * ServiceException. The bulk actions first expand each incoming job into one copy per instance it
 * runs on. ActionJob then groups those copies by instance id and passes the dictionary to the
 * matching DAO bulk method. Save and synchronize methods wrap their lookup-then-write steps in
 * lock objects, one per entity, held by each JobService instance. The day and week schedule views
 * cut time into fixed minute intervals and query the DAO once per interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    /// <summary>
    /// Jobs business logic
    /// </summary>
    public class JobService
    {
        /// <summary>
        /// Job repository behind the read, write, filter and bulk methods; it is assigned only in
        /// the constructor.
        /// </summary>
        private IJobDAO jobDao;

        /// <summary>
        /// Used only by SaveJob, to write a log entry after a job is added or modified.
        /// </summary>
        private ILogRecordDAO logRecordDAO;

        /// <summary>
        /// Held by SaveJob and SynchronizeJobs, so within one JobService an upsert of a job never
        /// overlaps the deletion of an instance's jobs. The lock objects are instance fields, so
        /// two JobService objects do not exclude each other.
        /// </summary>
        private object writeLockJob = new object();

        /// <summary>
        /// Shared by SaveJobStep and SynchronizeJobSteps. Being separate from the job lock, step
        /// writes do not wait for job writes.
        /// </summary>
        private object writeLockJobStep = new object();

        /// <summary>
        /// Taken only by SaveJobHistory.
        /// </summary>
        private object writeLockJobHistory = new object();

        /// <summary>
        /// Shared by SaveJobSchedule and SynchronizeJobSchedules. It keeps the get-or-add in
        /// SaveJobSchedule from overlapping other schedule writes through this instance.
        /// </summary>
        private object writeLockJobSchedule = new object();

        /// <summary>
        /// Static, so all JobService instances write through the same logger.
        /// </summary>
        private static Logger logger = Logger.GetLogger(typeof(JobService));

        public JobService(IDAOProvider daoProvider)
        {
            // Any failure while getting either DAO is rethrown as a ServiceException, including a
            // NullReferenceException from a null provider, so construction either sets both fields
            // or fails.
            try
            {
                jobDao = daoProvider.GetJobDAO();
                logRecordDAO = daoProvider.GetLogRecordDAO();
            }
            catch (Exception ex)
            {
                throw new ServiceException("Error to get DaoProvider", ex);
            }
        }
        /// <summary>
        /// Gets jobs by name
        /// Throws an exception when the repository can not be read
        /// </summary>
        /// <param name="jobName">Job name which needs to be retreived.</param>
        /// <returns>List of jobs filtered by job name.</returns>
        public IList<Job> GetJobsByName(string jobName)
        {
            // Unlike most methods here, this catch takes every exception type, not only
            // DAOException, and reports it with the generic read-error message.
            try
            {
                return jobDao.GetJobsByName(jobName);

            }
            catch (Exception ex)
            {

                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }

        /// <summary>
        /// Gets the job by id.
        /// </summary>
        /// <param name="jobid">The Job id</param>
        /// <param name="instanceid">The instance id</param>
        public Job GetJobById(string jobid, string instanceid)
        {
            // Parsing sits outside the try, so non-numeric or out-of-range text throws
            // FormatException or OverflowException untranslated. An id of 0 passes the sign check
            // below.
            var id = int.Parse(jobid);
            var instance = int.Parse(instanceid);

            if (id < 0)
            {
                throw new ArgumentException("Id must be positive");
            }

            try
            {
                // SaveJob calls this method to read the stored DisableBy and HasMaintenanceMode of
                // a job that already exists.
                return jobDao.GetJobByIdFull(id,instance);
            }
            catch (Exception ex)
            {

                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }

        /// <summary>
        /// Gets the job schedules for time frame from an specific start date to an specific end date
        /// </summary>
        /// <param name="startTime">Earliest DateTime</param>
        /// <param name="endTime">Latest DateTime</param>
        /// <param name="offset">Integer indicating the page number</param>
        /// <param name="limit">Maximum amount of records that could be returned</param>
        /// <param name="sortBy">Coma different properties with orientation</param>
        /// <param name="filterBy">List of FilterProperties</param>
        /// <returns>PaginationWrapper of JobScheduleItem</returns>
        public PaginationWrapper<JobScheduleItem> GetJobForTimeFrame(DateTime startTime, DateTime endTime, string offset, string limit, string sortBy, IList<FilterProperty> filterBy = null)
        {
            // Equal times are rejected too, so a window that reaches the DAO always has a positive
            // length.
            if (startTime >= endTime)
            {
                throw new ArgumentException("StartDateTime must be less than endDateTime");
            }
            // Both paging values stay nullable and go to the DAO as converted. The conversion runs
            // before the try, so its exceptions are not translated.
            int? startOffset = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(offset);
            int? finalLimit = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(limit);

            try
            {
                // The sorter is built inside the try, but only DAOException is translated. Other
                // failures from SortHelper reach the caller unchanged.
                var sorter = SortHelper.Instance.GetSingleSorter(sortBy);

                return jobDao.GetJobScheduleForTimeFrame(startTime, endTime, startOffset, finalLimit, sorter, filterBy);
            }
            catch (DAOException ex)
            {
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }

        /// <summary>
        /// Expands each requested job into one copy per instance returned by GetInstanceOfJob. For
        /// example, a job running on three instances yields three entries with the same Id but
        /// different Instance and InstanceId. If none of the jobs has an instance, the list stays
        /// empty and ActionJob throws ArgumentException. That exception, like any other failure, is
        /// rethrown here as a ServiceException carrying the original message.
        /// </summary>
        public void BulkStart(IList<Job> jobList)
        {
            var instancesForJob = new List<Instance>();
            var jobsForInstance = new List<Job>();
            try
            {

                foreach (var item in jobList)
                {
                    // One repository query per job in the list; a ServiceException from it is
                    // wrapped again by the catch below.
                    instancesForJob = GetInstanceOfJob(item.Id.ToString());

                    var job = new Job();

                    foreach (var instance in instancesForJob)
                    {
                        // The copy constructor leaves the caller's job objects unchanged; every
                        // added entry is a separate object bound to a single instance.
                        job = new Job(item);
                        job.Instance = instance.Name;
                        job.InstanceId = instance.Id;
                        jobsForInstance.Add(job);
                    }
                }
                ActionJob(jobDao.BulkStart, jobsForInstance);
            }
            catch (Exception ex)
            {

                throw new ServiceException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same per-instance expansion and error handling as BulkStart, ending in the DAO's
        /// BulkStop.
        /// </summary>
        public void BulkStop(IList<Job> jobList)
        {
            var instancesForJob = new List<Instance>();
            var jobsForInstance = new List<Job>();
            try
            {
                foreach (var item in jobList)
                {
                    instancesForJob = GetInstanceOfJob(item.Id.ToString());
                    var job = new Job();
                    foreach (var instance in instancesForJob)
                    {
                        job = new Job(item);
                        job.Instance = instance.Name;
                        job.InstanceId = instance.Id;
                        jobsForInstance.Add(job);
                    }
                }
                ActionJob(jobDao.BulkStop, jobsForInstance);
            }
            catch (Exception ex)
            {

                throw new ServiceException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same expansion as BulkStart. Each copy also gets DisableBy set to
        /// JobDisableState.Manager before the DAO's BulkEnable receives it.
        /// </summary>
        public void BulkEnable(IList<Job> jobList)
        {
             var instancesForJob = new List<Instance>();
            var jobsForInstance = new List<Job>();
            try
            {
                foreach (var item in jobList)
                {
                    instancesForJob = GetInstanceOfJob(item.Id.ToString());
                    var job = new Job();
                    foreach (var instance in instancesForJob)
                    {
                        job = new Job(item);
                        job.Instance = instance.Name;
                        job.InstanceId = instance.Id;
                        job.DisableBy = JobDisableState.Manager;
                        jobsForInstance.Add(job);
                    }
                }
                ActionJob(jobDao.BulkEnable, jobsForInstance);
            }
            catch (Exception ex)
            {

                throw new ServiceException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same expansion as BulkStart. Each copy gets DisableBy set to JobDisableState.No before
        /// the DAO's BulkDisable receives it.
        /// </summary>
        public void BulkDisable(IList<Job> jobList)
        {
           var instancesForJob = new List<Instance>();
            var jobsForInstance = new List<Job>();
            try
            {
                foreach (var item in jobList)
                {
                    instancesForJob = GetInstanceOfJob(item.Id.ToString());
                    var job = new Job();
                    foreach (var instance in instancesForJob)
                    {
                        job = new Job(item);
                        job.Instance = instance.Name;
                        job.InstanceId = instance.Id;
                        job.DisableBy = JobDisableState.No;
                        jobsForInstance.Add(job);
                    }
                }
                ActionJob(jobDao.BulkDisable, jobsForInstance);
            }
            catch (Exception ex)
            {

                throw new ServiceException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same per-instance expansion and error handling as BulkStart, ending in the DAO's
        /// BulkDelete.
        /// </summary>
        public void BulkDelete(IList<Job> jobList)
        {
           var instancesForJob = new List<Instance>();
            var jobsForInstance = new List<Job>();
            try
            {
                foreach (var item in jobList)
                {
                    instancesForJob = GetInstanceOfJob(item.Id.ToString());
                    var job = new Job();
                    foreach (var instance in instancesForJob)
                    {
                        job = new Job(item);
                        job.Instance = instance.Name;
                        job.InstanceId = instance.Id;
                        jobsForInstance.Add(job);
                    }
                }
                ActionJob(jobDao.BulkDelete, jobsForInstance);
            }
            catch (Exception ex)
            {

                throw new ServiceException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Sends only the Id of each job and returns the list the DAO builds from those ids. There
        /// is no per-instance expansion here, and DAO exceptions are not translated.
        /// </summary>
        public IList<Job> BulkRefresh(IList<Job> jobList)
        {
            var jobIdList = jobList
                .Select(job => job.Id)
                .ToList();
            return jobDao.BulkRefresh(jobIdList);
        }

        /// <summary>
        /// Takes a DAO bulk method as a delegate, so the five bulk operations share validation,
        /// grouping and error translation. A null or empty list throws ArgumentException before the
        /// DAO is touched. Only a DAOException raised by the action is turned into a
        /// ServiceException.
        /// </summary>
        private void ActionJob(Action<IDictionary<int, IList<Job>>> action, IList<Job> jobList)
        {
            if (jobList==null || jobList.Count==0)
            {
                throw new ArgumentException(Messages.ListOfJobsIsNullOrEmpty);
            }

            IDictionary<int, IList<Job>> groupJobsByInstance = GroupJobsByInstance(jobList);
            try
            {
                action.Invoke(groupJobsByInstance);
            }
            catch (DAOException ex)
            {
                throw new ServiceException(ex.Message, ex);
            }
        }


        /// <summary>
        /// For jobs with InstanceId 1, 2, 1 the result is {1: [first, third], 2: [second]}. Each
        /// job lands in exactly one group, and an empty input gives an empty dictionary. The list
        /// is scanned once per distinct id, so the cost grows with the number of jobs times the
        /// number of instances.
        /// </summary>
        public IDictionary<int, IList<Job>> GroupJobsByInstance(IList<Job> joblist)
        {
            IDictionary<int, IList<Job>> jobsByInstances = new Dictionary<int, IList<Job>>();
            // Collecting distinct ids first means the Add below never meets a duplicate key.
            IList<int> instancesIdList = joblist
                    .Select(job => job.InstanceId)
                    .ToList()
                    .Distinct()
                    .ToList();

            IList<Job> jobSubList;
            foreach (int instanceId in instancesIdList)
            {
                jobSubList = joblist.Where(job => job.InstanceId == instanceId).ToList();
                jobsByInstances.Add(instanceId, jobSubList);
            }

            return jobsByInstances;
        }


        /// <summary>
        /// Gets the jobs.
        /// </summary>
        /// <param name="stringOffset">Integer indicating the page number</param>
        /// <param name="stringLimit">Maximum amount of records that could be returned</param>
        /// <param name="sortBy">The sort by.</param>
        /// <returns>Paginated  collection of jobs</returns>
        public PaginationWrapper<Job> GetJobs(string stringOffset, string stringLimit, string sortBy)
        {
            // Passing a null filter makes GetFilteredJobs choose the DAO overload without filters.
            return GetFilteredJobs(stringOffset, stringLimit, sortBy, null);
        }

        /// <summary>
        /// Gets the filtered jobs.
        /// </summary>
        public PaginationWrapper<Job> GetFilteredJobs(string stringOffset, string stringLimit, string sortBy, IList<FilterProperty> filterBy)
        {
            int offset;
            int limit;

            try
            {
                // 0 and 100 are passed as the helper's second argument for offset and limit. A
                // conversion failure is logged and reported with the invalid-parameters message,
                // not the read-error message.
                offset = ConvertHelper.Instance.ConvertStringToPositiveInteger(stringOffset, 0);
                limit = ConvertHelper.Instance.ConvertStringToPositiveInteger(stringLimit, 100);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(logger, Messages.GetPageInvalidParameters, ex);
                throw new ServiceException(Messages.GetPageInvalidParameters, ex);
            }

            // Built outside both try blocks, so an exception from SortHelper is neither logged nor
            // translated here.
            var sorter = SortHelper.Instance.GetSingleSorter(sortBy);

            try
            {
                // An empty but non-null filter list still goes to the filtering overload.
                if (filterBy == null)
                {
                    return jobDao.GetPagedJobs(offset, limit, sorter);
                }

                return jobDao.GetPagedJobs(offset, limit, sorter, filterBy);
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }
        /// <summary>
        /// Gets the Jobs' Filter Properties used to filter where is used
        /// </summary>
        /// <returns>Return a list of fitler properties to be used</returns>
        public IList<FilterProperty> GetJobFilters()
        {
            // A new list is built on every call, so callers can change entries without affecting
            // later calls.
            var filterProperties = new List<FilterProperty>()
            {
                new FilterProperty("JobStatus", "Status", FilterOperator.Equals),
                new FilterProperty("Name", FilterOperator.Like),
                new FilterProperty("Enabled", FilterOperator.Equals),
                new FilterProperty("Category", FilterOperator.Equals),
                new FilterProperty("Instance", FilterOperator.Like),
                new FilterProperty("UserName", FilterOperator.Like),
                new FilterProperty("JobchainName", FilterOperator.Like)
            };

            // The DAO's GetPropertySummary is handed over as a delegate, so FilterService can draw
            // values from the job repository when it completes these properties.
            ServiceFacade.Instance.FilterService.AddFiltersTo(typeof(Job), filterProperties, jobDao.GetPropertySummary);

            return filterProperties;
        }

        public IList<FilterProperty> GetShortJobFilters()
        {
            // A smaller set of job properties, completed through FilterService and the same
            // summary delegate as GetJobFilters.
            var filterProperties = new List<FilterProperty>()
            {
                new FilterProperty("Name", FilterOperator.Like),
                new FilterProperty("JobChainName", FilterOperator.Like),
                new FilterProperty("Instance", FilterOperator.Like),
                new FilterProperty("Category", FilterOperator.Equals)
            };

            ServiceFacade.Instance.FilterService.AddFiltersTo(typeof(Job), filterProperties, jobDao.GetPropertySummary);

            return filterProperties;
        }

        /// <summary>
        /// Gets the steps by job id.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <returns>List of job steps for a specified job</returns>
        public IList<JobStep> GetStepByJobId(string jobId)
        {
            // If the converter returns null, reading Value throws InvalidOperationException, which
            // the DAOException catch below does not handle.
            var jobStepId = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(jobId);

            try
            {
                return jobDao.GetStepById(jobStepId.Value);
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }
        /// <summary>
        /// Saves the job.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <returns>Saved job</returns>
        public Job SaveJob(Job job)
        {
            // A null job is rejected with ServiceException, as in the other Save methods.
            if (job == null)
            {
                throw new ServiceException(Messages.NotNullJob);
            }

            Job newJob;
            try
            {
                // The lock turns the remote-id lookup and the following update or add into one
                // step. Two concurrent saves of the same remote job through this instance
                // therefore cannot both find no id and both add it.
                lock (writeLockJob)
                {
                    // The incoming Id is always replaced. A positive result means the job already
                    // exists for that instance; any other value leads to AddJob.
                    job.Id = jobDao.GetJobIdByRemoteId(job.InstanceId, job.RemoteId);

                    if (job.Id > 0)
                    {
                        // Ids are turned back into strings because GetJobById parses its
                        // arguments. Copying the stored DisableBy and HasMaintenanceMode means an
                        // update keeps the repository's values for those two fields, not the
                        // caller's. A ServiceException from GetJobById is not caught by the
                        // DAOException handler below.
                        var current = GetJobById(job.Id.ToString(), job.InstanceId.ToString());
                        job.DisableBy = current.DisableBy;
                        job.HasMaintenanceMode = current.HasMaintenanceMode;
                    }
                    // The method returns the object that UpdateJob or AddJob gives back, not the
                    // job it was passed.
                    newJob = job.Id > 0 ? jobDao.UpdateJob(job) : jobDao.AddJob(job, false);
                }
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }

            // The log entry is written after the lock is released and only once the save has
            // succeeded, because a failed save throws first. Its type is chosen from job.Id.
            if (job.Id > 0)
            {
                logRecordDAO.WriteLog(LogType.Modify, " job =" + job.Name + " Job Updated");
            }
            else
            {
                logRecordDAO.WriteLog(LogType.Added, " job =" + job.Name + " Job Added");
            }
            return newJob;
        }
        /// <summary>
        /// Saves the job step.
        /// </summary>
        /// <param name="jobStep">The job step.</param>
        /// <returns>Saved job step</returns>
        public JobStep SaveJobStep(JobStep jobStep)
        {
            if (jobStep == null)
            {
                throw new ServiceException(Messages.NotNullJobStep);
            }

            try
            {
                JobStep newStep;
                lock (writeLockJobStep)
                {
                    
                    // Same upsert pattern as SaveJob, keyed by the job id and the step's remote
                    // id. No stored fields are carried over and nothing is logged.
                    jobStep.Id = jobDao.GetJobStepIdByRemoteId(jobStep.JobId, jobStep.RemoteId);

                    newStep = jobStep.Id > 0 ? jobDao.UpdateJobStep(jobStep) : jobDao.AddJobStep(jobStep);
                }
              

                return newStep;
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }
        /// <summary>
        /// Saves the job schedule.
        /// </summary>
        /// <param name="jobSchedule">The job schedule.</param>
        /// <returns>Saved job schedule</returns>
        public JobSchedule SaveJobSchedule(JobSchedule jobSchedule, int instance_id)
        {
            if (jobSchedule == null)
            {
                throw new ServiceException(Messages.NotNullJobSchedule);
            }

            try
            {
                JobSchedule newJobSchedule;
                lock (writeLockJobSchedule)
                {
                    // Get-or-add: an existing entry for this job, schedule and instance is
                    // returned as stored, and the incoming object is not written. AddJobSchedule
                    // runs only when the lookup returns null.
                    newJobSchedule = jobDao.GetJobScheduleByJobAndSchedule(jobSchedule.JobId, jobSchedule.ScheduleId, instance_id);
                    newJobSchedule = newJobSchedule ?? jobDao.AddJobSchedule(jobSchedule, instance_id);
                }

                return newJobSchedule;
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }

        /// <summary>
        /// Saves the job history.
        /// </summary>
        /// <param name="jobHistory">The job history.</param>
        public void SaveJobHistory(ICollection<JobHistory> jobHistory, IUnitOfWork unitOfWork)
        {
            // Only a null collection is rejected; an empty one still goes to the DAO.
            if (jobHistory == null)
            {
                throw new ServiceException(Messages.NotNullJobHistory);
            }

            try
            {
                lock (writeLockJobHistory)
                {
                    // The whole collection goes to the DAO in one call while the history lock is
                    // held.
                    jobDao.AddJobHistory(jobHistory);
                }

            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }
        /// <summary>
        /// Synchronizes the jobs.
        /// </summary>
        /// <param name="instanceId">The instance id.</param>
        /// <param name="jobs">The jobs.</param>
        /// <returns>Total jobs synchronized</returns>
        public int SynchronizeJobs(int instanceId, ICollection<Job> jobs)
        {
            try
            {
                lock (writeLockJob)
                {
                    // Holding the job lock keeps this from overlapping a SaveJob on the same
                    // service instance. The returned number comes straight from the DAO.
                    return jobDao.DeleteJobsOfInstanceThatAreNotIn(instanceId, jobs);
                }
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }
        /// <summary>
        /// Gets the jobhistory.
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="limit">The limit.</param>
        /// <param name="sortProperty">The sort property.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="filterBy">List of propeties to filter</param>
        /// <returns>All jobs at history</returns>
        public PaginationWrapper<JobHistoyRecord> GetJobhistory(string offset, string limit, string sortProperty,
            DateTime startDate, DateTime endDate, IList<FilterProperty> filterBy)
        {
            int currentOffset;
            int currentLimit;
            try
            {
                // Same paging arguments and invalid-parameter handling as GetFilteredJobs.
                currentOffset = ConvertHelper.Instance.ConvertStringToPositiveInteger(offset, 0);
                currentLimit = ConvertHelper.Instance.ConvertStringToPositiveInteger(limit, 100);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(logger, Messages.GetPageInvalidParameters, ex);
                throw new ServiceException(Messages.GetPageInvalidParameters, ex);
            }

            // Built outside both try blocks, so SortHelper failures are not translated.
            var 
            sorter = SortHelper.Instance.GetSingleSorter(sortProperty);

            try
            {
                // A null filter chooses the DAO overload without filters. The date range reaches
                // the DAO in both cases without an order check here.
                if (filterBy == null)
                {
                    return jobDao.GetHistoryJobPage(currentOffset, currentLimit, sorter, startDate, endDate);
                }

                return jobDao.GetHistoryJobPage(currentOffset, currentLimit, sorter, startDate, endDate, filterBy);
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }

        /// <summary>
        /// Gets the filter properties of history jobs.
        /// </summary>
        public IList<FilterProperty> GetJobHistoryFilterProperties()
        {
            var filterProperties = new List<FilterProperty>()
            {
                new FilterProperty("RunStatus", FilterOperator.Equals),
                new FilterProperty("Instance", FilterOperator.Like),
                new FilterProperty("Name", FilterOperator.Like),
                new FilterProperty("RunDuration", FilterOperator.Range)
            };

            // Only properties whose operator is not Like get Values, which in this list means
            // RunStatus and RunDuration. Instance and Name are left without values.
            foreach (var filterProperty in filterProperties)
            {
                if (filterProperty.FilterOperator != FilterOperator.Like)
                {
                    // Values come from FilterService, with the DAO's GetHistoryPropertySummary as
                    // the source delegate.
                    filterProperty.Values = ServiceFacade.Instance.FilterService.GetFiltersOf(typeof(JobHistory), filterProperty.Property, jobDao.GetHistoryPropertySummary);
                }
            }


            return filterProperties;
        }
        /// <summary>
        /// Gets the job summary.
        /// </summary>
        /// <exception cref="ServiceException"/>
        public JobSummary GetJobSummary()
        {
            try
            {
                // A DAOException is logged and translated; other exceptions pass through
                // unchanged.
                return jobDao.GetJobSummary();
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }
        /// <summary>
        /// Synchronizes the job steps.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <param name="steps">The steps.</param>
        public int SynchronizeJobSteps(int jobId, IList<JobStep> steps)
        {
            try
            {
                lock (writeLockJobStep)
                {
                    // Same pattern as SynchronizeJobs, for the steps of one job. It runs under the
                    // step lock, so it cannot overlap SaveJobStep on this instance.
                    return jobDao.DeleteJobStepsThatAreNotIn(jobId, steps);
                }
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }
        /// <summary>
        /// Synchronizes the job schedules.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <param name="schedules">The schedules.</param>
        public int SynchronizeJobSchedules(int jobId, int instance_id, IList<JobSchedule> schedules)
        {
            try
            {
                lock (writeLockJobSchedule)
                {
                    // Runs under the schedule lock, so it cannot overlap SaveJobSchedule. The
                    // instance id narrows the deletion just as it narrows the lookup in
                    // SaveJobSchedule.
                    return jobDao.DeleteJobSchedulesThatAreNotIn(jobId, instance_id, schedules);
                }
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }
        /// <summary>
        /// Gets the job history steps by id.
        /// </summary>
        /// <param name="jobHistoryId">The job history id.</param>
        public IList<JobStepRecord> GetJobHistoryStepsById(string jobHistoryId)
        {
            // 1 is passed as the helper's second argument. The conversion runs outside the try, so
            // its failures are not translated.
            int id = ConvertHelper.Instance.ConvertStringToPositiveInteger(jobHistoryId, 1);
            try
            {
                return jobDao.GetJobHistoryStepsById(id);
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                // Keeps the DAO's own message rather than the generic read-error text.
                throw new ServiceException(ex.Message, ex);
            }
        }

        public string CreateStript(RemoteJob remoteJob)
        {
            // Direct pass-through; DAO exceptions are not translated.
            return jobDao.CreateScript(remoteJob);
        }

        public IList<FilterProperty> GetJobScheduleFilters()
        {
            // JobTask gets its Values at construction from FilterService, with a null source
            // delegate. The other properties are completed by AddFiltersTo from the schedule
            // property summary.
            var filterProperties = new List<FilterProperty>()
            {
                new FilterProperty("ScheduleStatus", "Status", FilterOperator.Equals),
                new FilterProperty("Instance", FilterOperator.Like),
                new FilterProperty("Name", FilterOperator.Like),
                new FilterProperty("RunDuration", FilterOperator.Range),
                new FilterProperty("JobTask", "JobTask", FilterOperator.Equals){Values = ServiceFacade.Instance.FilterService.GetFiltersOf(typeof(string), "JobTask", null)}
            };

            ServiceFacade.Instance.FilterService.AddFiltersTo(typeof(JobScheduleItem), filterProperties, jobDao.GetSchedulePropertySummary);

            return filterProperties;
        }

        public IList<JobScheduleSummary> GetJobScheduleSummary(DateTime start, DateTime end)
        {
            // A null filter asks the DAO for the unfiltered summary.
            return GetFilteredJobScheduleSummary(start, end, null);
        }

        public IList<JobScheduleSummary> GetFilteredJobScheduleSummary(DateTime start, DateTime end, IList<FilterProperty> filterBy)
        {
            try
            {
                // The range is forwarded without an order check. A DAOException is logged with a
                // fixed message and rethrown carrying the DAO's own message.
                return jobDao.GetJobScheduleSummary(start, end, filterBy);
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, "Failure while retrieving schedules from db.", ex);
                throw new ServiceException(ex.Message, ex);
            }
        }

        public IList<JobScheduleItem> GetJobSchedulesByRange(DateTime start, DateTime end, int limit, int slot)
        {
            // Delegates with no filter.
            return GetFilteredJobSchedulesByRange(start, end, limit, slot, null);
        }

        public IList<JobScheduleItem> GetFilteredJobSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy)
        {
            try
            {
                // limit and slot go to the DAO as given; unlike in the day view, slot is not
                // clamped here.
                return jobDao.GetJobSchedulesByRange(start, end, limit, slot, filterBy);
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, "Failure while retrieving schedules from db.", ex);
                throw new ServiceException(ex.Message, ex);
            }
        }

        public ICollection<PaginationWrapper<JobScheduleItem>> GetJobSchedulesForDay(DateTime date, string offset, string limit, int slot)
        {
            return GetFilteredJobSchedulesForDay(date, offset, limit, slot, null);
        }

        public ICollection<ICollection<PaginationWrapper<JobScheduleItem>>> GetJobSchedulesForWeek(DateTime date, string offset, string limit, int slot)
        {
            return GetFilteredJobSchedulesForWeek(date, offset, limit, slot, null);
        }

        public ICollection<PaginationWrapper<JobScheduleItem>> GetFilteredJobSchedulesForDay(DateTime date, string stringOffset, string stringLimit, int slot, IList<FilterProperty> filterBy)
        {
            // Conversion failures are not caught in this method. The window starts at date exactly
            // as given, not at midnight.
            int? offset = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(stringOffset);
            int? finalLimit = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(stringLimit);
            DateTime startOfDay = date;
            // 86399 seconds is one day minus one second, so a date at 00:00:00 gives an end of
            // 23:59:59 on the same day.
            DateTime endOfDay = date.AddSeconds(86399);

            // validate slot
            if (slot < 1)
            {
                // Slot counts below 1 become 1 and counts above 6 become 6. Every value from 1 to
                // 6 divides 60 evenly, giving intervals of 60, 30, 20, 15, 12 or 10 minutes.
                slot = 1;
            }
            else if (slot > 6)
            {
                slot = 6;
            }

            // The capacity is the most intervals a day can have, 24 * slot. Empty intervals are
            // skipped, so the result is often shorter.
            var response = new List<PaginationWrapper<JobScheduleItem>>(24 * slot);

            // Minutes per interval; for example, slot 4 gives 15.
            int step = 60 / slot;

            // With slot 4, intervals start at 00:00, 00:15, and so on up to 23:45, which makes 96
            // queries. The next start, 24:00, is not below endOfDay, so the loop ends.
            while (startOfDay < endOfDay)
            {
                // Each window ends one second before the next one starts, for example 00:00:00 to
                // 00:14:59, so adjacent windows never share a boundary second.
                var endOfInterval = startOfDay.AddSeconds(step * 60 - 1);
                // Calls the DAO directly, with no sorter and once per interval. Its exceptions are
                // not translated here.
                var paginationWrapper = jobDao.GetJobScheduleForTimeFrame(startOfDay, endOfInterval, offset, finalLimit, null, filterBy);

                // Intervals with no schedules are left out, so a position in the result does not
                // stand for a fixed time of day.
                if (paginationWrapper.TotalCount > 0)
                {
                    response.Add(paginationWrapper);
                }

                startOfDay = startOfDay.AddMinutes(step);
            }

            return response;
        }

        public ICollection<ICollection<PaginationWrapper<JobScheduleItem>>> GetFilteredJobSchedulesForWeek(DateTime date, string offset, string limit, int slot, IList<FilterProperty> filterBy)
        {
            // Seven days minus one second after date, so the loop covers date and the six days
            // after it.
            DateTime endOfWeek = date.AddDays(7).AddSeconds(-1);

            var weekInterval = new List<ICollection<PaginationWrapper<JobScheduleItem>>>(7);

            // Runs seven times: the seventh start, date plus six days, is still before endOfWeek,
            // and date plus seven days is not.
            for (var day = date; day < endOfWeek; day = day.AddDays(1))
            {
                // The same offset, limit, slot and filter apply to every day.
                var daySchedule = GetFilteredJobSchedulesForDay(day, offset, limit, slot, filterBy);
                // Days without any non-empty interval are dropped, so the outer collection can
                // hold fewer than seven entries and its index is not a weekday.
                if (daySchedule.Count > 0)
                {
                    weekInterval.Add(daySchedule);
                }
            }

            return weekInterval;
        }

        public ICollection<JobSchedule> GetJobSchedules()
        {
            try
            {
                return jobDao.GetJobSchedules();
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }

        /// <summary>
        /// Gets the schedules of a job.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <returns>List of schedules for a specified job</returns>
        public IList<Schedule> GetScheduleByJobId(string jobId, string instanceId)
        {
            // Both ids are parsed outside the try. Zero passes the check, while a negative job or
            // instance id throws ArgumentException.
            var id = int.Parse(jobId);
            var instance = int.Parse(instanceId);

            if (id < 0 || instance < 0)
            {
                throw new ArgumentException("Id must be positive");
            }

            try
            {
                // Looks up the instance's connection through InstanceService and passes it to the
                // DAO along with both ids.
                var connection = GetInstanceConnection(instance.ToString());
           
                return jobDao.GetScheduleByJobId(id, instance, connection);
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                throw new ServiceException(ex.Message, ex);
            }
        }

        private InstanceConnection GetInstanceConnection(string instanceId)
        {
             // The id is turned back from string to int with 0 as the helper's second argument,
             // then resolved by the shared InstanceService.
             int id = ConvertHelper.Instance.ConvertStringToPositiveInteger(instanceId, 0);
             InstanceConnection connection = ServiceFacade.Instance.InstanceService.GetInstanceConnectionById(id);
             return connection;
        }

        public bool CheckJobBeforeDeleting(string jobId, string instanceId)
        {
            // Same parsing and sign check as GetScheduleByJobId; the boolean comes straight from
            // the DAO.
            var id = int.Parse(jobId);
            var instance = int.Parse(instanceId);

            if (id < 0 || instance < 0)
            {
                throw new ArgumentException("Id must be positive");
            }
            try
            {
                return jobDao.CheckJobBeforeDeleting(id, instance);
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
                throw new ServiceException(ex.Message, ex);
            }
        }

        public Job GetJob(string instanceId, string jobName)
        {
            // Parsed outside the try, so bad text throws FormatException untranslated.
            var id = int.Parse(instanceId);
            try
            {
                // The name goes through SqlServerHelper.EscapeQuotes before it reaches the DAO, so
                // callers pass the name unescaped. Only DAOException is translated, and nothing is
                // logged.
                jobName = SqlServerHelper.EscapeQuotes(jobName);
                return jobDao.GetJob(id, jobName);
            }
            catch (DAOException ex)
            {
                throw new ServiceException(ex.Message, ex);
            }
        }

        public List<string> GetAlertNotificationOperators(IList<Job> jobList)
        {
            try
            {
                // Forwards the whole job list in one call; the DAO's message is kept in the
                // ServiceException.
                return jobDao.GetAlertNotificationOperators(jobList);
            }
            catch (DAOException ex)
            {
                throw new ServiceException(ex.Message, ex);
            }
        }

        public List<Instance> GetInstanceOfJob(string jobid)
        {
            // Every bulk method calls this once per job. Parsing happens outside the try, so bad
            // text is not translated here.
            var id = int.Parse(jobid);

            try
            {
                return jobDao.GetInstanceOfJob(id);
            }
            catch (DAOException ex)
            {
                throw new ServiceException(ex.Message, ex);
            }
        }

        public IList<JobScheduleItem> GetJobSchedulePaging(DateTime start, DateTime end, int limit, int offset,
            IList<FilterProperty> filterBy, bool isSnapshot)
        {
            try
            {
                // Forwards every argument unchanged, including the snapshot flag. A DAOException
                // is logged with a fixed message and rethrown carrying the DAO's message.
                return jobDao.GetJobSchedulePaging(start, end, limit, offset, filterBy, isSnapshot);
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, "Failure while retrieving schedules from db.", ex);
                throw new ServiceException(ex.Message, ex);
            }
        }

        public IList<int> GetJobSchedulePagingCount(DateTime start, DateTime end, IList<FilterProperty> filterBy,
            bool isSnapshot)
        {
            try
            {
                // Counts for the same arguments as GetJobSchedulePaging, without limit and offset;
                // errors are handled the same way.
                return jobDao.GetJobSchedulePagingCount(start, end, filterBy, isSnapshot);
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, "Failure while retrieving schedules from db.", ex);
                throw new ServiceException(ex.Message, ex);
            }
        }

        public IList<int> GetJobSchedulesCountsByRange(DateTime start, DateTime end, IList<FilterProperty> filterBy, bool isSnapshot)
        {
            try
            {
                // Same forwarding and error handling, returning the DAO's list of counts.
                return jobDao.GetJobSchedulesCountsByRange(start, end, filterBy, isSnapshot);
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, "Failure while retrieving schedules from db.", ex);
                throw new ServiceException(ex.Message, ex);
            }
        }

        public IList<List<string>> GetInstanceSnapshotSchedule(DateTime start, DateTime end, IList<FilterProperty> filterBy)
        {
            try
            {
                // Same forwarding and error handling; the nested string lists come back exactly as
                // the DAO builds them.
                return jobDao.GetInstanceSnapshotSchedule(start, end, filterBy);
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, "Failure while retrieving schedules from db.", ex);
                throw new ServiceException(ex.Message, ex);
            }
        }

        public void BuildCalendarWithIds(DateTime start, DateTime end, string type, IList<int> ids)
        {
            try
            {
                // Returns nothing; the DAO does all the work, and a DAOException is logged with
                // the same schedule-retrieval message before being rethrown.
                jobDao.BuildCalendarWithIds(start, end, type, ids);
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, "Failure while retrieving schedules from db.", ex);
                throw new ServiceException(ex.Message, ex);
            }
        }
    }
}
