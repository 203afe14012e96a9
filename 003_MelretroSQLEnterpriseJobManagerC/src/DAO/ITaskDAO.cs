/*
 * Declares the data-access contract for Windows tasks: full and paged reads, schedules and
 * history, and creation. It also covers starting, stopping, enabling, disabling and deleting tasks
 * singly or in bulk, plus event log and provider lookups by computer name. Unlike the job bulk
 * calls, these bulk methods take a flat task list rather than a grouped dictionary.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface ITaskDAO
    {
        WindowsTask GetTaskByIdFull(int taskId);
        /// <summary>
        /// GetTaskFull takes an existing WindowsTask together with a task name and a server name,
        /// and returns a WindowsTask.
        /// </summary>
        WindowsTask GetTaskFull(WindowsTask task, string taskName, string serverName);
        PaginationWrapper<WindowsTask> GetPagedTasks(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy);
        PaginationWrapper<WindowsTask> GetPagedTasks(int offset, int limit, Sorter sorter);
        PaginationWrapper<TaskScheduleItem> GetTaskScheduleForTimeFrame(DateTime startDateTime, DateTime endDateTime, int? offset, int? limit, Sorter sorter, IList<FilterProperty> filterBy);
        IList<FilterTuple> GetPropertySummary(string property);
        TaskSummary GetTaskSummary();
        PaginationWrapper<WindowsTask> GetHistoryTaskPage(int offset, int limit, Sorter sorter);
        PaginationWrapper<WindowsTask> GetHistoryTaskPage(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy);
        IList<FilterTuple> GetHistoryPropertySummary(string stringProperty);
        IList<FilterTuple> GetSchedulePropertySummary(string property);
        IList<TaskScheduleSummary> GetTaskScheduleSummary(DateTime start, DateTime end, IList<FilterProperty> filterBy);
        IList<TaskScheduleItem> GetTaskSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy);
        ICollection<TaskSchedule> GetTasksSchedules();
        void CreateTask(WindowsTask remoteTask);
        IList<TaskHistoryRecord> GetTaskHistoryById(int taskHistoryId);
        /// <summary>
        /// StartStopTask and EnableDisableTask pick their action through TaskAction, keyed by task
        /// id alone.
        /// </summary>
        void StartStopTask(int taskId, TaskAction taskAction);
        void EnableDisableTask(int taskId, TaskAction taskAction);
        void DeleteTask(int taskId);
        void BulkStart(IList<WindowsTask> taskList);
        void BulkStop(IList<WindowsTask> taskList);
        void BulkEnable(IList<WindowsTask> taskList);
        void BulkDisable(IList<WindowsTask> taskList);
        void BulkDelete(IList<WindowsTask> taskList);
        /// <summary>
        /// BulkRefresh takes ids and returns tasks, making it the one bulk call here with a result.
        /// </summary>
        IList<WindowsTask> BulkRefresh(IList<int> taskIdList);
        IList<string> GetEventLogs(string computerName);
        /// <summary>
        /// GetProvidersforEvents takes a log name and a computer name and returns a list of
        /// strings.
        /// </summary>
        IList<string> GetProvidersforEvents(string log, string computerName);
        string GetCurrentAuthor(WindowsTask task);
    }
}
