using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using System.Collections.ObjectModel;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
    public class StubDataSource
    {
        /// <summary>
        /// Lazy&lt;T&gt; with the default mode builds the instance once, even when first touched
        /// from several threads, so all seeding runs a single time per process.
        /// </summary>
        private static readonly Lazy<StubDataSource> instance = new Lazy<StubDataSource>(() => { return new StubDataSource(); });

        public static StubDataSource Instance
        {
            get
            {
                return instance.Value;
            }
        }

        #region Attributes

        private IList<JobSchedule> schedules;
        private IList<AlertRule> alertRules;
        private IList<Job> jobs;
        private IList<JobStep> steps;
        private Roles roles;
        private ApplicationUsers users;
        private IList<WindowsTask> tasks;
        private IList<JobChain> jobchain;
        private IList<JobTrend> jobTrend;
        private IList<JobPerformance> jobPerformance;
        private IList<JobChainRelation> jobchainrelation;
        private IList<Instance> instances;
        private IList<InstanceConnection> instanceConnections;
        private IList<JobHistory> jobHistories;
        private Random random;
        private int seedHistory;
        private IList<TaskHistory> taskHistories;
        private IList<Schedule> RemoteSchedule;
        private IList<TaskSchedule> taskSchedule;
        private IList<JobHistoyRecord> jobHistoryRecord;
        private IList<JobChainAlert> alert;
        private IList<Alert> alertJobchain;
        private IDictionary<int, IList<SysOperator>> sysOperators;
        private IDictionary<string, IList<string>> eventProviders;
        private IList<LogRecord> logRecords = new List<LogRecord>();
        private IDictionary<string, string> productConfiguration = new Dictionary<string, string>();
        private IList<User> allUsers;
        private IList<Application> applications = new List<Application>();
        private IList<UserSubscription> userSubscriptions = new List<UserSubscription>();
        private IDictionary<Tuple<string, string>, IList<FilterProperty>> filteredViews = new Dictionary<Tuple<string, string>, IList<FilterProperty>>();
        private IDictionary<int, IList<string>> targetServers = new Dictionary<int, IList<string>>();
        private IList<ApplicationInstance> applicationInstances = new List<ApplicationInstance>();
        private IDictionary<int, IList<KeyValuePair<string, string>>> jobCategories = new Dictionary<int, IList<KeyValuePair<string, string>>>();
        private IDictionary<int, IList<string>> databases = new Dictionary<int, IList<string>>();
        private IDictionary<int, IList<Tuple<string, string, string>>> performanceCounters = new Dictionary<int, IList<Tuple<string, string, string>>>();
        private IList<License> licenses = new List<License>();
        private DateTime creationDateTime = DateTime.Now;
        private IDictionary<Job, string> jobDescriptions = new Dictionary<Job, string>();
        private IList<JobScheduleItem> jobScheduleEvents = new List<JobScheduleItem>();

        #endregion

        #region Properties

        public IList<JobStep> Steps { get { return steps; } }
        public IList<AlertRule> AlertRules { get { return alertRules; } }
        public IList<Job> Jobs { get { return jobs; } }
        public Roles Roles { get { return roles; } }
        public ApplicationUsers Users { get { return users; } }
        public IList<WindowsTask> Tasks { get { return tasks; } }
        public IList<JobChain> Jobchain { get { return jobchain; } }
        public IList<JobChainRelation> JobChainRelation { get { return jobchainrelation; } }
        public IList<Instance> Instances { get { return instances; } }
        public IList<InstanceConnection> InstanceConnections { get { return instanceConnections; } }
        public IList<JobHistory> JobHistories { get { return jobHistories; } }
        public IList<TaskHistory> TaskHistories { get { return taskHistories; } }
        public IList<JobTrend> JobTrend { get { return jobTrend; } }
        public IList<JobPerformance> JobPerformance { get { return jobPerformance; } }
        public IList<JobHistoyRecord> JobHistoryRecord { get { return jobHistoryRecord; } }
        /// <summary>
        /// The operators defined on each instance (msdb sysoperators), keyed by instance id.
        /// </summary>
        public IDictionary<int, IList<SysOperator>> SysOperators { get { return sysOperators; } }
        /// <summary>
        /// Event log names with the providers that write to each; every computer has the same logs.
        /// </summary>
        public IDictionary<string, IList<string>> EventProviders { get { return eventProviders; } }
        /// <summary>
        /// The audit log, starting empty.
        /// </summary>
        public IList<LogRecord> LogRecords { get { return logRecords; } }
        /// <summary>
        /// The product configuration values by name (the product_config table), starting empty.
        /// </summary>
        public IDictionary<string, string> ProductConfiguration { get { return productConfiguration; } }
        /// <summary>
        /// The stored IsAuditLogsEnabled value; null, as when product_config holds no row, means off.
        /// </summary>
        public string AuditLogsEnabled
        {
            get { string value; productConfiguration.TryGetValue("IsAuditLogsEnabled", out value); return value; }
            set { productConfiguration["IsAuditLogsEnabled"] = value; }
        }
        /// <summary>
        /// Every user (dbo.Users), also those holding no role; Users lists the ones that hold roles.
        /// </summary>
        public IList<User> AllUsers { get { return allUsers; } }
        /// <summary>
        /// The applications registered in the repository; none at first.
        /// </summary>
        public IList<Application> Applications { get { return applications; } }
        /// <summary>
        /// The users' alert subscriptions, starting empty.
        /// </summary>
        public IList<UserSubscription> UserSubscriptions { get { return userSubscriptions; } }
        /// <summary>
        /// The saved e-mail notification settings; null until they are first saved.
        /// </summary>
        public EmailNotificationConfiguration EmailNotificationConfiguration { get; set; }
        /// <summary>
        /// The saved filters, keyed by their view (supportedFor) and their name.
        /// </summary>
        public IDictionary<Tuple<string, string>, IList<FilterProperty>> FilteredViews { get { return filteredViews; } }
        /// <summary>
        /// The target servers enlisted with each instance as their master server (msdb
        /// sp_help_targetserver), keyed by instance id; none at first.
        /// </summary>
        public IDictionary<int, IList<string>> TargetServers { get { return targetServers; } }
        /// <summary>
        /// The links of the applications to instances, with their managed and ignored flags
        /// (p_SetApplicationInstances); none at first.
        /// </summary>
        public IList<ApplicationInstance> ApplicationInstances { get { return applicationInstances; } }
        /// <summary>
        /// The job categories of each instance (msdb syscategories) as pairs of type (LOCAL or
        /// MULTI-SERVER) and name, keyed by instance id.
        /// </summary>
        public IDictionary<int, IList<KeyValuePair<string, string>>> JobCategories { get { return jobCategories; } }
        /// <summary>
        /// The databases of each instance, keyed by instance id.
        /// </summary>
        public IDictionary<int, IList<string>> Databases { get { return databases; } }
        /// <summary>
        /// The performance counters of each instance (sys.dm_os_performance_counters) as object,
        /// counter and instance names, keyed by instance id.
        /// </summary>
        public IDictionary<int, IList<Tuple<string, string, string>>> PerformanceCounters { get { return performanceCounters; } }
        /// <summary>
        /// The stored licence keys, none at first.
        /// </summary>
        public IList<License> Licenses { get { return licenses; } }
        /// <summary>
        /// When the in-memory repository was created.
        /// </summary>
        public DateTime CreationDateTime { get { return creationDateTime; } }
        /// <summary>
        /// The description each job has on its instance (msdb sysjobs), by job; none at first.
        /// </summary>
        public IDictionary<Job, string> JobDescriptions { get { return jobDescriptions; } }
        /// <summary>
        /// The runs the jobs' schedules will make, as BuildCalendarWithIds works them out (the
        /// repository's generated schedule events); none at first.
        /// </summary>
        public IList<JobScheduleItem> JobScheduleEvents { get { return jobScheduleEvents; } }
        /// <summary>
        /// Taken by the in-memory members that a digest reaches around their reads and writes of
        /// the shared lists, so digests running at once stand each other as the repository does.
        /// </summary>
        public object SyncRoot { get; } = new object();

        private StubDataSource()
        {
            // The generator must exist before SeedData, because every seeding step draws from it.
            random = new Random();
            SeedData();
        }

        #endregion

        public IList<JobChainAlert> Alert { get { return alert; } }
        public IList<Alert> AlertJobchain { get { return alertJobchain; } }
      
        private void SeedData()
        {
            ConfigurationFacade configurationFacade = ConfigurationFacade.Instance;

            //General 
            SeedInstanceData(1, configurationFacade.StubInstanceCount, configurationFacade.StubMaxNumberOfJobsPerInstance, configurationFacade.StubMaxNumberOfSchedulesPerJob, configurationFacade.StubMaxNumberOfStepsPerJob, configurationFacade.StubMaxNumberOfHistoryJob, configurationFacade.StubMaxNumberOfJobchainsPerInstance, configurationFacade.StubMaxNumberOfTasksPerInstance, configurationFacade.StubMaxNumberOfJobTrendPerInstance);
            // Alert seeding must run after instance seeding: the default alerts read instance
            // status, agent status and each job's JobRunDetails, and custom alerts pick targets
            // from the jobs list.
            SeedAlertsData(0, configurationFacade.StubCustomAlertRulesCount, configurationFacade.StubMaxNumberOfAlertsPerRule);
            SeedAlertsDataForJobChain(0, configurationFacade.StubMaxNumberOfAlerts);
            eventProviders = new Dictionary<string, IList<string>>
            {
                { "Application", new List<string> { "MSSQLSERVER", "SQLSERVERAGENT", "Application Error" } },
                { "System", new List<string> { "Service Control Manager", "EventLog" } },
                { "Microsoft-Windows-TaskScheduler/Operational", new List<string> { "Microsoft-Windows-TaskScheduler" } }
            };
            // The roles of the application and one user holding the first of them.
            roles = new Roles
            {
                new ApplicationRole { ApplicationId = configurationFacade.ApplicationId, RoleId = 1, Name = "Administrator", Description = "Manages every instance, job and setting" },
                new ApplicationRole { ApplicationId = configurationFacade.ApplicationId, RoleId = 2, Name = "Operator", Description = "Views and runs jobs" }
            };
            users = new ApplicationUsers { new ApplicationUser { ApplicationId = configurationFacade.ApplicationId, User = new User { Id = 1, Name = "Admin", IsActive = true }, Roles = new Roles(roles.Take(1)) } };
            allUsers = users.Select(u => u.User).ToList();
        }

        #region SeedInstanceData

        /// <summary>
        /// Instance ids start at idSeed and rise by one per instance. Each size limit is an
        /// exclusive upper bound for a random count, so a limit of 5 yields at most 4 items.
        /// </summary>
        private void SeedInstanceData(int idSeed, int size, int maxAmountOfJobs, int maxAmountOfSchedules, int maxAmountOfStep, int maxNumOfJobHistory, int maxAmountOfJobchains, int maxAmountOfTasks, int maxAmountOfJobTrend)
        {
            // These counters carry over from one instance to the next, so job, job chain and task
            // ids stay unique across all instances rather than restarting at 1.
            int idSeedJob = 0, idSeedJobchain = 0, idSeedTask = 0;
            string[] serverVersion = new string[] { "SQL Server 2008 R2 RTM (10.50.1600.1)", "SQL Server 2005 RTM (9.0.1399.6)", "SQL Server 2005 SP4 (9.0.5000.0)", "SQL Server 2008 R2 RTM (10.50.1617.0)", "SQL Server 2008 R2 SP1 (10.50.2500.0)", "SQL Server 2008 R2 SP2 (10.50.4000.0)", "SQL Server 2008 RTM (10.0.1600.22)", "SQL Server 2008 SP1 (10.0.2531.0)", "SQL Server 2008 SP3 (10.0.5500.0)", "SQL Server 2012 RTM (11.0.2100.60)", "SQL Server 2012 SP1 (11.0.3000.0)", "SQL Server 2012 SP1 (11.0.5058.0)", "SQL Server 2014 (12.0.2000.8)" };
            string[] serverEdition = new string[] { "Enterprise Edition (64-bit)", "Enterprise Edition (32-bit)", "Standard Edition (64-bit)", "Standard Edition (32-bit)" };
            string[] serverLocation = new string[] { "New York, United States" };
            string[] serverOwner = new string[] { "AdministratorUser" };
            string[] timeZones = new string[] { "UTC", "Eastern Standard Time", "Pacific Standard Time" };
            int[] jobIntervalMinutes = new int[] { 6, 15, 30, 60 };

            instances = new List<Instance>();
            instanceConnections = new List<InstanceConnection>();
            jobs = new List<Job>();
            steps = new List<JobStep>();
            jobHistories = new List<JobHistory>();
            taskHistories = new List<TaskHistory>();
            jobchain = new List<JobChain>();
            tasks = new List<WindowsTask>();
            jobTrend = new List<JobTrend>();
            jobPerformance = new List<JobPerformance>();
            jobHistoryRecord = new List<JobHistoyRecord>();
            jobchainrelation = new List<JobChainRelation>();
            sysOperators = new Dictionary<int, IList<SysOperator>>();

            for (int i = 0; i < size; i++)
            {

                //TotalOfJobs determins how many jobs will be running on the instance. If it is null the instance will be marked as running. If it is not null will be running when finished.
                int? totalOfJobs = GetRandomOptionalPositiveInteger(maxAmountOfJobs);
                // Each count is null or between 1 and limit - 1, as described in
                // GetRandomOptionalPositiveInteger.
                int? totalOfJobchains = GetRandomOptionalPositiveInteger(maxAmountOfJobchains);
                int? totalOfTasks = GetRandomOptionalPositiveInteger(maxAmountOfTasks);
                int? totalOfJobTrend = GetRandomOptionalPositiveInteger(maxAmountOfJobTrend);

                // Status is only ever set to Unknown or Online here. An instance with no jobs
                // (null count) is Online.
                Instance instance = new Instance
                {
                    Id = idSeed,
                    Name = "Instance " + idSeed,
                    Status = ((totalOfJobs != null) ? InstanceStatus.Unknown : InstanceStatus.Online),
                    NumberJobs = totalOfJobs,
                    NumberJobchains = totalOfJobchains,
                    NumberTasks = totalOfTasks,
                    NumberJobTrends = totalOfJobTrend,
                    NumberJobsFailure = ((totalOfJobs != null) ?(int?) 0 : null),
                    Version = this.GetRandomValueFromArray(serverVersion),
                    Edition = this.GetRandomValueFromArray(serverEdition),
                    Managed = true,
                    Owner = this.GetRandomValueFromArray(serverOwner),
                    Location = this.GetRandomValueFromArray(serverLocation),
                    ScheduledSeconds = ((ulong)(60 * this.GetRandomValueFromArray(jobIntervalMinutes))),
                    Credentials = new Credentials { Login = "Administrator " + idSeed, Password = "Password " + idSeed, AuthType = SqlServerSecurityModel.User },
                    Categories = new List<Category>(),
                    Schedules = new List<Schedule>(),
                    TimeZoneKey = this.GetRandomValueFromArray(timeZones)
                };

                //In this part we calculate the generated instance agent status by default a random agent status is generated.
                if (instance.Status == InstanceStatus.GeneralError)
                {
                    // Status is never GeneralError for instances built above, so seeded instances
                    // always take the else branch.
                    instance.AgentStatus = AgentStatus.Stopped;
                    instance.StatusText = "GeneralError - Agent is stopped";
                }
                else
                {
                    // The agent state is a coin flip. Stopped agents later produce alerts under
                    // the "SQL Server Agent not running" rule.
                    if (RandomBool())
                    {
                        instance.AgentStatus = AgentStatus.Stopped;
                        instance.StatusText = "Online - Agent is stopped";
                    }
                    else
                    {
                        instance.AgentStatus = AgentStatus.Running;
                        instance.StatusText = "Online - Agent is running";
                    }
                }
                // The instance is added before its jobs are seeded, so SeedDefaultAlertsData finds
                // it in the list with its jobs attached.
                instances.Add(instance);

                #region Create SeedInstanceConnection data

                //SeedInstanceConnection data
                InstanceConnection instanceConnection = new InstanceConnection(instance)
                {
                    UserCredentials = new Credentials { Login = string.Format("user-{0}", idSeed), AuthType = SqlServerSecurityModel.Integrated },
                    WMIUserCredentials = new WMICredentials { Login = string.Format("user-{0}", idSeed), AuthType = SqlServerSecurityModel.Integrated }
                };

                instanceConnections.Add(instanceConnection);
                // One operator is shared by every instance and one belongs to this instance only.
                sysOperators.Add(instance.Id, new List<SysOperator> { new SysOperator { Id = 1, Name = "DBA Team", Enabled = true }, new SysOperator { Id = 2, Name = "Operator " + instance.Id, Enabled = true } });
                // Likewise one job category and one database; the others are every instance's defaults.
                jobCategories.Add(instance.Id, new[] { "[Uncategorized (Local)]", "Data Collector", "Database Engine Tuning Advisor", "Database Maintenance", "Full-Text", "Log Shipping", "REPL-Alert Response", "Category " + instance.Id }
                    .Select(c => new KeyValuePair<string, string>("LOCAL", c)).Concat(new[] { "Jobs from MSX", "[Uncategorized (Multi-Server)]" }.Select(c => new KeyValuePair<string, string>("MULTI-SERVER", c))).ToList());
                databases.Add(instance.Id, new List<string> { "master", "model", "msdb", "tempdb", "Database " + instance.Id });
                performanceCounters.Add(instance.Id, databases[instance.Id].Select(db => Tuple.Create("SQLServer:Databases", "Log File(s) Used Size (KB)", db))
                    .Concat(new[] { Tuple.Create("SQLServer:Buffer Manager", "Page life expectancy", ""), Tuple.Create("SQLServer:General Statistics", "User Connections", "") }).ToList());

                #endregion

                // The increment comes after the instance is built, so the first instance gets the
                // incoming idSeed. SeedData passes 1.
                idSeed++;

                //Method used to seed all data related to jobs
                idSeedJob = SeedInstanceJobs(idSeedJob, instance, maxAmountOfSchedules, maxAmountOfStep, maxNumOfJobHistory);
                //Method used to seed all data related to jobchain
                idSeedJobchain = SeedInstanceJobchains(idSeedJobchain, instance, maxAmountOfSchedules, maxAmountOfStep, maxNumOfJobHistory);
                //Method used to seed all data related to task
                idSeedTask = SeedInstanceTasks(idSeedTask, instance, maxAmountOfSchedules, maxAmountOfStep, maxNumOfJobHistory);
                //Method used to seed all data related to jobtrend
                SeedInstanceJobTrend(idSeedTask, instance, maxAmountOfSchedules, maxAmountOfStep, maxNumOfJobHistory);
            }

            // The first instance is the master server the others are enlisted with.
            if (instances.Count > 1)
                targetServers.Add(instances[0].Id, instances.Skip(1).Select(i => i.Name).ToList());
        }

        /// <summary>
        /// Method used to seed all jobs related to an instance
        /// </summary>
        /// <param name="idSeed"></param>
        /// <param name="ins"></param>
        /// <param name="maxAmountOfSchedules"></param>
        /// <param name="maxAmountOfStep"></param>
        /// <param name="maxNumOfJobHistory"></param>
        /// <returns></returns>
        private int SeedInstanceJobs(int idSeed, Instance ins, int maxAmountOfSchedules, int maxAmountOfStep, int maxNumOfJobHistory)
        {
            string[] jobCategories = new[] { "Data Collector", "Database Engine Tuning Advisor", "Database Maintenance", "Full-Text", "Jobs from MSX", "Log Shipping", "REPL-Alert Response" };
            ins.Jobs = new List<Job>();
            // This list is replaced on every call, so the field only ever holds the schedules of
            // the instance seeded most recently. SeedInstanceJobTrend resets it again.
            schedules = new List<JobSchedule>();
            int idSeedSchedule = 0, idSeedStep = 0;

            // Jobs is already an empty list at this point, so callers that iterate instance.Jobs
            // never see null, even when there are no jobs.
            if (ins.NumberJobs == null) return idSeed;
            for (int j = 0, i = 0; i < ins.NumberJobs; i++)
            {
                // Id is global across instances, while RemoteId (j) restarts at 1 for each
                // instance, mimicking the agent's own numbering.
                idSeed++;
                j++;
                //A job can have or not a schedule. The schedules will be determined by a random value.
                Job job = new Job
                {
                    Id = idSeed,
                    Instance = ins.Name,
                    RemoteId = j.ToString(CultureInfo.InvariantCulture),
                    Name = "Job " + idSeed,
                    Schedules = new List<JobSchedule>(),
                    Steps = new List<JobStep>(),
                    Histories = new List<JobHistory>(),
                    Status = JobStatus.Idle,
                    Enabled = RandomBool(),
                    InstanceId = ins.Id,
                    Category = this.GetRandomValueFromArray(jobCategories),
                    Scheduled = true
                };

                ins.Jobs.Add(job);
                jobs.Add(job);

                if (RandomBool())
                {
                    // Every executing job adds one to NumberJobsFailure. The counter starts at 0
                    // whenever the instance has jobs, so the increment never meets a null.
                    job.Status = JobStatus.Executing;
                    ins.NumberJobsFailure = ins.NumberJobsFailure + 1;
                }

                //The job will have a schedule if the randomly generated size is greater than zero.
                int jobSchedulesSize = random.Next(maxAmountOfSchedules);
                if (jobSchedulesSize == 0)
                {
                    job.Scheduled = false;
                }
                else
                {
                    job.Scheduled = true;
                    idSeedSchedule = SeedJobSchedules(job, idSeedSchedule, random.Next(maxAmountOfSchedules));
                }

                //The job will have steps if the randomly generated size is greater than zero.
                int jobStepsSize = random.Next(maxAmountOfStep);
                if (jobStepsSize > 0)
                {
                    idSeedStep = SeedJobSteps(job, idSeedStep, jobStepsSize);
                }

                // A job gets 0 to maxNumOfJobHistory - 1 history runs. Step rows are added for
                // each run as well.
                SeedJobHistory(random.Next(maxNumOfJobHistory), job);
                //Adding the quick details
                job.JobRunDetails = SeedJobRunDetails();
            }

            return idSeed;
        }

        /// <summary>
        /// Method used to seed all schedules related to a job
        /// </summary>
        /// <param name="job"></param>
        /// <param name="idSeed"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        private int SeedJobSchedules(Job job, int idSeed, int size)
        {
            // Today is midnight, so every generated NextRun falls on the current date at a random
            // hour and minute.
            DateTime now = DateTime.Today;

            for (int i = 0; i < size; i++)
            {
                idSeed++;
                JobSchedule jobSchedule = new JobSchedule
                {
                    Id = idSeed,
                    NextRun = new DateTime(now.Year, now.Month, now.Day, random.Next(24), random.Next(60), 0)
                };

                job.Schedules.Add(jobSchedule);
                schedules.Add(jobSchedule);
            }

            return idSeed;
        }

        /// <summary>
        /// Method used to seed all steps related to a job
        /// </summary>
        /// <param name="job"></param>
        /// <param name="idSeed"></param>
        /// <param name="maxNumOfSteps"></param>
        /// <returns></returns>
        private int SeedJobSteps(Job job, int idSeed, int maxNumOfSteps)
        {
            for (int i = 0; i < maxNumOfSteps; i++)
            {
                idSeed++;
                // Id continues across jobs within an instance, while Name and RemoteId count from
                // 0 within the job.
                JobStep jobStep = new JobStep { Id = idSeed, Name = "step" + i, RemoteId = i };
                job.Steps.Add(jobStep);
                steps.Add(jobStep);
            }

            return idSeed;
        }
        #endregion

        #region SeedAlertData

        /// <summary>
        /// Method used to seed all data related to alerts
        /// </summary>
        /// <param name="idSeed"></param>
        /// <param name="customRulesSize"></param>
        /// <param name="maxAlertSize"></param>
        private void SeedAlertsData(int idSeed, int customRulesSize, int maxAlertSize)
        {
            // Alert ids start after 1. SeedDefaultAlertsData increments before assigning, so the
            // first alert gets id 2.
            int alertIdSeed = 1;

            alertRules = GetDefaultAlertRules();
            // Custom rule ids continue after the default rules. With the three defaults, the first
            // custom rule gets id 4.
            idSeed += alertRules.Count;

            alertIdSeed = SeedDefaultAlertsData(alertIdSeed);

            SeedCustomAlertRules(idSeed, alertIdSeed, customRulesSize, maxAlertSize);
        }

        /// <summary>
        /// Method used to seed the default alert rules
        /// </summary>
        /// <returns></returns>
        private IList<AlertRule> GetDefaultAlertRules()
        {
            // The order of these rules is relied on: SeedDefaultAlertsData addresses them by index
            // 0, 1 and 2, and each index matches Id - 1. Reordering the list would attach alerts
            // to the wrong rule.
            return new List<AlertRule>()
                {
                new AlertRule() 
                { 
                    Id = 1, Name = "Job failures", Description = "", Enabled = true, SeverityType = Severity.Critical, AlertType = AlertType.Job, 
                    Configurations = new List<AlertConfiguration>() 
                            { 
                                new AlertConfiguration() 
                                    { 
                                        AlertRuleId = 1, Enabled = true, Id = 1, FilterAction = FilterAction.Include, 
                                        FilterOperator = FilterOperator.Equals, Property = "JobRunDetails.LastRunOutcome", Value = "0" 
                                    } 
                            }
                },
                new AlertRule() 
                { 
                    Id = 2, Name = "SQL Server Instance connection failures", Description = "", Enabled = true, SeverityType = Severity.Critical, AlertType = AlertType.Instance, 
                    Configurations = new List<AlertConfiguration>() 
                            { 
                                new AlertConfiguration() 
                                    { 
                                        AlertRuleId = 2, Enabled = true, Id = 1, FilterAction = FilterAction.Exclude, 
                                        FilterOperator = FilterOperator.Equals, Property = "Status", Value = "0" 
                                    } 
                            }
                },
                new AlertRule() 
                { 
                    Id = 3, Name = "SQL Server Agent not running", Description = "", Enabled = true, SeverityType = Severity.Critical, AlertType = AlertType.Instance, 
                    Configurations = new List<AlertConfiguration>() 
                            { 
                                new AlertConfiguration() 
                                    { 
                                        AlertRuleId = 3, Enabled = true, Id = 1, FilterAction = FilterAction.Exclude, 
                                        FilterOperator = FilterOperator.Equals, Property = "AgentStatus", Value = "0" 
                                    } 
                            }
                }
            };
        }


        /// <summary>
        /// Method used to seed the default alerts
        /// </summary>
        /// <param name="idSeed"></param>
        /// <returns></returns>
        private int SeedDefaultAlertsData(int idSeed)
        {
            // Each alert increments idSeed before use. The last id handed out is returned so later
            // alerts continue from it.
            if (instances != null)
            {
                foreach (Instance instance in instances)
                {
                    //Validation against instance connection failures
                    if (instance.Status == InstanceStatus.GeneralError)
                    {
                        idSeed++;
                        alertRules[1].Alerts.Add(new Alert()
                        {
                            Id = idSeed,
                            Cleared = false,
                            TargetId = instance.Id,
                            TargetName = instance.Name,
                            AlertRuleId = alertRules[1].Id
                        });
                    }

                    //Validation against agent not running
                    if (instance.AgentStatus == AgentStatus.Stopped)
                    {
                        idSeed++;
                        alertRules[2].Alerts.Add(new Alert()
                        {
                            Id = idSeed,
                            Cleared = false,
                            TargetId = instance.Id,
                            TargetName = instance.Name,
                            AlertRuleId = alertRules[2].Id
                        });
                    }

                    // This requires instance.Jobs to be non-null, which SeedInstanceJobs
                    // guarantees by assigning an empty list before any early return.
                    foreach (Job job in instance.Jobs)
                    {
                        //Validation against job execution failures
                        if (job.JobRunDetails != null && job.JobRunDetails.LastRunOutcome == RunOutcome.Failed)
                        {
                            idSeed++;
                            alertRules[0].Alerts.Add(new Alert()
                            {
                                Id = idSeed,
                                Cleared = false,
                                TargetId = job.Id,
                                TargetName = job.Name,
                                TargetParentId = instance.Id,
                                TargetParentName = instance.Name,
                                AlertRuleId = alertRules[0].Id
                            });
                        }
                    }
                }
            }

            return idSeed;
        }


        /// <summary>
        /// Next(23) gives hours 0 to 22 and Next(59) gives minutes 0 to 58, so the generated times
        /// are always valid. The outcome is cast from 0, 1 or 2.
        /// </summary>
        public JobRunDetails SeedJobRunDetails()
        {
            return new JobRunDetails
            {
                LastRun = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, random.Next(23), random.Next(59), 0),
                LastRunDuration = random.Next(200),
                LastRunOutcome = ((RunOutcome)random.Next(3)),
                NextRun = new DateTime(2014, random.Next(1, 11), random.Next(1, 27), random.Next(23), random.Next(59), 0)
            };
        }

        /// <summary>
        /// Method used to seed the custom alert rules.
        /// </summary>
        /// <param name="ruleIdSeed"></param>
        /// <param name="alertIdSeed"></param>
        /// <param name="ruleSize"></param>
        /// <param name="maxAlertSize"></param>
        public void SeedCustomAlertRules(int ruleIdSeed, int alertIdSeed, int ruleSize, int maxAlertSize)
        {
            if (ruleSize <= 0)
            {
                return;
            }

            // Informational appears twice, so it is picked about half the time, against a quarter
            // each for Warning and Critical.
            Severity[] severities = new[] { Severity.Informational, Severity.Warning, Severity.Informational, Severity.Critical };

            for (int i = 0; i < ruleSize; i++)
            {
                ruleIdSeed++;
                AlertRule rule = new AlertRule() { Id = ruleIdSeed, Name = "Custom rule " + ruleIdSeed, AlertType = AlertType.Job, Enabled = true, SeverityType = this.GetRandomValueFromArray(severities) };
                alertRules.Add(rule);

                // Each rule gets 0 to maxAlertSize - 1 alerts.
                for (int j = random.Next(maxAlertSize), k = 0; k < j; k++)
                {
                    // The jobs list must be non-empty once any alert is drawn. With no jobs,
                    // Next(0, 0) returns 0 and indexing the empty array throws.
                    Job job = this.GetRandomValueFromArray(jobs.ToArray());
                    alertIdSeed++;

                    rule.Alerts.Add(new Alert { Id = alertIdSeed, Cleared = false, TargetId = job.Id, TargetName = job.Name, TargetParentId = job.InstanceId, TargetParentName = job.Instance, AlertRuleId = ruleIdSeed });
                }
            }
        }

        #endregion

        #region SeedJobHistory

        /// <summary>
        /// Method used to seed all job history data related to a job
        /// </summary>
        /// <param name="maxNumOfJobHistory"></param>
        /// <param name="job"></param>
        public void SeedJobHistory(int maxNumOfJobHistory, Job job)
        {
            for (int i = 0; i < maxNumOfJobHistory; i++)
            {
                // Year 2012 to 2013, month 1 to 11, day 1 to 27, hour 0 to 22: every combination
                // is a valid date.
                DateTime now = new DateTime(random.Next(2012, 2014), random.Next(1, 12), random.Next(1, 28), random.Next(0, 23), random.Next(1, 59), random.Next(1, 59));
                int totalRunTime;
                // Step rows are written, and seedHistory advanced, before the job summary row, so
                // the summary's id always follows the ids of its own steps.
                RunOutcome runOutcome = SeedStepHistory(job.Id, job.Steps, now, out totalRunTime);
                jobHistories.Add(new JobHistory
                {
                    Id = seedHistory,
                    StepId = 0,
                    Instance = job.Instance,
                    Name = job.Name,
                    JobId = job.Id,
                    RunDuration = totalRunTime,
                    RunStatus = runOutcome,
                    Run = now
                });
                seedHistory++;
            }
        }

        /// <summary>
        /// Method used to seed all history related to a step in given date.
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="stepList"></param>
        /// <param name="startDateTime"></param>
        /// <param name="totalRunTime"></param>
        /// <returns></returns>
        public RunOutcome SeedStepHistory(int jobId, IList<JobStep> stepList, DateTime startDateTime, out int totalRunTime)
        {
            // With no steps, the run reports 0 duration and outcome Unknown.
            totalRunTime = 0;
            if (stepList.Count > 0)
            {
                // Create The first Step of the Job Step History Collection.
                JobHistory jhst = CreateStepHistory(jobId, stepList[0].Id, stepList[0].Name, startDateTime);
                totalRunTime = jhst.RunDuration;
                jobHistories.Add(jhst);
                seedHistory++;

                // For the size of the steps of the job, create the steps of the job history collection.
                for (int i = 1; i < stepList.Count; i++)
                {
                    // Each step starts at the previous step's Run (its start plus its duration),
                    // so the steps of one run follow each other in time.
                    jhst = CreateStepHistory(jobId, stepList[i].RemoteId, stepList[i].Name, jhst.Run);

                    // Return the RunStatus of the last Job History step created.
                    if (jhst.RunStatus == RunOutcome.Failed || jhst.RunStatus == RunOutcome.Canceled)
                    {
                        totalRunTime += jhst.RunDuration;
                        jobHistories.Add(jhst);
                        seedHistory++;
                        return jhst.RunStatus;
                    }
                    totalRunTime += jhst.RunDuration;
                    jobHistories.Add(jhst);
                    seedHistory++;
                }
                return jhst.RunStatus;
            }
            return RunOutcome.Unknown;
        }

        /// <summary>
        /// Method used to create a step in the job history collection.
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="stepId"></param>
        /// <param name="stepName"></param>
        /// <param name="starTime"></param>
        /// <returns></returns>
        private JobHistory CreateStepHistory(int jobId, int stepId, string stepName, DateTime starTime)
        {
            JobHistory jobHistory = new JobHistory
            {
                Id = seedHistory,
                JobId = jobId,
                StepId = stepId,
                Name = stepName,
                RunDuration = random.Next(10000, 200000),
                RunStatus = (RunOutcome)random.Next(0, 3),
            };
            jobHistory.Run = starTime + new TimeSpan(jobHistory.RunDuration);
            return jobHistory;
        }

        #endregion

        #region Aux

        private T GetRandomValueFromArray<T>(T[] array)
        {
            // The upper bound is exclusive, so every element can be chosen. An empty array throws
            // IndexOutOfRangeException.
            return array[random.Next(0, array.Length)];
        }

        /// <summary>
        /// Next(-1, limit) returns -1 to limit - 1, and both -1 and 0 map to null. With limit 5 the
        /// result is null two times in six, otherwise 1 to 4. Any limit below -1 throws.
        /// </summary>
        private int? GetRandomOptionalPositiveInteger(int limit)
        {
            int randInt = random.Next(-1, limit);
            if (randInt <= 0)
            {
                return null;
            }

            return randInt;
        }

        private bool RandomBool()
        {
            // Returns true and false with equal odds.
            return random.Next(2) == 0;
        }

        #endregion

        #region Seed Data to Jobchain
        /// <summary>
        /// Method used to seed all jobchains related to an instance
        /// </summary>
        /// <param name="idSeed"></param>
        /// <param name="ins"></param>
        /// <param name="maxAmountOfSchedules"></param>
        /// <param name="maxAmountOfStep"></param>
        /// <param name="maxNumOfJobchainHistory"></param>
        /// <returns></returns>
        private int SeedInstanceJobchains(int idSeed, Instance ins, int maxAmountOfSchedules, int maxAmountOfStep, int maxNumOfJobchainHistory)
        {
            ins.JobChain = new List<JobChain>();
            RemoteSchedule = new List<Schedule>();
            
            // Leaves an empty JobChain list, not null, when the instance has no job chains.
            if (ins.NumberJobchains == null) return idSeed;
            if (ins == null) return idSeed;
            for (int j = 0, i = 0; i < ins.NumberJobchains; i++)
            {
                idSeed++;
                j++;
                JobChain jobChain = new JobChain
                {
                    Id = idSeed,
                    Instance = ins.Name,
                    JobChainID = j,
                    Name = "Jobchain " + idSeed,
                    RemoteSchedule = new List<Schedule>(),
                    Status = JobChainStatus.Idle,
                    Enabled = RandomBool(),
                    InstanceId = ins.Id,
                    Scheduled = true
                };

                ins.JobChain.Add(jobChain);
                // Jobchain is the property over the same list field, so this adds to the global
                // job chain list.
                Jobchain.Add(jobChain);

                if (RandomBool())
                {
                    jobChain.Status = JobChainStatus.Executing;
                    ins.NumberJobchainsFailure = ins.NumberJobchainsFailure + 1;
                }
                
            }
            return idSeed;
        }
        #endregion

        #region Seed Data to Task Scheduler
        /// <summary>
        /// Method used to seed all Windows Task related to an instance
        /// </summary>
        /// <param name="idSeed"></param>
        /// <param name="ins"></param>
        /// <param name="maxAmountOfSchedules"></param>
        /// <param name="maxAmountOfStep"></param>
        /// <param name="maxNumOfJobTaskHistory"></param>
        /// <returns></returns>
        private int SeedInstanceTasks(int idSeed, Instance ins, int maxAmountOfSchedules, int maxAmountOfStep, int maxNumOfJobTaskHistory)
        {
            // An empty list is assigned first, so instances without tasks still expose a non-null
            // Tasks.
            ins.Tasks = new List<SQLEnterpriseJobManager.Core.Domain.WindowsTask>();

            if (ins.NumberTasks == null) return idSeed;
            if (ins == null) return idSeed;
            for (int j = 0, i = 0; i < ins.NumberTasks; i++)
            {
                idSeed++;
                j++;
                SQLEnterpriseJobManager.Core.Domain.WindowsTask task = new SQLEnterpriseJobManager.Core.Domain.WindowsTask
                {
                    id = idSeed,
                    serverName = ins.Name,
                    name = "Task " + idSeed,
                    RunDuration = random.Next(200),
                    status = TaskStatus.Ready,
                    enabled = RandomBool(),
                    scheduled = true
                };

                ins.Tasks.Add(task);
                Tasks.Add(task);

                if (RandomBool())
                {
                    task.status = TaskStatus.Ready;
                    ins.NumberTasks = ins.NumberTasks + 1;
                }
                int taskSchedulesSize = random.Next(maxAmountOfSchedules);
                if (taskSchedulesSize == 0)
                {
                    task.scheduled = false;
                }
                else
                {
                    task.scheduled = true;
                }
                
                // A task gets 0 to maxNumOfJobTaskHistory - 1 history rows.
                SeedJobTaskHistory(random.Next(maxNumOfJobTaskHistory), task);
                
            }
            return idSeed;
        }
        #endregion

        #region Seed Data to Job Trend Dashboard
        
        /// <summary>
        /// Method used to seed Job Trend Dashboard configurations as well as support data (such as a dummy job for Job Trend)
        /// </summary>
        /// <param name="idSeed"></param>
        /// <param name="ins"></param>
