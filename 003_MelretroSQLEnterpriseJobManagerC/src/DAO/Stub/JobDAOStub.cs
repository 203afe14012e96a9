using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Globalization;
using System.Reflection;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Impl;


namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
    /// <summary>
    /// In-memory IJobDAO over StubDataSource.Instance. Every read and write goes to the shared
    /// singleton lists, so changes made here are seen by every other caller in the process.
    /// </summary>
    public class JobDAOStub : IJobDAO
    {
        public IList<Job> GetJobsByName(string jobName)
        {
            // Throws NullReferenceException when jobName is null, because Equals is called on the
            // argument and not on job.Name. Jobs whose Name is null never match.
            return StubDataSource.Instance.Jobs.Where(job => jobName.Equals(job.Name)).ToList();
        }

        public Job GetJobById(int id, int instanceId)
        {
            // Single throws InvalidOperationException when no job matches the id/instance pair or
            // when more than one does. That exception is not wrapped in a DAOException here.
            return StubDataSource.Instance.Jobs.Single(job => job.Id == id && job.InstanceId == instanceId);
        }

        public Job GetJobByIdFull(int jobId, int instanceId)
        {
            // Matches GetJobById exactly. No extra data is loaded for the "full" variant.
            lock (StubDataSource.Instance.SyncRoot)
            {
                return StubDataSource.Instance.Jobs.Single(job => job.Id == jobId && job.InstanceId == instanceId);
            }
        }

        public PaginationWrapper<JobScheduleItem> GetJobScheduleForTimeFrame(DateTime startDateTime, DateTime endDateTime, int? offset,
                                                                             int? limit, Sorter sorter, IList<FilterProperty> filterBy)
        {
            // The calendar items of the window (both ends inclusive) that pass the filters, as the
            // other calendar members give them (in time order), then sorted by the sorter.
            IList<JobScheduleItem> listJobScheduleItems = SortHelper.Instance.SortList(GetCalendar(startDateTime, endDateTime, filterBy), sorter);
            // Counted after filtering but before paging, so the wrapper reports the full match
            // count. For example, 40 matches with offset 10 and limit 5 gives 5 items and a total
            // of 40.
            int totalRecord = listJobScheduleItems.Count;

            if (offset != null)
            {
                // A null offset or limit leaves that side of the page open. A null limit returns
                // everything from the offset onward.
                listJobScheduleItems = listJobScheduleItems.Skip(offset.Value).ToList();
            }
            if (limit != null)
            {
                listJobScheduleItems = listJobScheduleItems.Take(limit.Value).ToList();
            }

            return new PaginationWrapper<JobScheduleItem>(listJobScheduleItems, totalRecord);
        }

        public void StartStopJob(InstanceConnection instanceConnection, int jobId, JobAction jobAction)
        {
            Job job;
            bool execute;
            int indexOfJob;
            try
            {
                IList<Job> jobs = StubDataSource.Instance.Jobs;
                // The job is matched by Id and, given a connection, by its instance: the copies of
                // a multi-instance job share one Id. More than one match surfaces as
                // DatabaseReadError.
                job = jobs.Single(delegate(Job _job) { return _job.Id == jobId && OfInstance(_job, instanceConnection); });
            }
            catch (InvalidOperationException exception)
            {
                throw new DAOException(Messages.DatabaseReadError, exception);
            }
            try
            {
                // Only "true" or "false" (any case) pass. A missing "execute" key throws
                // KeyNotFoundException, which is caught below and becomes UnknownActionJob.
                execute = TryToCastToBool(jobAction.Action["execute"]).Value;
            }
            catch (Exception exception)
            {
                throw new DAOException(Messages.UnknownActionJob, exception);
            }

            // Job is written back at its own index. For a reference-type Job this reassignment
            // stores the same object again.
            indexOfJob = StubDataSource.Instance.Jobs.IndexOf(job);
            job.Status = execute ? JobStatus.Executing : JobStatus.Idle;
            StubDataSource.Instance.Jobs[indexOfJob]=job;
            
            // Prints the raw action string rather than the parsed bool.
            Console.WriteLine("job for instance {0} named {1} is the state execute={2}", job.Instance, job.Name, jobAction.Action["execute"]);
            
        }

        public void DeleteJob(InstanceConnection instanceConnection, int jobId)
        {
            Job job=null;
            try
            {
                IList<Job> jobs = StubDataSource.Instance.Jobs;
                job = jobs.Single(delegate(Job _job) { return _job.Id == jobId && OfInstance(_job, instanceConnection); });
            }
            catch (InvalidOperationException exception)
            {
                throw new DAOException(Messages.DatabaseReadError, exception);
            }
            // The job leaves its instance's job list (msdb, as sp_delete_job) and the stored jobs,
            // with its runs and schedule events (p_DeleteJob).
            RemoveFromMsdb(job.InstanceId, j => j.RemoteId == job.RemoteId);
            lock (StubDataSource.Instance.SyncRoot)
            {
                StubDataSource.Instance.Jobs.Remove(job);
                StubDataSource.Instance.JobDescriptions.Remove(job);
                DeleteJobRuns(job);
            }
            
            Console.WriteLine("job for instance {0} job named {1} is delete", job.Instance, job.Name);
        }

        /// <summary>
        /// Deletes what p_DeleteJob deletes with the job that has left the stored jobs: its rows on
        /// its instance (job rows carry the instance's name), its step rows without an instance
        /// while no other instance holds the job, and its schedule events on its instance.
        /// </summary>
        private static void DeleteJobRuns(Job job)
        {
            var data = StubDataSource.Instance;
            bool elsewhere = data.Jobs.Any(j => j.Id == job.Id && j.InstanceId != job.InstanceId);
            string instance = data.Instances.Where(i => i.Id == job.InstanceId).Select(i => i.Name).FirstOrDefault() ?? job.Instance;
            data.JobHistories.Where(h => h.JobId == job.Id && (h.Instance == null ? !elsewhere : h.Instance == instance)).ToList().ForEach(h => data.JobHistories.Remove(h));
            data.JobScheduleEvents.Where(e => e.JobId == job.Id && e.IntanceId == job.InstanceId).ToList().ForEach(e => data.JobScheduleEvents.Remove(e));
        }

        /// <summary>
        /// True when no connection is given or the job is on the connection's instance.
        /// </summary>
        private static bool OfInstance(Job job, InstanceConnection instanceConnection)
        {
            return instanceConnection == null || job.InstanceId == instanceConnection.Id;
        }

        /// <summary>
        /// The objects of the instance's performance counters.
        /// </summary>
        public IList<PerformanceName> GetPerformanceObjects(InstanceConnection instanceConnection)
        {
            return GetPerformanceCounters(instanceConnection).Select(c => c.Item1).Distinct().Select(name => new PerformanceName { KeyName = name, DisplayName = name }).ToList();
        }

        /// <summary>
        /// The object's counters and the instances of its first counter; no counters for an object
        /// the instance lacks.
        /// </summary>
        public PerformanceObject GetPerformanceObject(InstanceConnection instanceConnection, string objectName)
        {
            var rows = GetPerformanceCounters(instanceConnection).Where(c => string.Equals(c.Item1, objectName, StringComparison.OrdinalIgnoreCase)).ToList();
            var result = new PerformanceObject
            {
                Name = new PerformanceName { KeyName = objectName, DisplayName = objectName },
                Counters = rows.Select(c => c.Item2).Distinct().Select(name => new PerformanceCounter { Name = name }).ToList()
            };
            if (result.Counters.Count > 0)
                result.Instances = rows.Where(c => c.Item2 == result.Counters[0].Name).Select(c => new PerformanceInstance { Name = c.Item3 }).ToList();
            return result;
        }

        private static IList<Tuple<string, string, string>> GetPerformanceCounters(InstanceConnection instanceConnection)
        {
            IList<Tuple<string, string, string>> counters;
            StubDataSource.Instance.PerformanceCounters.TryGetValue(instanceConnection.Id, out counters);
            return counters ?? new List<Tuple<string, string, string>>();
        }

        /// <summary>
        /// Returns a new detached Job with Status Idle, the given instanceId and a single schedule
        /// running today at 05:10:20. The stored job is matched on its id and instance, and is not
        /// changed.
        /// </summary>
        public Job RefreshData(int jobId, int instanceId)
        {
            Job job=null;
            try
            {
                IList<Job> jobs = StubDataSource.Instance.Jobs;
                job = jobs.Single(delegate(Job _job) { return _job.Id == jobId && _job.InstanceId == instanceId; });
            }
            catch (InvalidOperationException exception)
            {
                throw new DAOException(Messages.DatabaseReadError, exception);
            }
            Console.WriteLine("job for instance {0} named {1} is refreshed", job.Instance, job.Name);
            // Only Id, Name and Instance are copied. Steps, history, Enabled and the rest are
            // dropped from the returned object.
            job = new Job
                      {
                          Id = job.Id,
                          Name = job.Name,
                          Instance = job.Instance,
                          Status = JobStatus.Idle,
                          InstanceId = instanceId,
                          Schedules = new List<JobSchedule>(){new JobSchedule(){Id = 1, NextRun = DateTime.Today + new TimeSpan(5, 10, 20)}}
                      };

            return job;
        }

        public void EnableDisableJob(InstanceConnection instanceConnection, int jobId, JobAction jobAction)
        {
            Job job = null;
            try
            {
                IList<Job> jobs = StubDataSource.Instance.Jobs;
                job = jobs.Single(delegate(Job _job) { return _job.Id == jobId && OfInstance(_job, instanceConnection); });
            }
            catch (InvalidOperationException exception)
            {
                throw new DAOException(Messages.DatabaseReadError, exception);
            }
            // Parse failures here are not wrapped a second time. TryToCastToBool already throws
            // DAOException(UnknownActionJob), but a missing "enable" key escapes as
            // KeyNotFoundException.
            bool enable = TryToCastToBool(jobAction.Action["enable"]).Value;
            var indexOfJob = StubDataSource.Instance.Jobs.IndexOf(job);
            job.Enabled = enable;
            StubDataSource.Instance.Jobs[indexOfJob] = job;

            Console.WriteLine("job for instance {0} and named {1} change the status to enable={2}", job.Instance, job.Name, jobAction.Action["enable"]);

        }

        public void BulkStart(IDictionary<int, IList<Job>> jobDictionary)
        {
            JobAction jobAction = new JobAction { Action = new Dictionary<string, string> { { "execute", "true" } } };

            ExecuteJobAction(StartStopJob, jobDictionary, jobAction);
        }

        public void BulkStop(IDictionary<int, IList<Job>> jobDictionary)
        {
            JobAction jobAction = new JobAction { Action = new Dictionary<string, string> { { "execute", "false" } } };

            ExecuteJobAction(StartStopJob, jobDictionary, jobAction);
        }

        public void BulkEnable(IDictionary<int, IList<Job>> jobDictionary)
        {
            JobAction jobAction = new JobAction { Action = new Dictionary<string, string> { { "enable", "true" } } };

            ExecuteJobAction(EnableDisableJob, jobDictionary, jobAction);
        }

        public void BulkDisable(IDictionary<int, IList<Job>> jobDictionary)
        {
            JobAction jobAction = new JobAction { Action = new Dictionary<string, string> { { "enable", "false" } } };

            ExecuteJobAction(EnableDisableJob, jobDictionary, jobAction);
        }

        /// <summary>
        /// Each job is resolved by Id on the instance of its dictionary key, so the first failing
        /// job stops the loop and leaves earlier jobs already changed.
        /// </summary>
        private void ExecuteJobAction(Action<InstanceConnection, int, JobAction> action, IDictionary<int, IList<Job>> jobDictionary, JobAction jobAction)
        {
            foreach (var instanceIdJob in jobDictionary)
            {
                foreach (var enabledJob in instanceIdJob.Value)
                {
                    action.Invoke(new InstanceConnection { Id = instanceIdJob.Key }, enabledJob.Id, jobAction);
                }
            }
        }

        /// <summary>
        /// Deleting by id reads StubDataSource.Instance.Jobs, not the lists being enumerated, so
        /// removing jobs during the loop is allowed. A job listed twice throws DatabaseReadError on
        /// its second delete.
        /// </summary>
        public void BulkDelete(IDictionary<int, IList<Job>> jobDictionary)
        {
            foreach (var instanceIdJob in jobDictionary)
            {
                foreach (var enabledJob in instanceIdJob.Value)
                {
                    DeleteJob(new InstanceConnection { Id = instanceIdJob.Key }, enabledJob.Id);
                }
            }
        }

        public IList<Job> BulkRefresh(IList<int> jobList)
        {
            // Returns the stored Job objects themselves rather than fresh copies like RefreshData:
            // every copy of a listed job (a multi-instance job has one per instance), as
            // p_GetJobsByIdFull gives them. An unknown id adds none.
            IList<Job> listJobRefreshed = StubDataSource.Instance.Jobs.Where(_job => jobList.Contains(_job.Id)).ToList();
            foreach (var jobId in jobList)
            {
                Console.WriteLine("job for {0} instance are refreshed", jobId);
            }
            return listJobRefreshed;
        }


        public void DeleteJobByName(InstanceConnection instanceConnection, string jobName)
        {
            RemoveFromMsdb(instanceConnection.Id, j => j.Name == jobName);
        }

        /// <summary>
        /// Removes the matching jobs from the instance's job list, which stands for msdb.
        /// </summary>
        private static void RemoveFromMsdb(int instanceId, Func<Job, bool> match)
        {
            Instance instance = StubDataSource.Instance.Instances.FirstOrDefault(i => i.Id == instanceId);
            if (instance != null && instance.Jobs != null)
                foreach (Job job in instance.Jobs.Where(match).ToList())
                    instance.Jobs.Remove(job);
        }

        public PaginationWrapper<Job> GetPagedJobs(int offset, int limit, Sorter sorter)
        {
            return GetPagedJobs(offset, limit, sorter, null);
        }

        public PaginationWrapper<Job> GetPagedJobs(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
        {
            // Filtering does not touch the source list. It only replaces this local reference,
            // provided FilterList returns a new list.
            IList<Job> filteredJobList = StubDataSource.Instance.Jobs;
            PaginationWrapper<Job> listJobPage = null;

            if (filteredJobList != null)
            {
                if (filterBy != null)
                {
                    Dictionary<string, Func<object, IEnumerable<FilterTuple>, bool>> iFilterAction = new Dictionary
                        <string, Func<object, IEnumerable<FilterTuple>, bool>>
                    {
                        {"equals", ListElementsAreEqualToJobProperty},
                        {"like", ListElementsContainsJobProperty}
                    };
                    foreach (FilterProperty filterJobProperty in filterBy)
                    {
                        // Callers may filter on "jobStatus", but the Job property is Status. The
                        // request object is renamed in place, so the caller sees the change.
                        if (filterJobProperty.Property.ToLower().Equals("jobstatus"))
                        {
                            filterJobProperty.Property = "Status";
                        }
                        filteredJobList = StubUtils.Instance.FilterList<Job>(filteredJobList, filterJobProperty, iFilterAction);
                    }
                }

                // The total and the metadata counts cover all filtered jobs, not just the returned
                // page.
                int totalRecord = filteredJobList.Count;
                var metadata = new StringHashMap<string>();
                // Jobs with no JobRunDetails are skipped here. GetJobSummary does not make this
                // check.
                metadata.Add("Job.Failed", filteredJobList.Count(j => j.JobRunDetails != null && j.JobRunDetails.LastRunOutcome == RunOutcome.Failed).ToString(CultureInfo.InvariantCulture));
                metadata.Add("Job.Running", filteredJobList.Count(j => j.Status == JobStatus.Executing ).ToString(CultureInfo.InvariantCulture));
                metadata.Add("Job.Scheduled", filteredJobList.Count(j => j.Scheduled ).ToString(CultureInfo.InvariantCulture));

                if (sorter != null)
                {
                    filteredJobList = SortHelper.Instance.SortList(filteredJobList, sorter);
                }
                // A negative offset or limit turns paging off and returns the whole sorted list.
                // limit 0 returns an empty page.
                if (offset >= 0 && limit >= 0)
                {
                    filteredJobList = filteredJobList.Skip(offset).Take(limit).ToList();
                }

                listJobPage = new PaginationWrapper<Job>(filteredJobList, totalRecord, metadata);
            }

            return listJobPage;
        }

        public PaginationWrapper<JobHistoyRecord> GetHistoryJobPage(int offset, int limit, Sorter sorter, DateTime startDate, DateTime endDate)
        {
            return GetHistoryJobPage(offset, limit, sorter, startDate, endDate, null);
        }

        public PaginationWrapper<JobHistoyRecord> GetHistoryJobPage(int offset, int limit, Sorter sorter, DateTime startDate, DateTime endDate, IList<FilterProperty> filterBy)
        {
            // Only job-level outcome rows (StepId 0) of runs started within [startDate, endDate]
            // appear in history pages. Step rows are read through GetJobHistoryStepsById.
            IList<JobHistory> listJobHistory = StubDataSource.Instance.JobHistories.Where(job => job.StepId == 0 && job.Run >= startDate && job.Run <= endDate).ToList();

            if (filterBy != null)
            {
                Dictionary<string, Func<object, IEnumerable<FilterTuple>, bool>> iFilterAction = new Dictionary
                    <string, Func<object, IEnumerable<FilterTuple>, bool>>
                                                                                                     {
                                                                                                         {"equals", ListElementsAreEqualToJobProperty},
                                                                                                         {"like", ListElementsContainsJobProperty}
                                                                                                     };
                foreach (FilterProperty filterJobHistoryProperty in filterBy)
                {
                    listJobHistory = StubUtils.Instance.FilterList(listJobHistory, filterJobHistoryProperty, iFilterAction);
                }
            }

            int totalRecord = listJobHistory.Count;
            var metadata = new StringHashMap<string>();
            // Counts distinct jobs, not rows. For example, 12 outcome rows from 3 jobs gives
            // Job.Total "3", while TotalCount stays 12.
            metadata.Add("Job.Total", listJobHistory.GroupBy(h => h.JobId).ToList().Count.ToString(CultureInfo.InvariantCulture));
            // A job is counted once however many of its runs failed.
            metadata.Add("Job.Failed", listJobHistory.Where(h => h.RunStatus == RunOutcome.Failed).GroupBy(h => h.JobId).ToList().Count.ToString(CultureInfo.InvariantCulture));
            if (sorter != null)
            {
                listJobHistory = SortHelper.Instance.SortList(listJobHistory, sorter);
            }
            if (offset >= 0 && limit >= 0)
            {
                listJobHistory = listJobHistory.Skip(offset).Take(limit).ToList();
            }

            return ConvertJobHistoryToJobHistoryRecord(new PaginationWrapper<JobHistory>(listJobHistory, totalRecord, metadata));
        }

        /// <summary>
        /// Passes through TotalCount and Metadata from the unpaged list, so only Page is reshaped.
        /// </summary>
        private PaginationWrapper<JobHistoyRecord> ConvertJobHistoryToJobHistoryRecord(PaginationWrapper<JobHistory> listJobHistoyRecords)
        {
            IList<JobHistoyRecord> oList = listJobHistoyRecords.Page.Select(jobHistory => new JobHistoyRecord
                                                                                                                      {
                                                                                                                          InstanceName = jobHistory.Instance,
                                                                                                                          JobHistoryId = jobHistory.Id,
                                                                                                                          Run = jobHistory.Run,
                                                                                                                          Message = jobHistory.Message,
                                                                                                                          JobName = jobHistory.Name,
                                                                                                                          RunDuration = jobHistory.RunDuration,
                                                                                                                          RunStatus = jobHistory.RunStatus
                                                                                                                      }).ToList();

            PaginationWrapper<JobHistoyRecord> jobHistoyRecordPage
                = new PaginationWrapper<JobHistoyRecord>(oList, listJobHistoyRecords.TotalCount, listJobHistoyRecords.Metadata);
            return jobHistoyRecordPage;
        }

        /// <summary>
        /// Filter keys are compared as strings. An Instance matches on its Id, an enum on its
        /// numeric value and a bool on "1" or "0". Everything else uses ToString, which depends on
        /// the current culture. A null value never matches.
        /// </summary>
        private bool ListElementsAreEqualToJobProperty(object value, IEnumerable<FilterTuple> list)
        {
            if (value is Instance)
            {
                Instance jobInstance = value as Instance;
                // The Instance check comes before the enum check so that instances match on Id
                // rather than by type.
                return (list.Any(valuePair => valuePair.Key.Equals(jobInstance.Id.ToString(CultureInfo.InvariantCulture))));
            }
            if (value != null && value.GetType().IsEnum)
            {
                return (list.Any(valuePair => valuePair.Key.Equals(((int)value).ToString(CultureInfo.InvariantCulture))));
            }
            if (value is bool)
            {
                return (list.Any(valuePair => valuePair.Key.Equals(Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture))));
            }
            return value != null && (list.Any(valuePair => valuePair.Key.Equals(value.ToString())));
        }

        /// <summary>
        /// Substring matching, so key "1" also matches enum value 10 or 21. An Instance matches on
        /// Name, not on Id as in the equals filter.
        /// </summary>
        private bool ListElementsContainsJobProperty(object value, IEnumerable<FilterTuple> list)
        {
            if (value is Instance)
            {
                var jobInstance = value as Instance;
                return (list.Any(valuePair => jobInstance.Name.Contains(valuePair.Key)));
            }
            if (value != null && value.GetType().IsEnum)
            {
                return (list.Any(valuePair => ((int)value).ToString(CultureInfo.InvariantCulture).Contains(valuePair.Key)));
            }
            if (value is bool)
            {
                return (list.Any(valuePair => Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture).Contains(valuePair.Key)));
            }
            return value != null && (list.Any(valuePair => value.ToString().Contains(valuePair.Key)));
        }

        public IList<FilterTuple> GetPropertySummary(string stringProperty)
        {
            IEnumerable<FilterTuple> listFilterTuple;


            if (string.IsNullOrEmpty(stringProperty))
            {
                throw new DAOException(Messages.FilterInvalidProperty);
            }
            var jobType = typeof(Job);
            // The first letter is raised so that camel-case names such as "status" resolve to the
            // Job property "Status". Any other casing must already match exactly.
            PropertyInfo property = jobType.GetProperty(StringHelper.Instance.FirstCharToUpper(stringProperty));
            if (property == null)
            {
                throw new DAOException(Messages.FilterJobsInvalidProperty);
            }
            if (property.PropertyType == typeof(Instance))
            {
                // Instance values come from the full Instances list, keyed by Id, which fits the
                // equals filter. This includes instances that have no jobs.
                listFilterTuple = StubDataSource.Instance.Instances.Select(i => new FilterTuple(i.Id.ToString(CultureInfo.InvariantCulture), i.Name));
            }
            else
            {

                // Jobs are grouped by the property value, so each distinct non-null value appears
                // once, with its ToString used as both key and label.
                listFilterTuple = StubDataSource.Instance.Jobs.Where(j => property.GetValue(j, null) != null)
                    .GroupBy(j => property.GetValue(j, null))
                    .Select(g => new FilterTuple(g.Key.ToString(), g.Key.ToString()));
            }

            return listFilterTuple.ToList();
        }

        public IList<FilterTuple> GetHistoryPropertySummary(string stringProperty)
        {
            if (string.IsNullOrEmpty(stringProperty))
            {
                throw new DAOException(Messages.FilterInvalidProperty);
            }
            Type jobType = typeof(JobHistory);
            PropertyInfo property = jobType.GetProperty(StringHelper.Instance.FirstCharToUpper(stringProperty));
            if (property == null)
            {
                throw new DAOException(Messages.FilterJobsInvalidProperty);
            }

            // Only outcome rows (StepId 0) are summarised, matching what GetHistoryJobPage lists.
            IEnumerable<FilterTuple> listFilterTuple = StubDataSource.Instance.JobHistories.Where(j => property.GetValue(j, null) != null && j.StepId == 0).GroupBy(j => property.GetValue(j, null)).Select(g => new FilterTuple(g.Key.ToString(), g.Key.ToString()));

            return listFilterTuple.ToList();
        }

        /// <summary>
        /// A null value throws ArgumentNullException. It is an ArgumentException, so it becomes
        /// DAOException(UnknownActionJob). Other exceptions are swallowed and give null, and the
        /// caller's .Value then throws InvalidOperationException.
        /// </summary>
        public bool? TryToCastToBool(string value)
        {
            bool? execute = null;
            try
            {
            execute = bool.Parse(value);
            }
            catch (Exception exception)
            {
                if ((exception is ArgumentException)|| (exception is FormatException))
                {
                    throw new DAOException(Messages.UnknownActionJob, exception);
                }
            }
            
            return (execute);
        }

        public IList<JobStep> GetStepById(int jobId)
        {
            Job job=null;
            try
            {
                // The copies of a multi-instance job share its Id and steps.
                IList<Job> jobs = StubDataSource.Instance.Jobs;
                job = jobs.First(delegate(Job _job) { return _job.Id == jobId; });
            }
            catch (InvalidOperationException exception)
            {
                throw new DAOException(Messages.DatabaseReadError, exception);
            }
            // Throws NullReferenceException when Steps is null. Only an empty list gives
            // JobDoesNotContainSteps.
            if (job.Steps.Count == 0)
            {
                throw new DAOException(Messages.JobDoesNotContainSteps);
            }

            return job.Steps;
        }

        public IList<JobStepRecord> GetJobHistoryStepsById(int jobHistoryId)
        {
            try
            {
                JobHistory jobHistoryResult = StubDataSource.Instance.JobHistories.Single(jobHistory => jobHistory.Id == jobHistoryId);
                // RunDuration counts seconds. Steps count only if they start within [Run, Run +
                // duration), so a step that starts exactly at the end is left out.
                TimeSpan jobDuration = TimeSpan.FromSeconds(jobHistoryResult.RunDuration);
                var listJobHistory = StubDataSource.Instance.JobHistories.Where(
                    jobHistory => jobHistory.JobId == jobHistoryResult.JobId && jobHistory.InstanceId == jobHistoryResult.InstanceId).ToList();  
                var steps = listJobHistory.Where(
                    jobHistory => jobHistory.StepId != 0 && jobHistory.Run >= jobHistoryResult.Run && jobHistory.Run < jobHistoryResult.Run + jobDuration
                    ).ToList();

                return steps.Select(jobHistory => new JobStepRecord()
                                         {
                                             StepId = jobHistory.RemoteStepId,
                                             RunStatus = jobHistory.RunStatus,
                                             StepName = jobHistory.Name,
                                             Message = jobHistory.Message,
                                             Run = jobHistory.Run
                                         }).ToList();
                
            }
            catch (Exception exception)
            {
                throw new DAOException(Messages.DatabaseReadError, exception);
            }
        }

        public void StartJobByStep(InstanceConnection instanceConnection, int jobId, string stepName)
        {
            StartStopJob(instanceConnection, jobId, new JobAction { Action = new Dictionary<string, string> { { "execute", "true" } } });
            Console.WriteLine("started job by step = {0}", stepName);
        }

        public Job AddJob(Job job, bool isMultiInstanceJob)
        {
            if (job == null)
            {
                throw new DAOException(Messages.NotNullJob);
            }
            if (job.InstanceId <= 0)
            {
                throw new DAOException(Messages.JobMustHaveInstanceId);
            }
            lock (StubDataSource.Instance.SyncRoot)
            {
                var jobs = StubDataSource.Instance.Jobs;
                // The next id after the highest, so an id freed by a delete is not given again.
                job.Id = jobs.Select(j => j.Id).DefaultIfEmpty(0).Max() + 1;
                try
                {
                    // The job is added to the instance before the flat list. An unknown instance
                    // throws before either list changes.
                    Instance instance = StubDataSource.Instance.Instances.First(i => i.Id == job.InstanceId);
                    instance.Jobs.Add(job);
                }
                catch(Exception)
                {
                    throw new DAOException(Messages.NonexistentInstance);
                }
                jobs.Add(job);
                return job;
            }
        }

        public Job UpdateJob(Job job)
        {
            Job jobToUpdate;
            lock (StubDataSource.Instance.SyncRoot)
            {
                try
                {
                    jobToUpdate = StubDataSource.Instance.Jobs.First(j => j.Id == job.Id);
                }
                catch(Exception exception)
                {
                    throw new DAOException(Messages.NonexistentJob, exception);
                }

                // The stored object is changed in place. Callers holding that reference see the
                // update.
                StubUtils.Instance.CopyJob(jobToUpdate,job);
            }

            return jobToUpdate;
        }

        public bool JobExist(int jobId, int instanceId)
        {
            return StubDataSource.Instance.Jobs.Any(j => j.Id == jobId && j.InstanceId == instanceId);
        }

        public JobStep AddJobStep(JobStep jobStep)
        {
            if (jobStep == null)
            {
                throw new DAOException(Messages.NotNullJobStep);
            }
            try
            {
                Job job = StubDataSource.Instance.Jobs.First(j => j.Id == jobStep.JobId);
                if (job.Steps == null)
                {
                    job.Steps = new List<JobStep>();
                }
                // The largest step id + 1, so an id is not given twice after a step is removed.
                // AddJobSchedule and AddJobHistory number their items by count.
                jobStep.Id = job.Steps.Select(s => s.Id).DefaultIfEmpty(0).Max() + 1;
                job.Steps.Add(jobStep);
            }
            catch (Exception)
            {
                throw new DAOException(Messages.NonexistentJob);
            }
            return jobStep;
        }

        public JobStep UpdateJobStep(JobStep jobStep)
        {
            JobStep jobStepToUpdate;
            try
            {
                Job job = StubDataSource.Instance.Jobs.First(j => j.Id == jobStep.JobId);
                IList<JobStep> oldSteps = job.Steps;
                jobStepToUpdate = oldSteps.First(j => j.Id == jobStep.Id);
            }
            catch(Exception exception)
            {
                throw new DAOException(Messages.NonexistentJobStep,exception);
            }
            StubUtils.Instance.CopyJobStep(jobStepToUpdate,jobStep);
            return jobStepToUpdate;
        }

        public JobSchedule AddJobSchedule(JobSchedule jobSchedule, int instance_id)
        {
            if (jobSchedule == null)
            {
                // A null schedule reports NotNullJobStep.
                throw new DAOException(Messages.NotNullJobStep);
            }
            try
            {
                lock (StubDataSource.Instance.SyncRoot)
                {
                    Job job = StubDataSource.Instance.Jobs.First(j => j.Id == jobSchedule.JobId);
                    if (job.Schedules == null)
                    {
                        job.Schedules = new List<JobSchedule>();
                    }
                    jobSchedule.Id = job.Schedules.Count + 1;
                    job.Schedules.Add(jobSchedule);
                }
            }
            catch (Exception)
            {
                throw new DAOException(Messages.NonexistentJob);
            }
            return jobSchedule;
        }

        public JobHistory AddJobHistory(JobHistory jobHistory, IUnitOfWork unitOfWork)
        {
            if (jobHistory == null)
            {
                // The history is added to job.Histories only, not to
                // StubDataSource.Instance.JobHistories, so history queries here never see it.
                // unitOfWork is not used.
                throw new DAOException(Messages.NotNullJobStep);
            }
            try
            {
                Job job = StubDataSource.Instance.Jobs.First(j => j.Id == jobHistory.JobId);
                if (job.Histories == null)
                {
                    job.Histories = new List<JobHistory>();
                }
                jobHistory.Id = job.Histories.Count + 1;
                job.Histories.Add(jobHistory);
            }
            catch (Exception)
            {
                throw new DAOException(Messages.NonexistentJob);
            }
            return jobHistory;
        }

        public void AddJobHistory(ICollection<JobHistory> jobHistory)
        {
        }

        public int GetJobIdByRemoteId(int instanceId, string jobRemoteId)
        {
            try
            {
                // The stored job of the instance with this remote id (as p_GetJobIdByOriginalId),
                // not a copy on the instance's list; when there is none, -1 instead of throwing.
                lock (StubDataSource.Instance.SyncRoot)
                {
                    return StubDataSource.Instance.Jobs.First(j => j.InstanceId == instanceId && jobRemoteId.Equals(j.RemoteId)).Id;
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public int GetJobStepIdByRemoteId(int jobId, int jobStepRemoteId)
        {
            try
            {
                Job job = StubDataSource.Instance.Jobs.First(j => j.Id == jobId);
                IList<JobStep> oSteps = job.Steps;
                return (oSteps.First(s => s.RemoteId == jobStepRemoteId).Id);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public JobSchedule GetJobScheduleByJobAndSchedule(int jobId, int scheduleId, int instance_id)
        {
            try
            {
                lock (StubDataSource.Instance.SyncRoot)
                {
                    Job job = StubDataSource.Instance.Jobs.First(j => j.Id == jobId);
                    IList<JobSchedule> schedules = job.Schedules;
                    // Matches on ScheduleId, the remote schedule id, not on Id. instance_id is
                    // ignored. A miss returns null.
                    return schedules.First(s => s.ScheduleId == scheduleId);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public int DeleteJobsOfInstanceThatAreNotIn(int instanceId, ICollection<Job> jobs)
        {
            int numberOfDeletedJobs;
            try
            {
                lock (StubDataSource.Instance.SyncRoot)
                {
                    Instance instance = StubDataSource.Instance.Instances.First(i => i.Id == instanceId);
                    // The count before and after removal gives the number deleted. The jobs leave
                    // instance.Jobs and, as p_DeleteJobsNotIn deletes them, the flat Jobs list.
                    numberOfDeletedJobs = instance.Jobs.Count;
                    List<Job> jobToErase =instance.Jobs.Where(j => !JobIn(j.Id, jobs)).ToList();
                    foreach (Job job in jobToErase)
                    {
                        instance.Jobs.Remove(job);
                    }
                    numberOfDeletedJobs = numberOfDeletedJobs - instance.Jobs.Count;
                    foreach (Job job in StubDataSource.Instance.Jobs.Where(j => j.InstanceId == instanceId && !JobIn(j.Id, jobs)).ToList())
                    {
                        StubDataSource.Instance.Jobs.Remove(job);
                        DeleteJobRuns(job);
                    }
                }
            }
            catch (Exception exception)
            {
                throw new DAOException("Error while deleting jobs.", exception);
            }
            return (numberOfDeletedJobs);
        }

        private bool JobIn(int id, IEnumerable<Job> jobs)
        {
            return (jobs.Any(j => j.Id == id));
        }

        public JobSummary GetJobSummary()
        {
            try
            {
                // Every job must have JobRunDetails. One null makes the count throw, and it is
                // reported as DatabaseReadError.
                var cResult = new JobSummary
                     {
                         Failed =
                             StubDataSource.Instance.Jobs.Count(job => job.JobRunDetails.LastRunOutcome == RunOutcome.Failed),
                         Running = StubDataSource.Instance.Jobs.Count(job => job.Status == JobStatus.Executing),
                         Scheduled = StubDataSource.Instance.Jobs.Count(job => job.Scheduled),
                         Total = StubDataSource.Instance.Jobs.Count()
                     };
                return cResult;
            }
            catch (Exception exception)
            {
                throw new DAOException(Messages.DatabaseReadError, exception);
            }
        }

        public int DeleteJobStepsThatAreNotIn(int jobId, IList<JobStep> steps)
        {
            int numberOfDeletedSteps;
            try
            {
                Job job = StubDataSource.Instance.Jobs.First(j => j.Id == jobId);
                numberOfDeletedSteps = job.Steps.Count;
                List<JobStep> stepsToErase = job.Steps.Where(s => !JobStepsIn(s.Id, steps)).ToList();
                foreach (JobStep step in stepsToErase)
                {
                    job.Steps.Remove(step);
                }
                numberOfDeletedSteps = numberOfDeletedSteps - job.Steps.Count;
            }
            catch (Exception exception)
            {
                throw new DAOException("Error while deleting job steps.", exception);
            }
            return (numberOfDeletedSteps);
        }

        private bool JobStepsIn(int id, IEnumerable<JobStep> steps)
        {
            return (steps.Any(s => s.Id == id));
        }

        public int DeleteJobSchedulesThatAreNotIn(int jobId, int instance_id, IList<JobSchedule> schedules)
        {
            int numberOfDeletedSchedules;
            try
            {
                lock (StubDataSource.Instance.SyncRoot)
                {
                    Job job = StubDataSource.Instance.Jobs.First(j => j.Id == jobId);
                    // No schedules, stored or incoming, are taken as none, as JobDAO does.
                    numberOfDeletedSchedules = job.Schedules?.Count ?? 0;
                    // The comparison uses the (JobId, ScheduleId) pair, so incoming schedules need
                    // both fields set to be kept.
                    List<JobSchedule> schedulesToErase = (job.Schedules ?? new List<JobSchedule>()).Where(s => !JobSchedulesIn(s.JobId, s.ScheduleId, schedules ?? new List<JobSchedule>())).ToList();
                    foreach (JobSchedule schedule in schedulesToErase)
                    {
                        job.Schedules.Remove(schedule);
                    }
                    numberOfDeletedSchedules = numberOfDeletedSchedules - (job.Schedules?.Count ?? 0);
                }
            }
            catch (Exception exception)
            {
                throw new DAOException("Error while deleting job schedules.", exception);
            }
            return (numberOfDeletedSchedules);
        }

        private bool JobSchedulesIn(int jobId, int scheduleId, IEnumerable<JobSchedule> schedules)
        {
            return (schedules.Any(s => s.JobId == jobId && s.ScheduleId == scheduleId));
        }

        /// <summary>
        /// The T-SQL script that creates the job, as JobDAO builds it: sp_add_job, then
        /// sp_add_jobstep and sp_add_schedule for each step and schedule, separated by GO.
        /// </summary>
        public string CreateScript(RemoteJob remoteJob)
        {
            return DaoUtils.Instance.CreateStript(remoteJob).ToString().Normalize();
        }

        /// <summary>
        /// The instance's job categories of the server type (LOCAL, MULTI-SERVER or NONE, as
        /// sp_help_category takes it); every type when none is given.
        /// </summary>
        public IList<string> GetJobCategories(InstanceConnection intanceConnection, string serverType)
        {
            IList<KeyValuePair<string, string>> categories;
            StubDataSource.Instance.JobCategories.TryGetValue(intanceConnection.Id, out categories);
            return (categories ?? new List<KeyValuePair<string, string>>()).Where(c => string.IsNullOrEmpty(serverType) || string.Equals(c.Key, serverType, StringComparison.OrdinalIgnoreCase)).Select(c => c.Value).ToList();
        }

        public IList<Owner> GetJobOwner(InstanceConnection instanceConnection)
        {
            var owners = new List<Owner>
                          {
                              new Owner{Name="sa"},
                              new Owner{Name="##MS_PolicyTsqlExecutionLogin##"},
                              new Owner{Name="NT AUTHORITY\\SYSTEM}"},
                              new Owner {Name = "devhost.example\\Administrator"},
                              new Owner {Name = "##MS_PolicyEventProcessingLogin##"}
                          };
            return owners;
        }

        public void CreateJob(InstanceConnection instanceConnection, RemoteJob remoteJob, bool isMultiInstanceJob, bool createFromEditMulti)
        {
            if (remoteJob.NewName != null)
            {
                remoteJob.Name = remoteJob.NewName;
            }
            // The new job gets the next Id, as the collector would record it, not run yet; as in
            // JobDAO.AddJob a multi-instance copy keeps the Id it has, or else takes the last one,
            // so the copies share it. It is also put on its instance's job list, which stands for
            // msdb, under a remote id of its own and in msdb's own category when none is given, so
            // collection finds it there. The built script is normalized and then discarded.
            int lastId = StubDataSource.Instance.Jobs.Select(j => j.Id).DefaultIfEmpty(0).Max();
            Job job = new Job
                          {
                              Id = !isMultiInstanceJob ? lastId + 1 : remoteJob.Id > 0 ? remoteJob.Id : lastId,
                              InstanceId = instanceConnection.Id,
                              Instance = instanceConnection.Name,
                              Enabled = remoteJob.Enabled,
                              JobRunDetails = new JobRunDetails(),
                              Name = remoteJob.Name,
                              Owner = remoteJob.Owner,
                              RemoteId = Guid.NewGuid().ToString(),
                              Category = remoteJob.CategoryName ?? "[Uncategorized (Local)]",
                              RemoteCategoryId = remoteJob.RemoteCategoryId,
                              Schedules = new List<JobSchedule>()
                          };
            job.Steps = GetSteps(job, remoteJob.RemoteSteps ?? new List<Step>());
            StubDataSource.Instance.Instances.First(i => i.Id == instanceConnection.Id).Jobs.Add(job);
            StubDataSource.Instance.Jobs.Add(job);
            StubDataSource.Instance.JobDescriptions[job] = remoteJob.Description;
            // A schedule with remote id -1 is made on the instance; any other is attached, then
            // edited by its status.
            foreach (Schedule item in remoteJob.RemoteSchedule ?? new List<Schedule>())
            {
                if (item.RemoteId != -1)
                {
                    AttachSchedule(job, item.RemoteId);
                }
                EditSchedule(remoteJob.Name, instanceConnection, item.RemoteId == -1 ? new Schedule(item) { Status = EditStatus.New } : item);
            }
            var sb = DaoUtils.Instance.CreateStript(remoteJob);
            string script = sb.ToString().Normalize();
        }

        /// <summary>
        /// One summary per day from start while before end, as JobDAO gives it: the calendar
        /// items of that day that pass the filters, counted by their status.
        /// </summary>
        public IList<JobScheduleSummary> GetJobScheduleSummary(DateTime start, DateTime end, IList<FilterProperty> filterBy)
        {
            IList<JobScheduleItem> items = GetCalendar(start, end, filterBy);
            var summaryList = new List<JobScheduleSummary>();
            for (DateTime day = start; day < end; day = day.AddDays(1))
            {
                List<JobScheduleItemStatus> ofDay = items.Where(i => i.StartTime >= day && i.StartTime < day.AddDays(1)).Select(i => i.Status).ToList();
                summaryList.Add(new JobScheduleSummary
                {
                    Canceled = ofDay.Count(status => status == JobScheduleItemStatus.Canceled),
                    Failed = ofDay.Count(status => status == JobScheduleItemStatus.Failed),
                    Running = ofDay.Count(status => status == JobScheduleItemStatus.Running),
                    Scheduled = ofDay.Count(status => status == JobScheduleItemStatus.Scheduled),
                    Completed = ofDay.Count(status => status == JobScheduleItemStatus.Succeeded),
                    Retried = ofDay.Count(status => status == JobScheduleItemStatus.Retry)
                });
            }
            return summaryList;
        }

        /// <summary>
        /// The calendar cut into slots of 60 / slot minutes from start (slot 1 to 6, as the day
        /// view cuts the hours), with at most limit items in each.
        /// </summary>
        public IList<JobScheduleItem> GetJobSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy)
        {
            int minutes = 60 / Math.Min(Math.Max(slot, 1), 6);
            return GetCalendar(start, end, filterBy).GroupBy(i => (int)((i.StartTime.Value - start).TotalMinutes / minutes)).SelectMany(g => g.Take(limit)).ToList();
        }

        /// <summary>
        /// The calendar from start to end (both included), in time order: the jobs' recorded runs
        /// (their outcome rows), InProgress and Unknown ones as Running, and the schedule events
        /// BuildCalendarWithIds stored. Filters name the fields as the repository's schedule
        /// filters do: Name, Instance and ScheduleStatus are JobName, InstanceName and Status.
        /// </summary>
        private IList<JobScheduleItem> GetCalendar(DateTime start, DateTime end, IList<FilterProperty> filterBy)
        {
            IList<JobScheduleItem> items = StubDataSource.Instance.JobHistories.Where(h => h.StepId == 0 && h.Run >= start && h.Run <= end).ToList().Select(h => new JobScheduleItem
            {
                InstanceName = h.Instance,
                IntanceId = StubDataSource.Instance.Instances.Where(i => i.Name == h.Instance).Select(i => i.Id).FirstOrDefault(),
                JobId = h.JobId,
                JobName = h.Name,
                RunDuration = h.RunDuration,
                StartTime = h.Run,
                Status = h.RunStatus > RunOutcome.Canceled ? JobScheduleItemStatus.Running : (JobScheduleItemStatus)h.RunStatus
            }).Concat(StubDataSource.Instance.JobScheduleEvents.Where(e => e.StartTime >= start && e.StartTime <= end).ToList()).OrderBy(i => i.StartTime).ToList();
            return FilterCalendar(items, filterBy, "0");
        }

        private static readonly Dictionary<string, string> CalendarFields = new Dictionary<string, string> { { "name", "JobName" }, { "instance", "InstanceName" }, { "schedulestatus", "Status" } };

        /// <summary>
        /// The JobTask filter keeps the items of the kind it lists ("0" jobs, "1" tasks), as
        /// f_GetJobScheduleItems; kind is that of the items, and without one the filter is not applied.
        /// </summary>
        private static IList<JobScheduleItem> FilterCalendar(IList<JobScheduleItem> items, IList<FilterProperty> filterBy, string kind = null)
        {
            foreach (FilterProperty filter in filterBy ?? new List<FilterProperty>())
            {
                if (kind != null && string.Equals(filter.Property, "JobTask", StringComparison.OrdinalIgnoreCase) && !filter.Values.Any(v => v.Key == kind))
                {
                    items = new List<JobScheduleItem>();
                }
                string property;
                CalendarFields.TryGetValue((filter.Property ?? string.Empty).ToLower(), out property);
                items = StubUtils.Instance.FilterList(items, new FilterProperty(property ?? filter.Property, filter.FilterOperator) { Values = filter.Values });
            }
            return items;
        }

        public IList<KeyValuePair<string, string>> GetStepTypes(InstanceConnection instanceConnection)
        {
            var steptypes = new List<KeyValuePair<string, string>>
                                {
                                    new KeyValuePair<string, string>("ActiveScripting","Active Scripting Subsystem"),
                                    new KeyValuePair<string, string>("CmdExec", "Command-Line Subsystem"),
                                    new KeyValuePair<string, string>("Distribution", "Replication Distribution Subsystem"),
                                    new KeyValuePair<string, string>("LogReader", "Replication Transaction-Log Reader Subsystem"),
                                    new KeyValuePair<string, string>("Replication", "Merge Subsystem"),
                                    new KeyValuePair<string, string>("PowerShell", "PowerShell Subsystem"),
                                    new KeyValuePair<string, string>("QueueReader", "Replication Transaction Queue Reader Subsystem"),
                                    new KeyValuePair<string, string>("Snapshot", "Replication Snapshot Subsystem"),
                                    new KeyValuePair<string, string>("TSQL", "Transact-SQL Subsystem")
                                };
            return steptypes;
        }

        public IList<string> GetListRunAsUser(InstanceConnection instanceConnection, string stepType)
        {
            return (new List<string> { stepType + "User" });
        }

        public IList<FilterTuple> GetSchedulePropertySummary(string stringProperty)
        {
            if (string.IsNullOrEmpty(stringProperty))
            {
                throw new DAOException(Messages.FilterInvalidProperty);
            }
            var Type = typeof(JobScheduleItem);
            PropertyInfo property = Type.GetProperty(StringHelper.Instance.FirstCharToUpper(stringProperty));
            if (property == null)
            {
                throw new DAOException(Messages.FilterJobsInvalidProperty);
            }
            IList<FilterTuple> iOut;
            // Int properties (such as RunDuration), nullable or not, get two fixed values, 1800
            // and 3600, instead of values from the data.
            if (property.PropertyType == typeof(int?) || property.PropertyType == typeof(int))
            {
                iOut = new List<FilterTuple>(2) { new FilterTuple("1800", "1800"), new FilterTuple("3600", "3600") };
                    
                return(iOut);
            }
            else
            {
               // Each distinct value of the property in the schedule events.
               IEnumerable<FilterTuple> listFilterTuple = StubDataSource.Instance.JobScheduleEvents.Where(j => property.GetValue(j, null) != null).GroupBy(j => property.GetValue(j, null))
                    .Select(g => new FilterTuple(g.Key.ToString(), g.Key.ToString()));
            return (listFilterTuple.ToList());
            }
        }

        public IList<SysOperator> GetSysOperators(InstanceConnection instanceConnection)
        {
            IList<SysOperator> operators;
            StubDataSource.Instance.SysOperators.TryGetValue(instanceConnection.Id, out operators);
            return (operators ?? new List<SysOperator>()).ToList();
        }

        /// <summary>
        /// The operators (by name) defined on every instance; the list must hold one at least.
        /// </summary>
        public IList<SysOperator> GetIntersectedSysOperators(List<InstanceConnection> instanceConnections)
        {
            try
            {
                IEnumerable<SysOperator> intersected = GetSysOperators(instanceConnections[0]).Distinct(new SysOpComparer());
                foreach (InstanceConnection instanceConnection in instanceConnections.Skip(1))
                    intersected = intersected.Intersect(GetSysOperators(instanceConnection), new SysOpComparer());
                return intersected.ToList();
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Every job's schedule links, as job id and schedule id.
        /// </summary>
        public ICollection<JobSchedule> GetJobSchedules()
        {
            return StubDataSource.Instance.Jobs.Where(j => j.Schedules != null).SelectMany(j => j.Schedules.Select(s => new JobSchedule { JobId = j.Id, ScheduleId = s.ScheduleId })).ToList();
        }

        /// <summary>
        /// The maintenance windows of the instances that start in the month from start (end is
        /// only checked against start, as in JobDAO): the runs of each one's maintenance schedule.
        /// </summary>
        public IList<JobScheduleItem> GetInstanceSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy)
        {
            if (start > end)
            {
                return new List<JobScheduleItem>();
            }
            return FilterCalendar(GetMaintenanceWindows(start, start.AddMonths(1).AddSeconds(-1)), filterBy);
        }

        /// <summary>
        /// The starts of the instances' maintenance windows from start to end (both included), in
        /// time order: the runs of each one's maintenance schedule.
        /// </summary>
        private static IList<JobScheduleItem> GetMaintenanceWindows(DateTime start, DateTime end)
        {
            return StubDataSource.Instance.Instances.Where(i => i.MaintenanceMode != null && i.MaintenanceMode.hasMaintenance == HasMaintenance.Yes && i.MaintenanceMode.RemoteSchedule != null)
                .SelectMany(i => InstanceDAOStub.GetRuns(i.MaintenanceMode.RemoteSchedule, start, end).Select(run => new JobScheduleItem { InstanceName = i.Name, IntanceId = i.Id, StartTime = run }))
                .OrderBy(i => i.StartTime).ToList();
        }

        public void DeleteAllRelatedJobData(InstanceConnection instanceConnection, int jobId, int instanceID)
        {
            
        }

        public void UdpdateJobIdOnMultiInstEdit(int oldjobId, int newjobid, int instanceId)
        {
            
        }

        /// <summary>
        /// The job categories of the server type that every instance has; none for no instance.
        /// </summary>
        public IList<string> GetIntersectedCategories(List<InstanceConnection> instanceConnections, string serverType)
        {
            try
            {
                IEnumerable<string> intersected = instanceConnections.Count > 0 ? GetJobCategories(instanceConnections[0], serverType).Distinct() : new List<string>();
                foreach (InstanceConnection instanceConnection in instanceConnections.Skip(1))
                    intersected = intersected.Intersect(GetJobCategories(instanceConnection, serverType));
                return intersected.ToList();
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
        }

        /// <summary>
        /// One page of the calendar; a snapshot pages the first item of each job on each instance,
        /// as p_GetJobSnapshotSchedule.
        /// </summary>
        public IList<JobScheduleItem> GetJobSchedulePaging(DateTime start, DateTime end, int limit, int offset, IList<FilterProperty> filterBy, bool isSnapshot)
        {
            IList<JobScheduleItem> items = GetCalendar(start, end, filterBy);
            return (isSnapshot ? GetFirstRuns(items) : items).Skip(offset).Take(limit).ToList();
        }

        public IList<int> GetJobSchedulePagingCount(DateTime start, DateTime end, IList<FilterProperty> filterBy, bool isSnapshot)
        {
            if (start > end)
            {
                return new List<int>();
            }
            IList<JobScheduleItem> items = GetCalendar(start, end, filterBy);
            return new List<int> { (isSnapshot ? GetFirstRuns(items) : items).Count };
        }

        /// <summary>
        /// The first item of each job on each instance, in time order.
        /// </summary>
        private static IList<JobScheduleItem> GetFirstRuns(IList<JobScheduleItem> items)
        {
            return items.GroupBy(i => new { i.JobId, i.IntanceId }).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// As p_GetJobSchedulesCountsByRange: the calendar items of jobs, those of them that are the
        /// root job of a job chain (once for each such chain), the runs of tasks that pass the
        /// filters (as Scheduled items) and the instances' maintenance windows (only the instance
        /// filters apply to these). A snapshot counts each job on each instance, each chain, task
        /// and instance once, as p_GetJobSnapshotSchedulesCountsByRange.
        /// </summary>
        public IList<int> GetJobSchedulesCountsByRange(DateTime start, DateTime end, IList<FilterProperty> filterBy, bool isSnapshot)
        {
            if (start > end)
            {
                return new List<int>();
            }
            IList<JobScheduleItem> items = GetCalendar(start, end, filterBy);
            List<JobChain> chainList = StubDataSource.Instance.Jobchain.ToList();
            List<int> chains = items.SelectMany(i => chainList.Where(c => c.RootJobID == i.JobId && c.InstanceId == i.IntanceId)).Select(c => c.Id).ToList();
            List<int> tasks = FilterCalendar(StubDataSource.Instance.TaskHistories.Where(h => h.DateTime >= start && h.DateTime <= end).ToList()
                .Join(StubDataSource.Instance.Tasks.ToList(), h => h.TaskId, t => t.id, (h, t) => new JobScheduleItem { InstanceName = t.instanceName, IntanceId = t.instanceId, JobId = t.id, JobName = t.name, RunDuration = h.RunDuration, StartTime = h.DateTime, Status = JobScheduleItemStatus.Scheduled }).ToList(), filterBy, "1")
                .Select(i => i.JobId).ToList();
            List<int> instances = FilterCalendar(GetMaintenanceWindows(start, end), (filterBy ?? new List<FilterProperty>()).Where(f => string.Equals(f.Property, "instance", StringComparison.OrdinalIgnoreCase)).ToList())
                .Select(i => i.IntanceId).ToList();
            return isSnapshot ? new List<int> { GetFirstRuns(items).Count, chains.Distinct().Count(), tasks.Distinct().Count(), instances.Distinct().Count() }
                              : new List<int> { items.Count, chains.Count, tasks.Count, instances.Count };
        }

        /// <summary>
        /// One row per instance in the calendar: its id and name, its first start, its last end
        /// and the average run time of its items.
        /// </summary>
        public IList<List<string>> GetInstanceSnapshotSchedule(DateTime start, DateTime end, IList<FilterProperty> filterBy)
        {
            return GetCalendar(start, end, filterBy).GroupBy(i => new { i.IntanceId, i.InstanceName }).Select(g => new List<string>
            {
                g.Key.IntanceId.ToString(),
                g.Key.InstanceName,
                g.Min(i => i.StartTime.Value).ToString("MM/dd/yyyy HH:mm:ss"),
                g.Max(i => i.StartTime.Value.AddSeconds(i.RunDuration)).ToString("MM/dd/yyyy HH:mm:ss"),
                g.Average(i => (float)i.RunDuration).ToString()
            }).ToList();
        }

        /// <summary>
        /// For type "job", stores the runs the enabled schedules of the given jobs make from start
        /// to end (both included) as Scheduled events, in place of those stored for them in that
        /// window before. Job chains and tasks have no calendar in memory.
        /// </summary>
        public void BuildCalendarWithIds(DateTime start, DateTime end, string type, IList<int> ids)
        {
            if (type != "job" || ids == null)
            {
                return;
            }
            IList<JobScheduleItem> events = StubDataSource.Instance.JobScheduleEvents;
            foreach (JobScheduleItem old in events.Where(e => ids.Contains(e.JobId) && e.StartTime >= start && e.StartTime <= end).ToList())
            {
                events.Remove(old);
            }
            foreach (Job job in StubDataSource.Instance.Jobs.Where(j => ids.Contains(j.Id) && j.Schedules != null).ToList())
            {
                Instance instance = StubDataSource.Instance.Instances.FirstOrDefault(i => i.Id == job.InstanceId && i.Schedules != null);
                foreach (Schedule schedule in instance == null ? new List<Schedule>() : GetAttachedSchedules(instance, job).Where(s => s.Enabled).ToList())
                {
                    foreach (DateTime run in InstanceDAOStub.GetRuns(schedule, start, end))
                    {
                        events.Add(new JobScheduleItem { InstanceName = instance.Name, IntanceId = instance.Id, JobId = job.Id, JobName = job.Name, ScheduleRemoteId = schedule.RemoteId, StartTime = run, Status = JobScheduleItemStatus.Scheduled });
                    }
                }
            }
        }

        public void GenerateJobScheduleById(int jobID)
        {
        }

        /// <summary>
        /// The job on the instance is read from the in-memory lists: its schedules are the
        /// instance's schedules attached to it, and its steps are the job's steps.
        /// </summary>
        public RemoteJob GetRemoteJob(InstanceConnection instanceConnection, string jobName)
        {
            Instance instance;
            string description;
            Job job = FindJobOfInstance(instanceConnection.Id, jobName, out instance);
            return new RemoteJob
            {
                Id = job.Id,
                RemoteId = job.RemoteId,
                InstanceId = job.InstanceId,
                Name = job.Name,
                Description = StubDataSource.Instance.JobDescriptions.TryGetValue(job, out description) ? description : null,
                Enabled = job.Enabled,
                Owner = job.Owner,
                CategoryName = job.Category,
                CategoryId = job.CategoryId,
                HasMaintenanceMode = job.HasMaintenanceMode,
                NotifyConfiguration = new JobNotificationsConfiguration(),
                LocalServertarget = instance.Name,
                Schedules = job.Schedules,
                RemoteSchedule = GetAttachedSchedules(instance, job),
                RemoteSteps = (job.Steps ?? new List<JobStep>()).Select(s => new Step { Id = s.RemoteId, Name = s.Name, JobId = job.Id }).ToList()
            };
        }

        /// <summary>
        /// Applies the job's steps and schedules, then its own fields; a new name replaces the old
        /// one, on the job and on remoteJob, as the real update does.
        /// </summary>
        public void UpdateJob(InstanceConnection connection, RemoteJob remoteJob)
        {
            Instance instance;
            Job job = FindJobOfInstance(connection.Id, remoteJob.Name, out instance);
            if (remoteJob.RemoteSteps != null)
            {
                // All steps are replaced by the incoming list, in its order.
                job.Steps = GetSteps(job, remoteJob.RemoteSteps);
            }
            if (remoteJob.RemoteSchedule != null)
            {
                foreach (Schedule item in remoteJob.RemoteSchedule)
                {
                    EditSchedule(remoteJob.Name, connection, item);
                }
            }
            if (remoteJob.NewName != null)
            {
                remoteJob.Name = remoteJob.NewName;
            }
            job.Name = remoteJob.Name;
            job.Enabled = remoteJob.Enabled;
            job.Owner = remoteJob.Owner ?? job.Owner;
            job.Category = remoteJob.CategoryName ?? job.Category;
            if (remoteJob.Description != null)
            {
                StubDataSource.Instance.JobDescriptions[job] = remoteJob.Description;
            }
        }

        /// <summary>
        /// The job's steps made from the given ones, in their order, numbered from 1.
        /// </summary>
        private static List<JobStep> GetSteps(Job job, IList<Step> steps)
        {
            return steps.Select((s, i) => new JobStep { Id = i + 1, RemoteId = i + 1, Name = s.Name, JobId = job.Id }).ToList();
        }

        /// <summary>
        /// Acts on the instance's schedule list and on the job's attached schedules by the item's
        /// Status. Returns the new remote id for a New schedule and -1 otherwise.
        /// </summary>
        public int EditSchedule(string jobName, InstanceConnection instancaConnection, Schedule scheduleToUpdate)
        {
            Instance instance;
            Job job = FindJobOfInstance(instancaConnection.Id, jobName, out instance);
            int id = -1;
            switch (scheduleToUpdate.Status)
            {
                case EditStatus.New:
                    id = instance.Schedules.Select(s => s.RemoteId).DefaultIfEmpty(0).Max() + 1;
                    instance.Schedules.Add(new Schedule(scheduleToUpdate) { Id = id, RemoteId = id, InstanceId = instance.Id, Status = EditStatus.Unknown });
                    AttachSchedule(job, id);
                    break;
                case EditStatus.Updated:
                    Schedule stored = instance.Schedules.FirstOrDefault(s => s.RemoteId == scheduleToUpdate.RemoteId);
                    if (stored == null)
                    {
                        throw new DAOException(Messages.NonexistentSchedule);
                    }
                    AttachSchedule(job, scheduleToUpdate.RemoteId);
                    StubUtils.Instance.CopySchedule(stored, scheduleToUpdate);
                    break;
                case EditStatus.Picked:
                    AttachSchedule(job, scheduleToUpdate.RemoteId);
                    break;
                case EditStatus.Deleted:
                    foreach (JobSchedule detached in job.Schedules.Where(s => s.ScheduleId == scheduleToUpdate.RemoteId).ToList())
                    {
                        job.Schedules.Remove(detached);
                    }
                    break;
            }
            job.Scheduled = job.Schedules.Count > 0;
            return id;
        }

        /// <summary>
        /// Attaches the instance schedule with the given remote id once; a schedule already
        /// attached is left as it is.
        /// </summary>
        private void AttachSchedule(Job job, int remoteScheduleId)
        {
            if (!job.Schedules.Any(s => s.ScheduleId == remoteScheduleId))
            {
                job.Schedules.Add(new JobSchedule { Id = job.Schedules.Count + 1, JobId = job.Id, ScheduleId = remoteScheduleId, RemoteScheduleId = remoteScheduleId });
            }
        }

        /// <summary>
        /// Finds the job by name among the instance's jobs and makes sure it has a schedule list.
        /// </summary>
        private Job FindJobOfInstance(int instanceId, string jobName, out Instance instance)
        {
            instance = StubDataSource.Instance.Instances.FirstOrDefault(i => i.Id == instanceId);
            if (instance == null)
            {
                throw new DAOException(Messages.NonexistentInstance);
            }
            if (instance.Schedules == null)
            {
                instance.Schedules = new List<Schedule>();
            }
            Job job = StubDataSource.Instance.Jobs.FirstOrDefault(j => j.InstanceId == instanceId && j.Name == jobName);
            if (job == null)
            {
                throw new DAOException(Messages.NonexistentJob);
            }
            if (job.Schedules == null)
            {
                job.Schedules = new List<JobSchedule>();
            }
            return job;
        }

        /// <summary>
        /// Copies of the instance schedules attached to the job, so callers do not change the
        /// stored ones.
        /// </summary>
        private List<Schedule> GetAttachedSchedules(Instance instance, Job job)
        {
            return instance.Schedules.Where(s => job.Schedules.Any(js => js.ScheduleId == s.RemoteId)).Select(CopySchedule).ToList();
        }

        private static Schedule CopySchedule(Schedule schedule)
        {
            return new Schedule(schedule) { Id = schedule.Id, InstanceId = schedule.InstanceId };
        }

        public IList<Schedule> GetScheduleByJobId(int jobID, int instanceID, InstanceConnection instanceConnection)
        {
            Job job = StubDataSource.Instance.Jobs.FirstOrDefault(j => j.Id == jobID && j.InstanceId == instanceID);
            if (job == null)
            {
                throw new DAOException(Messages.NonexistentJob);
            }
            Instance instance;
            job = FindJobOfInstance(instanceConnection.Id, job.Name, out instance);
            return GetAttachedSchedules(instance, job);
        }

        public List<Schedule> ReadAllSchedulesOfInstance(InstanceConnection instanceConnection)
        {
            Instance instance = StubDataSource.Instance.Instances.FirstOrDefault(i => i.Id == instanceConnection.Id);
            return instance == null || instance.Schedules == null ? new List<Schedule>() : instance.Schedules.Select(CopySchedule).ToList();
        }

        /// <summary>
        /// True when the job of that instance is the successor of a relation in some job chain.
        /// </summary>
        public bool CheckJobBeforeDeleting(int jobId, int instanceId)
        {
            return StubDataSource.Instance.Jobs.Any(j => j.Id == jobId && j.InstanceId == instanceId)
                   && StubDataSource.Instance.JobChainRelation.Any(r => r.SuccessorJobId == jobId);
        }

        /// <summary>
        /// Returns null when the instance has no job of that name.
        /// </summary>
        public Job GetJob(int instanceId, string jobName)
        {
            return StubDataSource.Instance.Jobs.FirstOrDefault(j => j.InstanceId == instanceId && j.Name == jobName);
        }

        /// <summary>
        /// The names of the operators defined on every instance the jobs belong to.
        /// </summary>
        public List<string> GetAlertNotificationOperators(IList<Job> jobList)
        {
            IEnumerable<string> names = null;
            foreach (int instanceId in jobList.Select(j => j.InstanceId).Distinct())
            {
                IList<SysOperator> operators;
                StubDataSource.Instance.SysOperators.TryGetValue(instanceId, out operators);
                IEnumerable<string> instanceNames = (operators ?? new List<SysOperator>()).Select(o => o.Name);
                names = names == null ? instanceNames : names.Intersect(instanceNames);
            }
            return names == null ? new List<string>() : names.Distinct().ToList();
        }

        public List<Instance> GetInstanceOfJob(int jobid)
        {
            return StubDataSource.Instance.Instances.Where(i => StubDataSource.Instance.Jobs.Any(j => j.Id == jobid && j.InstanceId == i.Id)).ToList();
        }
    }



}
