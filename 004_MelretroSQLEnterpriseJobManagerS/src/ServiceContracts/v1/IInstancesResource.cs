/*
 * Defines the WCF REST contract through which clients manage monitored SQL instances and what runs
 * on them: registration and credentials, Agent jobs, alerts, schedules, Windows tasks, job chains
 * and application links. Each operation binds an HTTP method and UriTemplate to a method. Template
 * variables fill the parameters of the same name, and the one parameter left unbound, where there
 * is one, is read from the JSON request body. Several operations share a template and are told
 * apart only by their verb. Where templates differ only by a literal segment versus a variable in
 * the same place, the literal wins.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// Service which exposes operations to manage SQL instances.
    /// </summary>
    [ServiceContract]
    public interface IInstancesResource
    {
        /// <summary>
        /// Gets the managed instances.
        /// </summary>
        [Description("Gets the managed instances. Allows pagination and sorting.")]
        [OperationContract]
        [WebGet(UriTemplate = "/instances/managedinstances?offset={offset}&limit={limit}&sort={property}", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        PaginationWrapper<Instance> GetManagedInstances(string offset, string limit, string property);

        /// <summary>
        /// Shares GetManagedInstances' template but uses POST, so the verb picks this method.
        /// offset, limit and property still come from the query string, while filterBy, the unbound
        /// parameter, is read from the JSON body.
        /// </summary>
        [OperationContract]
        [Description ("Gets the managed instances, using filters. Allows pagination and sorting, by default returns the first 100 instances.")]
        [WebInvoke(Method = "POST", UriTemplate = "/instances/managedinstances?offset={offset}&limit={limit}&sort={property}", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        PaginationWrapper<Instance> GetFilteredManagedInstances(string offset, string limit, string property, IList<FilterProperty> filterBy);

        /// <summary>
        /// Gets the not managed instances.
        /// </summary>
        [Description("Gets the not managed instances.")]
        [OperationContract]
        [WebGet(UriTemplate = "/instances/notmanagedinstances", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<string> GetNotManagedInstances();

        /// <summary>
        /// Add a SQL instance to be monitored.
        /// </summary>
        [Description("Add a SQL instance to be monitored.")]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/instances/bulkinstances", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SQLInstanceConnectionStatusCollection BulkAddInstances(BulkSQLInstanceAdd instances);

        /// <summary>
        /// Remove a SQL instance from the application
        /// </summary>
        [Description("Remove a SQL instance from the application")]
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/bulkinstances", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void RemoveInstances(IList<int> instanceIds);

        /// <summary>
        /// A GET to /instances/summary matches this literal template rather than GetInstanceById's
        /// /instances/{instanceID}, because literal segments take precedence over variables.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/summary", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get a Summary of instances")]
        InstanceSummary GetSummary();

        /// <summary>
        /// Path variables in a UriTemplate must bind to string parameters, so instanceId and jobId
        /// arrive as text and must be parsed by the implementation. jobAction is the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/{instanceId}/jobs/{jobId}/execution", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void ExecuteJob(string instanceId, string jobId, JobAction jobAction);

        /// <summary>
        /// Same JobAction body type as ExecuteJob; only the final path segment, "enable" versus
        /// "execution", routes the call here. UriTemplate variable names match parameters
        /// case-insensitively, so {instanceID} still fills instanceId.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/{instanceID}/jobs/{jobId}/enable", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void EnableOrDisableJob(string instanceId, string jobId, JobAction jobAction);

        /// <summary>
        /// DELETE on the same job path shape used by the enable and execution templates, minus
        /// their last segment; no body is taken.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "/instances/{instanceID}/jobs/{jobId}", RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        void DeleteJob(string instanceId, string jobId);

        /// <summary>
        /// Validate SQL instance connection configuration given specific credentials
        /// </summary>
        [Description("Validate SQL instance connection configuration given specific credentials")]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/instances/bulkvalidatesqlinstancecredentials", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SQLInstanceConnectionStatusCollection BulkValidateSQLInstanceConnections(BulkSQLInstanceAdd instances);
        
        /// <summary>
        /// Takes the same BulkSQLInstanceAdd body as the bulk add and validate operations but
        /// returns plain strings rather than connection statuses.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "/instances/getresponetimezonefromotherserver", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        [Description("Validate SQL instance connection configuration given specific credentials")]
        IList<string> GetTimezoneInstances(BulkSQLInstanceAdd instances);
        
        /// <summary>
        /// Returns the same FilterProperty type that GetFilteredManagedInstances reads from its
        /// body, so a client can fetch these and post chosen values back.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/filters", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns the available filters, and posible values for instances.")]
        IList<FilterProperty> GetInstanceFilters();

        /// <summary>
        /// The agent action travels in the body. The result is a single connection status, unlike
        /// the bulk operations, which return a collection.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/{instanceID}/sqlserveragent", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        SQLInstanceConnectionStatus ChangeSQLServerAgentStatus(string instanceId, AgentAction action);

        /// <summary>
        /// PUT requests to /instances/bulkinstances, /instances/bulkinstancecredentials,
        /// /instances/bulkeditinstances, /instances/bulkeditjobs, /instances/addchain and
        /// /instances/jobs match those literal templates first. Only other second segments reach
        /// this method as an instanceId. The Instance object is the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/{instanceID}", RequestFormat = WebMessageFormat.Json, 
            ResponseFormat = WebMessageFormat.Json)]
        void UpdateInstance(Instance instance, string instanceId);
        
        /// <summary>
        /// One of five operations whose body is a BulkSQLInstanceAdd; here it is used to replace
        /// credentials and nothing is returned.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/bulkinstancecredentials", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void UpdateInstancesCredentials(BulkSQLInstanceAdd instances);
        
        /// <summary>
        /// WebInvoke with Method "GET" behaves as WebGet. Ids equal to "summary", "filters",
        /// "schedules", "notmanagedinstances" or "managedinstances" are routed to those literal GET
        /// templates instead of here.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/instances/{instanceID}",RequestFormat = WebMessageFormat.Json,ResponseFormat = WebMessageFormat.Json)]
        Instance GetInstanceById(string instanceId);

        /// <summary>
        /// A list cannot be bound from a UriTemplate, so instanceList travels in the body of a POST
        /// even though the call only reads data. serverType comes from the query string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/instances/jobs/categories?serverType={serverType}",RequestFormat = WebMessageFormat.Json,ResponseFormat = WebMessageFormat.Json)]
        [Description("Get the categories of jobs from a specific instance")]
        IList<string> GetJobCategories(string serverType, IList<string> instanceList);

        /// <summary>
        /// Owners are looked up for one instance given by the path, with no body.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/{instanceId}/jobs/owners", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get a list of owners from a specific instance")]
        IList<Owner> GetJobOwner(string instanceId);

        /// <summary>
        /// POST creates a job on the instance in the path from the RemoteJob body. UpdateJob uses
        /// the same template with PUT.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/instances/{instanceId}/jobs", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Create a job for a specific instance")]
        Response CreateJob(string instanceId, RemoteJob remoteJob);

        /// <summary>
        /// The result is a list of string pairs rather than a dedicated type; each pair is
        /// serialized to JSON as an object with key and value members.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/{instanceId}/jobs/steps/types", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Gets all steps types for a specific sql instance")]
        IList<KeyValuePair<string, string>> GetListOfStepTypes(string instanceId);

        /// <summary>
        /// Returns a bare string, so the JSON response is a single quoted string rather than an
        /// object.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/{instanceId}/jobs/alerts/wminamespace", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Gets the wmi namespace for the instance")]
        string GetWmiNamespace(string instanceId);

        /// <summary>
        /// Returns the list for the instance. GetPerformanceObject fetches a single entry by name
        /// through a separate path.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/{instanceId}/jobs/alerts/performanceobjects", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Gets the list of performance objects")]
        IList<PerformanceName> GetPerformanceObjects(string instanceId);

        /// <summary>
        /// Its path ends in "performanceobject", not GetPerformanceObjects' "performanceobjects": two
        /// templates that differ only in their query can't be told apart by the host.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/{instanceId}/jobs/alerts/performanceobject?objectName={objectName}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Gets the performance object")]
        PerformanceObject GetPerformanceObject(string instanceId, string objectName);

        /// <summary>
        /// "default" is a literal segment, so no instance id is bound and the result does not
        /// depend on any instance.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/default/jobs/alerts/types", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get the default types for alert jobs")]
        IList<JobAlertType> GetJobAlertTypes();

        /// <summary>
        /// Like GetJobAlertTypes, addressed through the literal "default" segment with no
        /// parameters.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/default/jobs/alerts/severities", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get the default severities for alert jobs")]
        IList<JobAlertSeverity> GetJobAlertSeverities();
        
        /// <summary>
        /// Database names for one instance, chosen by the path variable.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/{instanceId}/dataBases", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Gets all data bases from a slq instance")]
        IList<string> GetDbList(string instanceId);

        /// <summary>
        /// The instance list is the POST body. The result is the set of database names shared by
        /// those instances, as the description says.
        /// </summary>
        [OperationContract]
        [Description("Get intersected databases names\u200B")]
        [WebInvoke(Method = "POST", UriTemplate = "/instances/dataBases", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<string> GetIntersectedDbList(IList<string> instanceList);

        /// <summary>
        /// stepType is taken from the query string, so an absent value binds as null.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/{instanceId}/jobs/steps/rusAsUser?stepType={stepType}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Gets 'run as' user for a specific step type")]
        IList<string> GetStepRunAsUser(string instanceId, string stepType);

        /// <summary>
        /// With the default bare body style, sqlScript is read from the body as a single JSON
        /// string, not as a wrapping object.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/instances/{instanceId}/sqlScript/parse", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Response ParseASqlScript(string instanceId, string sqlScript);

        /// <summary>
        /// The path to check is passed as a query value, so callers must URL-encode characters such
        /// as backslashes and spaces; WCF unescapes the value before binding it.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/{instanceId}/validatedPath?path={path}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        PathSummary VerifiedIfIsAValidPath(string instanceId, string path);

        /// <summary>
        /// Lists the schedules of one instance. The POST template beneath adds "/description" to
        /// the same path.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/{instanceId}/jobs/schedules", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<Schedule> GetSchedulesOfAInstance(string instanceId);

        /// <summary>
        /// The Schedule body is sent in and a Schedule is returned, so the call maps a definition
        /// to a filled-in schedule for that instance.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/instances/{instanceId}/jobs/schedules/description", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Schedule GetScheduleOfAScheduleDefinition(string instanceId, Schedule schedule);
        
        /// <summary>
        /// jobName is not in the template, so it is read as a JSON string body, and the call uses
        /// POST even though it only retrieves.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "/instances/{instanceId}/remoteJobs", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        RemoteJob GetRemoteJob(string instanceId, string jobName);

        /// <summary>
        /// Same template as CreateJob; PUT routes here. Nothing is returned.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/{instanceId}/jobs", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void UpdateJob(string instanceId, RemoteJob remoteJob);

        /// <summary>
        /// Operators are gathered for several instances at once, with the ids sent as the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/instances/operators", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Gets the list of operators objects")]
        IList<SysOperator> GetSysOperators(IList<string> instanceIds);

        /// <summary>
        /// Server targets of the instance's Agent, read-only via GET.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/{instanceId}/agent/serverTargets", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<ServerTarget> GetServerTargets(string instanceId);
        
        /// <summary>
        /// Both ids come from the path and the schedule item from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/{instanceId}/schedules/{remoteScheduleId}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void UpdateJobSchedule(string instanceId, string remoteScheduleId,JobScheduleItem scheduleToUpdate);

        /// <summary>
        /// The literal "schedules" segment keeps this GET apart from GetInstanceById. No instance
        /// is named, so the result spans all schedules.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/schedules", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Gets all the schedules.")]
        ICollection<Schedule> GetAllSchedules();

        /// <summary>
        /// Tasks are addressed under /instances/tasks with no instance id, unlike jobs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/instances/tasks", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Create a new task")]
        Response CreateTask(WindowsTask remoteTask);

        /// <summary>
        /// Mirrors ExecuteJob for tasks, with a TaskAction body and only the task id in the path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/tasks/{taskId}/execution", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void ExecuteTask(string taskId, TaskAction taskAction);

        /// <summary>
        /// Same TaskAction body as ExecuteTask; the "enable" segment selects this operation.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/tasks/{taskId}/enable", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void EnableOrDisableTask(string taskId, TaskAction taskAction);

        /// <summary>
        /// Deletes by task id alone, with no body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "/instances/tasks/{taskId}", RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        void DeleteTask(string taskId);

        /// <summary>
        /// Returns the JobChain; the chain is sent in the body.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "/instances/addchain", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        [Description("Create a job chain")]
        JobChain CreateJobChain(JobChain jobChain);

        /// <summary>
        /// Shares the "addchain" template with CreateJobChain; PUT selects update, which returns
        /// nothing.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/addchain", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void UpdateJobChain(JobChain jobChain);

        /// <summary>
        /// Addressed by chain id only, while DeleteJobChain also needs the instance id in its path.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/jobChains/{jobChainId}/enable", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void EnableOrDisableJobChain(string jobChainId, JobChainAction jobChainAction);

        /// <summary>
        /// Needs both the instance id and the chain id from the path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "/instances/{instanceId}/jobChains/{jobChainId}", RequestFormat = WebMessageFormat.Json,
               ResponseFormat = WebMessageFormat.Json)]
        void DeleteJobChain(string instanceId, string jobChainId);

        /// <summary>
        /// Reuses the BulkSQLInstanceAdd body for editing existing instances.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/bulkeditinstances", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void BulkEditInstances(BulkSQLInstanceAdd instances);

        /// <summary>
        /// The body is a BulkEditJob, whose type name matches this method's name.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/bulkeditjobs", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void BulkEditJob(BulkEditJob jobs);
        
        /// <summary>
        /// Routed under /Applications rather than /instances. AsyncPattern = false makes the
        /// operation dispatch synchronously. The application id comes from the path and the
        /// requests from the body.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "/Applications/{applicationid}/Instances", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract(AsyncPattern = false)]
        [Description("Sets that an application manages (or not) or ignores (or not) an instance")]
        ApplicationInstances SetApplicationInstances(string applicationid, SetApplicationInstanceRequests applicationInstanceRequests);


        /// <summary>
        /// Query variables, unlike path variables, may bind to non-string types. WCF's query string
        /// converter turns start and end into DateTime and limit and slot into int, and a value it
        /// cannot parse fails the request before this method runs.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/schedule/events?start={start}&end={end}&limit={limit}&slot={slot}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get all instance schedule for the given start and end dates\u200B")]
        IList<JobScheduleItem> GetInstanceSchedulesByRange(System.DateTime start, System.DateTime end, int limit, int slot);

        /// <summary>
        /// POST to the literal /instances/jobs creates a single job definition across the instances
        /// named in the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/instances/jobs", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Create a job on multiple instances")]
        Response CreateJobOnMultipleInstance(JobOnMultipleInstance remoteInstanceJob);

        /// <summary>
        /// Same template as CreateJobOnMultipleInstance; PUT routes here.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/jobs", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Update job on multiple instances")]
        [OperationContract]
        void UpdateJobOnMultipleInstance(JobOnMultipleInstance remoteInstanceJob);

        /// <summary>
        /// Two path variables precede the literal "jobs", so this four-segment template does not
        /// collide with /instances/{instanceId}/jobs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/instances/{instanceId}/{jobId}/jobs", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Update multi-instance job on single instances")]
        void DeleteAddNewJob(string instanceId, string jobId, RemoteJob remoteJob);

        /// <summary>
        /// A GET that returns a bare JSON boolean for the instance in the path.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/instances/checkjobinchain/{instanceId}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Checks if the job chains to be deleted are part of any instance")]
        bool CheckJobChainBeforeDeleting(string instanceId);


        /// <summary>
        /// The same InstanceMaintMode type is sent as the body and returned as the result.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "instances/maintModeDuration", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        InstanceMaintMode GetInstanceMaintModeTime(InstanceMaintMode maintmodeduration);
    }
}
