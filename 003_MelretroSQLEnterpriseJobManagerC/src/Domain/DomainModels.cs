/*
 * Defines the data shapes that carry monitored SQL Server instances, their jobs, job history,
 * schedules and summary counts between the service and its callers, mostly as data contracts whose
 * serialized member names are set explicitly. A small generic string-keyed map does its own
 * ISerializable round trip. InstanceConnection extends Instance with credentials and turns them
 * into connection info for the SQL Server helper. Several job types pair a DateTime property with
 * a string property that alone is serialized, formatting the date with a fixed pattern and turning
 * null or MinValue into null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// Wraps a private Dictionary keyed by string and serializes it by hand, so each key becomes
    /// one named entry in the SerializationInfo and the deserialization constructor rebuilds the
    /// map from those entries.
    /// </summary>
    [System.Serializable]
    public class StringHashMap<TValue> : ISerializable, System.Collections.IEnumerable
    {
        /// <summary>
        /// The only state; every member reads or writes this dictionary, so key rules are
        /// Dictionary's: a null key throws and keys compare by ordinal string equality.
        /// </summary>
        private Dictionary<string, TValue> dictionary;

        public StringHashMap()
        {
            dictionary = new Dictionary<string, TValue>();
        }

        /// <summary>
        /// Deserialization constructor: walks every entry GetObjectData wrote and re-adds it under
        /// its entry name, so a map written with keys "a" and "b" comes back with exactly those two
        /// keys.
        /// </summary>
        public StringHashMap(SerializationInfo info, StreamingContext context)
        {
            dictionary = new Dictionary<string, TValue>();
            SerializationEntry entry;

            SerializationInfoEnumerator enumerator = info.GetEnumerator();
            while (enumerator.MoveNext())
            {
                entry = enumerator.Current;
                // The cast requires each stored value to be a TValue; Add cannot meet a duplicate
                // here because GetObjectData writes each dictionary key once.
                dictionary.Add(entry.Name, (TValue)entry.Value);
            }
        }

        /// <summary>
        /// Reading a missing key throws KeyNotFoundException; assigning adds the key or replaces
        /// its value.
        /// </summary>
        public TValue this[string key]
        {
            get { return dictionary[key]; }
            set { dictionary[key] = value; }
        }

        /// <summary>
        /// Unlike the indexer setter, Add throws ArgumentException when the key already exists.
        /// </summary>
        public void Add(string key, TValue value)
        {
            dictionary.Add(key, value);
        }

        /// <summary>
        /// Writes one SerializationInfo entry per key with the key as the entry name, which is the
        /// layout the deserialization constructor reads back.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            foreach (string key in dictionary.Keys)
            {
                info.AddValue(key, dictionary[key]);
            }
        }

        /// <summary>
        /// Only the non-generic enumerator is exposed, so a foreach over this type yields boxed
        /// KeyValuePair&lt;string, TValue&gt; items typed as object.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return dictionary.GetEnumerator();
        }
    }

    #region MelretroCoreInstances

    /// <summary>
    /// Serializes as a list element named MelretroCoreInstances with one MelretroCoreInstance
    /// element per item.
    /// </summary>
    [CollectionDataContract(Name = "MelretroCoreInstances", ItemName = "MelretroCoreInstance")]
    public class MelretroCoreInstances : List<MelretroCoreInstance>
    {
        
        public MelretroCoreInstances()
        {
            
        }

        /// <summary>
        /// Copies the given sequence into the new list.
        /// </summary>
        public MelretroCoreInstances(IEnumerable<MelretroCoreInstance> melretroCoreInstances) : base(melretroCoreInstances)
        {
            
        }
        
    }

    /// <summary>
    /// Snapshot of an Instance under a fixed data contract; the Order values fix the element order
    /// in the serialized output.
    /// </summary>
    [DataContract]
    public class MelretroCoreInstance
    {
        /// <summary>
        /// Copies name, owner, location and comments from the instance and stamps the creation
        /// moment; Rank is not set and stays 0. A null instance throws NullReferenceException.
        /// </summary>
        public MelretroCoreInstance(Instance instance)
        {
            Name = instance.Name;
            // Records the first-seen time at construction, in UTC, so it reflects when this object
            // was built, not anything read from the instance.
            UtcFirstSeen = System.DateTime.UtcNow;
            Owner = instance.Owner;
            Location = instance.Location;
            Comments = instance.Comments;
        }


        /// <summary>
        /// IsRequired makes deserialization fail when the Name element is absent; UtcFirstSeen is
        /// the other required member.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        public string Name { get; set; }

        
        [DataMember(Order = 2, IsRequired = false)]
        public int Rank { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        public System.DateTime UtcFirstSeen { get; set; }

        [DataMember(Order = 4, IsRequired = false)]
        public string Owner { get; set; }

        [DataMember(Order = 5, IsRequired = false)]
        public string Location { get; set; }

        [DataMember(Order = 6, IsRequired = false)]
        public string Comments { get; set; }


    }

    /// <summary>
    /// Pairs an action string with the instance it applied to, as one entry of
    /// AddMelretroCoreInstanceResults.
    /// </summary>
    [DataContract]
    public class AddMelretroCoreInstanceResult
    {

        [DataMember]
        public string Action { get; set; }

        [DataMember]
        public CommonInstance Instance { get; set; }

    }

    /// <summary>
    /// Serialized under the contract names AddInstancesResults and AddInstanceResult, which differ
    /// from the class names.
    /// </summary>
    [CollectionDataContract(Name = "AddInstancesResults", ItemName = "AddInstanceResult")]
    public class AddMelretroCoreInstanceResults : List<AddMelretroCoreInstanceResult>
    {

        public AddMelretroCoreInstanceResults()
        {
        }
    }

    #endregion

    #region Instances

    /// <summary>
    /// Serializes as an Instances element holding one Instance element per item.
    /// </summary>
    [CollectionDataContract(Name = "Instances", ItemName = "Instance")]
    public class Instances : List<Instance>
    {
        
        public Instances()
        {
            
        }

        public Instances(IEnumerable<Instance> melretroCoreInstances) : base(melretroCoreInstances)
        {
            
        }
        
    }

    /// <summary>
    /// Because the class is a data contract, only members marked DataMember are serialized; job,
    /// task, category, owner and schedule lists, the connection exception, collection bookkeeping
    /// and the dashboard counters stay in memory only.
    /// </summary>
    [DataContract]
    public class Instance
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }
       
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "status")]
        public InstanceStatus Status { get; set; }

        [DataMember(Name = "statusText")]
        public string StatusText { get; set; }

        [DataMember(Name = "numberJobs")]
        public int? NumberJobs { get; set; }

        [DataMember(Name = "monitoredTask")]
        public bool MonitoredTask { get; set; }

        /// <summary>
        /// The contract name keepTaskData differs from the property name PersistTaskData, so JSON
        /// callers must use keepTaskData.
        /// </summary>
        [DataMember(Name = "keepTaskData")]
        public bool PersistTaskData { get; set; }

        [DataMember(Name = "numberJobsFailure")]
        public int? NumberJobsFailure { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "edition")]
        public string Edition { get; set; }

        [DataMember(Name = "agentStatus")]
        public AgentStatus AgentStatus { get; set; }

        [DataMember(Name = "managed")]
        public bool Managed { get; set; }

        [DataMember(Name = "useOleForWMI")]
        public bool? UseOleForWmi { get; set; }

        [DataMember(Name = "scheduledSeconds")]
        public ulong ScheduledSeconds { get; set; }

        /// <summary>
        /// Not a data member, so these lists never travel with a serialized instance and must be
        /// loaded separately on the receiving side.
        /// </summary>
        public IList<Job> Jobs { get; set; }

        public IList<WindowsTask> Tasks { get; set; }

        [DataMember(Name = "owner")]
        public string Owner { get; set; }

        [DataMember(Name = "location")]
        public string Location { get; set; }

        [DataMember(Name = "comments")]
        public string Comments { get; set; }

        /// <summary>
        /// Stored credentials for the instance; InstanceConnection copies them into
        /// UserCredentials, which GetConnectionInfo reads.
        /// </summary>
        [DataMember(Name = "instanceCredentials")]
        public Credentials Credentials { get; set; }

        [DataMember(Name = "wmiInstanceCredentials")]
        public WMICredentials WmiCredentials { get; set; }

        public IList<Category> Categories { get; set; }

        public IList<Owner> Owners { get; set; }

        public IList<Schedule> Schedules { get; set; }

        /// <summary>
        /// Holds a connection failure in memory only; it is not part of the data contract.
        /// </summary>
        public System.Exception InstanceConnectionException { get; set; }

        public int LastJobHistoryOriginalId { get; set; }

        public System.Nullable<System.DateTime> LastCollectedTime { get; set; }

        /// <summary>
        /// This is a value that can provide the difference (in minutes or seconds whichever anyone fancies)
        /// between the current time on the server and the current time on the monitored instance.
        /// It is a value to use with those instances that have a time zone key set.
        /// </summary>
        public int TimeDifference { get; set; }

        public string TimeZoneKey { get; set; }

        [DataMember(Name = "groomingSeconds")]
        public ulong GroomingSeconds { get; set; }

        [DataMember(Name = "maintenanceMode")]
        public MaintenanceMode MaintenanceMode { get; set; }

        /// <summary>
        /// ONLY USED BY Dashboard, when returning an instance
        /// list it may be important to know the number of job chains
        /// contained within this instance
        /// </summary>
        public int? NumberJobchains { get; set; }

        /// <summary>
        /// ONLY USED by Dashboard, when returning an instance
        /// list it may be important to know the number of failed
        /// job chains
        /// </summary>
        public int? NumberJobchainsFailure { get; set; }

        public int? NumberTasks { get; set; }

        /// <summary>
        /// Weekly job trends within the week 
        /// return the # of job running on the specific day of the week
        /// as well as it's successful and/or failured
        /// </summary>
        public int? NumberJobTrends { get; set; }

        /// <summary>
        /// DashBoard uses this object property to load one row for job chain report at a time.
        /// This is container object to hold all the job chain specefic data.
        /// </summary>
        public IList<JobChain> JobChain { get; set; }

        /// <summary>
        /// DashBoard uses this object property to load one row for weekly trends report at a time.
        /// This is container object to hold job with last day run detail. 
        /// </summary>
        public IList<JobTrend> JobTrend { get; set; }


        /// <summary>
        /// Returns Name, so an instance with no name prints as an empty string in string
        /// concatenation.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Adds the credentials used for connecting and builds SqlServerConnectionInfo from them, using
    /// Name as the server to reach.
    /// </summary>
    public class InstanceConnection : Instance
    {
        public Credentials UserCredentials { get; set; }

        public WMICredentials WMIUserCredentials { get; set; }

        public InstanceConnection()
        { ;}

        /// <summary>
        /// Copies a fixed set of identity, status, count and descriptive fields from the given
        /// instance; members not listed here, such as MonitoredTask, PersistTaskData, UseOleForWmi,
        /// TimeZoneKey and the lists, keep their defaults.
        /// </summary>
        public InstanceConnection(Instance instance)
        {

            // A null instance throws NullReferenceException at this first read.
            this.Id = instance.Id;
            this.Name = instance.Name;
            this.Status = instance.Status;
            this.StatusText = instance.StatusText;
            this.NumberJobs = instance.NumberJobs;
            this.NumberJobsFailure = instance.NumberJobsFailure;
            this.Version = instance.Version;
            this.Edition = instance.Edition;
            this.AgentStatus = instance.AgentStatus;
            this.Managed = instance.Managed;
            this.ScheduledSeconds = instance.ScheduledSeconds;
            this.Owner = instance.Owner;
            this.Location = instance.Location;
            this.Comments = instance.Comments;

            // New variables as part of security
            this.UserCredentials = instance.Credentials;
            this.WMIUserCredentials = instance.WmiCredentials;
        }

        /// <summary>
        /// Starts from the default integrated token and switches to an explicit login only when
        /// UserCredentials exists, has a non-empty login and password, and its AuthType is not
        /// Integrated; otherwise the stored credentials are ignored.
        /// </summary>
        private SqlServerConnectionInfo GetConnectionInfo()
        {
            SqlServerAuthToken sqlAuthToken = SqlServerAuthToken.DefaultIntegrated;
            // Example: Login "svc" with an empty password falls through and the connection uses
            // integrated security even though a non-integrated AuthType is set.
            if (this.UserCredentials != null && !string.IsNullOrEmpty(this.UserCredentials.Login) && !string.IsNullOrEmpty(this.UserCredentials.Password) && this.UserCredentials.AuthType != SqlServerSecurityModel.Integrated)
            {
                // The password is kept encoded in UserCredentials and is decoded here, just before
                // it goes into the auth token.
                string password = Common.Helpers.EncryptionHelper.DecodePassword(this.UserCredentials.Password);
                sqlAuthToken = new SqlServerAuthToken(this.UserCredentials.Login, password, this.UserCredentials.AuthType);
            }
            // Name is used as the server name for the connection.
            return new SqlServerConnectionInfo(this.Name, sqlAuthToken);
        }

        /// <summary>
        /// Always builds integrated-security connection info for Name and never looks at
        /// UserCredentials, unlike the private GetConnectionInfo that OpenConnection uses.
        /// </summary>
        public SqlServerConnectionInfo GetConnectionInfoObject()
        {
            SqlServerAuthToken sqlAuthToken = SqlServerAuthToken.DefaultIntegrated;
            return new SqlServerConnectionInfo(this.Name, sqlAuthToken);
        }

        /// <summary>
        /// Delegates to the helper with the credential-aware connection info; retry is passed
        /// through unchanged.
        /// </summary>
        public ISqlConnection OpenConnection(bool retry)
        {
            return Common.Helpers.SqlServerHelper.OpenConnection(this.GetConnectionInfo(), retry);
        }

    }

    /// <summary>
    /// Aggregate counts over all registered instances; the job counts are nullable, so they can be
    /// sent as absent rather than 0.
    /// </summary>
    [DataContract]
    public class InstanceSummary
    {
        [DataMember(Name = "registered")]
        public int Registered { get; set; }

        [DataMember(Name = "up")]
        public int Up { get; set; }

        [DataMember(Name = "down")]
        public int Down { get; set; }

        [DataMember(Name = "jobs")]
        public int? Jobs { get; set; }

        [DataMember(Name = "failedJobs")]
        public int? FailedJobs { get; set; }

        [DataMember(Name = "disabledJobs")]
        public int? DisabledJobs { get; set; }

        [DataMember(Name = "activeAlert")]
        public int ActiveAlert { get; set; }

        [DataMember(Name = "agentNotRunning")]
        public int AgentNotRunning { get; set; }

        [DataMember(Name = "instanceNotContacted")]
        public int InstanceNotContacted { get; set; }

        [DataMember(Name = "instanceCritical")]
        public int InstanceCritical { get; set; }
    }

    #endregion

    #region Jobs 

    /// <summary>
    /// Fields shared by jobs; Name and Enabled also carry SpArguments metadata naming a parameter
    /// and its type.
    /// </summary>
    [DataContract]
    public abstract class JobBase
    {
        /// <summary>
        /// Backing field for Job.Owner, protected so subclasses read and write it directly.
        /// </summary>
        protected Owner owner;

        [DataMember(Name = "id")]
        public int Id { get; set; }

        /// <summary>
        /// RemoteId and the other members without DataMember are not serialized.
        /// </summary>
        public string RemoteId { get; set; }

        [DataMember(Name = "instanceId")]
        public int InstanceId { get; set; }

        public int RemoteCategoryId { get; set; }

        [SpArguments(Name = "@job_name", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [SpArguments(Name = "@enabled", Type = ArgumentType.sqlBool)]
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "updatedByUserId")]
        public int UpdatedByUserId { get; set; }

        [DataMember(Name = "updatedByUserName")]
        public string UpdatedByUserName { get; set; }

        [DataMember(Name = "hasMaintenanceMode")]
        public HasMaintenanceMode HasMaintenanceMode { get; set; }

        public int CategoryId { get; set; }

        /// <summary>
        /// Schedules, steps and histories are not data members and are not sent with a serialized
        /// job.
        /// </summary>
        public IList<JobSchedule> Schedules { get; set; }

        public IList<JobStep> Steps { get; set; }

        public IList<JobHistory> Histories { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A job as shown in lists, with its instance and category names and latest run details
    /// alongside the ids from JobBase.
    /// </summary>
    [DataContract]
    public class Job : JobBase
    {
        [DataMember(Name = "instanceName")]
        public string Instance { get; set; }

        /// <summary>
        /// Filled only with GetJobListInfo and based on the name of the category from SQLJobCategory
        /// </summary>
        [DataMember(Name = "category")]
        public string Category { get; set; }

        [DataMember(Name = "status")]
        public JobStatus Status { get; set; }

        [DataMember(Name = "scheduled")]
        public bool Scheduled { get; set; }

        [DataMember(Name = "isMultiInstanceJob")]
        public bool isMultiInstanceJob { get; set; }

        [DataMember(Name = "jobRunDetails")]
        public JobRunDetails JobRunDetails { get; set; }

        /// <summary>
        /// Serialized as owner; the value lives in the protected owner field of JobBase.
        /// </summary>
        [DataMember(Name = "owner")]
        public Owner Owner
        {
            get { return owner; }
            set { owner = value; }
        }

        public int DisableBy { get; set; }

        /// <summary>
        /// Fills every field it takes; Owner, isMultiInstanceJob and DisableBy keep their defaults.
        /// </summary>
        public Job(int jobid, string jobname, int instanceid, string instancename, int categoryid, string categoryname, JobStatus jobstatus, bool scheduled, bool enabled, JobRunDetails rundetails)
        {
            this.Id = jobid;
            this.Name = jobname;
            this.InstanceId = instanceid;
            this.Instance = instancename;
            this.CategoryId = categoryid;
            this.Category = categoryname;
            this.Status = jobstatus;
            this.Scheduled = scheduled;
            this.Enabled = enabled;
            this.JobRunDetails = rundetails;
        }

        public Job(){}
        
        /// <summary>
        /// Copies the same fields the full constructor sets; Owner, isMultiInstanceJob, DisableBy
        /// and the lists are not copied.
        /// </summary>
        public Job(Job job)
        {
            this.Id = job.Id;
            this.Name = job.Name;
            this.InstanceId = job.InstanceId;
            this.Instance = job.Instance;
            this.Category = job.Category;
            this.CategoryId = job.CategoryId;
            this.Status = job.Status;
            this.Scheduled = job.Scheduled;
            this.Enabled = job.Enabled;
            // JobRunDetails is a class, so the copy and the source share one JobRunDetails object;
            // changing it through one job changes it for the other.
            this.JobRunDetails = job.JobRunDetails;
        }

    }

    /// <summary>
    /// Carries a string-to-string dictionary under the single data member action.
    /// </summary>
    [DataContract]
    public class JobAction
    {
        [DataMember(Name = "action")]
        public System.Collections.Generic.Dictionary<string, string> Action { get; set; }
    }

    /// <summary>
    /// One history row for a job step run; only the members marked DataMember travel, so RunTime
    /// and the remote ids stay local.
    /// </summary>
    [DataContract]
    public class JobHistory
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "instanceId")]
        public int InstanceId { get; set; }

        [DataMember(Name = "jobId")]
        public int JobId { get; set; }

        [DataMember(Name = "instanceName")]
        public string Instance { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "stepId")]
        public int StepId { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "runStatus")]
        public RunOutcome RunStatus { get; set; }

        /// <summary>
        /// Only RunFormated is serialized, so Run reaches callers as text.
        /// </summary>
        public DateTime Run { get; set; }

        public int RunTime { get; set; }

        /// <summary>
        /// The getter writes Run with a literal T and Z in the pattern and does not convert to UTC
        /// first, so the text shows Run's clock value unchanged; an unset Run prints as
        /// 0001-01-01T00:00:00.000Z.
        /// </summary>
        [DataMember(Name = "run")]
        public string RunFormated
        {
            get
            {
                return this.Run.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                // DateTime.Parse uses the current culture and throws on null or unparsable text;
                // text ending in Z is read as UTC and returned converted to local time.
                this.Run = System.DateTime.Parse(value);
            }
        }

        [DataMember(Name = "runDuration")]
        public int RunDuration { get; set; }

        public int RemoteStepId { get; set; }

        public int RemoteId { get; set; }

        public string RemoteJobId { get; set; }

        [DataMember(Name = "cpuCycles")]
        public double CPUCycles { get; set; }

    }

    /// <summary>
    /// Run timing for a job; NextRun and LastRun are nullable and travel only through their string
    /// serializer properties.
    /// </summary>
    [DataContract]
    public class JobRunDetails
    {
        /// <summary>
        /// Null means no next run is known; MinValue is also emitted as null by the serializer.
        /// </summary>
        public System.Nullable<DateTime> NextRun { get; set; }

        [DataMember(Name = "nextRun")]
        public string NextRunSerializer
        {
            get
            {
                // Null and MinValue both become null, so a missing time and an unset default look
                // the same to callers.
                if (this.NextRun != default(System.Nullable<DateTime>) && this.NextRun != System.DateTime.MinValue) {
                    return this.NextRun.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                System.DateTime datetime = new System.DateTime();
                // TryParse sets datetime to MinValue when parsing fails, including on null input,
                // so NextRun becomes MinValue and the getter sends null again; failed text
                // therefore round-trips as null instead of throwing.
                System.DateTime.TryParse (value, out datetime);
                this.NextRun = datetime;
            }
        }

        public System.Nullable<DateTime> LastRun { get; set; }

        [DataMember(Name = "lastRun")]
        public string LastRunSerializer
        {
            get
            {
                if (LastRun != default(System.Nullable<DateTime>) && LastRun != System.DateTime.MinValue) {
                    return LastRun.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                System.DateTime datetime = new System.DateTime();
                // Same rule as NextRunSerializer: unparsable or null text leaves LastRun at
                // MinValue, which the getter emits as null.
                System.DateTime.TryParse(value, out datetime);
                this.LastRun = datetime;
            }
        }

        /// <summary>
        /// Nullable, so a job that never ran can send no duration instead of 0.
        /// </summary>
        [DataMember(Name = "lastRunDuration")]
        public System.Nullable<long> LastRunDuration { get; set; }

        [DataMember(Name = "lastRunOutcome")]
        public RunOutcome LastRunOutcome { get; set; }

        public System.Nullable<DateTime> StartTime { get; set; }

        /// <summary>
        /// Starts with every time and the duration unset and the outcome Unknown, which the
        /// serializers send as null.
        /// </summary>
        public JobRunDetails()
        {
            this.StartTime = default(System.Nullable<DateTime>);
            this.NextRun = default(System.Nullable<DateTime>);
            this.LastRun = default(System.Nullable<DateTime>);
            this.LastRunDuration = default(System.Nullable<long>);
            this.LastRunOutcome = RunOutcome.Unknown;
        }

        /// <summary>
        /// Takes non-nullable values, so every field ends up set; passing MinValue for a run time
        /// still serializes as null.
        /// </summary>
        public JobRunDetails(DateTime nextrun, DateTime lastrun, RunOutcome outcome, long lastrunduration, DateTime starttime)
        {
            this.LastRunOutcome = outcome;
            this.LastRun = lastrun;
            this.NextRun = nextrun;
            this.LastRunDuration = lastrunduration;
            this.StartTime = starttime;
        }
    }

    public struct NextRun
    {
        public int Time { get; set; }

        public int Date { get; set; }
    }

    /// <summary>
    /// One scheduled run of a job on an instance, with the instance's time zone key and time
    /// difference and nullable start times sent as formatted strings.
    /// </summary>
    [DataContract]
    public class JobScheduleItem
    {
        public System.Nullable<DateTime> ModifiedTime { get; set; }

        /// <summary>
        /// The getter sends null when ModifiedTime is null or MinValue and otherwise the fixed
        /// pattern with literal T and Z.
        /// </summary>
        [DataMember(Name = "modifiedTime")]
        public string ModifiedTimeSerializer
        {
            get
            {
                if (ModifiedTime != null && ModifiedTime != System.DateTime.MinValue)
                {
                    return ModifiedTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                System.DateTime datetime = new System.DateTime();
                System.DateTime.TryParse(value, out datetime);
                if (datetime != System.DateTime.Now)
                {
                    this.ModifiedTime = System.DateTime.UtcNow;
                }
            }
        }

        [DataMember(Name = "instanceName")]
        public string InstanceName { get; set; }

        [DataMember(Name = "instanceId")]
        public int IntanceId { get; set; }

        [DataMember(Name = "timeZoneKey")]
        public string TimeZoneKey { get; set; }

        [DataMember(Name = "timeDifference")]
        public int TimeDifference { get; set; }

        [DataMember(Name = "remoteId")]
        public int ScheduleRemoteId { get; set; }

        [DataMember(Name = "jobName")]
        public string JobName { get; set; }

        [DataMember(Name = "status")]
        public JobScheduleItemStatus Status { get; set; }

        public System.Nullable<System.DateTime> StartTime { get; set; }

        public System.Nullable<System.DateTime> OldStarTime { get; set; }

        [DataMember(Name = "startTime")]
        public string StartTimeSerializer
        {
            get
            {
                // Null or MinValue become null, matching the rule used for the other date
                // serializers in this file.
                if (StartTime != null && StartTime != System.DateTime.MinValue)
                {
                    return StartTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    return null;
                }
            }
            // DateTime.Parse throws on unparsable text. A null value, as the getter emits for an
            // unset time, leaves StartTime null.
            set
            {
                StartTime = value == null ? (System.DateTime?)null : System.DateTime.Parse(value);
            }
        }

        /// <summary>
        /// Same format and null handling as StartTimeSerializer, applied to OldStarTime; a null
        /// value sets OldStarTime to null and unparsable text throws.
        /// </summary>
        [DataMember(Name = "oldStartTime")]
        public string OldStartTimeSerializer
        {
            get
            {
                if (OldStarTime != null && OldStarTime != System.DateTime.MinValue)
                {
                    return OldStarTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                OldStarTime = value == null ? (System.DateTime?)null : System.DateTime.Parse(value);
            }
        }

        [DataMember(Name = "runDuration")]
        public int RunDuration { get; set; }

        [DataMember(Name = "averageRuntime")]
        public double AverageRuntime { get; set; }

        [DataMember(Name = "maxDuration")]
        public int MaxDuration { get; set; }

        [DataMember(Name = "jobId")]
        public int JobId { get; set; }

        [DataMember(Name = "objectTypeSchedule")]
        public string ObjectTypeSchedule { get; set; }

        [DataMember(Name = "lastRunOutcomeSchedule")]
        public int LastRunOutcomeSchedule { get; set; }
    }

    /// <summary>
    /// Per-outcome counts of scheduled runs.
    /// </summary>
    [DataContract]
    public class JobScheduleSummary
    {

        [DataMember(Name = "failed")]
        public int Failed { get; set; }

        [DataMember(Name = "completed")]
        public int Completed { get; set; }

        [DataMember(Name = "canceled")]
        public int Canceled { get; set; }

        [DataMember(Name = "running")]
        public int Running { get; set; }

        [DataMember(Name = "scheduled")]
        public int Scheduled { get; set; }

        [DataMember(Name = "retried")]
        public int Retried { get; set; }
    }

    /// <summary>
    /// A step of a job; RemoteId and JobId are not serialized.
    /// </summary>
    [DataContract]
    public class JobStep
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        public int RemoteId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        public int JobId { get; set; }
        
    }

    /// <summary>
    /// One step entry of a run, sent with its step name, message, outcome and formatted time.
    /// </summary>
    [DataContract]
    public class JobStepRecord
    {
        [DataMember(Name = "stepName")]
        public string StepName { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "runStatus")]
        public RunOutcome RunStatus { get; set; }

        public DateTime Run { get; set; }

        /// <summary>
        /// Same format as JobHistory.RunFormated; the setter uses DateTime.Parse and throws on null
        /// or unparsable text.
        /// </summary>
        [DataMember(Name = "run")]
        public string FormatedRun
        {
            get
            {
                return this.Run.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                this.Run = System.DateTime.Parse(value);
            }
        }

        [DataMember(Name = "stepId")]
        public int StepId { get; set; }

        
    }

    /// <summary>
    /// Totals for jobs: failed, all, running and scheduled.
    /// </summary>
    [DataContract]
    public class JobSummary
    {
        [DataMember(Name = "failed")]
        public int Failed { get; set; }

        [DataMember(Name = "total")]
        public int Total { get; set; }

        [DataMember(Name = "running")]
        public int Running { get; set; }

        [DataMember(Name = "scheduled")]
        public int Scheduled { get; set; }
    }

    #endregion
}
