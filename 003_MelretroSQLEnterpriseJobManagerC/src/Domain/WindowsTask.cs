/*
 * Defines the data contracts that carry Windows scheduled-task data to and from serialized form,
 * along with user preference, subscription and dashboard widget shapes. The task data covers
 * triggers, actions, conditions, settings, security, run history and schedule entries. WindowsTask
 * is the aggregate: it holds lists of TaskTriggers and TaskActions plus single TaskCondition,
 * TaskSettings and TaskSecurityOptions objects, and each of these parts carries its own task id.
 * Several dates are kept in nullable DateTime properties that are not serialized themselves, while
 * paired string properties write them in a fixed invariant-culture format and parse them back.
 * Members without a DataMember attribute stay outside the contract.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using Microsoft.Win32.TaskScheduler;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
	/// <summary>
	/// Task definition exchanged under the wire names given in each DataMember. Property names and
	/// wire names differ, so renaming a property leaves the contract unchanged, but editing a Name
	/// changes what clients see.
	/// </summary>
	[DataContract]
	public class WindowsTask
    {
        #region Table Fields
        [DataMember(Name = "taskID")]
        public int id { get; set; }

        [DataMember(Name = "historyID")]
        public int historyid { get; set;}

        /// <summary>
        /// Like instanceId, the members TaskName, actionTypeTask, TaskStatus, RunDuration, lastRun,
        /// nextRun and schedules have no DataMember, so they live only in memory and are not
        /// written or read by the data contract serializer.
        /// </summary>
        public int instanceId { get; set; }

        // Name of the sql server instance hosting the task.
        [DataMember(Name = "instanceName")]
        public string instanceName { get; set; }

        // Name of the task.
        [DataMember(Name = "taskName")]
        public string name { get; set; }

        public string TaskName { get; set; }

        public TaskActionType actionTypeTask { get; set; }

        public TaskStatus TaskStatus { get; set; }

        // Path of the task.
        [DataMember(Name = "taskPath")]
        public string path { get; set; }

        // Description of the task.
        [DataMember(Name = "taskDescription")]
		public string description { get; set; }

        [DataMember(Name = "serverName")]
        public string serverName { get; set; }

        [DataMember(Name = "enabled")]
        public bool enabled { get; set; }

        /// <summary>
        /// This is the serialized status. The TaskStatus property above has the same type but is a
        /// separate, unserialized value, so setting one does not change the other.
        /// </summary>
        [DataMember(Name = "status")]
        public TaskStatus status { get; set; }

        [DataMember(Name = "lastRunOutcome")]
        public string lastRunOutcome { get; set; }

        /// <summary>
        /// Real last-run value; it reaches the wire only through LastRunSerializer below.
        /// </summary>
        public DateTime? lastRun { get; set; }
        public int RunDuration { get; set; }

        [DataMember(Name = "lastRun")]
        public string LastRunSerializer
        {
            get
            {
                // Returns null both when lastRun is null and when it holds default(DateTime), so
                // an unset value is omitted rather than written as the minimum date. Any other
                // value is written as invariant-culture text with milliseconds and no zone marker;
                // for example, a time of 9:05:03.2 appears as 09:05:03.200 in the time part.
                return lastRun.HasValue && lastRun != new DateTime() ? lastRun.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) : null;
            }
            set
            {
                var tempDate = new DateTime();
                // The TryParse result is ignored and the current culture is used. On null or
                // unparseable text, tempDate stays DateTime.MinValue, so lastRun becomes that
                // default rather than null, and the getter then reports it as null again.
                DateTime.TryParse(value, out tempDate);
                lastRun = tempDate;
            }
        }

        public DateTime? nextRun { get; set; }

        [DataMember(Name = "nextRun")]
        public string NextRunSerializer
        {
            get
            {
                // Same rule as LastRunSerializer: a null or default nextRun serializes as null,
                // and anything else as millisecond text without a zone.
                return nextRun.HasValue && nextRun != new DateTime() ? nextRun.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) : null;
            }
            set
            {
                var tempDate = new DateTime();
                // A failed parse stores DateTime.MinValue in nextRun, not null.
                DateTime.TryParse(value, out tempDate);
                nextRun = tempDate;
            }
        }

        [DataMember(Name = "scheduled")]
        public bool scheduled { get; set; }

        [DataMember(Name = "hidden")]
        public bool isHidden { get; set; }

        [DataMember(Name = "taskTriggers")]
        public IList<TaskTriggers> triggers { get; set; }

        [DataMember(Name = "taskCondition")]
        public TaskCondition condition { get; set; }

        [DataMember(Name = "taskActions")]
        public IList<TaskActions> actions { get; set; }

        /// <summary>
        /// Starts with empty action and trigger lists, the action list sized for one entry, so code
        /// that adds to them needs no null check. Condition, settings, security options, owner,
        /// createOrUpdate and schedules are left null.
        /// </summary>
        public WindowsTask()
        {
            actions = new List<TaskActions>(1);
            triggers = new List<TaskTriggers>();
        }

        [DataMember(Name = "taskSetting")]
        public TaskSettings settings { get; set; }

        [DataMember(Name = "taskSecurity")]
        public TaskSecurityOptions taskSecurityOptions { get; set; }

        /// <summary>
        /// Outside the contract and not created by the constructor, so it is null until assigned.
        /// </summary>
        public IList<TaskSchedule> schedules { get; set; }

        [DataMember(Name = "owner")]
        public Owner Owner { get; set; }

        [DataMember(Name = "createOrUpdate")]
        public TaskCreateOrUpdate createOrUpdate { get; set; }

        [DataMember(Name = "authorName")]
        public string Author { get; set; }

        [DataMember(Name = "taskLevel")]
        public string level { get; set; }
        #endregion
    }

    /// <summary>
    /// Free-form action held as string key/value pairs, separate from the typed TaskActions class
    /// that WindowsTask lists.
    /// </summary>
    [DataContract]
    public class TaskAction
    {
        [DataMember(Name = "action")]
        public Dictionary<string, string> Action { get; set; }
    }

    /// <summary>
    /// One action in a flat shape with fields for starting a program or script, showing a message
    /// and sending e-mail. The class itself does not tie actionType to which of those fields are
    /// filled or left empty.
    /// </summary>
    [DataContract]
    public class TaskActions
    {
        [DataMember(Name = "actionID")]
        public int actionId { get; set; }

        [DataMember(Name = "taskID")]
        public int taskId { get; set; }

        [DataMember(Name = "actionType")]
        public TaskActionType actionType { get; set; }

        [DataMember(Name = "arguments")]
        public string arguments { get; set; }

        /// <summary>
        /// scriptPath travels as progScriptToStart and emailAttachment as attachmentLocation;
        /// clients see only the wire names.
        /// </summary>
        [DataMember(Name = "progScriptToStart")]
        public string scriptPath { get; set; }

        [DataMember(Name = "startIn")]
        public string startIn { get; set; }

        [DataMember(Name = "message")]
        public string messageBody { get; set; }

        [DataMember(Name = "title")]
        public string title { get; set; }

        [DataMember(Name = "emailTo")]
        public string emailTo { get; set; }

        [DataMember(Name = "emailFrom")]
        public string emailFrom { get; set; }

        [DataMember(Name = "emailSubject")]
        public string emailSubject { get; set; }

        [DataMember(Name = "emailText")]
        public string emailText { get; set; }

        [DataMember(Name = "smtpServer")]
        public string smtpServer { get; set; }

        [DataMember(Name = "attachmentLocation")]
        public string emailAttachment { get; set; }
    }

    /// <summary>
    /// Run conditions for the task. The idle durations are strings, so their format is set by
    /// whoever fills and reads them, while the power, wake and network options are plain flags.
    /// </summary>
    [DataContract]
    public class TaskCondition
    {
        [DataMember(Name = "taskID")]
        public int taskId { get; set; }

        [DataMember(Name = "startTaskOnComputerIdleTime")]
        public string startOnIdle { get; set; }

        [DataMember(Name = "stopOnCeaseIdle")]
        public bool stopOnIdle { get; set; }

        [DataMember(Name = "waitForIdleTime")]
        public string waitForIdle { get; set; }

        [DataMember(Name = "restartIdleResume")]
        public bool restartOnIdle { get; set; }

        [DataMember(Name = "runOnAcPower")]
        public bool startOnAc { get; set; }

        [DataMember(Name = "stopOnBattery")]
        public bool stopOnBattery { get; set; }

        [DataMember(Name = "wakeComputerToRun")]
        public bool wakeToRun { get; set; }

        [DataMember(Name = "runOnlyIfNetworkAvailable")]
        public bool runOnlyIfNetworkAvailable { get; set; }
    }

    /// <summary>
    /// One event-log style history entry. DateTime is serialized directly as a DateTime, unlike the
    /// string-formatted dates elsewhere, while instanceID, TaskName and RunDuration stay out of the
    /// contract.
    /// </summary>
    [DataContract]
    public class TaskHistory
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "taskId")]
        public int TaskId { get; set; }

        public int instanceID { get; set; }

        [DataMember(Name = "taskLevel")]
        public string TaskLevel { get; set; }

        public string TaskName { get; set; }

        [DataMember(Name = "dateTime")]
        public DateTime DateTime { get; set; }

        [DataMember(Name = "eventId")]
        public int EventId { get; set; }

        [DataMember(Name = "taskCategory")]
        public string TaskCategory { get; set; }

        [DataMember(Name = "operationalCode")]
        public string OperationalCode { get; set; }

        [DataMember(Name = "correlationId")]
        public string CorrelationID { get; set; }

        [DataMember(Name = "computer")]
        public string Computer { get; set; }

        public int RunDuration { get; set; }

        [DataMember(Name = "taskPath")]
        public string TaskPath { get; set; }
    }

    /// <summary>
    /// History entry sent with its server name. Its time travels as text through FormateRun,
    /// because Run itself has no DataMember.
    /// </summary>
    [DataContract]
    public class TaskHistoryRecord
    {
        [DataMember(Name = "serverName")]
        public string serverName { get; set; }

        [DataMember(Name = "taskID")]
        public int taskId { get; set; }

        [DataMember(Name = "historyId")]
        public int taskHistoryId { get; set; }

        [DataMember(Name = "eventId")]
        public int taskEventId { get; set; }

        [DataMember(Name = "taskCategory")]
        public string taskCategory { get; set; }

        [DataMember(Name = "taskLevel")]
        public string taskLevel { get; set; }

        [DataMember(Name = "operationalCode")]
        public string taskOperationalCode { get; set; }

        public DateTime Run { get; set; }

        [DataMember(Name = "dateTime")]
        public string FormateRun
        {
            // Z is not a custom format specifier, so it is copied literally. The text always ends
            // in Z whatever the Kind of Run, and no conversion to UTC happens here.
            get { return Run.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture); }
            set
            {
                    // Unlike the TryParse setters elsewhere, DateTime.Parse throws on null or
                    // unparseable text, so a malformed dateTime raises an exception instead of
                    // defaulting.
                    Run = DateTime.Parse(value);
            }
        }
    }

    /// <summary>
    /// Links a task and one of its triggers to a next run time. Only TaskId and TriggerId are
    /// DataMembers; Id, RemoteScheduleId and NextRun are not serialized.
    /// </summary>
    [DataContract]
    public class TaskSchedule
    {
        public int Id { get; set; }

        [DataMember(Name = "taskId")]
        public int TaskId { get; set; }

        [DataMember(Name = "triggerId")]
        public int TriggerId { get; set; }

        public int RemoteScheduleId { get; set; }

        public DateTime? NextRun { get; set; }

        private string performanceNextRun
        {
            get
            {
                return NextRun.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            }
            set
            {
                NextRun = DateTime.Parse(value);
            }
        }
    }

    /// <summary>
    /// Schedule row for a task that adds server name, task name and status to whatever
    /// JobScheduleItem defines.
    /// </summary>
    [DataContract]
    public class TaskScheduleItem : JobScheduleItem
    {
        [DataMember(Name = "serverName")]
        public string ServerName { get; set; }

        [DataMember(Name = "taskName")]
        public string TaskName { get; set; }

        [DataMember(Name = "taskStatus")]
        public TaskStatus Status { get; set; }
    }

    /// <summary>
    /// Adds no members; it gives task summaries their own type while reusing JobScheduleSummary's
    /// contents.
    /// </summary>
    [DataContract]
    public class TaskScheduleSummary : JobScheduleSummary
    {
        public TaskScheduleSummary()
        {
        }
    }

    /// <summary>
    /// Account the task runs as. runHigh travels as runHighPrivileges but holds the library's
    /// TaskRunLevel, and logonType holds a TaskLogonType, both from Microsoft.Win32.TaskScheduler.
    /// </summary>
    [DataContract]
    public class TaskSecurityOptions
    {
        [DataMember(Name = "taskID")]
        public int taskId { get; set; }

        [DataMember(Name = "userAccount")]
        public string userAccount { get; set; }

        [DataMember(Name = "runHighPrivileges")]
        public TaskRunLevel runHigh { get; set; }

        [DataMember(Name = "taskLogonType")]
        public TaskLogonType logonType { get; set; }
    }

    /// <summary>
    /// Behaviour settings. The restart interval, maximum run time and deletion delay are strings,
    /// while restartAttempts is a count; this class performs no conversion or range check on any of
    /// them.
    /// </summary>
    [DataContract]
    public class TaskSettings
    {
        [DataMember(Name = "taskID")]
        public int taskId { get; set; }

        [DataMember(Name = "allowOnDemandRun")]
        public bool allowOnDemand { get; set; }

        [DataMember(Name = "reRunIfScheduledMissed")]
        public bool rerunIfScheduledMissed { get; set; }

        [DataMember(Name = "ifFailsRestartInTime")]
        public string ifFailsRestart { get; set; }

        [DataMember(Name = "restartAttempts")]
        public int restartAttempts { get; set; }

        [DataMember(Name = "stopIfTaskRunMore")]
        public string stopIfTaskRunMore { get; set; }

        [DataMember(Name = "forceStop")]
        public bool forceStop { get; set; }

        [DataMember(Name = "deleteItAfter")]
        public string deleteItAfter { get; set; }

        [DataMember(Name = "compatibility")]
        public TaskCompatibility taskCompatibility { get; set; }

        [DataMember(Name = "taskInstancesPolicy")]
        public TaskInstancesPolicy taskInstancesPolicy { get; set; }
    }

    /// <summary>
    /// Dashboard counts of tasks by state. Nothing here requires the parts to add up to Total.
    /// </summary>
    [DataContract]
    public class TaskSummary
    {
        [DataMember(Name = "failed")]
        public int Failed { get; set; }

        [DataMember(Name = "total")]
        public int Total { get; set; }

        [DataMember(Name = "running")]
        public int Running { get; set; }

        [DataMember(Name = "scheduled")]
        public int Scheduled { get; set; }

        [DataMember(Name = "disabledTask")]
        public int DisabledTask { get; set; }
    }

    [DataContract]
    public class TaskTriggers
	{
        /// <summary>
        /// One bit per day, so days combine with bitwise OR: Monday | Friday is 0x2 | 0x20 = 0x22 =
        /// 34, and AllDays 0x7F = 127 sets all seven bits. The enum has no [Flags] attribute, so
        /// ToString on a combined value gives the number, not the day names.
        /// </summary>
        public enum DayOfTheWeek
        {
            None = 0x0,
            Sunday = 0x1,
            Monday = 0x2,
            Tuesday = 0x4,
            Wednesday = 0x8,
            Thursday = 0x10,
            Friday = 0x20,
            Saturday = 0x40,
            AllDays = 0x7F
        }

        /// <summary>
        /// Twelve month bits from 0x001 to 0x800; AllMonths 0xFFF = 4095 sets every one. Like the
        /// other nested enums, it has no [Flags] attribute.
        /// </summary>
        public enum MonthOfTheYear
        {
            None = 0x000,
            January = 0x001,
            February = 0x002,
            March = 0x004,
            April = 0x008,
            May = 0x010,
            June = 0x020,
            July = 0x040,
            August = 0x080,
            September = 0x100,
            October = 0x200,
            November = 0x400,
            December = 0x800,
            AllMonths = 0xFFF
        }

        /// <summary>
        /// Five week bits, with LastWeek at 0x10; AllWeeks 0x1F = 31 is their sum.
        /// </summary>
        public enum WhichsWeek
        {
            None = 0x0,
            FirstWeek = 0x1,
            SecondWeek = 0x2,
            ThirdWeek = 0x4,
            FourthWeek = 0x8,
            LastWeek = 0x10,
            AllWeeks = 0x1F
        }

        /// <summary>
        /// Defaults sessionStateType to ConsoleConnect, so a trigger that never sets it still has a
        /// defined session-state kind. Every other member keeps its type default.
        /// </summary>
        public TaskTriggers()
        {
            sessionStateType = TaskSessionStateChangeType.ConsoleConnect;
        }

        [DataMember(Name = "triggerID")]
        public int id { get; set; }

        [DataMember(Name = "taskID")]
        public int taskId { get; set; }

        [DataMember(Name = "triggerType")]
        public TaskTriggerType triggerType { get; set; }

        [DataMember(Name = "sessionStateType")]
        public TaskSessionStateChangeType sessionStateType { get; set; }

        [DataMember(Name = "frequency")]
        public string taskRunFrequency { get; set; }

        [DataMember(Name = "taskRecurFrequency")]
        public string taskRecurFrequency { get; set; }

        [DataMember(Name = "taskRecurType")]
        public string taskRecurType { get; set; }

        [DataMember(Name = "taskRecurDays")]
        public int taskRecurDays { get; set; }

        /// <summary>
        /// The month, week and day options each appear twice: once typed with the
        /// Microsoft.Win32.TaskScheduler enum (MonthsOfTheYear, WhichWeek, DaysOfTheWeek) and once
        /// with a nested enum above, under wire names that differ by one letter. Both copies are
        /// serialized on their own, and nothing here keeps them in step.
        /// </summary>
        [DataMember(Name = "taskRecurMonths")]
        public MonthsOfTheYear taskRecurMonths { get; set; }

        [DataMember(Name = "taskRecurMonth")]
        public MonthOfTheYear taskRecurMonth { get; set; }

        [DataMember(Name = "taskMonthOnWeek")]
        public WhichWeek taskMonthOnWeek { get; set; }

        [DataMember(Name = "taskMonthsOnWeek")]
        public WhichsWeek taskMonthsOnWeek { get; set; }

        [DataMember(Name = "taskDaysOfWeek")]
        public DaysOfTheWeek taskDaysOfWeek { get; set; }

        [DataMember(Name = "taskDayOfWeek")]
        public DayOfTheWeek taskDayOfWeek { get; set; }

        /// <summary>
        /// List form of day selections, serialized as well; it is not derived from the two
        /// single-value day fields.
        /// </summary>
        [DataMember(Name = "taskDaysOfWeeks")]
        public List<DaysOfTheWeek> taskDaysOfWeeks { get; set; }

        [DataMember(Name = "delayTaskUpTo")]
        public string delayTaskUpto { get; set; }

        [DataMember(Name = "taskRepeatFrequency")]
        public string taskRepeatFrequency { get; set; }

        [DataMember(Name = "taskRepeatDuration")]
        public string taskRepeatDuration { get; set; }

        [DataMember(Name = "stopAllTask")]
        public bool stopAllTask { get; set; }

        [DataMember(Name = "stopLongRunTask")]
        public string stopLongrunTask { get; set; }

        /// <summary>
        /// startDateTime is serialized raw as taskActiveDateTimes, while the formatted string below
        /// uses taskActiveDateTime. For the end date the plural and singular are swapped:
        /// activeEndDateTime is raw and activeEndDateTimes is text.
        /// </summary>
        [DataMember(Name = "taskActiveDateTimes")]
        public DateTime? startDateTime { get; set; }

        public DateTime? taskStartDateTime { get; set; }

        [DataMember(Name = "taskActiveDateTime")]
        public string TaskStartDateTimeSerializer
        {
            get
            {
                // Unlike the other serializers, this one compares against the Unix epoch rather
                // than default(DateTime). Any start earlier than the epoch is written as null,
                // including the MinValue left by a failed parse in the setter.
                return taskStartDateTime.HasValue && taskStartDateTime >= new DateTime(1970, 01, 01) ? taskStartDateTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) : null;
            }
            set
            {
                var tempDate = new DateTime();
                // Null or unparseable text leaves DateTime.MinValue, which the getter then reports
                // as null.
                DateTime.TryParse(value, out tempDate);
                taskStartDateTime = tempDate;
            }
        }

        [DataMember(Name = "activeEndDateTime")]
        public DateTime? taskExpire { get; set; }

        public DateTime? taskExpireDateTime { get; set; }

        [DataMember(Name = "activeEndDateTimes")]
        public string TaskExpireSerializer
        {
            get
            {
                // Uses the default-DateTime test, like WindowsTask's serializers, so only an unset
                // or unparsed expiry is written as null.
                return taskExpireDateTime.HasValue && taskExpireDateTime != new DateTime() ? taskExpireDateTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) : null;
            }
            set
            {
                var tempDate = new DateTime();
                DateTime.TryParse(value, out tempDate);
                taskExpireDateTime = tempDate;
            }
        }

        [DataMember(Name = "activateIsSyncAcrossTimeZones")]
        public bool advIsSyncAcrossTimeZones { get; set; }

        [DataMember(Name = "expireIsSyncAcrossTimeZones")]
        public bool expireIsSyncAcrossTimeZones { get; set; }

        [DataMember(Name = "enabled")]
        public bool enabled { get; set; }

        [DataMember(Name = "taskRecurWeeks")]
        public int taskRecurWeeks { get; set; }

        /// <summary>
        /// Days of the month as a plain int array; no range check is made here.
        /// </summary>
        [DataMember(Name = "taskDaysOfMonth")]
        public int[] taskDaysOfMonth { get; set; }

        [DataMember(Name = "anyUser")]
        public bool anyUser { get; set; }

        [DataMember(Name = "specifiedUser")]
        public string specifiedUser { get; set; }

        [DataMember(Name = "log")]
        public string eventLog { get; set; }

        [DataMember(Name = "source")]
        public string eventSource { get; set; }

        /// <summary>
        /// Nullable, so an absent event id is distinct from an id of 0.
        /// </summary>
        [DataMember(Name = "eventId")]
        public int? eventId { get; set; }
    }

	#region UpdateJobChainRelation
	/// <summary>
	/// Carries two lists of JobChainRelation in one message: relations to save under
	/// updatedJobChainRelations and relations to remove under deletedJobChainRelations.
	/// </summary>
	[DataContract]
	public class UpdateJobChainRelation
	{
		[DataMember(Name = "updatedJobChainRelations")]
		public IList<JobChainRelation> jobRelationship { get; set; }

		[DataMember(Name = "deletedJobChainRelations")]
		public IList<JobChainRelation> deletedRelation { get; set; }
	}
	#endregion UpdateJobChainRelation

	#region UserPreference

	/// <summary>
	/// Preferences for one user and product. The Order values fix element order, and because the
	/// class implements IExtensibleDataObject, ExtensionData keeps incoming members this contract
	/// does not know, so they survive a read-and-write round trip.
	/// </summary>
	[DataContract(Namespace = "http://schemas.example/commonlayer")]
	public class UserPreference : IExtensibleDataObject
	{
		[DataMember(Order = 1)]
		public int ProductID { get; set; }

		[DataMember(Order = 2)]
		public int UserID { get; set; }

		[DataMember(Order = 3)]
		public List<KeyValue> KeyValueList { get; set; }

		public ExtensionDataObject ExtensionData { get; set; }
	}

	/// <summary>
	/// Key/value pair with the same namespace and round-trip support as UserPreference.
	/// </summary>
	[DataContract(Namespace = "http://schemas.example/commonlayer")]
	public class KeyValue : IExtensibleDataObject
	{
		[DataMember(Order = 1)]
		public string Key { get; set; }

		[DataMember(Order = 2)]
		public string Value { get; set; }

		public KeyValue()
		{ }

		/// <summary>
		/// Convenience constructor; its parameters share the property names, hence the this.
		/// qualifiers.
		/// </summary>
		public KeyValue(string Key, string Value)
		{
			this.Key = Key;
			this.Value = Value;
		}

		public ExtensionDataObject ExtensionData { get; set; }
	}

	/// <summary>
	/// Notification subscription. AlertRuleId and Severity are nullable so either can be absent,
	/// and Status holds an EditStatus value.
	/// </summary>
	[DataContract]
	public class UserSubscription
	{
		[DataMember(Name = "id")]
		public int Id { get; set; }

		[DataMember(Name = "alertRuleId")]
		public int? AlertRuleId { get; set; }

		// User Id to send out notifications to.
		[DataMember(Name = "userId")]
		public int UserId { get; set; }

		[DataMember(Name = "severity")]
		public Severity? Severity { get; set; }

		[DataMember(Name = "status")]
		public EditStatus Status { get; set; }

	}
	#endregion UserPreference

	#region Widgets Jobs

	/// <summary>
	/// Failed-job row for the dashboard widget; LastRun is serialized only through the string
	/// property below.
	/// </summary>
	[DataContract]
	public class WidgetsFailedJobs
	{
		[DataMember(Name = "instanceName")]
		public string instancename { get; set; }

		[DataMember(Name = "jobName")]
		public string jobname { get; set; }

		[DataMember(Name = "message")]
		public string message { get; set; }

		public DateTime? LastRun { get; set; }

		[DataMember(Name = "lastRun")]
		public string LastRunSerializer
		{
			get
			{
				// Same null rule as WindowsTask.LastRunSerializer, but the format appends a
				// literal Z, as TaskHistoryRecord's does.
				return LastRun.HasValue && LastRun != new DateTime() ? LastRun.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : null;
			}
			set
			{
				var tempDate = new DateTime();
				// A failed parse leaves DateTime.MinValue, which the getter turns back into null.
				DateTime.TryParse(value, out tempDate);
				LastRun = tempDate;
			}
		}
	}

	#endregion Widgets Jobs

	#region Widgets Alerts

	/// <summary>
	/// Alert counts by severity for the widget. The totals are independent fields and are not
	/// computed from one another here.
	/// </summary>
	[DataContract]
	public class WidgetsAlertStatus
	{
		[DataMember(Name = "totalAlerts")]
		public int totalalerts { get; set; }

		[DataMember(Name = "totalCriticalAlerts")]
		public int totalcriticalalerts { get; set; }

		[DataMember(Name = "totalWarningAlerts")]
		public int totalwarningalerts { get; set; }

		[DataMember(Name = "totalInformationalAlerts")]
		public int totalinformationalalerts { get; set; }

		[DataMember(Name = "totalOkAlerts")]
		public int totalokalerts { get; set; }
	}

	#endregion Widgets Alert

	#region Widgets Instance

	/// <summary>
	/// Instance widget counts: the same alert totals as WidgetsAlertStatus, plus monitored
	/// instances and disabled alerts, each set separately.
	/// </summary>
	[DataContract]
	public class WidgetsInstanceStatus
	{
		[DataMember(Name = "totalMonitoredInstances")]
		public int totalMonitoredInstances { get; set; }

		[DataMember(Name = "totalCriticalAlerts")]
		public int totalcriticalalerts { get; set; }

		[DataMember(Name = "totalWarningAlerts")]
		public int totalwarningalerts { get; set; }

		[DataMember(Name = "totalInformationalAlerts")]
		public int totalinformationalalerts { get; set; }

		[DataMember(Name = "totalOkAlerts")]
		public int totalokalerts { get; set; }

		[DataMember(Name = "totalDisabledAlerts")]
		public int totaldisabledalerts { get; set; }
	}
	#endregion

}
