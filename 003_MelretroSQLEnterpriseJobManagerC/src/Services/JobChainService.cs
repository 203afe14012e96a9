using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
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
    /// Service layer for job chains. It parses string ids and paging input, wraps DAO failures in
    /// ServiceException, and runs start and stop on a background thread.
    /// </summary>
    public class JobChainService
    {
        private const string productName = "SQL Enterprise Job Manager";
        private static readonly Logger logger = Logger.GetLogger(typeof(JobChainService));
        private IJobChainDAO jobChainDao;
        private INotificationsDAO notificationDAO;
        private ILogRecordDAO logRecordDAO;

        public JobChainService(IDAOProvider daoProvider)
        {
            try
            {
                this.jobChainDao = daoProvider.GetJobChainDAO();
                this.notificationDAO = daoProvider.GetNotificationDAO();
                this.logRecordDAO = daoProvider.GetLogRecordDAO();
            }
            catch(Exception ex)
            {
                throw new ServiceException("Error to get DaoProvider", ex);
            }
        }

        /// <summary>
        /// Return the filters for the jobs.
        /// </summary>
        /// <returns>A collection of JobChainFilterItem.</returns>
        public IList<FilterProperty> GetJobChainFilters()
        {
            var jobChainFilters = new List<FilterProperty>
            {
               // Basic
                new FilterProperty("JobChainStatus", "Status", FilterOperator.Equals),
                new FilterProperty("JobChainName", FilterOperator.Like),
                new FilterProperty("JobChainEnabled", "Enabled",FilterOperator.Equals),
                new FilterProperty("JobName", FilterOperator.Like),
                new FilterProperty("Instance", FilterOperator.Like),
                new FilterProperty("RunDuration", "RunDuration", FilterOperator.Range)
            };

            // Predefined config options
            ServiceFacade.Instance.FilterService.AddFiltersTo(
                typeof(JobChain),
                jobChainFilters,
                this.jobChainDao.GetPropertySummary);

            // Run detail filters are built in a separate list because they describe
            // JobChainRunDetails, not JobChain.
            var filterList = new List<FilterProperty>
            {
                // Job Chain Run Details
                new FilterProperty("JobChainRunDetails", "LastRunOutcome", FilterOperator.Equals)
            };

            ServiceFacade.Instance.FilterService.AddFiltersTo(
                typeof(JobChainRunDetails),
                filterList,
                this.jobChainDao.GetPropertySummary);

            // Only the first run detail filter is kept. Any entries AddFiltersTo appends to
            // filterList are dropped.
            jobChainFilters.Add(filterList[0]);

            return jobChainFilters;
        }

        /// <summary>
        /// Gets the job matching an Id.
        /// </summary>
        /// <param name="id">The Job Chain Id.</param>
        /// <returns>The job matching the Id in case it's on the repository otherwise returns null.</returns>
        /// <exception cref="ArgumentException">If the Id is not valid.</exception>
        /// <exception cref="ServiceException">If there is a problem in the service layer.</exception>
        public JobChain GetJobChainById(String id)
        {
            // Int32.Parse throws FormatException or OverflowException outside the try. Those
            // errors reach the caller unwrapped, and the same holds in the methods below.
            var idNumber = Int32.Parse(id);
            if (idNumber < 0)
            {
                throw new ArgumentException("Id must be positive");
            }

            // Any exception here, not only DAOException, is reported as a database read error.
            try
            {
                JobChain chain = jobChainDao.GetJobChainByIdFull(idNumber);

                return chain;
            }
            catch (Exception e)
            {
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        /// <summary>
        /// Allows for bulk refresh of target jobs in specified on the instance.
        /// </summary>
        public IList<JobChain> BulkRefresh(IList<JobChain> jobChainList)
        {
            List<int> jobChainIdList = jobChainList.Select(job => job.Id).ToList();
            return jobChainDao.BulkRefresh(jobChainIdList);
        }

        public void BulkEnable(IList<JobChain> jobChainList)
        {
            ActionJobChain(jobChainDao.BulkEnable, jobChainList);
        }

        public void BulkDisable(IList<JobChain> jobChainList)
        {
            ActionJobChain(jobChainDao.BulkDisable, jobChainList);
        }

        public void BulkDelete(IList<JobChain> jobChainList)
        {

            ActionJobChain(jobChainDao.BulkDelete, jobChainList);
            // The log text comes from the list's ToString, not from the chain names.
            logRecordDAO.WriteLog(LogType.Delete, jobChainList.ToString() + " Job deleted");
        }

        /// <summary>
        /// Rejects a null or empty list before grouping. Chains are grouped by id, and the DAO
        /// action receives the whole map at once.
        /// </summary>
        private void ActionJobChain(Action<IDictionary<int, IList<JobChain>>> action, IList<JobChain> joblist)
        {
            if (joblist == null || joblist.Count == 0)
                throw new ArgumentException(Messages.ListOfJobChainsIsNullOrEmpty);

            // Iterate over the job ids and pass them to the action.
            IDictionary<int, IList<JobChain>> jobsInstances = GetJobChainsIdByName(joblist);

            try
            {
                action(jobsInstances);
            }
            catch (DAOException ex)
            {
                throw new ServiceException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Groups chains by id. For example, ids 3, 5, 3 give {3: two chains, 5: one chain}. Keys
        /// follow first appearance, and duplicates are kept within their group.
        /// </summary>
        public IDictionary<int, IList<JobChain>> GetJobChainsIdByName(IList<JobChain> jobChainlist)
        {
            IDictionary<int, IList<JobChain>> jobsInstances = new Dictionary<int, IList<JobChain>>();

            // Creates a list with distinct 'Job ids'
            IList<int> JobChainIdList = jobChainlist.Select(jobchain => jobchain.Id).ToList().Distinct().ToList();

            // Iterates over the 'Job instances' and gets the 'Job Ids'
            foreach (int jobId in JobChainIdList)
            {
                IList<JobChain> jobInstances = jobChainlist.Where(jobchain => jobchain.Id == jobId).ToList();
                jobsInstances.Add(jobId, jobInstances);
            }

            return jobsInstances;
        }

        public PaginationWrapper<JobChain> GetJobChain(String stringOffset, String stringLimit, String sortBy)
        {
            return GetFilteredJobChain(stringOffset, stringLimit, sortBy, null);
        }

        /// <summary>
        /// Gets the filtered Jobs
        /// </summary>
        /// <param name="stringOffset">The string offset</param>
        /// <param name="stringLimit">The string limit</param>
        /// <param name="sortBy">The sorting</param>
        /// <param name="filterBy">The dictionary containing the filters</param>
        /// <returns>The wrapper containing the jobs and the pagination properties</returns>
        public PaginationWrapper<JobChain> GetFilteredJobChain(String stringOffset, String stringLimit, String sortBy, IList<FilterProperty> filterBy)
        {
            int offset;
            int limit;
            try
            {
                // Defaults are offset 0 and limit 100 when the input is blank.
                offset = ConvertHelper.Instance.ConvertStringToPositiveInteger(stringOffset, 0);
                limit = ConvertHelper.Instance.ConvertStringToPositiveInteger(stringLimit, 100);
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(logger, Messages.GetPageInvalidParameters, e);
                throw new ServiceException(Messages.GetPageInvalidParameters, e);
            }

            Sorter sorter = SortHelper.Instance.GetSingleSorter(sortBy);

            try
            {
                // A null filter list uses the unfiltered query. An empty list still goes to the
                // filtered query.
                if (filterBy == null)
                {
                    return jobChainDao.GetPagedJobChain(offset, limit, sorter);
                }

                return jobChainDao.GetPagedJobChain(offset, limit, sorter, filterBy);
            }
            catch (DAOException e)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, e);
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        /// <summary>
        /// Gets the job chain matching an Id.
        /// </summary>
        /// <param name="id">The JobChain Id.</param>
        /// <returns>The Job Chain matching the Id in case it's on the repository otherwise returns null.</returns>
        /// <exception cref="ArgumentException">If the id is not valid.</exception>
        /// <exception cref="ServiceException">If there is a problem in the service layer.</exception>
        public JobChainDetail GetJobChainDetailById(String id)
        {
            var idNumber = Int32.Parse(id);
            if (idNumber < 0)
            {
                throw new ArgumentException("Id must be positive");
            }

            try
            {
                JobChainDetail detail = jobChainDao.GetJobChainDetailByIdFull(idNumber);

                return detail;
            }
            catch (Exception e)
            {
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        /// <summary>
        /// Gets the job chain summary
        /// </summary>
        /// <returns>The job chain summary</returns>
        /// <exception cref="ServiceException">If there is a problem in the service layer.</exception>
        public JobChainSummary GetJobChainSummary()
        {
            try
            {
                return jobChainDao.GetJobChainSummary();
            }
            catch (DAOException e)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, e);
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        /// <summary>
        /// Stops chains one by one. A DAO failure aborts the rest, and chains already stopped stay
        /// stopped.
        /// </summary>
        public void StopJobChain(IList<JobChain> jobChainList, JobChainAction jobChainAction)
        {
            IList<JobChainRelation> JobList;

            try
            {
                foreach (JobChain jobchain in jobChainList)
                {
                    JobList = GetJobChainFullDetail(jobchain.Id.ToString());
                    jobChainDao.StopJobChain(jobchain.Id, JobList, jobChainAction);
                }
            }
            catch (DAOException e)
            {
                ExceptionLogger.Log(logger, Messages.UnableToStartOrStop, e);
                throw new ServiceException(e.Message, e);
            }
        }

        /// <summary>
        /// This Operation handle the StartJobChain and StopJobChain
        /// </summary>
        /// <param name="jobChainId">The job chain id</param>
        /// <param name="jobChainAction">The action to execute</param>
        /// <exception cref="ArgumentException">If the id is negative or "execute" is not true or false.</exception>
        /// <exception cref="ServiceException">If there is a problem in the service layer.</exception>
        public void StartOrStopJobChain(String jobChainId, JobChainAction jobChainAction)
        {
            string execute;
            bool executeAction;
            if (!jobChainAction.Action.TryGetValue("execute", out execute) || !bool.TryParse(execute, out executeAction))
            {
                throw new ArgumentException(Messages.UnknownActionJobChain);
            }
            IList<JobChainRelation> JobList;
            JobList = GetJobChainFullDetail(jobChainId);
            if (JobList.Count > 0)
            {
                // The root is read from the first relation. The instance id stays 0 when no
                // relation has the root job id.
                int rootjobId = JobList[0].RootJobId;
                int instanceid = 0;
                foreach (JobChainRelation relationship in JobList)
                {
                    if (relationship.JobId == rootjobId)
                    {
                        instanceid = relationship.InstanceId;
                        break;
                    }
                }
                // Runs in the background, so the caller returns at once; the action is read above,
                // where a bad one still reaches the caller. An error on the thread goes no further:
                // a service error is logged by StartChainAndHandleAlerts, any other one here.
                Thread chainThread = new Thread(() =>
                {
                    try { StartChainAndHandleAlerts(jobChainAction, JobList, rootjobId, instanceid, false); }
                    catch (ServiceException) { }
                    catch (Exception e) { ExceptionLogger.Log(logger, Messages.UnableToStartOrStop, e); }
                })
                {
                    Name = "Thread for jobchain id - " + rootjobId
                };
                chainThread.Start();
            }
        }

        /// <summary>
        /// Emails go out only when the DAO reports sent alerts and at least one recipient exists.
        /// </summary>
        public void StartChainAndHandleAlerts(JobChainAction jobChainAction, IList<JobChainRelation> JobList, int rootjobId, int instanceid, bool scheduled)
        {
            try
            {
                EmailNotificationConfiguration emailSettings = new EmailNotificationConfiguration();
                List<Dictionary<string, string>> ListofAlertsSent = new List<Dictionary<string, string>>();

                //Start or Stop
                ListofAlertsSent = jobChainDao.StartStopJobChain(rootjobId, instanceid, JobList, jobChainAction, scheduled);

                if (ListofAlertsSent.Count > 0)
                {
                    CommonUserCollection lstCommonUsers = notificationDAO.GetUsersFromEJM();
                    emailSettings = notificationDAO.GetEmailNotificationConfiguration();

                    foreach (CommonUser user in lstCommonUsers)
                    {
                        // An address the list already holds (',' or ';' separated) is not added
                        // again, so the stored list does not grow on every run.
                        if (!String.IsNullOrEmpty(user.EmailAddress) && !(emailSettings.ToList ?? String.Empty).Split(',', ';').Select(address => address.Trim()).Contains(user.EmailAddress))
                        {
                            // Each address is added with a leading comma. For example, "" becomes
                            // ",a@x" then ",a@x,b@y".
                            emailSettings.ToList = emailSettings.ToList + "," + user.EmailAddress;
                        }
                    }
                    if (!String.IsNullOrEmpty(emailSettings.ToList))
                    {
                        // Drops the leading comma left when the list started empty; a list that
                        // held addresses keeps its first one whole. The widened recipient list is
                        // then stored back into the shared settings.
                        emailSettings.ToList = emailSettings.ToList.TrimStart(',');
                        notificationDAO.SetEmailNotificationConfiguration(emailSettings);
                        Services.Notifications.EmailSender emailSender = new Services.Notifications.EmailSender(emailSettings);

                        foreach (Dictionary<string, string> dictAlerts in ListofAlertsSent)
                        {
                            // Each email holds the lines of its own alert only.
                            string content = "Following alert conditions were checked : \n";
                            foreach (KeyValuePair<string, string> item in dictAlerts)
                            {
                                content = content + item.Key + " : " + item.Value + "\n";
                            }
                            emailSender.SendEmail(string.Format("{0} - Job Chain Alerts", productName), string.Format("This is an email generated by {0} to notify alerts. {1}", productName, content));
                        }
                    }

                }
            }
            catch (DAOException e)
            {
                logger.Error("Error while start/stop job chain and raising job chain alert - " + e.Message);
                ExceptionLogger.Log(logger, Messages.UnableToStartOrStop, e);
                throw new ServiceException(e.Message, e);
            }
            catch (SubscriptionsException e)
            {
                logger.DebugFormat("DebugFormat Exception while getting email settings : " + e.Message, new object[0]);
                logger.Error("Exception while getting email settings : " + e.Message);
            }

        }

        public IList<JobChainRelation> GetJobChainFullDetail(String id)
        {
            var idNumber = Int32.Parse(id);
            if (idNumber < 0)
            {
                throw new ArgumentException("Id must be positive");
            }

            try
            {
                IList<JobChainRelation> joblist = jobChainDao.GetJobChainDetail(idNumber);

                return joblist;
            }
            catch (Exception e)
            {
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        public JobChainStatus GetJobChainStatus(String jobChainId)
        {
            var idNumber = Int32.Parse(jobChainId);
            if (idNumber < 0)
            {
                throw new ArgumentException("Id must be positive");
            }

            try
            {
                JobChainStatus status = jobChainDao.GetJobChainStatus(idNumber);

                return status;
            }
            catch (Exception e)
            {
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        public JobChain GetCompleteJobChain(String id)
        {
            var idNumber = Int32.Parse(id);
            if (idNumber < 0)
            {
                throw new ArgumentException("Id must be positive");
            }

            try
            {
                JobChain jobChain = GetJobChainById(id);

                // The root job is loaded only to get its instance id. A missing chain or job
                // causes a NullReferenceException, which is wrapped as a read error.
                Job rootJob = ServiceFacade.Instance.JobService.GetJobById(jobChain.RootJobID.ToString(), jobChain.InstanceId.ToString());

                InstanceConnection setting = GetInstanceConnection(rootJob.InstanceId.ToString());

                JobChain completeJobChain = jobChainDao.GetCompleteJobChain(idNumber, setting);

                return completeJobChain;

            }
            catch (Exception e)
            {
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        private InstanceConnection GetInstanceConnection(string instanceId)
        {
            // A non-positive or blank instance id defaults to 0.
            int pInstanceId = ConvertHelper.Instance.ConvertStringToPositiveInteger(instanceId, 0);

            InstanceConnection instanceSetting = ServiceFacade.Instance.InstanceService.GetInstanceConnectionById(pInstanceId);

            return instanceSetting;
        }

        public bool AddJobChainToJobChain(String jobChainId, JobChainRelation jobChainRelation)
        {
            var idNumber = Int32.Parse(jobChainId);
            if (idNumber < 0)
            {
                throw new ArgumentException("Id must be positive");
            }

            try
            {
                return jobChainDao.AddJobChainToJobChain(idNumber, jobChainRelation);
            }
            catch (Exception e)
            {
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        public IList<JobChainRelation> AddJobToJobChain(IList<JobChainRelation> jobRelationship, String jobChainID)
        {
            var idNumber = Int32.Parse(jobChainID);
            if (idNumber < 0)
            {
                throw new ArgumentException("Id must be positive");
            }

            try
            {
                return jobChainDao.AddJobToJobChain(jobRelationship, idNumber);
            }
            catch (Exception e)
            {
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        public IList<JobChainRelation> UpdateJobToJobChain(UpdateJobChainRelation updateRelation, String jobChainID)
        {
            var idNumber = Int32.Parse(jobChainID);
            if (idNumber < 0)
            {
                throw new ArgumentException("Id must be positive");
            }

            try
            {
                return jobChainDao.UpdateJobToJobChain(updateRelation, idNumber);
            }
            catch (DAOException e)
            {
                throw new ServiceException(e.Message, e);
            }
        }
    }
}
