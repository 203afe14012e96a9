/*
 * Service layer for managed SQL Server instances and for the jobs, schedules, categories, job
 * chains and Windows tasks on them. Many methods turn a text id into an InstanceConnection through
 * GetInstanceConnection, escape quotes in user-supplied names, call a DAO, write a log record
 * through logRecordDAO and turn DAOException into ServiceException. Changes to the set of managed
 * instances are announced in two ways: through OnConfigurationChanged, and by raising collector
 * version counters on ServiceFacade so that listeners and collectors reload. Saves to instances,
 * schedules and categories are serialized by per-table locks, and on an Express Edition repository
 * a daily timer runs grooming. Moving a single run of a recurring schedule splits it into several
 * remote schedules plus a one-time run, and each piece is mirrored in a local row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Collector;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Core.Services.Discovery;
using Melretro.SQLEnterpriseJobManager.Core.Services.Licensing;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Constants;
using Melretro.SQLEnterpriseJobManager.Core.Repository;

namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    /// <summary>
    /// Apart from the DAO references set in the constructor, the three table locks and the grooming
    /// timer, no state is kept between calls. Each public method names its target instance, job,
    /// chain or task by id in its arguments, so one object can serve every managed instance.
    /// </summary>
    public class InstanceService
    {
        /// <summary>
        /// Static, so every InstanceService object writes through the same logger.
        /// </summary>
        static TracerX.Logger logger = TracerX.Logger.GetLogger(typeof(InstanceService));

        /// <summary>
        /// Key that must be present in JobAction.Action and TaskAction.Action for StartOrStopJob
        /// and StartOrStopTask; without it those methods throw ArgumentException before any DAO
        /// write.
        /// </summary>
        private const string Execute = "execute";
        /// <summary>
        /// Key required in the action dictionaries of all three EnableOrDisable overloads; a
        /// request lacking it is rejected with ArgumentException.
        /// </summary>
        private const string Enable = "enable";
        /// <summary>
        /// Optional key in JobAction.Action. When it is present, StartOrStopJob starts the job from
        /// the named step through StartJobByStep instead of calling jobDao.StartStopJob.
        /// </summary>
        private const string StepName = "stepName";

        /// <summary>
        /// Built with the network scan interval from configuration; GetNotManagedInstances asks it
        /// for the instance names currently visible on the network.
        /// </summary>
        private NetworkInstanceDiscovery networkInstanceDiscovery;
        private LicenseMonitor licenseMonitor;
        /// <summary>
        /// Set only when the repository database is Express Edition. Keeping the reference in a
        /// field keeps the System.Threading.Timer reachable, since an unreferenced timer can be
        /// garbage collected and stop firing.
        /// </summary>
        private Timer groomingTimer;

        private IInstanceDAO instanceDao;
        private IJobDAO jobDao;
        private ITaskDAO taskDao;
        private IRolesDAO rolesDAO;
        private ILogRecordDAO logRecordDAO;
        private IJobChainDAO jobChainDao;
        private INotificationsDAO notificationDAO;

        /// <summary>
        /// Raised with a list of InstanceChange entries (Added, Updated or Removed) after instance
        /// rows change. It is invoked directly, so handlers run synchronously on the caller's
        /// thread before the method continues.
        /// </summary>
        public event EventHandler<ConfigurationChangeArgs> OnConfigurationChanged;

        // One lock per table
        object writeLockInstances = new Object();
        /// <summary>
        /// Serializes the read-then-write in SaveSchedule and the bulk delete in
        /// SynchronizeSchedules within this object, so two saves of one remote schedule cannot both
        /// find no local id and both insert.
        /// </summary>
        object writeLockSchedules = new Object();
        /// <summary>
        /// Plays the same role as writeLockSchedules, for SaveCategory and SynchronizeCategories.
        /// </summary>
        object writeLockCategories = new Object();
        /// <summary>
        /// Static, unlike the table locks, so Removed notifications from every InstanceService
        /// object are raised one batch at a time.
        /// </summary>
        static object SyncRemoveInstanceLock = new object();

        /// <summary>
        /// Takes every DAO from the provider once; the grooming timer is armed only when the
        /// repository reports Express Edition.
        /// </summary>
        public InstanceService(IDAOProvider daoProvider)
        {
            instanceDao = daoProvider.GetInstanceDAO();
            jobDao = daoProvider.GetJobDAO();
            taskDao = daoProvider.GetTaskDAO();

            jobChainDao = daoProvider.GetJobChainDAO();
            notificationDAO = daoProvider.GetNotificationDAO();

            rolesDAO = daoProvider.GetRolesDAO();
            logRecordDAO = daoProvider.GetLogRecordDAO();

            networkInstanceDiscovery = new NetworkInstanceDiscovery(ConfigurationFacade.Instance.NetworkScanPerMinutes);
            licenseMonitor = new LicenseMonitor();


            // Only DAOException is caught. A failed edition check is logged and leaves the service
            // usable without grooming, instead of failing construction.
            try
            {
                if (instanceDao.IsExpressEdition())
                {
                    // Milliseconds until the next 01:00 local time. The timer first fires then and
                    // repeats every Constants.MillisecondsInDay, passing a null state to
                    // GroomingData.
                    int dueTime = CalculateGroomingStartRunTime();
                    logger.Info("Initialize grooming process for 'Express Edition' to start every day at ", DateTime.Now.AddMilliseconds(dueTime).ToShortTimeString());
                    groomingTimer = new Timer(GroomingData,
                                                  null,
                                                  dueTime,
                                                  Constants.MillisecondsInDay);
                }
            }
            catch(DAOException ex)
            {
                ExceptionLogger.Log(logger, "Error initializing grooming process", ex);
            }
        }
        /// <summary>
        /// Returns the DAO list as is; unlike most methods here, a DAOException is not wrapped in
        /// ServiceException.
        /// </summary>
        public IList<Domain.Instance> GetManagedInstances()
        {
            return instanceDao.GetManagedInstances();
        }

        public PaginationWrapper<Domain.Instance> GetManagedInstances(string offset, string limit, string property)
        {
            return GetManagedInstances(offset, limit, property, null);
        }

        /// <summary>
        /// Parses the sorting and paging text, then asks the DAO for one filtered page. A bad sort
        /// property surfaces as ArgumentException, bad paging text as ServiceException with the
        /// invalid-parameters message, and a database failure as ServiceException with the
        /// read-error message.
        /// </summary>
        public PaginationWrapper<Domain.Instance> GetManagedInstances(string stringOffset, string stringLimit, string property, IList<FilterProperty> filterBy)
        {
            int offset, limit;
            Sorter sorter;

            try
            {
                sorter = SortHelper.Instance.GetSingleSorter(property);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(Domain.Messages.SortParameters, ex);
            }

            try
            {
                // 0 and 100 are passed to the helper as the default offset and the default page
                // size.
                offset = ConvertHelper.Instance.ConvertStringToPositiveInteger(stringOffset, 0);
                limit = ConvertHelper.Instance.ConvertStringToPositiveInteger(stringLimit, 100);

            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(logger, Messages.GetPageInvalidParameters, ex);
                throw new ServiceException(Messages.GetPageInvalidParameters, ex);
            }

            try
            {
                // filterBy may be null, which is what the three-argument overload passes.
                return instanceDao.GetFilteredManagedInstances(offset, limit, sorter, filterBy);
            }
            catch (DAOException ex)
            {
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }

        /// <summary>
        /// Summary figures come straight from the DAO; a read failure becomes ServiceException with
        /// the read-error message.
        /// </summary>
        public InstanceSummary GetSummary()
        {
            try
            {
                return instanceDao.GetSummary();
            }
            catch (DAOException ex)
            {
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }

        public IList<InstanceConnection> GetAllInstanceConnections()
        {
            try
            {
                return instanceDao.GetAllInstanceConnections();
            }
            catch (DAOException ex)
            {
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }

        /// <summary>
        /// Registers a new managed instance. It validates and escapes the input, normalizes the
        /// name, rejects a duplicate managed entry, fills default status and credential values,
        /// stores the instance, applies the maintenance-mode time offset, then notifies listeners
        /// and collectors. The passed instance is changed in place, and the returned object comes
        /// from the DAO.
        /// </summary>
        public Domain.Instance AddInstance(Domain.Instance instance)
        {
            ArgumentHelper.AssertNotNull(instance, "instance");
            ArgumentHelper.AssertNotNullOrEmpty(instance.Name, "instance.Name");

            // Encode some necessary characters
            Func<String, string> encodeProperty = propertyValue =>
            {
                // Null passes through unchanged; any other value goes through
                // SqlServerHelper.EscapeQuotes, which doubles single quotes.
                if (propertyValue == null)
                {
                    return null;
                }
                return SqlServerHelper.EscapeQuotes(propertyValue);
            };

            // Only the maintenance-mode remote schedule name is escaped here, and only when
            // maintenance mode is Yes and a remote schedule is attached. The name is overwritten
            // on the caller's object.
            if (instance.MaintenanceMode != null)
            {
                if (instance.MaintenanceMode.hasMaintenance == HasMaintenance.Yes)
                {
                    if (instance.MaintenanceMode.RemoteSchedule != null)
                    {
                        Schedule schedule = instance.MaintenanceMode.RemoteSchedule;
                        instance.MaintenanceMode.RemoteSchedule.Name = encodeProperty(schedule.Name);
                    }
                }
            }

            using (logger.InfoCall(string.Format("AddInstance({0})", instance.Name)))
            {
                // Normalizing before the lookup makes the duplicate check compare the stored form
                // of the name rather than the form the user typed.
                instance.Name = SqlServerHelper.NormalizeSqlServerInstanceName(instance.Name);

                var sqlInstance = instanceDao.GetInstanceByName(instance.Name);

                // A match blocks the add only when the names are equal ignoring case and the
                // existing row is managed. An unmanaged row with the same name does not stop the
                // call, and the instance goes on to instanceDao.AddInstance.
                if (sqlInstance != null && string.Equals(sqlInstance.Name, instance.Name, StringComparison.OrdinalIgnoreCase) && sqlInstance.Managed)
                {
                    throw new InstanceAlreadyExistsException(instance.Name, sqlInstance.Name);
                }

                // A new entry always starts managed, with instance and agent status Unknown; these
                // values stay stored until a later update changes them.
                instance.Managed = true;
                instance.Status = InstanceStatus.Unknown;
                instance.AgentStatus = AgentStatus.Unknown;

                // With integrated security no SQL login or password is kept, so any values the
                // caller sent are blanked before storage.
                if (instance.Credentials.AuthType == SqlServerSecurityModel.Integrated)
                {
                    instance.Credentials.Login = "";
                    instance.Credentials.Password = "";
                }

                // WMI credentials follow the same rule: integrated security clears login and
                // password. The Error-level log lines here only trace which branch ran.
                if (instance.WmiCredentials != null && instance.WmiCredentials.AuthType == SqlServerSecurityModel.Integrated)
                {
                    logger.Error("WMI Credentials are not null");
                    instance.WmiCredentials.Login = "";
                    instance.WmiCredentials.Password = "";
                }

                // Missing WMI credentials default to integrated security with empty login and
                // password, so the stored instance always has a WMICredentials object.
                if (instance.WmiCredentials == null)
                {
                    logger.Error("WMI Credentials are null");
                    instance.WmiCredentials = new WMICredentials { AuthType = SqlServerSecurityModel.Integrated, Login = "", Password = "" };
                }

                logger.Error("Going to Add Instance");
                var newInstance = instanceDao.AddInstance(instance);

                // The offset step runs only when the DAO filled both Edition and Version on the
                // returned instance and the request asked for maintenance mode. The offset in
                // minutes is read from the instance through its stored connection, then passed
                // with the new instance to UpdateDateTimeForMM.
                if (!string.IsNullOrEmpty(newInstance.Edition) && !string.IsNullOrEmpty(newInstance.Version))
                {
                    if (instance.MaintenanceMode != null && instance.MaintenanceMode.hasMaintenance == HasMaintenance.Yes)
                    {
                        InstanceConnection instanceConnection = GetInstanceConnection(newInstance.Id.ToString());
                        int offSetOnMinutes = instanceDao.GetOffSetOnMinutes(instanceConnection);
                        instanceDao.UpdateDateTimeForMM(offSetOnMinutes, newInstance);
                    }
                }
                if (OnConfigurationChanged != null)
                {
                    // One Added change for the new id; listeners receive it before the collector
                    // instance version is raised.
                    var args = new ConfigurationChangeArgs()
                    {
                        InstanceChanges = new List<InstanceChange>()
                        {
                            new InstanceChange()
                            {
                                InstanceId = newInstance.Id,
                                ChangeType = ChangeType.Added
                            }
                        }
                    };
                    OnConfigurationChanged.Invoke(this, args);
                }
                // Increment instance version object in database
                ServiceFacade.Instance.CollectorService.IncreaseCollectedInstanceVersion();

                return newInstance;
            }
        }

        /// <summary>
        /// Checks that the given credentials work and that the login holds sysadmin. The argument
        /// must really be an InstanceConnection: the as-cast gives null for any other
        /// Domain.Instance, and the next property access then throws NullReferenceException.
        /// </summary>
        public Domain.Instance ValidateInstanceConnection(Domain.Instance instance)
        {
            instance.Name = SqlServerHelper.NormalizeSqlServerInstanceName(instance.Name);
            InstanceConnection instanceConnection = instance as InstanceConnection;
            // The SQL connection is tested whenever Login is non-null, including an empty login
            // used with integrated security. The WMI connection is tested only for a non-empty
            // login.
            if (instanceConnection.UserCredentials.Login != null)
            {
                instanceDao.VerifyInstanceConnection(instanceConnection);
            }
            if (!string.IsNullOrEmpty(instanceConnection.WMIUserCredentials.Login))
            {
                instanceDao.VerifyWmiConnection(instanceConnection);
            }
            // Null login and password become empty strings before the sysadmin check, which reuses
            // the same connection object; the caller sees these changes on the returned instance.
            if (instanceConnection.UserCredentials.Login == null)
            {
                instanceConnection.UserCredentials.Login = string.Empty;
            }
            if (instanceConnection.UserCredentials.Password == null)
            {
                instanceConnection.UserCredentials.Password = string.Empty;
            }
            // A failed sysadmin check throws NoSysAdminRoleException with the InvalidSysAdminRole
            // code; a successful call returns the same object with its name normalized.
            if (!(instanceDao.HaveSysAdminPermission(instanceConnection)))
            {
                throw new NoSysAdminRoleException(Common.Exceptions.CoreErrorCode.InvalidSysAdminRole, "'sysadmin' role wasn't defined for user");
            }

            return instance;
        }

        /// <summary>
        /// Starts or stops a job on every instance that holds it, looked up by job id. A
        /// non-numeric job id makes Int32.Parse throw FormatException; that is not a DAOException,
        /// so it leaves the method before the first catch.
        /// </summary>
        public void StartOrStopJob(string instanceId, string jobIb, JobAction jobAction)
        {
            List<Instance> instances = new List<Instance>();
            try
            {
                instances = jobDao.GetInstanceOfJob(Int32.Parse(jobIb));
            }
            catch (DAOException dAOException)
            {
                throw new DAOException(Messages.UnableToGetInstanceConnection, dAOException);
            }
            try
            {
                //check if agent service is running 
                foreach (Instance instance in instances)
                {
                    AgentStatus status = instanceDao.GetSqlAgentInstanceStatus(instance.Id);
                    if (status != AgentStatus.Running)
                    {
                        throw new ServiceException("SQL Server Agent is not running for instance " + instance.Name);
                    }
                }

                foreach (Instance instance in instances)
                {
                    InstanceData instanceData = new InstanceData(instance.Id.ToString(), jobIb);
                    InstanceConnection instanceConnection;

                    try
                    {
                        instanceConnection = GetInstanceConnectionById(instanceData.InstanceId.Value);
                    }
                    catch (Exception ex)
                    {
                        throw new ServiceException(Messages.UnableToGetInstanceConnection, ex);
                    }

                    // The execute-key check sits inside the loop, so with no instances it is never
                    // reached and the call does nothing.
                    if (!jobAction.Action.ContainsKey(Execute))
                    {
                        throw new ArgumentException(Messages.UnknownActionJob);
                    }

                    // With a stepName key, the job is started from that step on the first instance
                    // only, and the method returns without visiting the rest of the list.
                    if (jobAction.Action.ContainsKey(StepName))
                    {
                        Console.WriteLine("Start job by step={0}", StepName);
                        StartJobByStep(instanceConnection, instanceData.JobId.Value, jobAction.Action[StepName]);
                        return;
                    }
                    try
                    {
                        jobDao.StartStopJob(instanceConnection, instanceData.JobId.Value, jobAction);
                        // The log text embeds jobAction by string concatenation, so it shows
                        // whatever its ToString returns.
                        logRecordDAO.WriteLog(DAO.LogType.Modify, instanceConnection.Name, " jobChain =" + instanceData.JobId.Value + " Job state changed =" + jobAction);
                    }
                    catch (DAOException dAOException)
                    {
                        ExceptionLogger.Log(logger, Messages.UnableToStartOrStop, dAOException);
                        throw new ServiceException(dAOException.Message, dAOException);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure above, including ArgumentException and ServiceException, is
                // rewrapped here as a ServiceException that carries only the message, without the
                // inner exception.
                throw new ServiceException(ex.Message);
            }
        }

        /// <summary>
        /// Deletes the job on every instance that holds it and writes one log record per deletion.
        /// The first failure stops the loop: instances earlier in the list keep the deletion and
        /// later ones keep the job. The error reaches the caller wrapped twice in ServiceException.
        /// </summary>
        public void DeleteJob(string instanceId, string jobId)
        {
            List<Instance> instances = new List<Instance>();
            try
            {
                instances = jobDao.GetInstanceOfJob(Int32.Parse(jobId));
            }
            catch (DAOException dAOException)
            {
                throw new DAOException(Messages.UnableToGetInstanceConnection, dAOException);
            }
            try
            {
                foreach (Instance instance in instances)
                {
                    InstanceData instanceData = new InstanceData(instance.Id.ToString(), jobId);
                    InstanceConnection instanceConnection = GetInstanceConnectionById(instanceData.InstanceId.Value);
                    try
                    {
                        jobDao.DeleteJob(instanceConnection, instanceData.JobId.Value);
                        logRecordDAO.WriteLog(DAO.LogType.Delete, instanceConnection.Name, " jobid =" + jobId + " Job deleted");
                    }
                    catch (DAOException dAOException)
                    {
                        throw new ServiceException(dAOException.Message, dAOException);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.DebugFormat("Exception while deleting job" + ex.Message);
                throw new ServiceException(ex.Message, ex);
            }
        }

        /// <summary>
        /// The chain is deleted by its id alone; instanceId is not used. JobChainId.Value throws
        /// InvalidOperationException if the helper gave no value, and that exception is not caught
        /// here.
        /// </summary>
        public void DeleteJobChain(string instanceId, string jobChainId)
        {
            InstanceService.GetInstanceData instanceData = new GetInstanceData(jobChainId);
            try
            {
                jobChainDao.DeleteJobChain(instanceData.JobChainId.Value);
                logRecordDAO.WriteLog(DAO.LogType.Delete, " jobChainId =" + jobChainId + " Job deleted");
            }

            catch (DAOException dAOException)
            {
                throw new ServiceException(dAOException.Message, dAOException);
            }
        }

        /// <summary>
        /// Enables or disables a job chain after checking for the enable key; DAO failures become
        /// ServiceException with the DAO message.
        /// </summary>
        public void EnableOrDisable(string jobChainId, JobChainAction jobChainAction)
        {
            InstanceService.GetInstanceData instanceData = new GetInstanceData(jobChainId);
            if (!jobChainAction.Action.ContainsKey(Enable))
            {
                throw new ArgumentException(Messages.UnknownActionJob);
            }
            try
            {
                jobChainDao.EnableDisableJobChain(instanceData.JobChainId.Value, jobChainAction);
                logRecordDAO.WriteLog(DAO.LogType.Modify, " jobChain =" + jobChainId + " Job state changed = " + jobChainAction);
            }
            catch (DAOException dAOException)
            {
                throw new ServiceException(dAOException.Message, dAOException);
            }
        }

        /// <summary>
        /// Per-instance form of enable/disable for a job. Any failure inside the loop, including
        /// the missing-key ArgumentException and DAO errors, reaches the caller as ServiceException
        /// with the unable-to-get-connection message and the original exception inside.
        /// </summary>
        public void EnableOrDisable(string instanceId, string jobId, JobAction jobAction)
        {
            InstanceData instanceData = new InstanceData();
            List<Instance> instances = new List<Instance>();
            InstanceConnection instanceConnection;
            try
            {
                instances = jobDao.GetInstanceOfJob(Int32.Parse(jobId));
            }
            catch (DAOException dAOException)
            {
                throw new DAOException(Messages.UnableToGetInstanceConnection, dAOException);
            }
            try
            {
                foreach (Instance instance in instances)
                {
                    instanceData = new InstanceData(instance.Id.ToString(), jobId);
                    instanceConnection = GetInstanceConnectionById(instanceData.InstanceId.Value);
                    if (!jobAction.Action.ContainsKey(Enable))
                    {
                        throw new ArgumentException(Messages.UnknownActionJob);
                    }
                    try
                    {
                        jobDao.EnableDisableJob(instanceConnection, instanceData.JobId.Value, jobAction);
                        logRecordDAO.WriteLog(DAO.LogType.Modify, instanceConnection.Name, " jobChain =" + instanceData.JobId.Value + " Job state changed = " + jobAction);
                    }
                    catch (DAOException dAOException)
                    {
                        throw new ServiceException(dAOException.Message, dAOException);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ServiceException(Messages.UnableToGetInstanceConnection, ex);
            }
        }

        /// <summary>
        /// The job id comes from InstanceData and the instance id from Convert.ToInt32. Only
        /// DAOException is caught, so a non-numeric instance id throws FormatException unwrapped.
        /// </summary>
        public Job RefreshJob(string instanceId, string jobId)
        {
            InstanceData instanceData = new InstanceData(instanceId, jobId);
            try
            {
                return jobDao.RefreshData(instanceData.JobId.Value, Convert.ToInt32(instanceId));
            }
            catch (DAOException dAOException)
            {
                throw new ServiceException(Messages.UnableToRefresh, dAOException);
            }
        }

        /// <summary>
        /// Central lookup behind GetInstanceConnection. Any exception, not only DAOException, is
        /// logged and turned into ServiceException with the unable-to-get-connection message, so
        /// callers that catch only DAOException let this one through.
        /// </summary>
        public InstanceConnection GetInstanceConnectionById(int instanceId)
        {
            try
            {
                return instanceDao.GetInstanceConnectionById(instanceId);
            }
            catch (Exception dAOException)
            {
                logger.Error("Exception while Getting Instance Connection By Id - " + dAOException.Message);
                ExceptionLogger.Log(logger, Messages.UnableToGetInstanceConnection, dAOException);
                throw new ServiceException(Messages.UnableToGetInstanceConnection, dAOException);
            }
        }

        /// <summary>
        /// DAO failures are rewrapped as DAOException, not ServiceException; StartOrStopJob's outer
        /// catch then turns them into ServiceException.
        /// </summary>
        public void StartJobByStep(InstanceConnection instanceConnection, int jobId, string stepName)
        {
            try
            {
                jobDao.StartJobByStep(instanceConnection, jobId, stepName);
            }
            catch (DAOException dAOException)
            {
                throw new DAOException(Messages.UnableToStartOrStop, dAOException);
            }
        }

        /// <summary>
        /// Inserts or updates under writeLockInstances: an Id above zero means update, with
        /// fromRemote passed to the DAO; otherwise insert. The log record is written after the lock
        /// is released and outside the try, so a failure there is not wrapped.
        /// </summary>
        public Domain.Instance SaveInstance(Domain.Instance instance, bool fromRemote)
        {
            if (instance == null)
            {
                throw new ServiceException(Messages.NotNullInstance);
            }

            Domain.Instance savedInstance;
            try
            {
                lock (writeLockInstances)
                {
                    savedInstance = (instance.Id > 0) ? instanceDao.UpdateInstance(instance, fromRemote) : instanceDao.AddInstance(instance);
                }
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, dAOException);
                throw new ServiceException(Messages.DatabaseReadError, dAOException);
            }
            logRecordDAO.WriteLog(DAO.LogType.Added, instance.Name, " Instance =" + instance.Name + " Addedd or Updated");

            return savedInstance;
        }

        /// <summary>
        /// Returns eight fixed filters plus those FilterService adds for Domain.Instance;
        /// FilterService is given instanceDao.GetPropertySummary as a callback. A new list is built
        /// on every call, so callers may change it.
        /// </summary>
        public IList<FilterProperty> GetInstanceFilters()
        {
            List<FilterProperty> filterProperties = new List<FilterProperty>
			{
				new FilterProperty("Instance", FilterOperator.Like),
				new FilterProperty("Owner", FilterOperator.Equals),
				new FilterProperty("Location", FilterOperator.Equals),
				new FilterProperty("Version", FilterOperator.Equals),
				new FilterProperty("InstanceStatus", "Status", FilterOperator.Equals),
				new FilterProperty("AgentStatus", FilterOperator.Equals),
				new FilterProperty("NumberJobs", FilterOperator.Range),
				new FilterProperty("NumberJobsFailure", FilterOperator.Range)
			};

            ServiceFacade.Instance.FilterService.AddFiltersTo(typeof(Domain.Instance), filterProperties, instanceDao.GetPropertySummary);

            return filterProperties;
        }

        /// <summary>
        /// Always writes with fromRemote set to true and does not wrap DAO errors;
        /// ChangeSqlServerAgentStatus uses it to store the fresh agent status.
        /// </summary>
        public void UpdateInstanceStatus(Domain.Instance instance)
        {
            instanceDao.UpdateInstance(instance, true);
            logRecordDAO.WriteLog(DAO.LogType.Modify, instance.Name, " Instance =" + instance.Name + " Updated");
        }

        /// <summary>
        /// Upsert keyed by the remote id: inside the lock, the incoming Id is replaced by the local
        /// id stored for (InstanceId, RemoteId). For example, remote schedule 17 already stored as
        /// local row 42 gets Id 42 and is updated; a lookup result of zero or less means the
        /// schedule is added.
        /// </summary>
        public Schedule SaveSchedule(Schedule schedule)
        {
            if (schedule == null)
            {
                throw new ServiceException(Messages.NotNullSchedule);
            }

            Schedule savedSchedule;
            try
            {
                lock (writeLockSchedules)
                {
                    schedule.Id = instanceDao.GetScheduleIdByRemoteId(schedule.InstanceId, schedule.RemoteId);
                    savedSchedule = (schedule.Id > 0) ? instanceDao.UpdateSchedule(schedule) : instanceDao.AddSchedule(schedule);
                }
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, dAOException);
                throw new ServiceException(Messages.DatabaseReadError, dAOException);
            }

            return savedSchedule;
        }

        /// <summary>
        /// This method and the next pass straight through to the instance DAO, with no wrapping or
        /// locking.
        /// </summary>
        public void AddInstanceToMelretroCore(MelretroCoreInstances instancesAdded)
        {
            instanceDao.AddInstanceToMelretroCore(instancesAdded);
        }

        public void AddInstanceProductIdsToMelretroCore(MelretroCoreInstances instancesAdded, int product_id)
        {
            instanceDao.AddInstanceProductIdsToMelretroCore(instancesAdded, product_id);
        }

        /// <summary>
        /// Same upsert as SaveSchedule, keyed by (InstanceId, RemoteId) and guarded by
        /// writeLockCategories.
        /// </summary>
        public Category SaveCategory(Category category)
        {
            if (category == null)
            {
                throw new ServiceException(Messages.NotNullCategory);
            }

            Category savedCategory;
            try
            {
                lock (writeLockCategories)
                {
                    category.Id = instanceDao.GetCategoryIdByRemoteId(category.InstanceId, category.RemoteId);
                    savedCategory = (category.Id > 0) ? instanceDao.UpdateCategory(category) : instanceDao.AddCategory(category);
                }
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, dAOException);
                throw new ServiceException(Messages.DatabaseReadError, dAOException);
            }

            return savedCategory;

        }

        /// <summary>
        /// Maps the action onto ProcessAgentAction's expected state, required starting state and
        /// start flag, then refreshes the stored agent status. Restart stops first and starts only
        /// if the agent then reads Stopped; otherwise the stop result is returned. Only
        /// DAOException is converted here, since ProcessAgentAction turns its own errors into
        /// result codes.
        /// </summary>
        public SQLInstanceConnectionStatus ChangeSqlServerAgentStatus(int id, AgentAction action)
        {
            SQLInstanceConnectionStatus status;
            try
            {
                status = new SQLInstanceConnectionStatus { ErrorCode = (int)ActionResults.Success, ErrorMsg = string.Empty };

                switch (action)
                {
                    case AgentAction.Start:
                        status = ProcessAgentAction(id, AgentStatus.Running, AgentStatus.Stopped, true);
                        break;
                    case AgentAction.Stop:
                        status = ProcessAgentAction(id, AgentStatus.Stopped, AgentStatus.Running, false);
                        break;
                    case AgentAction.Restart:
                        status = ProcessAgentAction(id, AgentStatus.Stopped, AgentStatus.Running, false);
                        if (instanceDao.GetSqlAgentInstanceStatus(id) == AgentStatus.Stopped)
                        {
                            status = ProcessAgentAction(id, AgentStatus.Running, AgentStatus.Stopped, true);
                        }
                        break;
                }

                // The instance is reloaded through ServiceFacade's InstanceService and its agent
                // status is read again and saved. The collector instance version is then raised,
                // even when the action ended with a warning.
                Domain.Instance instance = ServiceFacade.Instance.InstanceService.GetInstanceById(id);
                status.InstanceName = instance.Name;
                instance.AgentStatus = instanceDao.GetSqlAgentInstanceStatus(id);
                ServiceFacade.Instance.InstanceService.UpdateInstanceStatus(instance);
                ServiceFacade.Instance.CollectorService.IncreaseCollectedInstanceVersion();
            }
            catch (DAOException daoException)
            {
                ExceptionLogger.Log(logger, Messages.UnableToStartOrStopSQLAgent, daoException);
                throw new ServiceException(Messages.UnableToStartOrStopSQLAgent, daoException);
            }

            return status;
        }

        /// <summary>
        /// Reports through ErrorCode instead of throwing. The agent must already be in
        /// initialState, or NoPreRequisitesMet is returned and no change is requested. After the
        /// request it polls the status up to 15 times, 3000 ms apart, so a caller may block about
        /// 45 seconds before getting SuccessWithWarning.
        /// </summary>
        private SQLInstanceConnectionStatus ProcessAgentAction(int id, AgentStatus expectedStatus, AgentStatus initialState, bool start)
        {
            const int _retryCount = 15;
            const int _retryWaitMillisecs = 3000;

            SQLInstanceConnectionStatus result = new SQLInstanceConnectionStatus { ErrorCode = (int)ActionResults.Success, ErrorMsg = string.Empty };
            AgentStatus prevStatus = AgentStatus.Unknown;

            try
            {
                prevStatus = instanceDao.GetSqlAgentInstanceStatus(id);
                if (prevStatus != initialState)
                {
                    logger.WarnFormat("Is not possible {0} the agent because the current status is {1}", start ? "Start" : "Stop", prevStatus);
                    result.ErrorCode = (int)ActionResults.NoPreRequisitesMet;
                    result.ErrorMsg = String.Format("The agent service is already {0}", prevStatus);
                    return result;
                }

                instanceDao.ChangeSQLServerAgentStatus(id, start);
                
                // Example: a start that reaches Running on the fourth check returns Success after
                // three sleeps, about 9 seconds.
                for (int i = 0; i < _retryCount; i++)
                {
                    if (instanceDao.GetSqlAgentInstanceStatus(id) == expectedStatus)
                    {
                        return result;
                    }
                    Thread.Sleep(_retryWaitMillisecs);
                }

                // The agent is taking too long to respond, showing warning message
                result.ErrorCode = (int)ActionResults.SuccessWithWarning;
                result.ErrorMsg = "SQL Server Agent is taking too long to respond. The requested action will continue in the background. Please refresh the instance status to monitor the result.";
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(logger, "Error executing actions over the agent. " + ex.Message, ex);
                // The access-denied match is case-insensitive through ToLower and gives
                // NoPermission; anything else gives Failed. The exception is kept in
                // JsonExceptionWrapper for the caller.
                if (ex.Message.ToLower().Contains("access is denied"))
                {
                    result.ErrorCode = (int)ActionResults.NoPermission;
                }
                else
                {
                    result.ErrorCode = (int)ActionResults.Failed;
                }
                result.ErrorMsg = ex.Message;
                result.Error = new JsonExceptionWrapper(ex);
            }

            return result;
        }

        /// <summary>
        /// Returns true only when the DAO reports the row updated. Then it reapplies the
        /// maintenance-mode offset, raises Updated, raises the collector instance version and
        /// writes a log record. DAOException is logged and gives false, but a ServiceException from
        /// GetInstanceConnection is not a DAOException and reaches the caller.
        /// </summary>
        public bool UpdateInstace(Domain.Instance instance)
        {
            //do not update if instance doesn't exist
            if (!instanceDao.InstanceExist(instance.Id))
                return false;

            try
            {
                if (instanceDao.UpdateInstance(instance))
                {
                    InstanceConnection instanceConnection = GetInstanceConnection(instance.Id.ToString());
                    int offSetOnMinutes = instanceDao.GetOffSetOnMinutes(instanceConnection);
                    instanceDao.UpdateDateTimeForMM(offSetOnMinutes, instance);
                    // Let listeners know data was modified.
                    if (OnConfigurationChanged != null)
                    {
                        var args = new ConfigurationChangeArgs()
                        {
                            InstanceChanges = new List<InstanceChange>()
                            {
                                new InstanceChange()
                                {
                                    InstanceId = instance.Id,
                                    ChangeType = ChangeType.Updated
                                }
                            }
                        };
                        OnConfigurationChanged.Invoke(this, args);
                    }
                    // Increment instance version object in database
                    ServiceFacade.Instance.CollectorService.IncreaseCollectedInstanceVersion();
                    logRecordDAO.WriteLog(DAO.LogType.Added, instance.Name, " Instance =" + instance.Name + " Updated");
                    return true;
                }
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(ex);
            }

            return false;
        }


        /// <summary>
        /// Applies one credential pair to every named instance. A name that does not resolve
        /// returns false at once, with no notification for instances already updated earlier in the
        /// loop. DAO failures only set the result to false, and processing continues.
        /// </summary>
        public bool UpdateInstancesCredentials(BulkSQLInstanceAdd instances)
        {
            bool result = true;
            List<int> instanceIds = new List<int>();

            foreach (string instanceName in instances.InstanceNames)
            {
                var instance = instanceDao.GetInstanceByName(SqlServerHelper.NormalizeSqlServerInstanceName(instanceName));
                if (instance == null)
                {
                    return false;
                }

                // Every instance receives the same credential objects from the request, so
                // blanking login and password for integrated security changes the request object
                // itself.
                instance.Credentials = instances.InstanceCredentials;
                instance.WmiCredentials = instances.WMIInstanceCredentials;

                if (instance.Credentials.AuthType == SqlServerSecurityModel.Integrated)
                {
                    instance.Credentials.Login = "";
                    instance.Credentials.Password = "";
                }

                if (instance.WmiCredentials.AuthType == SqlServerSecurityModel.Integrated)
                {
                    instance.WmiCredentials.Login = "";
                    instance.WmiCredentials.Password = "";
                }

                try
                {
                    if (!instanceDao.UpdateInstance(instance))
                    {
                        result = false;
                    }

                    // The id is recorded even when UpdateInstance returned false, so listeners
                    // hear about every instance that reached this point.
                    instanceIds.Add(instance.Id);
                }
                catch (DAOException ex)
                {
                    ExceptionLogger.Log(ex);
                    result = false;
                }
            }

            // A single event carries all recorded ids, built through AddInstanceChange.
            if (OnConfigurationChanged != null)
            {
                var args = new ConfigurationChangeArgs();
                foreach (int instanceId in instanceIds)
                {
                    args.AddInstanceChange(new InstanceChange() { InstanceId = instanceId, ChangeType = ChangeType.Updated });
                }

                OnConfigurationChanged.Invoke(this, args);
            }

            return result;
        }

        /// <summary>
        /// Combines two DAO reads: the instance row and its connection. Credentials are copied from
        /// the connection into new Credentials and WMICredentials objects, and Managed is taken
        /// from the connection. Null is returned if either read finds nothing; DAO failures are
        /// rethrown as DAOException with the nonexistent-instance message.
        /// </summary>
        public Domain.Instance GetInstanceById(int id)
        {
            try
            {
                var instanceConnection = instanceDao.GetInstanceConnectionById(id);
                var instance = instanceDao.GetInstanceById(id);

                if ((instanceConnection) != null && (instance != null))
                {
                    instance.Credentials = new Credentials { Login = instanceConnection.UserCredentials.Login, AuthType = instanceConnection.UserCredentials.AuthType, Password = instanceConnection.UserCredentials.Password };
                    instance.WmiCredentials = new WMICredentials { Login = instanceConnection.WMIUserCredentials.Login, AuthType = instanceConnection.WMIUserCredentials.AuthType, Password = instanceConnection.WMIUserCredentials.Password };
                    instance.Managed = instanceConnection.Managed;                            
                    return instance;
                }
                return null;
            }
            catch (DAOException dAOException)
            {
                throw new DAOException(Messages.NonexistentInstance,dAOException);
            }            
        }

        /// <summary>
        /// Deletes the instance's stored categories that are missing from the given list and
        /// returns how many went. It takes writeLockCategories, so it cannot interleave with
        /// SaveCategory on this object.
        /// </summary>
        public int SynchronizeCategories(int instanceId, IList<Category> categories)
        {
            int categoriesDeleted;
            try
            {
                lock (writeLockCategories)
                {
                    categoriesDeleted = instanceDao.DeleteCategoriesThatAreNotIn(instanceId, categories);
                }
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, dAOException);
                throw new ServiceException(Messages.DatabaseReadError, dAOException);
            }

            return categoriesDeleted;
        }

        /// <summary>
        /// Schedule counterpart of SynchronizeCategories, under writeLockSchedules.
        /// </summary>
        public int SynchronizeSchedules(int instanceId, IList<Schedule> schedules)
        {
            int schedulesDeleted;
            try
            {
                lock (writeLockSchedules)
                {
                    schedulesDeleted = instanceDao.DeleteSchedulesThatAreNotIn(instanceId, schedules);
                }
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, dAOException);
                throw new ServiceException(Messages.DatabaseReadError, dAOException);
            }

            return schedulesDeleted;
        }
      /// <summary>
      /// Resolves every id to a connection, then asks the DAO for the categories shared by all of
      /// them for serverType. Lookup errors arrive as ServiceException from GetInstanceConnection
      /// and pass the DAOException catch unchanged.
      /// </summary>
      public IList<string> GetJobCategories(string serverType, IList<string> instanceList)
        {
            InstanceConnection instanceConnection = new InstanceConnection();
            List<InstanceConnection> instanceConnectionList = new List<InstanceConnection>();
            try
            {
                foreach (string instanceId in instanceList)
                {
                    instanceConnection = GetInstanceConnection(instanceId);
                    instanceConnectionList.Add(instanceConnection);
                }
                return jobDao.GetIntersectedCategories(instanceConnectionList, serverType);
            }

            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.UnableToGetJobCategories, dAOException);
                throw new ServiceException(dAOException.Message, dAOException);
            }
        }

        /// <summary>
        /// The time zone key of each named instance, read from it with the credentials given, in
        /// the order given.
        /// </summary>
        public IList<string> GetTimezoneInstances(BulkSQLInstanceAdd instances)
        {
            try
            {
                // ToList runs the whole Select inside the try, so a DAOException from any instance
                // is caught here and aborts the batch. Each name is normalized and read with the
                // same SQL and WMI credentials.
                return instances.InstanceNames.Select(name => instanceDao.GetTimeZoneKey(new InstanceConnection
                {
                    Name = SqlServerHelper.NormalizeSqlServerInstanceName(name),
                    UserCredentials = instances.InstanceCredentials,
                    WMIUserCredentials = instances.WMIInstanceCredentials
                })).ToList();
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, dAOException.Message, dAOException);
                throw new ServiceException(dAOException.Message, dAOException);
            }
        }

        /// <summary>
        /// The connection is resolved outside the try, so an unknown id surfaces as the
        /// ServiceException from GetInstanceConnectionById.
        /// </summary>
        public IList<Owner> GetJobOwners(string instanceId)
        {
            InstanceConnection instanceConnection = GetInstanceConnection(instanceId);

            try
            {
                return jobDao.GetJobOwner(instanceConnection);
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.UnableToGetsOwner, dAOException);
                throw new ServiceException(Messages.UnableToGetsOwner, dAOException);
            }
        }

        /// <summary>
        /// Escapes quotes in every user-supplied name and text field, then creates the job on one
        /// instance. Fields are overwritten on the caller's RemoteJob, so passing the same object
        /// twice escapes it twice: a'b becomes a''b, then a''''b.
        /// </summary>
        public Response CreateJob(string instanceId, RemoteJob remoteJob, bool isMultiInstanceJob, bool createFromEditMulti = false)
        {
            InstanceConnection instanceConnection = GetInstanceConnection(instanceId);

            // Encode some necessary characters
            Func<string, string> encodeProperty = propertyValue =>
            {
                if (propertyValue == null)
                {
                    return null;
                }
                return SqlServerHelper.EscapeQuotes(propertyValue);
            };

            remoteJob.Name = encodeProperty(remoteJob.Name);
            remoteJob.NewName = encodeProperty(remoteJob.NewName);
            if (remoteJob.NotifyConfiguration != null)
            {
                remoteJob.NotifyConfiguration.NotifyPageOperatorName = encodeProperty(remoteJob.NotifyConfiguration.NotifyPageOperatorName);
                remoteJob.NotifyConfiguration.NotifyNetSendOperatorName = encodeProperty(remoteJob.NotifyConfiguration.NotifyNetSendOperatorName);
                remoteJob.NotifyConfiguration.NotifyEmailOperatorName = encodeProperty(remoteJob.NotifyConfiguration.NotifyEmailOperatorName);
            }
            if (remoteJob.RemoteSchedule != null)
            {
                foreach (Schedule schedule in remoteJob.RemoteSchedule)
                {
                    schedule.Name = encodeProperty(schedule.Name);
                }
            }
            if (remoteJob.Operators != null)
            {
                foreach (SysOperator sysOperator in remoteJob.Operators)
                {
                    sysOperator.Name = encodeProperty(sysOperator.Name);
                    sysOperator.NewName = encodeProperty(sysOperator.NewName);
                    sysOperator.NetSendAddress = encodeProperty(sysOperator.NetSendAddress);
                    sysOperator.PagerEmailName = encodeProperty(sysOperator.PagerEmailName);
                    sysOperator.EmailName = encodeProperty(sysOperator.EmailName);
                }
            }
            if (remoteJob.RemoteSteps != null)
            {
                foreach (Step step in remoteJob.RemoteSteps)
                {
                    step.Name = SqlServerHelper.EscapeQuotes(step.Name);
                    step.Command = SqlServerHelper.EscapeQuotes(step.Command);
                }
            }
            if (remoteJob.Alerts != null)
            {
                foreach (var alert in remoteJob.Alerts)
                {
                    alert.Name = encodeProperty(alert.Name);
                    alert.NewName = encodeProperty(alert.NewName);
                    alert.WmiQuery = encodeProperty(alert.WmiQuery);
                    alert.EventDescriptionKeyword = encodeProperty(alert.EventDescriptionKeyword);
                    alert.NotificationMessage = encodeProperty(alert.NotificationMessage);
                    alert.PerformanceCondition = encodeProperty(alert.PerformanceCondition);

                    foreach (var notification in alert.AlertNotifications)
                    {
                        notification.OperatorName = encodeProperty(notification.OperatorName);
                    }
                }
            }
            try
            {
                // The id is parsed with Int32.Parse inside the try, but only DAOException is
                // caught, so a non-numeric id throws FormatException unchanged. Success raises the
                // collector job version.
                remoteJob.InstanceId = Int32.Parse(instanceId);
                jobDao.CreateJob(instanceConnection, remoteJob, isMultiInstanceJob, createFromEditMulti);
                logRecordDAO.WriteLog(DAO.LogType.Added, instanceConnection.Name, remoteJob.Name + " Job created");
                ServiceFacade.Instance.CollectorService.IncreaseCollectedJobVersion();
                return new Response { Success = true };
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.UnableToCreatejob, dAOException);
                throw new ServiceException(dAOException.Message, dAOException);
            }
        }

        /// <summary>
        /// Returns the step types the instance offers as key/value pairs; DAO failures become
        /// ServiceException.
        /// </summary>
        public IList<KeyValuePair<string, string>> GetStepListTypes(string instanceId)
        {
            InstanceConnection instanceConnection = GetInstanceConnection(instanceId);
            try
            {
                return jobDao.GetStepTypes(instanceConnection);
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.UnableToGetTheDbList, dAOException);
                throw new ServiceException(Messages.UnableToGetTheDbList, dAOException);
            }
        }

        public IList<string> GetListDb(string instanceId)
        {
            InstanceConnection instanceConnection = GetInstanceConnection(instanceId);
            try
            {
                return instanceDao.GetDbList(instanceConnection);
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.UnableToGetTheDbList, dAOException);
                throw new ServiceException(Messages.UnableToGetTheDbList, dAOException);
            }
        }

        /// <summary>
        /// Returns the databases present on all listed instances. instanceList needs at least one
        /// entry, since index 0 is read before the loop, and that first DAO call sits outside the
        /// try. An empty intersection is skipped rather than stored: lists {a,b}, {b,c}, {d} give
        /// {b} after the second instance and still {b} after the third.
        /// </summary>
        public IList<string> GetIntersectedDbList(IList<string> instanceList)
        {
            InstanceConnection instanceConnection = new InstanceConnection();
            IList<string> commonDbs;
            IList<string> instanceDbs;
            IList<string> result = new List<string>();
            instanceConnection = GetInstanceConnection(instanceList[0]);
            commonDbs = instanceDao.GetDbList(instanceConnection);

            try
            {
                for (int i = 1; i < instanceList.Count; i++)
                {
                    instanceConnection = GetInstanceConnection(instanceList[i]);
                    instanceDbs = instanceDao.GetDbList(instanceConnection);
                    var intersected = commonDbs.Intersect(instanceDbs);
                    if (intersected.Count() > 0)
                    {
                        result = intersected.ToList();
                        commonDbs = result;
                    }
                }
                return commonDbs;
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.UnableToGetTheDbList, dAOException);
                throw new ServiceException(Messages.UnableToGetTheDbList, dAOException);
            }
        }

        public IList<string> GetRunAsUser(string instanceId, string stepType)
        {
            InstanceConnection instanceConnection = GetInstanceConnection(instanceId);

            try
            {
                return jobDao.GetListRunAsUser(instanceConnection, stepType);
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.UnableToGetTheDbList, dAOException);
                throw new ServiceException(dAOException.Message, dAOException);
            }
        }

        /// <summary>
        /// Turns the text id into a positive integer, with 0 passed to the helper as the default,
        /// then loads the connection; any failure reaches callers as ServiceException.
        /// </summary>
        private InstanceConnection GetInstanceConnection(string instanceId)
        {
            int id = ConvertHelper.Instance.ConvertStringToPositiveInteger(instanceId, 0);
            InstanceConnection instanceConnection = GetInstanceConnectionById(id);
            return instanceConnection;
        }

        public IList<string> GetNotManagedInstances()
        {
            //Discover available instances only when it is necessary
            IList<Domain.Instance> managedInstances = GetManagedInstances();
            IList<string> currentInstances = networkInstanceDiscovery.GetCurrentInstances();//Some times getting list of instance is too slow

            // Names are compared with String.Equals, which is ordinal and case-sensitive, and
            // discovered names are not normalized first. So a managed SRV\A still lets a
            // discovered srv\a appear as not managed.
            return currentInstances.Where(notManagedInstance => !managedInstances.Any(i => i.Name.Equals(notManagedInstance))).ToList();
        }


        /// <summary>
        /// The connection is resolved before the null check, so an unknown id fails before a null
        /// script does. A non-null script, even an empty one, is sent to the DAO for parsing.
        /// </summary>
        public Response ValitadedSqlScript(string instanceId, string sqlScript)
        {

            InstanceConnection instanceConnection = GetInstanceConnection(instanceId);

            if (sqlScript == null)
                throw new ArgumentException(Messages.sqlScriptIsEmpty);

            try
            {
                return instanceDao.ParseSqlScript(instanceConnection, sqlScript);
            }
            catch (DAOException daoException)
            {
                throw new ServiceException(daoException.Message, daoException);
            }
        }

        /// <summary>
        /// Same order as ValitadedSqlScript: connection first, then the null check, then the DAO
        /// checks the path on the instance.
        /// </summary>
        public PathSummary ValidatedPath(string instanceId, string path)
        {

            InstanceConnection instanceConnection = GetInstanceConnection(instanceId);

            if (path == null)
                throw new ArgumentException(Messages.PathIsEmpty);

            try
            {
                return instanceDao.ValidatedPath(instanceConnection, path);
            }
            catch (DAOException daoException)
            {
                throw new ServiceException(daoException.Message, daoException);
            }
        }
        /// <summary>
        /// Timer callback for the daily Express Edition grooming; it runs on a thread-pool thread.
        /// A DAOException is logged and the finished message is still written, so the timer stays
        /// scheduled for the next day.
        /// </summary>
        private void GroomingData(object state)
        {
            logger.Info("Starting grooming process for 'Express Edition'");
            try
            {
                instanceDao.GroomingData();
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(logger, "Error running grooming process", ex);
            }
            logger.Info("Finished grooming process for 'Express Edition'");
        }

        /// <summary>
        /// Milliseconds from now to the next 01:00 local time. At 14:30, today's 01:00 is past, so
        /// a day is added and the result is 10.5 hours, 37,800,000 ms. At 00:15 it is 45 minutes,
        /// 2,700,000 ms. At exactly 01:00 the comparison is false and the result is 0, so the timer
        /// fires at once.
        /// </summary>
        private int CalculateGroomingStartRunTime()
        {
            int milliseconds = 0;
            DateTime now = DateTime.Now;//Local system time
            DateTime todayAtOneAM = new DateTime(now.Year, now.Month, now.Day, 1, 0, 0);
            milliseconds = (int)(todayAtOneAM.AddDays(now > todayAtOneAM ? 1 : 0) - now).TotalMilliseconds;
            return milliseconds;
        }

        public IList<Schedule> GetSchedules(string instanceId)
        {
            InstanceConnection instanceConnection = GetInstanceConnection(instanceId);
            try
            {
                return instanceDao.GetSchedules(instanceConnection);
            }
            catch (DAOException ex)
            {
                throw new ServiceException(Messages.UnableToGetSchedules, ex);
            }
        }

        /// <summary>
        /// Builds the WMI server-events namespace path on the local machine for the instance part
        /// of the stored name. SRV\INST yields ServerEvents\INST; a name with no backslash maps to
        /// the default instance MSSQLSERVER. Returns null when the id has no connection; with more
        /// than one backslash only the second segment is used.
        /// </summary>
        public string GetWmiNamespace(int id)
        {
            try
            {
                var instanceConnection = instanceDao.GetInstanceConnectionById(id);

                if (instanceConnection == null)
                {
                    return null;
                }

                string[] connectionFragments = instanceConnection.Name.Split('\\');
                string instanceName = (connectionFragments.Length > 1) ? connectionFragments[1] : "MSSQLSERVER";

                return string.Format(@"\\.\root\Microsoft\SqlServer\ServerEvents\{0}", instanceName);
            }
            catch (DAOException dAOException)
            {
                throw new DAOException(Messages.NonexistentInstance, dAOException);
            }
        }

        public int GetManagedInstanceCount()
        {
            return instanceDao.GetManagedInstanceCount();
        }

        /// <summary>
        /// The DAO list is sorted by DisplayName before it is returned. GetInstanceConnection sits
        /// inside the try, but it throws ServiceException, which the DAOException catch does not
        /// touch.
        /// </summary>
        public IList<PerformanceName> GetPerformaceObjects(string instanceId)
        {
            try
            {
                InstanceConnection instanceConnection = GetInstanceConnection(instanceId);
                return jobDao.GetPerformanceObjects(instanceConnection).OrderBy(performance => performance.DisplayName).ToList();

            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.UnableToGetThePerfomaceObject, dAOException);
                throw new ServiceException(Messages.UnableToGetThePerfomaceObject, dAOException);
            }
        }

        public PerformanceObject GetPerformaceObject(string instanceId, string objectName)
        {
            try
            {
                InstanceConnection instanceConnection = GetInstanceConnection(instanceId);
                return jobDao.GetPerformanceObject(instanceConnection, objectName);
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.UnableToGetThePerfomaceObject, dAOException);
                throw new ServiceException(Messages.UnableToGetThePerfomaceObject, dAOException);
            }
        }

        /// <summary>
        /// Asks the DAO to describe the given schedule on the instance; failures become
        /// ServiceException with the schedule-description message.
        /// </summary>
        public Schedule GetScheduleDescription(string instanceId, Schedule schedule)
        {
            InstanceConnection instanceConnection = GetInstanceConnection(instanceId);
            try
            {
                return instanceDao.GetScheduleDescription(instanceConnection, schedule);
            }
            catch (DAOException ex)
            {
                throw new ServiceException(Messages.UnableToGetScheduleDescription, ex);
            }
        }

        public RemoteJob GetRemoteJob(string instanceId, string jobName)
        {
            InstanceConnection instanceConnection = GetInstanceConnection(instanceId);
            try
            {
                // SqlDataReaders require single quotes to be double-quoted
                jobName = SqlServerHelper.EscapeQuotes(jobName);
                // The name stays escaped after the lookup; BulkEditJob and
                // UpdateJobOnMultipleInstance pass in names read from storage.
                return jobDao.GetRemoteJob(instanceConnection, jobName);
            }
            catch (DAOException ex)
            {
                throw new ServiceException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Escapes fields as CreateJob does, then updates the job on the instance and raises the
        /// collector job version. The alert fields differ: WmiNamespace is escaped here, while
        /// PerformanceCondition is not. The caller's RemoteJob is changed in place.
        /// </summary>
        public void UpdateJob(string instanceId, RemoteJob remoteJob)
        {
            InstanceConnection instanceConnection = GetInstanceConnection(instanceId);

            // Encode some necessary characters
            Func<string, string> encodeProperty = propertyValue =>
            {
                if (propertyValue == null)
                {
                    return null;
                }
                return SqlServerHelper.EscapeQuotes(propertyValue);
            };

            remoteJob.Name = encodeProperty(remoteJob.Name);
            remoteJob.NewName = encodeProperty(remoteJob.NewName);
            if (remoteJob.NotifyConfiguration != null)
            {
                remoteJob.NotifyConfiguration.NotifyPageOperatorName = encodeProperty(remoteJob.NotifyConfiguration.NotifyPageOperatorName);
                remoteJob.NotifyConfiguration.NotifyNetSendOperatorName = encodeProperty(remoteJob.NotifyConfiguration.NotifyNetSendOperatorName);
                remoteJob.NotifyConfiguration.NotifyEmailOperatorName = encodeProperty(remoteJob.NotifyConfiguration.NotifyEmailOperatorName);
            }
            if (remoteJob.RemoteSteps != null)
            {
                foreach (Step step in remoteJob.RemoteSteps)
                {
                    step.Name = SqlServerHelper.EscapeQuotes(step.Name);
                    step.Command = SqlServerHelper.EscapeQuotes(step.Command);
                }
            }
            if (remoteJob.RemoteSchedule != null)
            {
                foreach (Schedule schedule in remoteJob.RemoteSchedule)
                {
                    schedule.Name = encodeProperty(schedule.Name);
                }
            }
            if (remoteJob.Operators != null)
            {
                foreach (SysOperator sysOperator in remoteJob.Operators)
                {
                    sysOperator.Name = encodeProperty(sysOperator.Name);
                    sysOperator.NewName = encodeProperty(sysOperator.NewName);
                    sysOperator.NetSendAddress = encodeProperty(sysOperator.NetSendAddress);
                    sysOperator.PagerEmailName = encodeProperty(sysOperator.PagerEmailName);
                    sysOperator.EmailName = encodeProperty(sysOperator.EmailName);
                }
            }
            if (remoteJob.Alerts != null)
            {
                foreach (var alert in remoteJob.Alerts)
                {
                    alert.Name = encodeProperty(alert.Name);
                    alert.NewName = encodeProperty(alert.NewName);
                    alert.WmiQuery = encodeProperty(alert.WmiQuery);
                    alert.WmiNamespace = encodeProperty(alert.WmiNamespace);
                    alert.EventDescriptionKeyword = encodeProperty(alert.EventDescriptionKeyword);
                    alert.NotificationMessage = encodeProperty(alert.NotificationMessage);

                    foreach (var notification in alert.AlertNotifications)
                    {
                        notification.OperatorName = encodeProperty(notification.OperatorName);
                    }
                }
            }
            try
            {
                jobDao.UpdateJob(instanceConnection, remoteJob);
                logRecordDAO.WriteLog(DAO.LogType.Modify, instanceConnection.Name, remoteJob.Name + " Job updated");
                ServiceFacade.Instance.CollectorService.IncreaseCollectedJobVersion();
            }
            catch (DAOException dAOException)
            {
                throw new ServiceException(dAOException.Message, dAOException);
            }
        }

        /// <summary>
        /// Resolves every id and returns the operators the DAO finds common to all listed
        /// instances.
        /// </summary>
        public IList<SysOperator> GetSysOperators(IList<string> instanceIds)
        {
            InstanceConnection instanceConnection = new InstanceConnection();
            List<InstanceConnection> instanceConnectionList = new List<InstanceConnection>();
            try
            {
                foreach (string instanceId in instanceIds)
                {
                    instanceConnection = GetInstanceConnection(instanceId);
                    instanceConnectionList.Add(instanceConnection);
                }

                return jobDao.GetIntersectedSysOperators(instanceConnectionList);
            }
            catch (DAOException daoException)
            {
                ExceptionLogger.Log(logger, daoException.Message, daoException);
                throw new ServiceException(daoException.Message, daoException);
            }
        }

        /// <summary>
        /// Returns the DAO's target list for the instance; failures are logged and rethrown as
        /// ServiceException with the DAO message.
        /// </summary>
        public IList<ServerTarget> GetTargets(string instanceId)
        {

            InstanceConnection instanceConnection = GetInstanceConnection(instanceId);
            try
            {
                return instanceDao.GetTarget(instanceConnection);
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, dAOException.Message, dAOException);
                throw new ServiceException(dAOException.Message, dAOException);
            }
        }

        /// <summary>
        /// Moves a single run of a job's schedule to a new time, so both StartTime and OldStarTime
        /// must have values. They are shifted back by the instance's offset in minutes before being
        /// written to the remote schedule, and AddUpdateSchedule adds the offset again for the
        /// stored copy: with an offset of 120, 10:00 is sent as 08:00.
        /// </summary>
        public void UpdateJobSchedule(string instanceId, string remoteScheduleId, JobScheduleItem scheduleToUpdate)
        {
            InstanceConnection instanceConnection = GetInstanceConnection(instanceId);
            int offSet = instanceDao.GetOffSetOnMinutes(instanceConnection);
            // The given id is mapped by the DAO to the original schedule id before the attachment
            // check.
            remoteScheduleId = instanceDao.GetOriginalScheduleId(remoteScheduleId);
            try
            {
                // If the schedule is not attached to the named job, nothing changes and the call
                // returns normally.
                if (instanceDao.IsScheduleAttchedToJob(instanceConnection, scheduleToUpdate.JobName, remoteScheduleId))
                {
                    Schedule remoteSchedule = GetRemoteSchedule(instanceId, remoteScheduleId, instanceConnection);
                    scheduleToUpdate.StartTime = scheduleToUpdate.StartTime.Value.AddMinutes(-offSet);
                    scheduleToUpdate.OldStarTime = scheduleToUpdate.OldStarTime.Value.AddMinutes(-offSet);
                    // A schedule used by more than one job is detached from this job by sending a
                    // Deleted clone, and its pieces are then created as New. A schedule used by
                    // one job is edited, with its last piece sent as Updated.
                    if (remoteSchedule.JobCount > 1)
                    {
                        //remove remote schedule
                        jobDao.EditSchedule(scheduleToUpdate.JobName, instanceConnection, CloneSchedule(remoteSchedule, EditStatus.Deleted));
                        //create new remote schedule
                        ProccessAndUpdateSchedule(instanceConnection, remoteSchedule, scheduleToUpdate.JobName, scheduleToUpdate, EditStatus.New, offSet);
                    }
                    else
                    {
                        ProccessAndUpdateSchedule(instanceConnection, remoteSchedule, scheduleToUpdate.JobName, scheduleToUpdate, EditStatus.Updated, offSet);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(logger, ex.Message, ex);
                throw new ServiceException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads the schedule from the instance, where Id holds the remote id. That value moves to
        /// RemoteId, and Id becomes the local row id found for (instance, remote id); InstanceId
        /// comes from the connection.
        /// </summary>
        private Schedule GetRemoteSchedule(string instanceId, string remoteScheduleId, InstanceConnection instanceConnection)
        {
            Schedule remoteSchedule = instanceDao.GetRemoteScheduleByRemoteId(instanceConnection, remoteScheduleId);
            remoteSchedule.RemoteId = remoteSchedule.Id;
            remoteSchedule.Id = instanceDao.GetScheduleIdByRemoteId(ConvertHelper.Instance.ConvertStringToPositiveInteger(instanceId, 0),
                ConvertHelper.Instance.ConvertStringToPositiveInteger(remoteScheduleId, 0));
            remoteSchedule.InstanceId = instanceConnection.Id;
            return remoteSchedule;
        }

        /// <summary>
        /// Rewrites a remote schedule so that one run moves. Dates and times are eight- and
        /// six-digit integers built with yyyyMMdd and hhmmss, so 09:30:00 becomes 93000. yyyyMMdd
        /// integers compare in date order, which the range checks below rely on. FreqType 1 just
        /// moves the start; 4, 8, 16 and 32 split the schedule into pieces; other values do
        /// nothing.
        /// </summary>
        private void ProccessAndUpdateSchedule(InstanceConnection instanceConnection, Schedule remoteSchedule, string jobName, JobScheduleItem scheduleToUpdate, EditStatus status, int offSet)
        {
            int jobId = GetJobId(remoteSchedule, jobName);
            switch (remoteSchedule.FreqType)
            {
                case 1: // one time
                    // Each EditSchedule call returns the remote id, which is stored back before
                    // the local copy is written, so both sides share the id.
                    remoteSchedule.ActiveStartTime = Int32.Parse(scheduleToUpdate.StartTime.Value.TimeOfDay.ToString("hhmmss"));
                    remoteSchedule.ActiveStartDate = Int32.Parse(scheduleToUpdate.StartTime.Value.Date.ToString("yyyyMMdd"));
                    remoteSchedule.RemoteId = jobDao.EditSchedule(jobName, instanceConnection, CloneSchedule(remoteSchedule, status));
                    AddUpdateSchedule(remoteSchedule, instanceConnection.Id, status, jobId, offSet);
                    break;
                case 4:  // daily
                case 8:  // weekly
                case 16: // monthly
                case 32: // monthly relative
                    // The original end date, end time and start time are saved here because the
                    // pieces below overwrite these fields on remoteSchedule one after another.
                    var endTime = remoteSchedule.ActiveEndTime;
                    var endDate = remoteSchedule.ActiveEndDate;

                    var startTime = remoteSchedule.ActiveStartTime;

                    DateTime? nextTime;
                    int nextDate;

                    // The next run after the old start; it becomes the start time of the piece
                    // that resumes on the same day.
                    NextRun nextRun = instanceDao.GetNextRunTimeAndDateForRemoteSchedule(remoteSchedule, scheduleToUpdate.OldStarTime.Value);

                    var oldRemoteId = remoteSchedule.RemoteId;

                    // When FreqSubdayType is not 1, up to four recurring pieces plus a one-time
                    // run are written. In order: the original pattern up to the day before the old
                    // run; the old run's day from the original start time to 15 seconds before the
                    // old run; the same day from the next run to the original end time; the
                    // original pattern from the day after to the original end date; then a
                    // one-time schedule at the new time.
                    if (remoteSchedule.FreqSubdayType != 1)
                    {
                        //create 24 after cursor greater than start time
                        nextTime = scheduleToUpdate.OldStarTime.Value.AddDays(-1);
                        nextDate = Int32.Parse(nextTime.Value.Date.ToString("yyyyMMdd"));
                        // The first piece is made only if the schedule had started by the previous
                        // day; otherwise its range would be empty.
                        if (remoteSchedule.ActiveStartDate <= nextDate)
                        {
                            remoteSchedule.ActiveEndDate = Int32.Parse(nextTime.Value.Date.ToString("yyyyMMdd"));
                            remoteSchedule.ActiveEndTime = endTime;//restore previous values
                            remoteSchedule.RemoteId = jobDao.EditSchedule(scheduleToUpdate.JobName, instanceConnection, CloneSchedule(remoteSchedule, EditStatus.New));
                            AddUpdateSchedule(remoteSchedule, instanceConnection.Id, EditStatus.New, jobId, offSet);
                        }

                        // create 24 before cursor greater than end time
                        nextTime = scheduleToUpdate.OldStarTime - new TimeSpan(0, 0, 15);
                        remoteSchedule.ActiveEndTime = Int32.Parse(nextTime.Value.TimeOfDay.ToString("hhmmss"));
                        remoteSchedule.ActiveEndDate = Int32.Parse(scheduleToUpdate.OldStarTime.Value.Date.ToString("yyyyMMdd"));
                        remoteSchedule.ActiveStartDate = Int32.Parse(scheduleToUpdate.OldStarTime.Value.Date.ToString("yyyyMMdd"));

                        // Skipped when the original start time equals the old run's time, because
                        // the piece would then end before it starts.
                        if (remoteSchedule.ActiveStartTime != Int32.Parse(scheduleToUpdate.OldStarTime.Value.TimeOfDay.ToString("hhmmss")))//Valid start time
                        {
                            remoteSchedule.RemoteId = jobDao.EditSchedule(scheduleToUpdate.JobName, instanceConnection, CloneSchedule(remoteSchedule, EditStatus.New));
                            AddUpdateSchedule(remoteSchedule, instanceConnection.Id, EditStatus.New, jobId, offSet);
                        }
                        //Create update schedule
                        remoteSchedule.ActiveStartTime = nextRun.Time;
                        remoteSchedule.ActiveStartDate = Int32.Parse(scheduleToUpdate.OldStarTime.Value.Date.ToString("yyyyMMdd"));
                        remoteSchedule.ActiveEndDate = Int32.Parse(scheduleToUpdate.OldStarTime.Value.Date.ToString("yyyyMMdd"));
                        remoteSchedule.ActiveEndTime = endTime;
                        remoteSchedule.RemoteId = jobDao.EditSchedule(scheduleToUpdate.JobName, instanceConnection, CloneSchedule(remoteSchedule, EditStatus.New));
                        AddUpdateSchedule(remoteSchedule, instanceConnection.Id, EditStatus.New, jobId, offSet);

                        //after cursor to 24 hours
                        nextTime = scheduleToUpdate.OldStarTime + new TimeSpan(24, 0, 0);
                        nextDate = Int32.Parse(nextTime.Value.Date.ToString("yyyyMMdd"));
                        // The tail piece after the old run's day is made only when the original
                        // end date reaches the following day.
                        if (endDate >= nextDate)
                        {
                            remoteSchedule.ActiveStartDate = Int32.Parse(nextTime.Value.Date.ToString("yyyyMMdd"));
                            remoteSchedule.ActiveStartTime = startTime;
                            remoteSchedule.ActiveEndDate = endDate;
                            remoteSchedule.RemoteId = jobDao.EditSchedule(scheduleToUpdate.JobName, instanceConnection, CloneSchedule(remoteSchedule, EditStatus.New));
                            AddUpdateSchedule(remoteSchedule, instanceConnection.Id, EditStatus.New, jobId, offSet);
                        }

                        // The last piece is a fresh one-time schedule at the new start. It reuses
                        // the remote id saved before the split and is sent with the caller's
                        // status, so in the single-job case the original remote schedule becomes
                        // this one-time run. The local Id is restored so that AddUpdateSchedule
                        // writes the right row.
                        var scheduleId = remoteSchedule.Id;
                        remoteSchedule = CreateScheduleFreqTypeOnce(remoteSchedule.InstanceId);
                        remoteSchedule.ActiveStartTime = Int32.Parse(scheduleToUpdate.StartTime.Value.TimeOfDay.ToString("hhmmss"));
                        remoteSchedule.ActiveStartDate = Int32.Parse(scheduleToUpdate.StartTime.Value.Date.ToString("yyyyMMdd"));
                        remoteSchedule.RemoteId = oldRemoteId;
                        remoteSchedule.RemoteId = jobDao.EditSchedule(scheduleToUpdate.JobName, instanceConnection, CloneSchedule(remoteSchedule, status));
                        remoteSchedule.Id = scheduleId;
                        AddUpdateSchedule(remoteSchedule, instanceConnection.Id, status, jobId, offSet);
                    }
                    else
                    {
                        // When FreqSubdayType is 1, no same-day pieces are written: only the part
                        // before the old run's day, the part after it and the one-time run.
                        nextTime = scheduleToUpdate.OldStarTime - new TimeSpan(24, 0, 0);
                        nextDate = Int32.Parse(nextTime.Value.Date.ToString("yyyyMMdd"));
                        if (remoteSchedule.ActiveStartDate <= nextDate)
                        {
                            remoteSchedule.ActiveEndDate = Int32.Parse(nextTime.Value.Date.ToString("yyyyMMdd"));
                            remoteSchedule.ActiveEndTime = endTime;//restore previous values
                            remoteSchedule.RemoteId = jobDao.EditSchedule(scheduleToUpdate.JobName, instanceConnection, CloneSchedule(remoteSchedule, EditStatus.New));
                            AddUpdateSchedule(remoteSchedule, instanceConnection.Id, EditStatus.New, jobId, offSet);
                        }

                        nextTime = scheduleToUpdate.OldStarTime + new TimeSpan(24, 0, 0);
                        nextDate = Int32.Parse(nextTime.Value.Date.ToString("yyyyMMdd"));
                        // Here the end date must be strictly after the following day, whereas the
                        // other branch also accepts equality.
                        if (endDate > nextDate)
                        {
                            remoteSchedule.ActiveStartDate = Int32.Parse(nextTime.Value.Date.ToString("yyyyMMdd"));//restore previous values
                            remoteSchedule.ActiveStartTime = startTime;
                            remoteSchedule.ActiveEndDate = endDate;
                            remoteSchedule.RemoteId = jobDao.EditSchedule(scheduleToUpdate.JobName, instanceConnection, CloneSchedule(remoteSchedule, EditStatus.New));
                            AddUpdateSchedule(remoteSchedule, instanceConnection.Id, EditStatus.New, jobId, offSet);
                        }

                        var scheduleId = remoteSchedule.Id;
                        remoteSchedule = CreateScheduleFreqTypeOnce(remoteSchedule.InstanceId);
                        remoteSchedule.ActiveStartTime = Int32.Parse(scheduleToUpdate.StartTime.Value.TimeOfDay.ToString("hhmmss"));
                        remoteSchedule.ActiveStartDate = Int32.Parse(scheduleToUpdate.StartTime.Value.Date.ToString("yyyyMMdd"));
                        remoteSchedule.RemoteId = oldRemoteId;
                        remoteSchedule.RemoteId = jobDao.EditSchedule(scheduleToUpdate.JobName, instanceConnection, CloneSchedule(remoteSchedule, status));
                        remoteSchedule.Id = scheduleId;
                        AddUpdateSchedule(remoteSchedule, instanceConnection.Id, status, jobId, offSet);
                    }
                    break;
            }
        }

        /// <summary>
        /// Among the jobs with this name, exactly one must belong to the schedule's instance;
        /// Single throws InvalidOperationException for none or several.
        /// </summary>
        private int GetJobId(Schedule remoteSchedule, string jobName)
        {
            var jobs = jobDao.GetJobsByName(jobName);
            var jobId = jobs.Single(job => job.InstanceId == remoteSchedule.InstanceId).Id;
            return jobId;
        }

        /// <summary>
        /// Writes the local copy of a remote schedule. It works on a clone so the caller's object
        /// keeps its integer fields, stamps the UTC modification time, converts the date and time
        /// integers to DateTime and adds the offset back. New inserts a schedule row and links it
        /// to the job; any other status updates the row and marks it Updated.
        /// </summary>
        private void AddUpdateSchedule(Schedule schedule, int instance_id, EditStatus editStatus, int jobId, int offSet)
        {
            var newSchedule = CloneSchedule(schedule);
            newSchedule.DateTimeModified = DateTime.Now.ToUniversalTime();

            newSchedule.ActiveEndDateTime = ConvertToDateTime(newSchedule.ActiveEndDate, newSchedule.ActiveEndTime);
            newSchedule.ActiveStartDateTime = ConvertToDateTime(newSchedule.ActiveStartDate, newSchedule.ActiveStartTime);
            newSchedule.ActiveEndDateTime = newSchedule.ActiveEndDateTime.AddMinutes(offSet);
            newSchedule.ActiveStartDateTime = newSchedule.ActiveStartDateTime.AddMinutes(offSet);

            if (EditStatus.New == editStatus)
            {
                newSchedule.Status = EditStatus.New;
                Schedule createdSchedule = instanceDao.AddSchedule(newSchedule);
                jobDao.AddJobSchedule(new JobSchedule { ScheduleId = createdSchedule.Id, JobId = jobId }, instance_id);
            }
            else
            {
                newSchedule.Status = EditStatus.Updated;
                instanceDao.UpdateSchedule(newSchedule);
            }
        }

        /// <summary>
        /// Combines the eight-digit date and six-digit time integers into one DateTime, formatting
        /// the date with dashes through the #####-##-## pattern. The maximum date is pulled back
        /// two days, so adding up to two days of offset minutes later stays below
        /// DateTime.MaxValue.
        /// </summary>
        private DateTime ConvertToDateTime(int date, int time)
        {
            /*
             * This is an issue for Maximum time allowed (N'99991231', N'235959') in sql server.
             * You can see more information in the MSDN.
             * http://msdn.microsoft.com/en-us/library/ms178148.aspx
            */
            if (date == 99991231)
            {
                date = 99991229;
            }
            // The "00:00:00" format keeps leading zeros, so 93000 gives "09:30:00", 3000 gives
            // "00:30:00" and 500 gives "00:05:00".
            var stringTime = (time == 0) ? "00:00:00" : time.ToString("00:00:00");
            return DateTime.Parse(string.Format("{0} {1}", date.ToString("#####-##-##"), stringTime));
        }
        /// <summary>
        /// Template for the one-time run used by the schedule split: FreqType 1, enabled, ending at
        /// 235959 on the latest date that ConvertToDateTime keeps unchanged. Callers fill in the
        /// start date, start time and remote id.
        /// </summary>
        private Schedule CreateScheduleFreqTypeOnce(int instanceId)
        {
            return new Schedule
            {
                Name = "NewRunOnceSchedule",
                Enabled = true,
                FreqType = 1,
                FreqInterval = 1,
                ActiveEndDate = 99991229,
                ActiveEndTime = 235959,
                InstanceId = instanceId
            };
        }
        /// <summary>
        /// Defaults the clone's status to New.
        /// </summary>
        private Schedule CloneSchedule(Schedule remoteSchedule)
        {
            return CloneSchedule(remoteSchedule, EditStatus.New);
        }

        /// <summary>
        /// Copies the listed scheduling fields into a new Schedule with the given status; fields
        /// not listed, such as JobCount, keep their defaults on the clone.
        /// </summary>
        private Schedule CloneSchedule(Schedule remoteSchedule, EditStatus editStatus)
        {
            var clonedSchedule = new Schedule
            {
                Enabled = remoteSchedule.Enabled,
                Id = remoteSchedule.Id,
                ActiveEndDate = remoteSchedule.ActiveEndDate,
                ActiveEndTime = remoteSchedule.ActiveEndTime,
                ActiveStartDate = remoteSchedule.ActiveStartDate,
                ActiveStartTime = remoteSchedule.ActiveStartTime,
                Name = remoteSchedule.Name,
                FreqInterval = remoteSchedule.FreqInterval,
                FreqRecurrenceFactor = remoteSchedule.FreqRecurrenceFactor,
                FreqRelativeInterval = remoteSchedule.FreqRelativeInterval,
                FreqSubdayInterval = remoteSchedule.FreqSubdayInterval,
                FreqSubdayType = remoteSchedule.FreqSubdayType,
                FreqType = remoteSchedule.FreqType,
                Status = editStatus,
                InstanceId = remoteSchedule.InstanceId,
                RemoteId = remoteSchedule.RemoteId
            };
            return clonedSchedule;
        }

		/// <summary>
		/// Removal runs in a fixed order: mark the instances unmanaged, tell listeners they were
		/// removed, then delete their rows on a background task. The method returns before the
		/// deletion finishes. An unmanage failure is only logged, so the later steps still run.
		/// </summary>
		public void RemoveInstances(IList<int> instanceIds)
		{
            SetToUnmanagedInstances(instanceIds);           
			RemoveInstanceFromCollector(instanceIds);            	  
            RemoveInstanceFromDB(instanceIds);
        }
        private void SetToUnmanagedInstances(IList<int> instanceIds)
        {
            try
            {
                instanceDao.UnManageInstances(instanceIds);
            }
            catch (DAOException daoException)
            {
                ExceptionLogger.Log(logger, "Error unmanagin  the instances. " + daoException.Message, daoException);
            }
        }

        /// <summary>
        /// Each id gets up to two delete attempts. Failures are logged and returned as false rather
        /// than thrown, so one bad id does not stop the rest.
        /// </summary>
        private void RemoveInstanceFromDB(IList<int> ids)
		{
			Func<int, bool> removeInstance = (id) => 
			{
				try
				{
					logger.InfoFormat("Try to remove the instance {0}", id);
					instanceDao.RemoveInstance(id);
					logger.InfoFormat("The instance {0} was removed", id);
					return true;
				}
				catch (DAOException daoException)
				{
					logger.ErrorFormat("Error trying to delete the instance {0}", id);
					ExceptionLogger.Log(logger, "Error removing the instance. " + daoException.Message, daoException);
					return false;
				}
			};
			
			// ContinueWith is called without options, so the follow-up runs after the loop whether
			// or not the task faulted. It raises the collector instance version and recounts
			// registered instances for licensing.
			Task.Factory.StartNew(() =>
		        {
					foreach(var id in ids)
					{
						if(!removeInstance(id))
						{
							//Try twice for each instance
							logger.WarnFormat("Try to retry to remove the instance {0}", id);
							removeInstance(id);
						}
					}
		        }
			).ContinueWith(result =>
			         {
						//Increment instance version object in database
						ServiceFacade.Instance.CollectorService.IncreaseCollectedInstanceVersion();
						ServiceFacade.Instance.LicenseService.UpdateRegisteredInstanceCount();
					}
			);
				
		}
		/// <summary>
		/// Raises one Removed event for all ids, under the static lock.
		/// </summary>
		private void RemoveInstanceFromCollector(IList<int> ids)
		{
            lock (SyncRemoveInstanceLock)
            {
                if (OnConfigurationChanged != null)
                {
                    var args = new ConfigurationChangeArgs();
                    args.InstanceChanges = new List<InstanceChange>();
                    foreach (int id in ids)
                    {
                        args.InstanceChanges.Add(new InstanceChange { InstanceId = id, ChangeType = ChangeType.Removed });
                    }
                    OnConfigurationChanged.Invoke(this, args);
                }
            }
		}

        public ICollection<Schedule> GetAllSchedules()
        {
            try
            {
                return instanceDao.GetAllSchedules();
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, dAOException);
                throw new ServiceException(Messages.DatabaseReadError, dAOException);
            }
        }

        /// <summary>
        /// Escapes the task name and path on the caller's object, then creates the task and writes
        /// a log record; DAO failures are logged and returned as ServiceException.
        /// </summary>
        public Response CreateTask(WindowsTask remoteTask)
        {
            // Encode some necessary characters
            Func<String, string> encodeProperty = propertyValue =>
            {
                if (propertyValue == null)
                {
                    return null;
                }
                return SqlServerHelper.EscapeQuotes(propertyValue);
            };

            remoteTask.name = encodeProperty(remoteTask.name);
            remoteTask.path = encodeProperty(remoteTask.path);        

            try
            {
                taskDao.CreateTask(remoteTask);
                logRecordDAO.WriteLog(DAO.LogType.Added, remoteTask.name + " Task created");
                return new Response { Success = true };
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.UnableToCreatetask, dAOException);
                throw new ServiceException(dAOException.Message, dAOException);
            }
        }
        /// <summary>
        /// The execute key is checked before parsing. Convert.ToInt32 on a non-numeric id throws
        /// FormatException, which is not caught.
        /// </summary>
        public void StartOrStopTask(string taskId, TaskAction taskAction)
        {
            if (!taskAction.Action.ContainsKey(Execute))
            {
                throw new ArgumentException(Messages.UnknownActionJob);
            }

            try
            {
                int id = Convert.ToInt32(taskId);
                taskDao.StartStopTask(id, taskAction);
                logRecordDAO.WriteLog(DAO.LogType.Modify, " Task id =" + id + " task state changed = " + taskAction);
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.UnableToStartOrStop, dAOException);
                throw new ServiceException(dAOException.Message, dAOException);
            }
        }

        public void EnableOrDisable(string taskId, TaskAction taskAction)
        {
            if (!taskAction.Action.ContainsKey(Enable))
            {
                throw new ArgumentException(Messages.UnknownActionJob);
            }
            try
            {
                taskDao.EnableDisableTask(Convert.ToInt32(taskId), taskAction);
                logRecordDAO.WriteLog(DAO.LogType.Modify, " Task =" + taskId + " Task state changed");
            }
            catch (DAOException dAOException)
            {
                throw new ServiceException(dAOException.Message, dAOException);
            }
        }

        /// <summary>
        /// A non-numeric id throws FormatException from Convert.ToInt32, past the DAOException
        /// catch.
        /// </summary>
        public void DeleteTask(string taskId)
        {
            try
            {
                int id = Convert.ToInt32(taskId);
                taskDao.DeleteTask(id);
                logRecordDAO.WriteLog(DAO.LogType.Delete, id + " Job deleted");
            }
            catch (DAOException dAOException)
            {
                throw new ServiceException(dAOException.Message, dAOException);
            }
        }

        /// <summary>
        /// The connection comes from the root job's instance, looked up by RootJobID and InstanceId
        /// through JobService. After the DAO creates the chain, each alert with Subscribed equal to
        /// 1 gets a user subscription carrying the new chain id. The collector chain version and
        /// the log record are written only after success.
        /// </summary>
        public JobChain CreateJobChain(JobChain jobchain)
        {
            JobChainUserSubscription Subscription = new JobChainUserSubscription();
            Subscription.JobchainId = jobchain.JobChainID;
            JobChain createdJobchain = new JobChain();    
            Job RootJob = ServiceFacade.Instance.JobService.GetJobById(jobchain.RootJobID.ToString(), jobchain.InstanceId.ToString());
            InstanceConnection instanceConnection = GetInstanceConnection(RootJob.InstanceId.ToString());

            // Encode some necessary characters
            Func<string, string> encodeProperty = propertyValue =>
            {
                if (propertyValue == null)
                {
                    return null;
                }
                return SqlServerHelper.EscapeQuotes(propertyValue);
            };

            jobchain.Name = encodeProperty(jobchain.Name);
            jobchain.NewName = encodeProperty(jobchain.NewName);
           
            if (jobchain.RemoteSchedule != null)
            {
                foreach (Schedule schedule in jobchain.RemoteSchedule)
                {
                    schedule.Name = encodeProperty(schedule.Name);
                }
            }
            jobchain.JobID = jobchain.JobID;
            if (jobchain.Alerts != null)
            {
                foreach (JobChainAlert alert in jobchain.Alerts)
                {
                    alert.Name = encodeProperty(alert.Name);
                    alert.NewName = encodeProperty(alert.NewName);
                }
            }
            try
            {
                createdJobchain = jobChainDao.CreateJobChain(jobchain, instanceConnection);
                if (jobchain.Alerts != null)
                {
                    foreach (JobChainAlert alert in jobchain.Alerts)
                    {
                        // One Subscription object is reused for every alert, so the DAO receives
                        // the same object each time with new values.
                        Subscription.UserId = jobchain.UserId;
                        Subscription.JobchainId = createdJobchain.Id;
                        Subscription.AlertId = alert.Id;

                        if (alert.Subscribed == 1)
                        {
                            notificationDAO.CreateUserSubscriptionForJobChain(Subscription);
                        }
                    }
                }
            }            
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, Messages.UnableToCreatejobchain, dAOException);
                throw new ServiceException(dAOException.Message, dAOException);
            }
            ServiceFacade.Instance.CollectorService.IncreaseCollectedJobChainVersion();
            logRecordDAO.WriteLog(DAO.LogType.Added, instanceConnection.Name, jobchain.Name + " Job Addedd");
            return createdJobchain;
        }

        /// <summary>
        /// Updates a chain through the root job's instance connection. The chain name, schedule
        /// names and alert names are escaped, but the chain's NewName is not escaped here. The
        /// collector chain version is raised inside the try, and the log record is written after
        /// it.
        /// </summary>
        public void UpdateJobChain(JobChain jobchain)
        {
            // Encode some necessary characters
            Func<string, string> encodeProperty = propertyValue =>
            {
                if (propertyValue == null)
                {
                    return null;
                }
                return SqlServerHelper.EscapeQuotes(propertyValue);
            };
            Job RootJob = ServiceFacade.Instance.JobService.GetJobById(jobchain.RootJobID.ToString(), jobchain.InstanceId.ToString());
            InstanceConnection instanceConnection = GetInstanceConnection(RootJob.InstanceId.ToString());
            jobchain.Name = encodeProperty(jobchain.Name);
            if (jobchain.RemoteSchedule != null)
            {
                foreach (Schedule schedule in jobchain.RemoteSchedule)
                {
                    schedule.Name = encodeProperty(schedule.Name);
                }
            }
            if (jobchain.Alerts != null)
            {
                foreach (JobChainAlert alert in jobchain.Alerts)
                {
                    alert.Name = encodeProperty(alert.Name);
                    alert.NewName = encodeProperty(alert.NewName);
                }
            }
            try
            {
                jobChainDao.UpdateJobChain(jobchain, instanceConnection);
                ServiceFacade.Instance.CollectorService.IncreaseCollectedJobChainVersion();
            }
            catch (DAOException dAOException)
            {
                throw new ServiceException(dAOException.Message, dAOException);
            }
            logRecordDAO.WriteLog(DAO.LogType.Modify, jobchain.Name + " Job Updated");
        }

        /// <summary>
        /// Copies owner, location, comments and the two seconds settings from the request onto
        /// every named instance. Instances are loaded with GetInstanceById so that stored
        /// credentials go back with the update. A missing name returns false at once without an
        /// event; DAO failures set false and the loop continues.
        /// </summary>
        public bool BulkEditInstances(BulkSQLInstanceAdd instances)
        {
            bool result = true;
            List<int> instanceIds = new List<int>();
            foreach (string instanceName in instances.InstanceNames)
            {
                
                var sqlInstance = instanceDao.GetInstanceByName(SqlServerHelper.NormalizeSqlServerInstanceName(instanceName));
                var instance = sqlInstance != null ? GetInstanceById(sqlInstance.Id) : null;

                if (instance == null)
                {
                    return false;
                }

                instance.Owner = instances.Owner;
                instance.Location = instances.Location;
                instance.Comments = instances.Comments;
                instance.GroomingSeconds = instances.GroomingSeconds;
                instance.ScheduledSeconds = instances.ScheduledSeconds;

                try
                {
                    if (!instanceDao.UpdateInstance(instance))
                    {
                        result = false;
                    }
                    instanceIds.Add(instance.Id);
                    logRecordDAO.WriteLog(DAO.LogType.Modify, instanceName, " Instance =" + instanceName + " Updated");
                }
                catch (DAOException ex)
                {
                    ExceptionLogger.Log(ex);
                    result = false;
                }
            }

            if (OnConfigurationChanged != null)
            {
                var args = new ConfigurationChangeArgs();
                foreach (int instanceId in instanceIds)
                {
                    args.AddInstanceChange(new InstanceChange() { InstanceId = instanceId, ChangeType = ChangeType.Updated });
                }

                OnConfigurationChanged.Invoke(this, args);
            }

            return result;
        }

        /// <summary>
        /// For each job/instance pair, loads the stored job and its live definition from the
        /// instance, overlays the bulk values and updates the job. Enabled and HasMaintenanceMode
        /// are always overwritten; description, schedules and notification settings only when the
        /// request supplies them. DAO failures are logged per pair and the loop goes on.
        /// </summary>
        public RemoteJob BulkEditJob(BulkEditJob Bulkjobs)
        {
            RemoteJob result = null;
            List<int> jobIds = new List<int>();
            foreach (JobInstancePair JobInstancePair in Bulkjobs.JobInstancePair)
            {

             
                Job sqlJob = ServiceFacade.Instance.JobService.GetJobById(JobInstancePair.JobId.ToString(), JobInstancePair.InstanceId.ToString());
                RemoteJob remJob = GetRemoteJob(JobInstancePair.InstanceId.ToString(), sqlJob.Name);
                

                remJob.Id = JobInstancePair.JobId;
                remJob.InstanceId = JobInstancePair.InstanceId;
                remJob.Enabled = Bulkjobs.Enabled;
                remJob.HasMaintenanceMode = Bulkjobs.HasMaintenanceMode;

                if (Bulkjobs.Description != null) { remJob.Description = Bulkjobs.Description; }
                if (Bulkjobs.RemoteSchedule != null) { remJob.RemoteSchedule = Bulkjobs.RemoteSchedule; }
                if (Bulkjobs.NotifyConfiguration != null)
                {
                    // The request's NotifyConfiguration object itself is assigned to each job, so
                    // all pairs share it.
                    remJob.NotifyConfiguration = Bulkjobs.NotifyConfiguration;
                    remJob.NotifyConfiguration.NotifyEmailOperatorName = Bulkjobs.NotifyConfiguration.NotifyEmailOperatorName;
                    remJob.NotifyConfiguration.NotifyPageOperatorName = Bulkjobs.NotifyConfiguration.NotifyPageOperatorName;
                    remJob.NotifyConfiguration.NotifyNetSendOperatorName = Bulkjobs.NotifyConfiguration.NotifyNetSendOperatorName;
                    remJob.NotifyConfiguration.NotifyLevelDelete = Bulkjobs.NotifyConfiguration.NotifyLevelDelete;
                    remJob.NotifyConfiguration.NotifyLevelEmail = Bulkjobs.NotifyConfiguration.NotifyLevelEmail;
                    remJob.NotifyConfiguration.NotifyLevelEventlog = Bulkjobs.NotifyConfiguration.NotifyLevelEventlog;
                    remJob.NotifyConfiguration.NotifyLevelNetSend = Bulkjobs.NotifyConfiguration.NotifyLevelNetSend;
                    remJob.NotifyConfiguration.NotifyLevelPage = Bulkjobs.NotifyConfiguration.NotifyLevelPage;
                }
                

                remJob.UpdatedByUserId = Bulkjobs.UpdatedByUserId;
                remJob.UpdatedByUserName = Bulkjobs.UpdatedByUserName;
                 
                InstanceConnection instanceConnection = GetInstanceConnection(JobInstancePair.InstanceId.ToString());
                try
                {
                    if (sqlJob != null)
                    {
                        jobDao.UpdateJob(instanceConnection, remJob);                        
                        logRecordDAO.WriteLog(DAO.LogType.Modify, instanceConnection.Name, remJob.Name + " Job updated");
                    }
                    jobIds.Add(sqlJob.Id);
                }
                catch (DAOException ex)
                {
                    ExceptionLogger.Log(ex);
                }
            }

            return result;
        }
        /// <summary>
        /// Passes the application id and requests to the DAO; failures become ServiceException.
        /// </summary>
        public ApplicationInstances SetApplicationInstances(int aid, SetApplicationInstanceRequests applicationInstanceRequests)
        {
            try
            {
                return instanceDao.SetApplicationInstances(aid, applicationInstanceRequests);
            }
            catch (DAOException daoException)
            {
                throw new ServiceException(daoException.Message, daoException);
            }
        }

        public IList<JobScheduleItem> GetInstanceSchedulesByRange(DateTime start, DateTime end, int limit, int slot)
        {
            return GetFilteredInstanceSchedulesByRange(start, end, limit, slot,null);
        }

        /// <summary>
        /// filterBy may be null, which is what the unfiltered overload passes.
        /// </summary>
        public IList<JobScheduleItem> GetFilteredInstanceSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy)
        {
            try
            {
                return jobDao.GetInstanceSchedulesByRange(start, end, limit, slot, filterBy);
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, "Failure while retrieving schedules from db.", dAOException);
                throw new ServiceException(dAOException.Message, dAOException);
            }
        }


        /// <summary>
        /// Creates one job on several instances, giving each instance its own copy of the request
        /// job. User-picked existing schedules are checked against the instance, and unmatched ones
        /// become new schedules. The first instance gets a normal job, the others the
        /// multi-instance flag.
        /// </summary>
        public Response CreateJobOnMultipleInstance(JobOnMultipleInstance remoteInstanceJob)
        {
            int firstInstance = 0;
            int jobCreatedInstanceCount = 0;
            int listIndex = 0;
            List<RemoteJob> listJob = new List<RemoteJob>();

            // Encode some necessary characters
            Func<String, string> encodeProperty = propertyValue =>
            {
                if (propertyValue == null)
                {
                    return null;
                }
                return SqlServerHelper.EscapeQuotes(propertyValue);
            };

            try
            {
                foreach (var i in remoteInstanceJob.InstanceIds)
                {
                    int instance_id = Convert.ToInt32(i);

                    IList<Schedule> schedulesAtInstance = new List<Schedule>();
                    Dictionary<int, Schedule> schedulesDictionary = new Dictionary<int, Schedule>();
                    Dictionary<string, int> dictionaryExistingScheduleName = new Dictionary<string, int>();
                    InstanceConnection instanceConnection = GetInstanceConnectionById(instance_id);

                    listJob.Add(CreateJobsForMultiInstancejobs(remoteInstanceJob.RemoteJob, instance_id));
                    #region check if there is already a instance schedule selected by user
                    // A picked schedule counts as present only if the instance has a schedule with
                    // the same RemoteId, the same name and all five frequency fields equal; then
                    // PickedScheduleId is set to 1.
                    foreach (Schedule schedule in listJob[listIndex].RemoteSchedule)
                    {
                        if(schedule.Status == EditStatus.Picked)
                        {
                            bool isEqual = false;
                            // The instance's schedules are reread for every picked schedule;
                            // Dictionary.Add throws ArgumentException if two returned schedules
                            // share a RemoteId.
                            schedulesAtInstance = jobDao.ReadAllSchedulesOfInstance(instanceConnection);
                            foreach (Schedule s in schedulesAtInstance)
                            {
                                schedulesDictionary.Add(s.RemoteId, s);
                            }
                            if (schedulesDictionary.ContainsKey(schedule.RemoteId))
                            {
                                Schedule scheduleOnInstance = schedulesDictionary[schedule.RemoteId];

                                if(schedule.Name.Equals(scheduleOnInstance.Name) && (schedule.FreqType == scheduleOnInstance.FreqType)
                                   && (schedule.FreqInterval == scheduleOnInstance.FreqInterval) && (schedule.FreqSubdayType == scheduleOnInstance.FreqSubdayType)
                                   && (schedule.FreqSubdayInterval == scheduleOnInstance.FreqSubdayInterval) && (schedule.FreqRecurrenceFactor == scheduleOnInstance.FreqRecurrenceFactor)
                                   && (schedule.FreqRelativeInterval == scheduleOnInstance.FreqRelativeInterval))
                                {
                                    isEqual = true;
                                }
                                if (isEqual)
                                {
                                    schedule.PickedScheduleId = 1;
                                }
                            }
                        }
                        // Cleared after each schedule so that the next picked schedule can refill
                        // it without duplicate-key errors.
                        schedulesDictionary.Clear();
                    }

                    #endregion

                    #region update new list job to set the new value to the new name and remote id of created instance schedues
                    //find duplicated/existing schedules, update id and reset new name to original name    
                    foreach (Schedule schedule in listJob[listIndex].RemoteSchedule)
                    {
                           // A picked schedule with a positive remote id that did not match
                           // becomes New with RemoteId -1, so CreateJob makes a fresh schedule on
                           // this instance.
                           if (schedule.RemoteId > 0)
                            {
                                if (schedule.Status == EditStatus.Picked && schedule.PickedScheduleId == 0)
                                {
                                    schedule.RemoteId = -1;
                                    schedule.Status = EditStatus.New;
                                }
                            }
                    }
                    #endregion

                    // Only the first instance uses isMultiInstanceJob false; for later ones, a
                    // missing alert NewName is set to Name before creation.
                    if (firstInstance == 0)
                    {
                        CreateJob(i, listJob[listIndex], false);

                    }
                    else
                    {
                        // The counter rises before CreateJob runs, so it counts later instances
                        // attempted, not ones that succeeded.
                        jobCreatedInstanceCount++;
                        foreach (JobAlert alert in listJob[listIndex].Alerts)
                        {
                            if(alert != null)
                            {
                                if(alert.NewName == null)
                                {
                                    alert.NewName = alert.Name;
                                }
                            }
                        }
                        CreateJob(i, listJob[listIndex], true);
                    }
                    firstInstance = 1;
                    listIndex++;
                }
            }
            catch (Exception ex)
            {
                // Cleanup runs only if a later instance was attempted: the job is deleted by name
                // on every listed instance, and errors are ignored. A failure on the first
                // instance throws without cleanup.
                if (jobCreatedInstanceCount > 0)
                {
                    foreach (var i in remoteInstanceJob.InstanceIds)
                    {
                        try
                        {
                            InstanceConnection instanceConnection = GetInstanceConnection(i);
                            jobDao.DeleteJobByName(instanceConnection, remoteInstanceJob.RemoteJob.Name);
                            logRecordDAO.WriteLog(DAO.LogType.Delete, instanceConnection.Name, remoteInstanceJob.RemoteJob.Name + " Job deleted");
                        }
                        catch (Exception)
                        {

                        }
                    }
                    throw new ServiceException("Cannot add job on one of the instances due to following reason : " + ex.Message + ".", ex);
                }
                throw new ServiceException("Cannot add job to the instance due to following reason : " + ex.Message, ex);
            }
            return new Response { Success = true };
        }

        /// <summary>
        /// Brings a multi-instance job in line with a new instance list. Example: if the job is on
        /// 1, 2 and 3 and the request lists 2, 3 and 4, the job is created on 4, deleted on 1 and
        /// updated on 2 and 3, in that order. A failed delete removes the jobs just created; a
        /// failed update removes them and recreates the deleted ones.
        /// </summary>
        public void UpdateJobOnMultipleInstance(JobOnMultipleInstance remoteInstanceJob)
        {
            RemoteJob remoteJob = null;
            List<int> jobIds = new List<int>();

            IList<Job> JobsforMultiple = new List<Job>();
            List<int> instanceIdsAtCore = new List<int>();
            List<int> instanceIdsConfiguration = new List<int>();
            List<int> instanceIdsEqual = new List<int>();
            List<int> instanceIdsNotEqual = new List<int>();
            List<int> instanceIdsDelete = new List<int>();
            int jobUpdateSuccess = 0;
            
            List<RemoteJob> listJob = new List<RemoteJob>();

            try
            {
                string jobName = remoteInstanceJob.RemoteJob.Name;
                int index = 0;
                int JobId = 0;
                JobsforMultiple = jobDao.GetJobsByName(remoteInstanceJob.RemoteJob.Name).ToList();
                
                // The first job with this name supplies the job id, so at least one such job must
                // exist. Instances whose job has this id make up the current set.
                JobId = JobsforMultiple[0].Id;
                foreach (Job s in JobsforMultiple)
                {
                    if(JobId == s.Id)
                    {
                        instanceIdsAtCore.Add(s.InstanceId);
                    }
                }
                foreach (var i in remoteInstanceJob.InstanceIds)
                {
                    int instance_id = Convert.ToInt32(i);
                    instanceIdsConfiguration.Add(instance_id);
                }

                instanceIdsDelete = instanceIdsAtCore.Except(instanceIdsConfiguration).ToList();

                instanceIdsEqual = instanceIdsAtCore.Intersect(instanceIdsConfiguration).ToList();

                instanceIdsNotEqual = instanceIdsConfiguration.Except(instanceIdsAtCore).ToList();

                if (instanceIdsNotEqual.Count > 0)
                {
                    foreach (int instanceId in instanceIdsNotEqual)
                    {
                        InstanceConnection instanceConnection = GetInstanceConnectionById(instanceId);
                        try
                        {
                            // AddJobsForMultiInstanceEdit returns the object passed in, so this
                            // assignment keeps the same request.
                            remoteInstanceJob = AddJobsForMultiInstanceEdit(instanceConnection, remoteInstanceJob, JobId, instanceId);
                           
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Edit multi-instance job: Exception while creating new job on instance " + instanceConnection.Name + ". " + ex);
                            throw;
                        }
                     }
                }

                if (instanceIdsDelete.Count > 0)
                {
                    foreach (int instanceId in instanceIdsDelete)
                    {
                        InstanceConnection instanceConnection = GetInstanceConnectionById(instanceId);
                        try
                        {
                            DeleteJobsForMultiInstance(instanceConnection, JobId, instanceId);
                            logRecordDAO.WriteLog(DAO.LogType.Delete, instanceConnection.Name, instanceId + " Job deleted");
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Edit multi-instance job: Exception while deleting job on instance " + instanceConnection.Name + ". " + ex);
                            foreach (int instance in instanceIdsNotEqual)
                            {
                                InstanceConnection addedConnection = GetInstanceConnectionById(instance);
                                DeleteJobsForMultiInstance(addedConnection, JobId, instance);
                                logRecordDAO.WriteLog(DAO.LogType.Delete, addedConnection.Name, addedConnection.Name + " Job deleted");
                            }
                            throw;
                                
                        }
                    }
                }

                if (instanceIdsEqual.Count > 0)
                {
                    try
                    {
                        foreach (int instanceId in instanceIdsEqual)
                        {
                            IList<Schedule> schedulesAtInstance = new List<Schedule>();
                            Dictionary<int, Schedule> schedulesDictionary = new Dictionary<int, Schedule>();
                            
                            InstanceConnection instanceConnection = GetInstanceConnectionById(instanceId);

                            // listJob and index advance together only inside this loop, so
                            // listJob[index] is always the copy for the current instance.
                            listJob.Add(CreateJobsForMultiInstancejobs(remoteInstanceJob.RemoteJob, instanceId));
                            string instanceIdEqual = instanceId.ToString();
                            // The live job is read from the instance so that its Owner can be
                            // carried onto the copy below.
                            remoteJob =  GetRemoteJob(instanceIdEqual, jobName);
                            // Incremented before the update runs. At the outer catch, a count
                            // above 1 selects the message that tells the user to cancel and start
                            // again.
                            jobUpdateSuccess++;
                            #region check if there is already a job schedule selected by user
                            foreach (Schedule schedule in listJob[index].RemoteSchedule)
                            {
                                if (schedule.Status == EditStatus.Picked)
                                {
                                    bool isEqual = false;
                                    schedulesAtInstance = jobDao.ReadAllSchedulesOfInstance(instanceConnection);
                                    foreach (Schedule s in schedulesAtInstance)
                                    {
                                        schedulesDictionary.Add(s.RemoteId, s);
                                    }
                                    
                                    if (schedulesDictionary.ContainsKey(schedule.RemoteId))
                                    {
                                        Schedule scheduleOnInstance = schedulesDictionary[schedule.RemoteId];

                                        if (schedule.Name.Equals(scheduleOnInstance.Name) && (schedule.FreqType == scheduleOnInstance.FreqType)
                                           && (schedule.FreqInterval == scheduleOnInstance.FreqInterval) && (schedule.FreqSubdayType == scheduleOnInstance.FreqSubdayType)
                                           && (schedule.FreqSubdayInterval == scheduleOnInstance.FreqSubdayInterval) && (schedule.FreqRecurrenceFactor == scheduleOnInstance.FreqRecurrenceFactor)
                                           && (schedule.FreqRelativeInterval == scheduleOnInstance.FreqRelativeInterval))
                                        {
                                            isEqual = true;
                                        }
                                        if (isEqual)
                                        {
                                            schedule.PickedScheduleId = 1;
                                        }
                                    }
                                }
                                schedulesDictionary.Clear();
                            }

                            #endregion

                            foreach (Schedule remoteSch in listJob[index].RemoteSchedule)
                            {
                                if (remoteSch.RemoteId > 0)
                                {
                                    if (remoteSch.Status == EditStatus.Picked && remoteSch.PickedScheduleId == 0)
                                    {
                                        remoteSch.RemoteId = -1;
                                        remoteSch.Status = EditStatus.New;
                                    }
                                    // For schedules that were not picked, a linked entry for this
                                    // instance whose new name matches replaces RemoteId with
                                    // OriginalScheduleId, so the update addresses that instance's
                                    // own schedule.
                                    if (remoteInstanceJob.RemoteJob.OriginalSchedule.Count > 0)
                                    {
                                        if (remoteSch.RemoteId > 0 && remoteSch.Status != EditStatus.Picked)
                                        {
                                            LinkedSchedule linkedSchedule = remoteInstanceJob.RemoteJob.OriginalSchedule.Find(x => x.InstanceId == instanceId && x.ScheduleNewName == remoteSch.Name);
                                            if (linkedSchedule != null)
                                            {
                                                remoteSch.RemoteId = linkedSchedule.OriginalScheduleId;
                                            }
                                        }
                                    }
                                }
                                
                            }
                            listJob[index].Owner = remoteJob.Owner;
                            // Before UpdateJob, which escapes the copy, the name is reset to the
                            // one read at the start and the instance id is set.
                            listJob[index].Name = jobName;
                            listJob[index].InstanceId = instanceId;
                           
                            UpdateJob(instanceIdEqual, listJob[index]);
                            logRecordDAO.WriteLog(DAO.LogType.Modify, instanceConnection.Name, " Job =" + listJob[index].Name + " Job updated");

                            index++;
                        }
                    }
                    catch (Exception)
                    {
                        // Compensation before rethrowing: jobs added to new instances are deleted,
                        // and jobs removed from dropped instances are recreated with the original
                        // job id. An error during compensation replaces the original exception.
                        logger.Error("Exception while updating job on multi-instance.");
                        foreach (int instance in instanceIdsNotEqual)
                        {
                            InstanceConnection addedConnection = GetInstanceConnectionById(instance);
                            DeleteJobsForMultiInstance(addedConnection, JobId, instance);
                            logRecordDAO.WriteLog(DAO.LogType.Delete, addedConnection.Name, addedConnection.Name + " id = " + instance + " Job deleted");
                        }
                        foreach (int instance in instanceIdsDelete)
                        {
                            InstanceConnection deletedConnection = GetInstanceConnectionById(instance);
                            remoteInstanceJob.RemoteJob.Id = JobId;
                            remoteInstanceJob = AddJobsForMultiInstanceEdit(deletedConnection, remoteInstanceJob, JobId, instance);
                            logRecordDAO.WriteLog(DAO.LogType.Modify, deletedConnection.Name, deletedConnection.Name + " Job added");
                        }
                        throw;
                    }
                }

            }
            catch (Exception ex)
            {
                if (jobUpdateSuccess > 1)
                {
                    throw new ServiceException("Cannot add/update the multi-instance job due to following reason : " + ex.Message + " Cancel the job creation or update and start again.", ex);
                }
                throw new ServiceException("Cannot update job on the instance due to following reason : " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Copies the job for one instance, filling new lists through each element type's copy
        /// constructor; alerts without NewName get Name. RemoteSteps, Alerts, RemoteSchedule and
        /// Operators must not be null, while ServerTargets may be.
        /// </summary>
        private RemoteJob CreateJobsForMultiInstancejobs(RemoteJob remJob, int instance_id)
        {
            RemoteJob editedJob = new RemoteJob(remJob);

            try
            {
                editedJob.InstanceId = instance_id;
                editedJob.RemoteSteps = new List<Step>();
                editedJob.Alerts = new List<JobAlert>();
                editedJob.RemoteSchedule = new List<Schedule>();
                editedJob.ServerTargets = new List<ServerTarget>();
                editedJob.Operators = new List<SysOperator>();
                editedJob.UpdatedByUserName = remJob.UpdatedByUserName;
                foreach (var s in remJob.RemoteSteps)
                {
                    editedJob.RemoteSteps.Add(new Step(s));
                }
                foreach (var a in remJob.Alerts)
                {
                    editedJob.Alerts.Add(new JobAlert(a));
                }
                foreach (var a in editedJob.Alerts)
                {
                    if (a.NewName == null)
                    {
                        a.NewName = a.Name;
                    }
                }
                foreach (var r in remJob.RemoteSchedule)
                {
                    editedJob.RemoteSchedule.Add(new Schedule(r));
                }
                if (remJob.ServerTargets != null)
                {
                    foreach (var t in remJob.ServerTargets)
                    {
                        editedJob.ServerTargets.Add(new ServerTarget(t));
                    }
                }
                foreach (var o in remJob.Operators)
                {
                    editedJob.Operators.Add(new SysOperator(o));
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception while breaking jobs " + ex.Message);
                throw;
            }

            return editedJob;
        }

        private void DeleteJobsForMultiInstance(InstanceConnection instanceConnection, int jobId, int instanceId)
        {
            try
            {
                jobDao.DeleteJob(instanceConnection, jobId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Creates the existing multi-instance job on an added instance. Schedules marked Deleted
        /// are dropped and the rest get RemoteId -1, so they are created new there; alerts other
        /// than Deleted become New. Owner is cleared, Id is set to the existing job id, and
        /// CreateJob runs with both multi-instance flags. Afterwards the copy's remote ids are put
        /// back by schedule name and its alert statuses by position. The method returns the request
        /// passed in.
        /// </summary>
        private JobOnMultipleInstance AddJobsForMultiInstanceEdit(InstanceConnection instanceConnection, JobOnMultipleInstance remoteInstanceJob, int jobId, int instanceId)
        {
            Dictionary<string, int> remoteScheduleIds = new Dictionary<string, int>();
            JobOnMultipleInstance newRemoteInstanceJob = new JobOnMultipleInstance();
            List<EditStatus> jobAlertsStatus = new List<EditStatus>();
            int i = 0;
            RemoteJob jobCopy = new RemoteJob();
            jobCopy.RemoteSchedule = new List<Schedule>();

            newRemoteInstanceJob.InstanceIds = null;
            newRemoteInstanceJob.RemoteJob = new RemoteJob(remoteInstanceJob.RemoteJob);
            try
            {
                foreach (Schedule rs in newRemoteInstanceJob.RemoteJob.RemoteSchedule)
                {
                    if (rs.RemoteId > 0)
                    {
                        // Dictionary.Add throws if two schedules with positive remote ids share a
                        // name.
                        remoteScheduleIds.Add(rs.Name, rs.RemoteId);
                    }
                    jobCopy.RemoteSchedule.Add(new Schedule(rs));
                }
                newRemoteInstanceJob.RemoteJob.RemoteSchedule = new List<Schedule>();
                foreach (Schedule s in jobCopy.RemoteSchedule)
                {
                    if (s.Status != EditStatus.Deleted)
                    {
                        s.RemoteId = -1;
                        newRemoteInstanceJob.RemoteJob.RemoteSchedule.Add(s);
                    }
                }

                foreach (JobAlert a in newRemoteInstanceJob.RemoteJob.Alerts)
                {
                    if (a.NewName == null)
                    {
                        a.NewName = a.Name;
                    }
                    jobAlertsStatus.Add(a.Status);
                    if (a.Status != EditStatus.Deleted)
                    {
                        a.Status = EditStatus.New;
                    }
                }
                newRemoteInstanceJob.RemoteJob.Owner = null;
                newRemoteInstanceJob.RemoteJob.Id = jobId;
                CreateJob(instanceId.ToString(), newRemoteInstanceJob.RemoteJob, true,true);
                logRecordDAO.WriteLog(DAO.LogType.Added, instanceConnection.Name, newRemoteInstanceJob.RemoteJob.Name + " Job created");

                foreach (Schedule s in newRemoteInstanceJob.RemoteJob.RemoteSchedule)
                {
                    foreach (KeyValuePair<string, int> item in remoteScheduleIds)
                    {
                        if (item.Key == s.Name)
                        {
                            s.RemoteId = item.Value;
                        }
                    }
                }
                remoteScheduleIds.Clear();
                foreach (JobAlert a in newRemoteInstanceJob.RemoteJob.Alerts)
                {
                    a.Status = jobAlertsStatus[i];
                    i++;
                }
                return remoteInstanceJob;
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Replaces a multi-instance job on one instance with a standalone one. The stored row is
        /// read first and MinValue run times become null. The job is then deleted on the instance
        /// and recreated from remoteJob. Finally the new job's id is relinked through
        /// UdpdateJobIdOnMultiInstEdit, and the old stored row is rewritten with the new id,
        /// category and name.
        /// </summary>
        public void DeleteAddNewJob(string instanceId, string jobId, RemoteJob remoteJob)
        {
            Job Job = new Job();
            Job OldJob = new Job();

            int parsedInstanceId = Convert.ToInt32(instanceId);
            int parsedJobId = Convert.ToInt32(jobId);

            //get the job
            OldJob = jobDao.GetJobByIdFull(parsedJobId, parsedInstanceId);
            if (OldJob.JobRunDetails.NextRun == DateTime.MinValue)
            {
                OldJob.JobRunDetails.NextRun = null;
            }
            if (OldJob.JobRunDetails.LastRun == DateTime.MinValue)
            {
                OldJob.JobRunDetails.LastRun = null;
            }

            InstanceConnection instanceConnection = GetInstanceConnectionById(parsedInstanceId);
            try
            {
                //delete the instance job first.
                jobDao.DeleteJob(instanceConnection, parsedJobId);
                logRecordDAO.WriteLog(DAO.LogType.Delete, instanceConnection.Name, instanceConnection.Name + " jobid =" + parsedJobId + " Job deleted");
            }
            catch (DAOException dAOException)
            {
                logger.DebugFormat("Exception while deleting job-instance pair : " + dAOException.Message);
                throw new ServiceException(dAOException.Message, dAOException);
            }
            #region create new job at that job_id
            try
            {
                //change id of newly added schedules to -1
                foreach (Schedule s in remoteJob.RemoteSchedule)
                {
                    // Positive remote ids become -1, so every schedule is created anew with the
                    // job.
                    if (s.RemoteId > 0)
                    {
                        s.RemoteId = -1;
                    }
                }
                foreach (JobAlert a in remoteJob.Alerts)
                {
                    if (a.Status != EditStatus.New && a.Status != EditStatus.Deleted)
                    {
                        a.Status = EditStatus.New;
                    }
                    if (a.NewName == null)
                    {
                        a.NewName = a.Name;
                    }
                }
                CreateJob(instanceId, remoteJob, false);
                logRecordDAO.WriteLog(DAO.LogType.Added, instanceConnection.Name, remoteJob.Name + " Job Added");
                // CreateJob escaped NewName in place, so the lookup uses the escaped new name.
                remoteJob.Name = remoteJob.NewName;
                Job = jobDao.GetJob(Convert.ToInt32(instanceId), remoteJob.Name);

                jobDao.UdpdateJobIdOnMultiInstEdit(parsedJobId, Job.Id, parsedInstanceId);

                OldJob.Id = Job.Id;
                OldJob.InstanceId = parsedInstanceId;
                OldJob.CategoryId = remoteJob.CategoryId;
                OldJob.Name = remoteJob.Name;
                jobDao.UpdateJob(OldJob);
                logRecordDAO.WriteLog(DAO.LogType.Modify, instanceConnection.Name, OldJob.Name + " Job Updated");
            }
            catch (DAOException dAOException)
            {
                logger.DebugFormat("Exception while updating multi-instance job on single instance" + dAOException.Message);
                throw new ServiceException(dAOException.Message, dAOException);
            }
            #endregion
        }
        /// <summary>
        /// int.Parse throws FormatException for non-numeric text. Negative ids are rejected; zero
        /// passes to the DAO.
        /// </summary>
        public bool CheckJobChainBeforeDeleting(string instanceId)
        {
            int instance_id = int.Parse(instanceId);
            if (instance_id < 0)
                throw new ArgumentException("Id must be positive");

            try
            {
                return instanceDao.CheckJobChainBeforeDeleting(instance_id);
            }
            catch (DAOException daoException)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, daoException);
                throw new ServiceException(daoException.Message, daoException);
            }
        }

        public InstanceMaintMode GetInstanceMaintModeTime(InstanceMaintMode maintmodeduration)
        {
            try
            {
                return instanceDao.GetInstanceMaintModeTime(maintmodeduration);
            }
            catch (DAOException dAOException)
            {
                ExceptionLogger.Log(logger, "Failure while retrieving schedules from db.", dAOException);
                throw new ServiceException(dAOException.Message, dAOException);
            }
        }
        public void GenerateJobScheduleById(int jobID)
        {
            jobDao.GenerateJobScheduleById(jobID);
        }

        /// <summary>
        /// Parses instance and job ids into nullable integers. Callers read .Value, which throws
        /// InvalidOperationException when the helper returned no value.
        /// </summary>
        private struct InstanceData
        {
            public int? InstanceId;
            public int? JobId;

            public InstanceData(string instanceId, string jobId)
            {
                InstanceId = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(instanceId);
                JobId = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(jobId);
            }
        }

        /// <summary>
        /// Holds one nullable id, parsed the same way from the job chain id text.
        /// </summary>
        private struct GetInstanceData
        {
            public int? JobChainId;

            public GetInstanceData(string jobChainId)
            {
                JobChainId = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(jobChainId);
            }
        }

        /// <summary>
        /// Same parsing, for a task id.
        /// </summary>
        private struct TaskData
        {
            public int? TaskId;

            public TaskData(string taskId)
            {
                TaskId = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(taskId);
            }
        }
    }
}
