/*
 * Holds the error and validation texts as public static readonly strings, so every layer that
 * reports a failure or rejects input uses the same wording from one place. No instance state is
 * involved. The fields are set by their initializers before the class's statics are first used,
 * and being readonly they are not reassigned afterwards. Because they are fields rather than
 * constants, callers in other assemblies pick up edited text at run time without being recompiled.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain {
    public class Messages
    {
        public static readonly string TheObjectDoesNotHaveProperties;

        /// <summary>
        /// Generic failure texts for reads and unexpected errors; they contain no placeholders, so
        /// they are used exactly as written.
        /// </summary>
        public static readonly string DatabaseReadError = "Failure while retrieving data from the database.";

        public static readonly string UnknownError = "Failure while retrieving data from the database.";

        /// <summary>
        /// Input-validation texts for listing calls: a sort may name only one property in one
        /// direction, and a filter needs a non-empty property name.
        /// </summary>
        public static readonly string SortParameters = "The sorting can only be for one property and in one direction.";

        public static readonly string FilterInvalidProperty = "The property can not be null or empty.";

        public static readonly string UnhandledError = "Unexpected failure.";

        /// <summary>
        /// Only states the paging rule; editing the wording here changes no check, since a string
        /// cannot enforce that offset and limit are positive.
        /// </summary>
        public static readonly string GetPageInvalidParameters = "The parameters offset, and limit must be positive integers.";

        /// <summary>
        /// Fixed failure texts for creating jobs, tasks and job chains on an instance; none names
        /// the object involved.
        /// </summary>
        public static readonly string UnableToCreatejob = "Unable to create a job in a sql instance";

        public static readonly string UnableToCreatetask = "Unable to create a task";

        public static readonly string UnableToCreatejobchain = "Unable to create a job chain in a sql instance";

        public static readonly string UnableToGetTheDbList = "Unable to gets data base from a sql instance";

        /// <summary>
        /// Texts for an empty SQL script and an empty path argument.
        /// </summary>
        public static readonly string sqlScriptIsEmpty = "Sql script is empty";

        public static readonly string PathIsEmpty = "Path is empty";

        public static readonly string SpArgumentTypeDoesNotExist = "SpArgument type does not exist";

        /// <summary>
        /// Failures while updating or reading remote jobs and schedule descriptions, and while
        /// resolving the local server name.
        /// </summary>
        public static readonly string UnableToUpdateJob = "Unable to update the remote job";

        public static readonly string UnableToGetScheduleDescription = "Unable to get the schedule description";

        public static readonly string UnableToGetTheRemoteJob = "Unable to get the remote job";

        public static readonly string UnableToGetLocalServerName = "Unable to gets local server name";

        /// <summary>
        /// Alert paging and lookup texts; here ruleId joins offset and limit as values the message
        /// says must be positive.
        /// </summary>
        public static readonly string GetActiveAlertsInvalidParameters = "The parameters ruleId, offset, and limit must be positive integers.";

        public static readonly string NonexistentAlertRule = "There is no rule for the given id.";

        public static readonly string NonexistentAlert = "There is no alert for the given id.";

        /// <summary>
        /// Alert write failures, with one text per operation: save, delete rule, save rule, save
        /// rule configuration, clear and dismiss.
        /// </summary>
        public static readonly string SavingAlertFailure = "Failure while saving an Alert.";

        public static readonly string DeletingAlertRuleFailure = "Failure while deleting an Alert rule.";

        public static readonly string SavingAlertRuleFailure = "Failure while saving an Alert Rule.";

        public static readonly string SavingAlertRuleConfigurationFailure = "Failure while saving an Alert Rule Configuration.";

        public static readonly string ClearingAlertFailure = "Failure while clearing an Alert.";

        public static readonly string DismissingAlertFailure = "Failure while dismissing an Alert.";

        public static readonly string GetManagedInstancesInvalidParameters = "The parameters offset and limit must be positive integers.";

        public static readonly string NotNullAlertRule = "The alert rule can not be null.";

        /// <summary>
        /// The 50- and 200-character limits exist only inside these strings; changing a number here
        /// changes the wording, not any limit.
        /// </summary>
        public static readonly string InvalidAlertRuleName = "The alert rule name can not be null, and must have a maximum of 50 characters.";

        public static readonly string InvalidAlertRuleConfigurationNullValue = "Invalid alert rule configuration. The value must not be empty.";

        public static readonly string InvalidAlertRuleConfigurationCharacterLimit = "Invalid alert rule configuration. The value must not exceed the 200 characters.";

        public static readonly string InvalidAlertRuleConfigurationInvalidProperty = "Invalid alert rule configuration. The property is invalid.";

        /// <summary>
        /// Text stating that an alert rule needs at least one enabled configuration.
        /// </summary>
        public static readonly string AlertRuleNoConfiguration = "The alert rule must have at least one configuration enabled.";

        /// <summary>
        /// The only text here with a placeholder, meant for string.Format with the instance name:
        /// the name SQL01 gives "The instance SQL01 already exists and could not be added". Shown
        /// unformatted, the literal {0} appears.
        /// </summary>
        public static readonly string InstanceAlreadyExist = "The instance {0} already exists and could not be added";

        /// <summary>
        /// Missing-record and null-argument texts for instances, schedules and categories.
        /// </summary>
        public static readonly string NonexistentInstance = "The instance does not exist.";

        public static readonly string NonexistentSchedule = "The schedule does not exist.";

        public static readonly string NonexistentCategory = "The category does not exist.";

        public static readonly string NotNullInstance = "The instance can not be null.";

        public static readonly string NotNullSchedule = "The schedule can not be null.";

        public static readonly string NotNullCategory = "The category can not be null.";

        /// <summary>
        /// Filter texts for instances and jobs; they do not name the property that failed.
        /// </summary>
        public static readonly string FilterInstancesInvalidProperty = "A instance does not have the specified property.";

        /// <summary>
        /// Failures for connecting to an instance, controlling its SQL Agent and reading its job
        /// categories and owners.
        /// </summary>
        public static readonly string UnableToGetInstanceConnection = "Unable to get instance connection";

        public static readonly string UnableToStartOrStopSQLAgent = "Unable to start or stop the SQL Agent.";

        public static readonly string UnableToGetJobCategories = "Unable to get job categories";

        public static readonly string UnableToGetsOwner = "Unable to get the owners for this instance";

        public static readonly string FilterJobsInvalidProperty = "A job does not have the specified property.";

        /// <summary>
        /// Null-argument and missing-record texts for jobs and their steps, schedules and history.
        /// </summary>
        public static readonly string NotNullJob = "The job can not be null.";

        public static readonly string NotNullJobStep = "The job step can not be null.";

        public static readonly string NotNullJobSchedule = "The job step schedule can not be null.";

        public static readonly string NotNullJobHistory = "The job step history can not be null.";

        public static readonly string JobMustHaveInstanceId = "To save the job, it must have a valid instance id ";

        public static readonly string NonexistentJob = "The job does not exist in the database.";

        public static readonly string NonexistentJobStep = "The job step does not exist in the database.";

        public static readonly string NonexistentJobSchedule = "The job schedule does not exist in the database.";

        /// <summary>
        /// Bulk-action texts: a null or empty job list, start/stop, enable/disable, delete,
        /// refresh, an unrecognized action and a job with no steps.
        /// </summary>
        public static readonly string ListOfJobsIsNullOrEmpty = "The list of jobs null or not contain elements.";

        public static readonly string UnableToStartOrStop = "Unable to start or stop.";

        public static readonly string FailedToEnableOrDisable = "Failed to enable or disable.";

        public static readonly string UnableToDelete = "Unable to delete";

        public static readonly string UnableToRefresh = "Unable to refresh";

        public static readonly string UnknownActionJob = "Unknown Action job";

        public static readonly string JobDoesNotContainSteps = "The job does not contain steps";

        /// <summary>
        /// Failures when reading performance objects and their counters.
        /// </summary>
        public static readonly string UnableToGetThePerfomaceObject = "Unable to get the performace objects";

        public static readonly string UnableToGetTheObjectCounters = "Unable to get the object counters";

        /// <summary>
        /// Job-chain counterparts of the job bulk-action texts above.
        /// </summary>
        public static readonly string UnknownActionJobChain = "Unknown Action job cahin";

        public static readonly string ListOfJobChainsIsNullOrEmpty = "The list of job chains null or not contain elements.";

        /// <summary>
        /// Group scheduler checks: a null parameter, an empty one, and a collection whose schedule
        /// values differ from one another.
        /// </summary>
        public static readonly string NullGroupSchedulerParameters = "The group scheduler parameter is null";

        public static readonly string EmptyGroupSchedulerParameters = "The group scheduler parameter is empty";
        
        public static readonly string AllTheGroupScheduleMustBeTheSame = "All the schedule values in the collection must be the same";

        /// <summary>
        /// Collector texts: a missing DAO or configuration, an invalid configuration or batch task,
        /// and a failed version lookup.
        /// </summary>
        public static readonly string NullInstanceDAO = "The instance DAO is null";
        
        public static readonly string NullCollectorConfiguration = "The collector configuration is null";
        
        public static readonly string CollectorConfigurationInvalid = "The collector configuration is invalid";

        public static readonly string InvalidBatchTask = "The provided task for the batch is invalid";

        public static readonly string ErrorGettingTheCollectorVersion = "Error getting the collector version";

        /// <summary>
        /// Texts used when digesting an instance receives null or fails.
        /// </summary>
        public static readonly string DigestNullInstance = "The instance can not be null.";

        public static readonly string DigestFailure = "Failure while digesting an instance.";

        /// <summary>
        /// Failure while reading schedules from a remote instance.
        /// </summary>
        public static readonly string UnableToGetSchedules = "Unable to get schedule from a remote instance";

        /// <summary>
        /// User and user-subscription texts for lookup, null input, validation, saving and
        /// deleting.
        /// </summary>
        public static readonly string NonExistentUser = "NO Users exist for Given Application.";

        public static readonly string NonexistentUserSubscription = "There is no user subscription for the given id.";

        public static readonly string NotNullUserSubscription = "The user subscription can not be null.";

        public static readonly string InvalidUserSubscriptionConfiguration = "The user subscription is invalid";

        public static readonly string SavingUserSubscriptionFailure = "Failure while saving an user subscription.";

        public static readonly string DeletingUserSubscription = "Failure while deleting an user subscription.";
    }
}
