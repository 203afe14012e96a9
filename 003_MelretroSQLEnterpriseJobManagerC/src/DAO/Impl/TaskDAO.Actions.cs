/*
 * Builds schedule views and runs actions for Windows Task Scheduler tasks that are tracked in a
 * SQL Server repository. GetTaskSchedulesByRange picks the instances to query from the filters or
 * from the repository. It merges past runs read from the repository with future run times taken
 * from the live scheduler on each instance, then keeps only the items inside the range and sorts
 * them. Single and bulk actions load the full task, apply the action in the scheduler through
 * DoAction, and then refresh or delete the repository row. The scheduler connection depends on
 * shared fields: SetLoginParameters must run before each new TaskService, which reads
 * targetServer, userName, accountDomain and password.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Microsoft.Win32.TaskScheduler;
using TaskStatus = Melretro.SQLEnterpriseJobManager.Core.Domain.TaskStatus;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class TaskDAO : ITaskDAO
    {
        /// <summary>
        /// Returns schedule items whose StartTime lies strictly between start and end, sorted
        /// ascending. Past runs come from p_GetPastTaskSchedules and future runs from each task's
        /// GetRunTimes. An access-denied error on one instance skips that instance, and any other
        /// error is rethrown as DAOException. The filter tuples passed in are changed in place:
        /// commas in Display and Key become '♫'.
        /// </summary>
        public IList<TaskScheduleItem> GetTaskSchedulesByRange(DateTime start, DateTime end, int limit, int slot,
            IList<FilterProperty> filterBy)
        {
            // Only a capacity hint. The list is replaced each time GetTaskScheduleDetails returns.
            var result = new List<TaskScheduleItem>(limit*slot);
            var taskScheduleItems = new List<TaskScheduleItem>();
            var instances = new List<string>();
            // These hold the value and property name of the last tuple processed. They later
            // decide which scheduler tasks get their run times added.
            string selectedValue = null;
            string propertyValue = null;
            // When true, every instance listed by p_GetInstanceAvailability is queried instead of
            // a filtered one.
            bool defaultInstanceChk = false;
            try
            {
                if (filterBy != null)
                {
                    foreach (FilterProperty filter in filterBy)
                    {
                        // An Instance filter uses only its first tuple, because of the break. The
                        // display value becomes the single instance to query, and the default
                        // instance lookup is switched off.
                        if (filter.Property == "Instance")
                        {
                            foreach (FilterTuple tuple in filter.Values)
                            {
                                instances = new List<string>();
                                tuple.Display = tuple.Display.Replace(',', '♫');
                                tuple.Key = tuple.Key.Replace(',', '♫');
                                selectedValue = tuple.Display; // instance
                                propertyValue = filter.Property; // property
                                instances.Add(selectedValue);

                                defaultInstanceChk = false;
                                break;
                            }
                            // Skips the generic handling below so an Instance filter doesn't also
                            // reset the instance list.
                            continue;
                        }
                        // Any other filter clears the instance list and turns the default lookup
                        // back on. Its last tuple wins. With an Instance filter followed by a
                        // Status filter, all instances are loaded again and selectedValue holds
                        // the status value.
                        foreach (FilterTuple tuple in filter.Values)
                        {
                            instances = new List<string>();
                            tuple.Display = tuple.Display.Replace(',', '♫');
                            tuple.Key = tuple.Key.Replace(',', '♫');
                            selectedValue = tuple.Display; // instance
                            propertyValue = filter.Property; // property
                            defaultInstanceChk = true;
                        }
                    }
                }
                else
                {
                    // With no filters at all, every available instance is queried.
                    defaultInstanceChk = true;
                }
                if (defaultInstanceChk)
                {
                    using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    using (var reader =
                        SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetInstanceAvailability"))
                    {
                        while (reader.Read())
                        {
                            // Each row's name column is appended, so an empty result leaves no
                            // instances and the method returns an empty list.
                            instances.Add(reader.ReadColumn<string>("name"));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The new exception carries the message and the caught exception's inner
                // exception, not the caught exception itself.
                throw new DAOException(exception.Message, exception.InnerException);
            }
            // get task associated to instance
            if (instances.Count > 0)
            {
                // Deduplicates by the part before a backslash. "SRV1\SQL2" and "SRV1" both give
                // the key "SRV1", so only the first one seen is kept. Instances that fail
                // CheckMonitoredTaskStatus are dropped before they can claim a key.
                var uniqueInstances = new HashSet<string>(); // to track unique instance
                var distinctInstances = new List<string>(); // to track distinct instance x\instance and instance
                foreach (var instance in instances)
                {
                    string instanceDisplay = instance != null && instance.Contains("\\") ? instance.Split('\\')[0] : instance;
                    if (CheckMonitoredTaskStatus(instance) && uniqueInstances.Add(instanceDisplay))
                    {

                        distinctInstances.Add(instance);
                    }
                }
                foreach (var instance in distinctInstances)
                {
                    // The monitored check is repeated for each kept instance before any repository
                    // or scheduler work.
                    if (CheckMonitoredTaskStatus(instance))
                        try
                        {
                            string instanceForDisplay = null;
                            TaskStatus status = TaskStatus.Ready;
                            // Placeholder only. GetRunTimes replaces it for every task.
                            var array = new DateTime[limit * slot];
                            string taskName = null;
                            // The standard-time name of the machine running this code is stamped
                            // on every history item.
                            string tzKey = TimeZone.CurrentTimeZone.StandardName;
                            // When start is after end, the instance adds nothing and no connection
                            // is opened.
                            if (start <= end)
                            {
                                // Get the task history from repository database
                                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                                {
                                    SqlParameter[] param =
                                    {
                                        SqlServerHelper.NewParameter("@Start_Time", SqlDbType.DateTime, start),
                                        SqlServerHelper.NewParameter("@Instance_Name", SqlDbType.NVarChar, instance),
                                        SqlServerHelper.NewParameter("@End_Time", SqlDbType.DateTime, end)
                                    };

                                    using (
                                        var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(
                                            sqlConnection, "p_GetPastTaskSchedules", param)
                                        )
                                    {
                                        while (reader.Read())
                                        {
                                            var taskLevel = reader.ReadColumn<string>("task_level");
                                            // Information and Warning both count as completed
                                            // runs, Error as faulted, and any other level or null
                                            // as Ready.
                                            switch (taskLevel)
                                            {
                                                case "Information":
                                                    status = TaskStatus.RanToCompletion;
                                                    break;

                                                case "Error":
                                                    status = TaskStatus.Faulted;
                                                    break;

                                                case "Warning":
                                                    status = TaskStatus.RanToCompletion;
                                                    break;

                                                default:
                                                    status = TaskStatus.Ready;
                                                    break;
                                            }

                                            // ModifiedTime and OldStarTime get a DateTime with the
                                            // default value, not null.
                                            taskScheduleItems.Add(new TaskScheduleItem
                                            {
                                                ServerName = reader.ReadColumn<string>("server_name"),
                                                Status = status,
                                                StartTime = reader.ReadColumn<DateTime>("date_time"),
                                                ModifiedTime = new DateTime?(default(DateTime)),
                                                TimeZoneKey = tzKey,
                                                OldStarTime = new DateTime?(default(DateTime)),
                                                TaskName = reader.ReadColumn<string>("task_name")
                                            });
                                        }
                                    }
                                }

                                // Must come before the TaskService constructor, which reads the
                                // login fields this call sets for the instance.
                                SetLoginParameters(instance);

                                var taskSchedulerService = new TaskService(targetServer, userName, accountDomain, password);
                                // Every task exposed by the connected scheduler is checked,
                                // whatever folder it is in.
                                IEnumerable<Task> tasks = taskSchedulerService.AllTasks;
                                foreach (Task task in tasks)
                                {
                                    taskName = task.Name;
                                    // Unknown maps to Faulted and Queued to Scheduled. Any state
                                    // not listed is reported as RanToCompletion.
                                    switch (task.State)
                                    {
                                        case TaskState.Unknown:
                                            status = TaskStatus.Faulted;
                                            break;

                                        case TaskState.Disabled:
                                            status = TaskStatus.Disabled;
                                            break;

                                        case TaskState.Queued:
                                            status = TaskStatus.Scheduled;
                                            break;

                                        case TaskState.Ready:
                                            status = TaskStatus.Ready;
                                            break;

                                        case TaskState.Running:
                                            status = TaskStatus.Running;
                                            break;

                                        default:
                                            status = TaskStatus.RanToCompletion;
                                            break;
                                    }

                                    // Items are labelled with the host part only. "SRV1\SQL2" is
                                    // shown as "SRV1".
                                    instanceForDisplay = instance != null && instance.Contains("\\") ? instance.Split('\\')[0] : instance;

                                    // The current UTC time is shifted back by
                                    // timeDiffereneceOffset minutes and then relabelled Local
                                    // without conversion. At 15:00 UTC with an offset of 300 this
                                    // gives 10:00 marked Local.
                                    DateTime startTime = DateTime.UtcNow.AddMinutes(-timeDiffereneceOffset);
                                    startTime = DateTime.SpecifyKind(startTime, DateTimeKind.Local);

                                    // The end time is made local and shifted forward by the
                                    // offset, then stretched to 23:59:59 of the resulting day. A
                                    // local end of 14:30 with offset 300 becomes 19:30 and then
                                    // 23:59:59 the same day. A shift past midnight moves it to the
                                    // end of the next day.
                                    DateTime uiScheduleEndTime = end.ToLocalTime();
                                    DateTime gmtEndTime = uiScheduleEndTime.AddMinutes(timeDiffereneceOffset);
                                    DateTime endTime = gmtEndTime.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                                    endTime = DateTime.SpecifyKind(endTime, DateTimeKind.Local);

                                    // to get last run time and next run time
                                    // pass first parameter as the datetime today(that is the utc time) and convert the kind parameter as local
                                    // second parameter as the end time  and convert the kind parameter as local
                                    array = task.GetRunTimes(startTime, endTime);


                                    // Run times are added when no filter was given and the task
                                    // has at least one, or when the last filter processed was
                                    // Instance or JobTask. In the second case
                                    // GetTaskScheduleDetails is called even with an empty array.
                                    if ((filterBy == null && array.Length > 0) || propertyValue == "Instance" || propertyValue == "JobTask")
                                    {

                                        result = GetTaskScheduleDetails(array, taskName, status, instanceForDisplay);
                                        for (int i = 0; i < result.Count; i++)
                                        {
                                            taskScheduleItems.Add(result[i]);
                                        }
                                    }
                                    // Ready tasks filtered as scheduled, or disabled tasks filtered as failed, still show their run times
                                    else if ((status == TaskStatus.Ready && selectedValue == "Scheduled") ||
                                        (status == TaskStatus.Disabled && selectedValue == "Failed"))
                                    {
                                        if (array.Length > 0)
                                        {
                                            result = GetTaskScheduleDetails(array, taskName, status, instanceForDisplay);
                                            for (int i = 0; i < result.Count; i++)
                                            {
                                                taskScheduleItems.Add(result[i]);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An access-denied failure moves on to the next instance, and items
                            // already collected for it stay. Any other failure ends the whole
                            // call.
                            if (ex.Message.Contains("Access is denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))"))
                            {
                                continue;
                            }
                            throw new DAOException(ex.Message, ex.InnerException);
                        }
                }
            }

            var finalResults = new List<TaskScheduleItem>();
            for (int i = 0; i < taskScheduleItems.Count; i++)
            {
                // Both bounds are exclusive, so an item exactly at start or end is dropped. This
                // also trims the run times that the widened scheduler end time let through.
                if (taskScheduleItems[i].StartTime > start && taskScheduleItems[i].StartTime < end)
                {
                    finalResults.Add(taskScheduleItems[i]);
                }
            }

            // Items from history and from the scheduler are interleaved here by StartTime only.
            // Equal times keep their insertion order.
            var chartResults = finalResults.OrderBy(O => O.StartTime).ToList();
            return chartResults;
        }

        /// <summary>
        /// Reads every task and trigger id pair from p_GetTaskSchedules. Unlike
        /// GetTaskSchedulesByRange, failures keep the caught exception as the inner exception.
        /// </summary>
        public ICollection<TaskSchedule> GetTasksSchedules()
        {
            ICollection<TaskSchedule> taskSchedules = new List<TaskSchedule>();
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                using (
                    var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetTaskSchedules")
                    )
                {
                    while (reader.Read())
                    {
                        taskSchedules.Add(new TaskSchedule
                        {
                            TaskId = reader.ReadColumn<int>("task_id"),
                            TriggerId = reader.ReadColumn<int>("trigger_id"),
                        });
                    }
                }
            }
            catch (Exception exception)
            {
                throw new DAOException(exception.Message, exception);
            }

            return taskSchedules;
        }

        /// <summary>
        /// Does nothing without an "execute" key. Only the exact string "true" starts the task, and
        /// any other value stops it. The repository is refreshed after the scheduler action, so it
        /// records the state the action produced.
        /// </summary>
        public void StartStopTask(int taskId, TaskAction taskAction)
        {
            if (taskAction.Action.ContainsKey("execute"))
            {
                var action = taskAction.Action["execute"] == "true" ? DoTaskAction.Start : DoTaskAction.Stop;
                var task = GetTaskByIdFull(taskId);
                DoAction(task, action);
                UpdateTaskInLocalRepository(task, action);
            }
        }

        /// <summary>
        /// Does nothing without an "enable" key. Only the exact string "true" enables, and any
        /// other value disables.
        /// </summary>
        public void EnableDisableTask(int taskId, TaskAction taskAction)
        {
            if (taskAction.Action.ContainsKey("enable"))
            {
                var action = taskAction.Action["enable"] == "true" ? DoTaskAction.Enable : DoTaskAction.Disable;
                var task = GetTaskByIdFull(taskId);
                DoAction(task, action);
                UpdateTaskInLocalRepository(task, action);
            }
        }

        /// <summary>
        /// The scheduler deletion runs first and then the repository row is removed by id. Failures
        /// inside the scheduler deletion step are only logged, so the row is still removed.
        /// </summary>
        public void DeleteTask(int taskId)
        {
            var task = GetTaskByIdFull(taskId);
            DoAction(task, DoTaskAction.Delete);
            DeleteTasksBy(taskId.ToString());
        }

        /// <summary>
        /// The task's instance name comes from p_GetTasksInstance, and that sets the scheduler
        /// login. Candidates are found by a name regex across all folders. Only a candidate whose
        /// Path equals the stored path is acted on.
        /// </summary>
        private void DoAction(WindowsTask task, DoTaskAction doTaskAction)
        {
            var instanceName = default(string);
            var dbParams = new List<SqlParameter>();

            // A size above zero selects the sized parameter overload, and zero selects the unsized
            // one.
            Action<string, SqlDbType, int, object> addParameter = (name, paramType, size, value) =>
                dbParams.Add(size > 0
                    ? SqlServerHelper.NewParameter(name, paramType, size, value)
                    : SqlServerHelper.NewParameter(name, paramType, value));

            using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
            {
                // The id is sent as NVarChar(256), not as an int.
                addParameter("@taskId", SqlDbType.NVarChar, 256, task.id);

                using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetTasksInstance", dbParams.ToArray()))
                {
                    while (reader.Read())
                    {
                        // If several rows come back, the last name wins. With no rows instanceName
                        // stays null and is still passed to SetLoginParameters.
                        instanceName = reader.ReadColumn<string>("name");
                    }
                }
            }

            SetLoginParameters(instanceName);
            
            var taskService = new TaskService(targetServer, userName, accountDomain, password);

            // The escaped name is not anchored, so it can also match longer names that contain it.
            // The Path comparison below keeps only the task itself.
            string pattern = Regex.Escape(task.name);

            switch (doTaskAction)
            {
                case DoTaskAction.Start:
                    Task[] foundTaskList = taskService.FindAllTasks(new Regex(SqlServerHelper.ReverseEscapeQuotes(pattern)), true);
                    foreach (var foundTask in foundTaskList)
                    {
                        if (foundTask.Path == task.path)
                        {
                            try
                            {
                                // A failing Run is logged and the loop continues. Stop, Enable and
                                // Disable failures propagate to the caller instead.
                                foundTask.Run();
                            }
                            catch (Exception ex)
                            {
                                ExceptionLogger.Log(Logger, "Error Executing the task." + ex.Message, ex);
                            }
                        }
                    }
                    break;

                case DoTaskAction.Stop:
                    foundTaskList = taskService.FindAllTasks(new Regex(SqlServerHelper.ReverseEscapeQuotes(pattern)), true);
                    foreach (var foundTask in foundTaskList)
                    {
                        if (foundTask.Path == task.path)
                        {
                            foundTask.Stop();
                        }
                    }
                    break;

                case DoTaskAction.Enable:
                    foundTaskList = taskService.FindAllTasks(new Regex(SqlServerHelper.ReverseEscapeQuotes(pattern)), true);
                    foreach (var foundTask in foundTaskList)
                    {
                        if (foundTask.Path == task.path)
                        {
                            foundTask.Enabled = true;
                        }
                    }
                    break;

                case DoTaskAction.Disable:
                    foundTaskList = taskService.FindAllTasks(new Regex(SqlServerHelper.ReverseEscapeQuotes(pattern)), true);
                    foreach (var foundTask in foundTaskList)
                    {
                        if (foundTask.Path == task.path)
                        {
                            foundTask.Enabled = false;
                        }
                    }
                    break;

                case DoTaskAction.Delete:
                    try
                    {
                        foundTaskList = taskService.FindAllTasks(new Regex(SqlServerHelper.ReverseEscapeQuotes(pattern)), true);
                        foreach (var foundTask in foundTaskList)
                        {
                            if (foundTask.Path == task.path)
                            {
                                // The task is deleted through its own folder, by its name.
                                var taskFolder = foundTask.Folder;
                                taskFolder.DeleteTask(foundTask.Name);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log(Logger, "Error deleting the task." + ex.Message, ex);
                    }
                    break;

                    default:
                    break;
            }
        }

        /// <summary>
        /// Reads the task's current Enabled flag and state back from the scheduler into the task
        /// object. Both are then written with p_UpdateTaskStatus. Candidates are matched by Name
        /// only, so with the same name in several folders the last match wins. Every failure here
        /// is logged rather than thrown. The login comes from the instanceName member, not from the
        /// value DoAction looked up.
        /// </summary>
        private void UpdateTaskInLocalRepository(WindowsTask task, DoTaskAction action)
        {
            try
            {
                SetLoginParameters(instanceName);

                var taskService = new TaskService(targetServer, userName, accountDomain, password);
                string pattern = Regex.Escape(task.name);
                // This search uses plain Regex.Escape without ReverseEscapeQuotes, unlike
                // DoAction.
                Task[] foundTaskList = taskService.FindAllTasks(new Regex(pattern), true);
                foreach (var foundTask in foundTaskList)
                {
                    if (foundTask.Name == task.name)
                    {
                        task.enabled = foundTask.Enabled;
                        // Uses the same state mapping as GetTaskSchedulesByRange, with Unknown as
                        // Faulted and unlisted states as RanToCompletion.
                        switch (foundTask.State)
                        {
                            case TaskState.Unknown:
                                task.status = TaskStatus.Faulted;
                                break;

                            case TaskState.Disabled:
                                task.status = TaskStatus.Disabled;
                                break;

                            case TaskState.Queued:
                                task.status = TaskStatus.Scheduled;
                                break;

                            case TaskState.Ready:
                                task.status = TaskStatus.Ready;
                                break;

                            case TaskState.Running:
                                task.status = TaskStatus.Running;
                                break;

                            default:
                                task.status = TaskStatus.RanToCompletion;
                                break;
                        }
                    }
                }

                var dbParams = new List<SqlParameter>();

                Action<string, SqlDbType, int, object> addParameter = (name, paramType, size, value) =>
                    dbParams.Add(size > 0
                        ? SqlServerHelper.NewParameter(name, paramType, size, value)
                        : SqlServerHelper.NewParameter(name, paramType, value));

                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    addParameter("@TaskId", SqlDbType.Int, 0, task.id);
                    // The TaskStatus enum is sent as its integer value.
                    addParameter("@Status", SqlDbType.Int, 0, task.status);
                    addParameter("@Enabled", SqlDbType.Bit, 0, task.enabled);

                    SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_UpdateTaskStatus", dbParams.ToArray());
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(Logger, "Error updating task status in local repository." + ex.Message, ex);
            }
        }

        /// <summary>
        /// Removes repository rows through p_DeleteTask. The list is sent as ids or as names
        /// depending on removeById. Only affected_rows from the first row is returned. No rows or
        /// an error, which is only logged, gives 0.
        /// </summary>
        private int DeleteTasksBy(string tasks, bool removeById = true)
        {
            var deletedOrInvisibleTasks = 0;
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameterName = removeById ? "@List_IDs" : "@List_Names";
                    var parms = new List<SqlParameter>();
                    parms.Add(SqlServerHelper.NewParameter(parameterName, SqlDbType.NVarChar,
                        tasks));
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection,
                        "p_DeleteTask", parms.ToArray()
                        ))
                    {
                        while (reader.Read())
                        {
                            deletedOrInvisibleTasks = reader.ReadColumn<int>("affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(Logger, "Exception deleting tasks from the local repository.", ex);
            }
            return deletedOrInvisibleTasks;
        }

        /// <summary>
        /// Every scheduler action runs before any repository update. An exception in DoAction stops
        /// the batch before the repository is touched.
        /// </summary>
        public void BulkStart(IList<WindowsTask> taskList)
        {
            DoAction(taskList, DoTaskAction.Start);
            UpdateTaskInLocalRepository(taskList, DoTaskAction.Start);
        }

        public void BulkStop(IList<WindowsTask> taskList)
        {
            DoAction(taskList, DoTaskAction.Stop);
            UpdateTaskInLocalRepository(taskList, DoTaskAction.Stop);
        }

        public void BulkEnable(IList<WindowsTask> taskList)
        {
            DoAction(taskList, DoTaskAction.Enable);
            UpdateTaskInLocalRepository(taskList, DoTaskAction.Enable);
        }

        public void BulkDisable(IList<WindowsTask> taskList)
        {
            DoAction(taskList, DoTaskAction.Disable);
            UpdateTaskInLocalRepository(taskList, DoTaskAction.Disable);
        }

        public void BulkDelete(IList<WindowsTask> taskList)
        {
            DoAction(taskList, DoTaskAction.Delete);

            // Joins the ids with commas. Ids 4, 7 and 9 give "4,7,9", and an empty list gives an
            // empty string.
            var taskIdStr = new StringBuilder();
            foreach (var task in taskList)
            {
                taskIdStr.AppendFormat("{0}{1}", taskIdStr.Length > 0 ? "," : string.Empty, task.id);
            }
            DeleteTasksBy(taskIdStr.ToString());
        }

        public IList<WindowsTask> BulkRefresh(IList<int> taskIdList)
        {
            return GetTasksByIdFull(taskIdList);
        }

        /// <summary>
        /// Processes tasks in list order. An exception from one task stops the tasks after it.
        /// </summary>
        private void DoAction(IList<WindowsTask> taskList, DoTaskAction doTaskAction)
        {
            foreach (var task in taskList)
            {
                DoAction(task, doTaskAction);
            }
        }

        private void UpdateTaskInLocalRepository(IList<WindowsTask> taskList, DoTaskAction dotaskAction)
        {
            foreach (var task in taskList)
            {
                // Logs each task id with its action before its repository refresh.
                Logger.DebugFormat("Try to update tasks in local repository. Action {0} for task {1}", dotaskAction, task.id);
                UpdateTaskInLocalRepository(task, dotaskAction);
            }
        }

        /// <summary>
        /// Maps every row from p_GetTaskHistoryById into a record through DaoUtils. An id with no
        /// history gives an empty list, and failures are wrapped in DAOException.
        /// </summary>
        public IList<TaskHistoryRecord> GetTaskHistoryById(int taskHistoryId)
        {
            var resultSet = new List<TaskHistoryRecord>();
            try
            {
                var param = new[]
                { SqlServerHelper.NewParameter("@Task_History_Id", SqlDbType.Int, taskHistoryId) };

                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetTaskHistoryById", param))
                    {
                        while (reader.Read())
                        {
                            resultSet.Add(DaoUtils.Instance.GetTaskHistoryFromDataReader(reader));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                throw new DAOException(exception.Message, exception);
            }
            return resultSet;
        }
    }
}
