/*
 * Forwards each Windows task operation to the TaskService reached through ServiceFacade.Instance
 * and returns its result unchanged. The paging values offset and limit stay text here and go to
 * TaskService unparsed, so this layer sets no range or default. Most queries come as an unfiltered
 * form and a form with a filter list. GetTaskForTimeFrame and GetFilteredTaskForTimeFrame reach
 * the same TaskService method. Only GetTaskHistoryById parses a value itself, through ToId, so
 * there a value that is not an int is answered 400 before TaskService is called.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Service.DataContracts.v1;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of ITasksResource: the Windows tasks of the monitored servers (TaskService).
    /// </summary>
    public partial class SjmResources
    {
        /// <summary>
        /// The task arrives as a whole WindowsTask in the request body, not as an id in the path,
        /// and goes to TaskService as it came.
        /// </summary>
        public WindowsTask GetTaskById(WindowsTask task)
        {
            return ServiceFacade.Instance.TaskService.GetTaskById(task);
        }

        public PaginationWrapper<WindowsTask> GetFilteredTasks(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.TaskService.GetFilteredTasks(offset, limit, sortProperty, filterBy);
        }

        public PaginationWrapper<WindowsTask> GetTasks(string offset, string limit, string sortProperty)
        {
            return ServiceFacade.Instance.TaskService.GetTasks(offset, limit, sortProperty);
        }

        public PaginationWrapper<TaskScheduleItem> GetTaskForTimeFrame(DateTime startDate, DateTime endDate, string offset, string limit)
        {
            // Passes null for the sort property and the filter list, so this is the unfiltered
            // form of GetFilteredTaskForTimeFrame, which calls the same method with both.
            return ServiceFacade.Instance.TaskService.GetTaskForTimeFrame(startDate, endDate, offset, limit, null, null);
        }

        public IList<FilterProperty> GetTaskFilters()
        {
            return ServiceFacade.Instance.TaskService.GetTaskFilters();
        }

        public TaskSummary GetTaskSummary()
        {
            return ServiceFacade.Instance.TaskService.GetTaskSummary();
        }

        public PaginationWrapper<WindowsTask> GetTaskHistory(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.TaskService.GetTaskhistory(offset, limit, sortProperty, filterBy);
        }

        public IList<FilterProperty> GetTaskHistoryProperties()
        {
            return ServiceFacade.Instance.TaskService.GetTaskHistoryFilterProperties();
        }

        public IList<FilterProperty> GetTaskScheduleFilters()
        {
            return ServiceFacade.Instance.TaskService.GetTaskScheduleFilters();
        }

        public IList<TaskScheduleSummary> GetTaskScheduleSummary(DateTime start, DateTime end)
        {
            return ServiceFacade.Instance.TaskService.GetTaskScheduleSummary(start, end);
        }

        public IList<TaskScheduleSummary> GetFilteredTaskScheduleSummary(DateTime start, DateTime end, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.TaskService.GetFilteredTaskScheduleSummary(start, end, filterBy);
        }

        /// <summary>
        /// Here limit and slot are ints, unlike the text offset and limit of the paged methods, and
        /// they are passed on without a range check.
        /// </summary>
        public IList<TaskScheduleItem> GetTaskSchedulesByRange(DateTime start, DateTime end, int limit, int slot)
        {
            return ServiceFacade.Instance.TaskService.GetTaskSchedulesByRange(start, end, limit, slot);
        }

        public IList<TaskScheduleItem> GetFilteredTaskSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.TaskService.GetFilteredTaskSchedulesByRange(start, end, limit, slot, filterBy);
        }

        /// <summary>
        /// The day result is a collection of pages. The week methods below wrap one more collection
        /// level around that shape.
        /// </summary>
        public ICollection<PaginationWrapper<TaskScheduleItem>> GetTaskSchedulesForDay(DateTime date, string offset, string limit, int slot)
        {
            return ServiceFacade.Instance.TaskService.GetTaskSchedulesForDay(date, offset, limit, slot);
        }

        public ICollection<ICollection<PaginationWrapper<TaskScheduleItem>>> GetTaskSchedulesForWeek(DateTime date, string offset, string limit, int slot)
        {
            return ServiceFacade.Instance.TaskService.GetTaskSchedulesForWeek(date, offset, limit, slot);
        }

        public ICollection<PaginationWrapper<TaskScheduleItem>> GetFilteredTasksSchedulesForDay(DateTime date, string offset, string limit, int slot, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.TaskService.GetFilteredTaskSchedulesForDay(date, offset, limit, slot, filterBy);
        }

        public ICollection<ICollection<PaginationWrapper<TaskScheduleItem>>> GetFilteredTaskSchedulesForWeek(DateTime date, string offset, string limit, int slot, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.TaskService.GetFilteredTaskSchedulesForWeek(date, offset, limit, slot, filterBy);
        }

        public PaginationWrapper<TaskScheduleItem> GetFilteredTaskForTimeFrame(DateTime startDate, DateTime endDate, string offset, string limit, string sortProperty, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.TaskService.GetTaskForTimeFrame(startDate, endDate, offset, limit, sortProperty, filterBy);
        }

        public ICollection<TaskSchedule> GetTaskSchedules()
        {
            return ServiceFacade.Instance.TaskService.GetTaskSchedules();
        }

        public IList<TaskHistoryRecord> GetTaskHistoryById(string taskHistoryId)
        {
            // ToId parses the text and ToString writes it back, so TaskService gets plain digits.
            // For example, " +042 " parses to 42 and goes on as "42". Both "abc" and "3000000000",
            // which is beyond int, are answered 400.
            return ServiceFacade.Instance.TaskService.GetTaskHistoryById(ToId(taskHistoryId, "task history id").ToString());
        }

        /// <summary>
        /// Each bulk method hands the whole list to TaskService in one call. This layer neither
        /// checks the list for null or empty nor reports per-task results, and only
        /// BulkRefreshTasks returns anything.
        /// </summary>
        public void BulkStartTask(IList<WindowsTask> taskList)
        {
            ServiceFacade.Instance.TaskService.BulkStart(taskList);
        }

        public void BulkStopTasks(IList<WindowsTask> taskList)
        {
            ServiceFacade.Instance.TaskService.BulkStop(taskList);
        }

        public void BulkEnableTasks(IList<WindowsTask> taskList)
        {
            ServiceFacade.Instance.TaskService.BulkEnable(taskList);
        }

        public void BulkDisableTasks(IList<WindowsTask> taskList)
        {
            ServiceFacade.Instance.TaskService.BulkDisable(taskList);
        }

        public void BulkDeleteTasks(IList<WindowsTask> taskList)
        {
            ServiceFacade.Instance.TaskService.BulkDelete(taskList);
        }

        public IList<WindowsTask> BulkRefreshTasks(IList<WindowsTask> taskList)
        {
            // Returns whatever list TaskService gives back for the tasks sent.
            return ServiceFacade.Instance.TaskService.BulkRefresh(taskList);
        }

        public IList<string> GetEventLogs(string computerName)
        {
            // computerName goes to TaskService unchecked, so a null or empty name is left to
            // TaskService.
            return ServiceFacade.Instance.TaskService.GetEventLogs(computerName);
        }

        public IList<string> GetProvidersforEvents(string log, string computerName)
        {
            // Takes the log name first and the computer name second, the same order TaskService
            // takes them.
            return ServiceFacade.Instance.TaskService.GetProvidersforEvents(log, computerName);
        }

        public string GetCurrentAuthor(WindowsTask task)
        {
            // Like GetTaskById, this takes a whole WindowsTask from the body and returns the text
            // TaskService gives for it.
            return ServiceFacade.Instance.TaskService.GetCurrentAuthor(task);
        }
    }
}