/// <param name="maxAmountOfSchedules"></param>
/// <param name="maxAmountOfStep"></param>
/// <param name="maxNumOfJobHistoryRecord"></param>
        /// <returns></returns>
        private int SeedInstanceJobTrend(int idSeed, Instance ins, int maxAmountOfSchedules, int maxAmountOfStep, int maxNumOfJobHistoryRecord)
        {
            string[] jobCategories = new[] { "Data Collector", "Database Engine Tuning Advisor", "Database Maintenance", "Full-Text", "Jobs from MSX", "Log Shipping", "REPL-Alert Response" };

            // The per-instance trend list is created before the null check, so it is never left
            // null.
            ins.JobTrend = new List<JobTrend>();
            schedules = new List<JobSchedule>();

            if (ins.NumberJobTrends == null) return idSeed;
            if (ins == null) return idSeed;

            for (int j = 0, i = 0; i < ins.NumberJobTrends; i++)
            {
                idSeed++;
                j++;
                JobTrend jobTrend = new JobTrend
                {
                    JobId = idSeed,
                    Instance = ins.Name,
                    JobName = "Job " + idSeed,
                    RunDuration = random.Next(200),
                    InstanceId = ins.Id,
                    Outcome = RunOutcome.Failed,
                    Category = this.GetRandomValueFromArray(jobCategories)
                    
                };

                ins.JobTrend.Add(jobTrend);
                this.jobTrend.Add(jobTrend);

                // Each trend entry gets 0 to maxNumOfJobHistoryRecord - 1 records.
                SeedJobHistoryRecord(random.Next(maxNumOfJobHistoryRecord), jobTrend);
            }

            return idSeed;
        }

        #endregion

        #region Seed Job Task History
        /// <summary>
        /// Method used to seed all task history data related to a task
        /// </summary>
        /// <param name="maxNumOfJobTaskHistory"></param>
        /// <param name="task"></param>
        public void SeedJobTaskHistory(int maxNumOfJobTaskHistory, SQLEnterpriseJobManager.Core.Domain.WindowsTask task)
        {
            // seedHistory is shared by job, task and trend history, so ids stay unique across all
            // three lists in the order they were seeded.
            for (int i = 0; i < maxNumOfJobTaskHistory; i++)
            {
                DateTime now = new DateTime(random.Next(2012, 2014), random.Next(1, 12), random.Next(1, 28), random.Next(0, 23), random.Next(1, 59), random.Next(1, 59));
                taskHistories.Add(new TaskHistory
                {
                    Id = seedHistory,
                    TaskId = task.id,
                    DateTime = now,
                    RunDuration = task.RunDuration                   
                });
                seedHistory++;
            }
        }
        #endregion

        #region Seed Job Trend Records
        /// <summary>
        /// Method used to seed job trend records
        /// </summary>
        /// <param name="maxNumOfJobHistoryRecord"></param>
        /// <param name="job"></param>
        public void SeedJobHistoryRecord(int maxNumOfJobHistoryRecord, JobTrend job)
        {
            for (int i = 0; i < maxNumOfJobHistoryRecord; i++)
            {
                // Years here run from 2012 to 2014 (the upper bound is exclusive). Month and day
                // limits keep every date valid.
                DateTime now = new DateTime(random.Next(2012, 2015), random.Next(1, 12), random.Next(1, 28), random.Next(0, 23), random.Next(1, 59), random.Next(1, 59));
                jobHistoryRecord.Add(new JobHistoyRecord
                {
                    JobHistoryId = seedHistory,
                    InstanceName = job.Instance,
                    JobName = job.JobName,
                    JobId = job.JobId, 
                    Run = now                  
                });
                // The shared counter advances with each record, so the next kind of history
                // continues numbering from this point.
                seedHistory++;
            }
        }
        #endregion

        #region Analyze Jobchain 
        private void SeedAlertsDataForJobChain(int idSeed, int maxAlertSize)
        {
            int alertIdSeed = 1;

            alert = GetDefaultAlertForJobChain();
            alertJobchain = new List<Alert>();
           
            alertIdSeed += alertRules.Take(alert.Count).Sum(r => r.Alerts.Count());

            SeedAlertForJobchain(idSeed, alertIdSeed, maxAlertSize);
        }

        /// <summary>
        /// Method used to seed the default alert rules for jobchain
        /// </summary>
        /// <returns></returns>
        private IList<JobChainAlert> GetDefaultAlertForJobChain()
        {
            // These ids and names mirror the three default AlertRule entries.
            return new List<JobChainAlert>()
            {
                new JobChainAlert{ Id = 1, Name = "Job failures", Enabled = 1 },
                new JobChainAlert{ Id = 2, Name = "SQL Server Instance connection failures", Enabled = 1 },
                new JobChainAlert{ Id = 3, Name = "SQL Server Agent not running", Enabled = 1 }                
            };
        }
        
        /// <summary>
        /// Method used to seed custom alert rules
        /// </summary>
        /// <param name="IdSeed"></param>
        /// <param name="alertIdSeed"></param>
        /// <param name="maxAlertSize"></param>
        public void SeedAlertForJobchain(int IdSeed, int alertIdSeed, int maxAlertSize)
        {
            if (alertIdSeed <= 0)
            {
               return;
            }
             for (int i = 0, ruleSize = alertIdSeed; i < ruleSize; i++)
            {
               IdSeed++;
               JobChainAlert rule = new JobChainAlert() { Id = IdSeed, Name = "Custom rule " + IdSeed, Enabled = 1 };
                alert.Add(rule);
                // Each custom rule adds 0 to maxAlertSize - 1 alerts. Drawing from jobchain
                // requires it to be non-empty once any alert is drawn.
                for (int j = random.Next(maxAlertSize), k = 0; k < j; k++)
                {
                    JobChain job = this.GetRandomValueFromArray(jobchain.ToArray());
                    alertIdSeed++;
                    alertJobchain.Add(new Alert { Id = alertIdSeed, Cleared = false, TargetId = job.Id, TargetName = job.Name, TargetParentId = job.InstanceId, TargetParentName = job.Instance });
                }
            }
        }
        #endregion
    }
}
