using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Service.DataContracts.v1;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of ITasksResource not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public WindowsTask GetTaskById(WindowsTask task) { throw new NotImplementedException(); }
        public PaginationWrapper<WindowsTask> GetFilteredTasks(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public PaginationWrapper<WindowsTask> GetTasks(string offset, string limit, string sortProperty) { throw new NotImplementedException(); }
        public PaginationWrapper<TaskScheduleItem> GetTaskForTimeFrame(DateTime startDate, DateTime endDate, string offset, string limit) { throw new NotImplementedException(); }
        public IList<FilterProperty> GetTaskFilters() { throw new NotImplementedException(); }
        public TaskSummary GetTaskSummary() { throw new NotImplementedException(); }
        public PaginationWrapper<WindowsTask> GetTaskHistory(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public IList<FilterProperty> GetTaskHistoryProperties() { throw new NotImplementedException(); }
        public IList<FilterProperty> GetTaskScheduleFilters() { throw new NotImplementedException(); }
        public IList<TaskScheduleSummary> GetTaskScheduleSummary(DateTime start, DateTime end) { throw new NotImplementedException(); }
        public IList<TaskScheduleSummary> GetFilteredTaskScheduleSummary(DateTime start, DateTime end, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public IList<TaskScheduleItem> GetTaskSchedulesByRange(DateTime start, DateTime end, int limit, int slot) { throw new NotImplementedException(); }
        public IList<TaskScheduleItem> GetFilteredTaskSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public ICollection<PaginationWrapper<TaskScheduleItem>> GetTaskSchedulesForDay(DateTime date, string offset, string limit, int slot) { throw new NotImplementedException(); }
        public ICollection<ICollection<PaginationWrapper<TaskScheduleItem>>> GetTaskSchedulesForWeek(DateTime date, string offset, string limit, int slot) { throw new NotImplementedException(); }
        public ICollection<PaginationWrapper<TaskScheduleItem>> GetFilteredTasksSchedulesForDay(DateTime date, string offset, string limit, int slot, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public ICollection<ICollection<PaginationWrapper<TaskScheduleItem>>> GetFilteredTaskSchedulesForWeek(DateTime date, string offset, string limit, int slot, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public PaginationWrapper<TaskScheduleItem> GetFilteredTaskForTimeFrame(DateTime startDate, DateTime endDate, string offset, string limit, string sortProperty, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public ICollection<TaskSchedule> GetTaskSchedules() { throw new NotImplementedException(); }
        public IList<TaskHistoryRecord> GetTaskHistoryById(string taskHistoryId) { throw new NotImplementedException(); }
        public void BulkStartTask(IList<WindowsTask> taskList) { throw new NotImplementedException(); }
        public void BulkStopTasks(IList<WindowsTask> taskList) { throw new NotImplementedException(); }
        public void BulkEnableTasks(IList<WindowsTask> taskList) { throw new NotImplementedException(); }
        public void BulkDisableTasks(IList<WindowsTask> taskList) { throw new NotImplementedException(); }
        public void BulkDeleteTasks(IList<WindowsTask> taskList) { throw new NotImplementedException(); }
        public IList<WindowsTask> BulkRefreshTasks(IList<WindowsTask> taskList) { throw new NotImplementedException(); }
        public IList<string> GetEventLogs(string computerName) { throw new NotImplementedException(); }
        public IList<string> GetProvidersforEvents(string log, string computerName) { throw new NotImplementedException(); }
        public string GetCurrentAuthor(WindowsTask task) { throw new NotImplementedException(); }
    }
}
