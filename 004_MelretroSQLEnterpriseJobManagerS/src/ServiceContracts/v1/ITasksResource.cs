using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Service.DataContracts.v1;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// WCF service resource to manage tasks
    /// </summary>
    [ServiceContract]
    public interface ITasksResource
    {
        /// <summary>
        /// The lookup is a POST so that the whole WindowsTask can be sent as the JSON body instead
        /// of as path values. The matching is done by the implementation using that task object.
        /// </summary>
        [Description("Get tasks by id")]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/tasks/getTaskByID", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        WindowsTask GetTaskById(WindowsTask task);

        /// <summary>
        /// 
        /// Returns managed tasks. Pages of 100 jobs by default. Can be filtered.
        /// 
        /// </summary>
        /// <param name="offset">Offset</param>
        /// <param name="limit">Limit</param>
        /// <param name="sortProperty">Sort Property</param>
        /// <returns>PaginationWrapper of managed tasks</returns>
        [Description("Returns managed tasks. Pages of 100 jobs by default. Can be filtered.")]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/tasks/?offset={offset}&limit={limit}&sort={sortProperty}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        PaginationWrapper<WindowsTask> GetFilteredTasks(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy);

        /// <summary>
        /// 
        /// Returns managed tasks. Pages of 100 tasks by default.
        /// 
        /// </summary>
        /// <param name="offset">Offset</param>
        /// <param name="limit">Limit</param>
        /// <param name="sortProperty">Sort Property</param>
        /// <returns>PaginationWrapper of managed tasks</returns>
        [OperationContract]
        [WebGet(UriTemplate = "/tasks/?offset={offset}&limit={limit}&sort={sortProperty}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns managed tasks. Pages of 100 tasks by default.")]
        PaginationWrapper<WindowsTask> GetTasks(string offset, string limit, string sortProperty);

        /// <summary>
        /// Get all tasks in time frame​
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="offset"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        [Description("Get all tasks in time frame​")]
        [WebInvoke(Method = "GET", UriTemplate = "/tasks/schedule?start={startDate}&end={endDate}&offset={offset}&limit={limit}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        PaginationWrapper<TaskScheduleItem> GetTaskForTimeFrame(DateTime startDate, DateTime endDate, string offset, string limit);

        /// <summary>
        /// Returns the available filters, and posible values for tasks.
        /// </summary>
        /// <returns>List of Filters</returns>
        [Description("Returns the available filters, and posible values for tasks.")]
        [OperationContract]
        [WebGet(UriTemplate = "/tasks/filters", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<FilterProperty> GetTaskFilters();

        /// <summary>
        /// Get the current summary for all tasks
        /// </summary>
        /// <returns></returns>
        [WebInvoke(Method = "GET", UriTemplate = "/tasks/summary", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        TaskSummary GetTaskSummary();

        /// <summary>
        /// 
        /// Returns managed tasks history. Pages of 100 history records by default. Can be filtered.
        /// 
        /// </summary>
        /// <param name="offset">Offset</param>
        /// <param name="limit">Limit</param>
        /// <param name="sortProperty">Sort Property</param>
        /// <returns>PaginationWrapper of managed tasks history</returns>
        [WebInvoke(Method = "POST", UriTemplate = "/tasks/history?offset={offset}&limit={limit}&sort={sortProperty}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        PaginationWrapper<WindowsTask> GetTaskHistory(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy);

        /// <summary>
        /// Get a the list of filterable values for task history
        /// </summary>
        /// <returns>list of filter properties</returns>
        [WebInvoke(Method = "GET", UriTemplate = "/tasks/history/filters", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        IList<FilterProperty> GetTaskHistoryProperties();


        /// <summary>
        /// This is a GET with no parameters, so it returns the same set of schedule filters for
        /// every caller.
        /// </summary>
        [WebGet(UriTemplate = "/tasks/schedule/filters", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        IList<FilterProperty> GetTaskScheduleFilters();

        
        /// <summary>
        /// The start and end query values are parsed into DateTime by the WCF query string
        /// converter. A value it cannot parse fails the request before the operation runs. The POST
        /// with the same template maps to the filtered variant, so the verb alone decides whether a
        /// filter body is expected.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/tasks/schedule/summary?start={start}&end={end}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<TaskScheduleSummary> GetTaskScheduleSummary(DateTime start, DateTime end);

        /// <summary>
        /// Gets the filtered task schedule summary, using filters
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="filterBy"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/tasks/schedule/summary?start={start}&end={end}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Gets the filtered task schedule summary, using filters")]
        IList<TaskScheduleSummary> GetFilteredTaskScheduleSummary(DateTime start, DateTime end, IList<FilterProperty> filterBy);

        
        /// <summary>
        /// Get all tasks schedule for the given start and end dates​
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="limit"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        [Description("Get all tasks schedule for the given start and end dates​")]
        [OperationContract]
        [WebGet(UriTemplate = "/tasks/schedule/events?start={start}&end={end}&limit={limit}&slot={slot}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<TaskScheduleItem> GetTaskSchedulesByRange(DateTime start, DateTime end, int limit, int slot);

        /// <summary>
        /// Get all filtered tasks schedule for the given start and end dates​
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="limit"></param>
        /// <param name="slot"></param>
        /// <param name="filterBy"></param>
        /// <returns></returns>
        [Description("Get all filtered tasks schedule for the given start and end dates​")]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/tasks/schedule/events?start={start}&end={end}&limit={limit}&slot={slot}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<TaskScheduleItem> GetFilteredTaskSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy);

        /// <summary>
        /// Get all tasks schedule for the given target date​
        /// </summary>
        /// <param name="date"></param>
        /// <param name="offset"></param>
        /// <param name="limit"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        [Description("Get all tasks schedule for the given target date​")]
        [OperationContract]
        [WebGet(UriTemplate = "/tasks/schedule/daySchedule?targetDate={date}&offset={offset}&limit={limit}&slot={slot}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ICollection<PaginationWrapper<TaskScheduleItem>> GetTaskSchedulesForDay(DateTime date, string offset, string limit, int slot);

        /// <summary>
        /// Get all tasks schedule for a week given a start date​
        /// </summary>
        /// <param name="date"></param>
        /// <param name="offset"></param>
        /// <param name="limit"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        [WebGet(UriTemplate = "/tasks/schedule/weekSchedule?startDate={date}&offset={offset}&limit={limit}&slot={slot}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        [Description("Get all tasks schedule for a week given a start date​")]
        ICollection<ICollection<PaginationWrapper<TaskScheduleItem>>> GetTaskSchedulesForWeek(DateTime date, string offset, string limit, int slot);

        /// <summary>
        /// Get tasks schedule for the given target date, using filters.​
        /// </summary>
        /// <param name="date"></param>
        /// <param name="offset"></param>
        /// <param name="limit"></param>
        /// <param name="slot"></param>
        /// <param name="filterBy"></param>
        /// <returns></returns>
        [Description("Get tasks schedule for the given target date, using filters.​")]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/tasks/schedule/daySchedule?targetDate={date}&offset={offset}&limit={limit}&slot={slot}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ICollection<PaginationWrapper<TaskScheduleItem>> GetFilteredTasksSchedulesForDay(DateTime date, string offset, string limit, int slot, IList<FilterProperty> filterBy);

        /// <summary>
        /// Get all tasks schedule for a week given a start date, using filters.​
        /// </summary>
        /// <param name="date"></param>
        /// <param name="offset"></param>
        /// <param name="limit"></param>
        /// <param name="slot"></param>
        /// <param name="filterBy"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/tasks/schedule/weekSchedule?startDate={date}&offset={offset}&limit={limit}&slot={slot}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get all tasks schedule for a week given a start date, using filters.​")]
        ICollection<ICollection<PaginationWrapper<TaskScheduleItem>>> GetFilteredTaskSchedulesForWeek(DateTime date, string offset, string limit, int slot, IList<FilterProperty> filterBy);

        /// <summary>
        /// Get all tasks in time frame, using filters.​
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="offset"></param>
        /// <param name="limit"></param>
        /// <param name="sortProperty"></param>
        /// <param name="filterBy"></param>
        /// <returns></returns>
        [OperationContract]
        [Description("Get all tasks in time frame, using filters.​")]
        [WebInvoke(Method = "POST", UriTemplate = "/tasks/schedule?start={startDate}&end={endDate}&offset={offset}&limit={limit}&sort={sortProperty}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        PaginationWrapper<TaskScheduleItem> GetFilteredTaskForTimeFrame(DateTime startDate, DateTime endDate, string offset, string limit, string sortProperty, IList<FilterProperty> filterBy);

        /// <summary>
        /// Gets the relations between tasks and schedules
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebGet(UriTemplate = "/tasks/schedules", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Gets the relations between tasks and schedules")]
        ICollection<TaskSchedule> GetTaskSchedules();

        /// <summary>
        /// Get all the TaskHistoryRecords for a specific taskHistoryId
        /// </summary>
        /// <param name="taskHistoryId">taskHistoryId</param>
        /// <returns></returns>
        [WebInvoke(Method = "GET", UriTemplate = "/tasks/{taskHistoryId}/historySteps", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        IList<TaskHistoryRecord> GetTaskHistoryById(string taskHistoryId);

        /// <summary>
        /// Starts a bulk of tasks
        /// </summary>
        /// <param name="taskList">List of tasks to be started</param>
        [WebInvoke(Method = "PUT", UriTemplate = "/tasks/bulkStart", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void BulkStartTask(IList<WindowsTask> taskList);

        /// <summary>
        /// Stops a bulk of tasks
        /// </summary>
        /// <param name="taskList">List of tasks to be stoped</param>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/tasks/bulkStop", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void BulkStopTasks(IList<WindowsTask> taskList);

        /// <summary>
        /// Enables a bulk of tasks
        /// </summary>
        /// <param name="taskList">List of tasks to be enable</param>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/tasks/bulkEnable", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void BulkEnableTasks(IList<WindowsTask> taskList);

        /// <summary>
        /// Disables a bulk of tasks
        /// </summary>
        /// <param name="taskList">List of tasks to be disable</param>
        [WebInvoke(Method = "PUT", UriTemplate = "/tasks/bulkDisable", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void BulkDisableTasks(IList<WindowsTask> taskList);

        /// <summary>
        /// Delete a bulk of tasks
        /// </summary>
        /// <param name="taskList">List of tasks to be deleted</param>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/tasks/bulkDelete", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void BulkDeleteTasks(IList<WindowsTask> taskList);

        /// <summary>
        /// Refresh the current state of a bulk of tasks
        /// </summary>
        /// <param name="taskList">List of tasks to be refreshed</param>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/tasks/bulkRefresh", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<WindowsTask> BulkRefreshTasks(IList<WindowsTask> taskList);



        /// <summary>
        /// Gets a a list with event log names
        /// </summary>
        /// <param name="computerName">computer name</param>
        /// <returns>a list of event log names</returns>
        [WebGet(UriTemplate = "tasks/event/logs/{computerName}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get all the Task Event Logs")]
        [OperationContract]
        IList<string> GetEventLogs(string computerName);

        /// <summary>
        /// Gets a list of the available providers on an event log
        /// </summary>
        /// <param name="log">log name</param>
        /// <param name="computerName"></param>
        /// <returns>a list of the available providers on an event log</returns>
        [WebGet(UriTemplate = "tasks/event/source?log={log}&targetServer={computerName}",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get all the Task Event Logs")]
        [OperationContract]
        IList<string> GetProvidersforEvents(string log, string computerName);

        /// <summary>
        /// Completes the real Author Name
        /// </summary>
        /// <param name="task">the task with the name of the server and the author to complete</param>
        /// <returns>The real name of the author</returns>
        [WebInvoke(Method = "POST", UriTemplate = "tasks/authorName", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Get the current Author Name​")]
        [OperationContract]
        string GetCurrentAuthor(WindowsTask task);
    }
}
