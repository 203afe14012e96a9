/*
 * Loads scheduled-task data from a SQL Server repository through stored procedures and, for
 * schedules, merges it with run times read live from each instance's Windows Task Scheduler. Every
 * query method opens its own connection from the stored SqlServerConnectionInfo, reads rows
 * through SqlServerHelper, and rethrows any failure as a DAOException. Row mapping is done by
 * reader helpers that live elsewhere in this partial class. The schedule method first builds a
 * list of instance names, queries history per instance, then fills the login fields for that
 * instance before connecting to its Task Scheduler. Paging for schedules happens in memory once
 * all instances are read.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Extensions;
using Microsoft.Win32.TaskScheduler;
using TaskStatus = Melretro.SQLEnterpriseJobManager.Core.Domain.TaskStatus;
using Task = Microsoft.Win32.TaskScheduler.Task;

#endregion

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class TaskDAO : ITaskDAO
    {
        /// <summary>
        /// Parameter names for stored procedure calls; they carry the '@' prefix that SqlParameter
        /// names use.
        /// </summary>
        private const string NEW_NAME = "@new_name";
        private const string JOB_NAME = "@job_name";
        private const string JOB_ID = "@job_id";
        private const string SCHEDULE_ID = "@schedule_id";
        private const string NAME = "@name";
        private readonly int extendedTimeOut = 60;

        /// <summary>
        /// Format template whose {0} slot takes an instance id; it selects the last collection time
        /// of that instance row.
        /// </summary>
        private const string SQL_CHECK_TASK_LAST_COLLECTION =
            "select i.[last_collected_time] from [dbo].[instance] i where i.instance_id = {0}";

        /// <summary>
        /// Set only by the constructor; the parameterless constructor leaves it null, and that null
        /// is what every OpenConnection call then receives.
        /// </summary>
        private readonly SqlServerConnectionInfo sqlServerConnectionInfo;

        /// <summary>
        /// Login and target fields for the remote Task Scheduler. GetTaskScheduleForTimeFrame calls
        /// SetLoginParameters for each instance and then reads targetServer, userName,
        /// accountDomain, password and timeDiffereneceOffset, so their values change from one
        /// instance to the next.
        /// </summary>
        private readonly List<TaskHistory> taskHistories = new List<TaskHistory>();
        private string accountDomain;
        private int authType;
        private string instanceName;
        private bool monitorTaskStatus;
        private string password;
        private string targetServer;
        private int timeDiffereneceOffset;
        private string userName;

        public TaskDAO(SqlServerConnectionInfo sqlServerConnectionInfo)
        {
            this.sqlServerConnectionInfo = sqlServerConnectionInfo;
        }

        public TaskDAO()
        {
        }

        public WindowsTask GetTaskByIdFull(int taskId)
        {
            // Stays null when the procedure returns no rows; with several rows, the last one read
            // wins.
            WindowsTask task = null;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameter = SqlServerHelper.NewParameter("@task_id", SqlDbType.Int, taskId);

                    using (var reader =
                        SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetTaskByIdFull", parameter))
                    {
                        while (reader.Read())
                        {
                            task = GetTaskFullFromDataReader(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Only the inner exception is passed on as the cause, next to the outer message.
                throw new DAOException(exception.Message, exception.InnerException);
            }
            return task;
        }


        /// <summary>
        /// Returns a task from one of two sources. If the stored XML already matches WindowsTask it
        /// is deserialized directly; otherwise it is written to a temp file and parsed there. Any
        /// failure, including a null xmlResult when the procedure returns no rows, ends up as a
        /// DAOException.
        /// </summary>
        public WindowsTask GetTaskFull(WindowsTask task, string taskName, string serverName)
        {
            WindowsTask taskGeneral = new WindowsTask();
            WindowsTask outPutTask = null;
            try
            {
                SqlXml xmlResult = null;
                // This local hides the instanceName field, so the field is not touched here.
                string instanceName = null;
                var xmlDoc = new XmlDocument();
                var dbParams = new List<SqlParameter>();
                // Adds a parameter with an explicit size only when size is above zero, so @taskId
                // (size 0) uses the overload without a size.
                Action<string, SqlDbType, int, object> addParameter = (name, paramType, size, value) => dbParams.Add(size > 0
                    ? SqlServerHelper.NewParameter(name, paramType, size, value)
                    : SqlServerHelper.NewParameter(name, paramType, value)
                );
                bool isTaskEnabled = false;
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    addParameter("@taskName", SqlDbType.NVarChar, 256, taskName);
                    addParameter("@serverName", SqlDbType.NVarChar, 256, serverName);
                    addParameter("@taskId", SqlDbType.Int, 0, task.id);

                    using (var reader =
                        SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetTaskXML", dbParams.ToArray()))
                    {
                        // Only the last row counts: each row overwrites the XML, instance name and
                        // enabled flag.
                        while (reader.Read())
                        {
                            xmlResult = reader.GetSqlXml(0);
                            instanceName = reader.ReadColumn<string>("name");
                            isTaskEnabled = reader.ReadColumn<bool>("enabled");
                        }
                    }
                }

                // Fast path: the XML is already a serialized WindowsTask. Name and path are passed
                // through ReverseEscapeQuotes, and instance name and enabled come from the row
                // rather than the XML.
                if (xmlResult.Value.IsValidStructure<WindowsTask>())
                {
                    outPutTask = xmlResult.Value.XmlStringToObject<WindowsTask>();
                    outPutTask.instanceName = instanceName;
                    outPutTask.name = outPutTask.name.ReverseEscapeQuotes();
                    outPutTask.path = outPutTask.path.ReverseEscapeQuotes();
                    outPutTask.enabled = isTaskEnabled;
                    return outPutTask;
                }

                xmlDoc.LoadXml(xmlResult.Value);

                // The random suffix gives the temp file a name per call, e.g. "tempTask.xml"
                // followed by the number drawn.
                var random = new Random();
                var tempTaskPath = "tempTask.xml" + random.Next();
                var fullPath = Path.Combine(Path.GetTempPath(), tempTaskPath);
                xmlDoc.Save(fullPath);
                taskGeneral = GetCompleteTaskProperties(fullPath, serverName, instanceName);

                // On the file path, name, status and path come from the arguments, not the file;
                // path is the root folder plus task.name, e.g. "\\Backup".
                taskGeneral.name = taskName;
                taskGeneral.status = task.status;
                taskGeneral.path = "\\" + task.name;
                return taskGeneral;
            }
            catch (Exception exception)
            {
                throw new DAOException(exception.Message, exception.InnerException);
            }
        }

        private IList<WindowsTask> GetTasksByIdFull(IList<int> taskIds)
        {
            // The ids are sent as one NVarChar value joined with commas, so the procedure receives
            // a single list parameter instead of one parameter per id.
            var output = new List<WindowsTask>(5);
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameter = SqlServerHelper.NewParameter("@List_IDs", SqlDbType.NVarChar,
                        taskIds.ToDelimitedString(","));

                    using (var reader =
                        SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetTasksByIdFull", parameter))
                    {
                        while (reader.Read())
                        {
                            output.Add(GetTaskFullFromDataReader(reader));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                throw new DAOException(exception.Message, exception.InnerException);
            }
            return output;
        }

        public PaginationWrapper<WindowsTask> GetPagedTasks(int offset, int limit, Sorter sorter)
        {
            return GetPagedTasks(offset, limit, sorter, null);
        }

        /// <summary>
        /// Returns one page of tasks plus counters. The first result set holds the task rows. A
        /// second result set, if present, supplies failed, running and scheduled counts and the
        /// total.
        /// </summary>
        public PaginationWrapper<WindowsTask> GetPagedTasks(int offset, int limit, Sorter sorter,
            IList<FilterProperty> filterBy)
        {
            var output = new PaginationWrapper<WindowsTask>(new List<WindowsTask>(5));

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var listParameters = new List<SqlParameter>(3);
                    DaoUtils.Instance.AddPaginationParameters(listParameters, offset, limit);
                    DaoUtils.Instance.AddSortingParameters(listParameters, sorter);

                    if (filterBy != null)
                    {
                        foreach (var property in filterBy)
                        {
                            {
                                var attributeName = string.Empty;
                                // Maps a filter name to its procedure parameter, ignoring case. An
                                // unknown name leaves attributeName empty, and it is still passed
                                // to AddFilteringParameters.
                                switch (property.Property.ToLower())
                                {
                                    case "taskstatus":
                                        attributeName = "@Filter_Status";
                                        break;

                                    case "taskname":
                                        attributeName = "@Filter_Task";
                                        break;

                                    case "enabled":
                                        attributeName = "@Filter_Enabled";
                                        break;

                                    case "servername":
                                        attributeName = "@Filter_Server";
                                        break;

                                    case "tasklastrunoutcome":
                                        attributeName = "@Filter_LastRunOutcome";
                                        break;
                                }
                                // Commas in each value's key and display text become '♫' before
                                // AddFilteringParameters sees them. This edits the caller's
                                // FilterTuple objects in place; running it again changes nothing
                                // because no commas remain.
                                foreach (var filterTuple in property.Values)
                                {
                                    filterTuple.Display = filterTuple.Display.Replace(',', '♫');
                                    filterTuple.Key = filterTuple.Key.Replace(',', '♫');
                                }
                                DaoUtils.Instance.AddFilteringParameters(listParameters, attributeName, property.Values);
                            }
                        }
                    }
                    using (var reader =
                        SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetTasks",
                            listParameters.ToArray()))
                    {
                        // Metadata is assigned before reading, so it is an empty map rather than
                        // null when there is no second result set; TotalCount then keeps its
                        // default.
                        output.Metadata = new StringHashMap<string>();
                        while (reader.Read())
                        {
                            output.Page.Add(GetTaskFullFromDataReader(reader));
                        }

                        if (reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                output.Metadata.Add("Task.Failed",
                                    reader.ReadColumn<int>("failed").ToString(CultureInfo.InvariantCulture));
                                output.Metadata.Add("Task.Running",
                                    reader.ReadColumn<int>("running").ToString(CultureInfo.InvariantCulture));
                                output.Metadata.Add("Task.Scheduled",
                                    reader.ReadColumn<int>("scheduled").ToString(CultureInfo.InvariantCulture));
                                // If the counts set has several rows, TotalCount ends up with the
                                // last row's total.
                                output.TotalCount = reader.ReadColumn<int>("total");
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                throw new DAOException(exception.Message, exception);
            }

            return output;
        }

        /// <summary>
        /// Builds a schedule from two sources for each chosen instance: past runs from
        /// p_GetPastTaskSchedules and upcoming run times computed by that instance's Task
        /// Scheduler. The combined list is then cut to the requested page.
        /// </summary>
        public PaginationWrapper<TaskScheduleItem> GetTaskScheduleForTimeFrame(DateTime startDateTime,
            DateTime endDateTime, int? offset, int? limit, Sorter sorter, IList<FilterProperty> filterBy)
        {

            var output = new PaginationWrapper<TaskScheduleItem>(new List<TaskScheduleItem>());
            startDateTime.ToLocalTime();
            endDateTime.ToLocalTime();

            var taskStatus = TaskStatus.Ready;
            string taskName = null;
            string serverName = null;
            string timeZoneStandartname = TimeZone.CurrentTimeZone.StandardName;
            int scheduleItemCount = 0;
            var ListInstanceDisplay = new List<string>();
            string filterName = null;
            bool blockHistorical = false;

            try
            {
                // The "Instance" check is case sensitive, unlike the lowered names in the other
                // filters. Instance filter values become the instance list. Any value under
                // another property sets blockHistorical, which appends every instance that
                // p_GetInstanceAvailability returns.
                if (filterBy != null)
                {
                    foreach (var property in filterBy)
                    {
                        if (property.Property == "Instance")
                        {
                            foreach (var filterTuple in property.Values)
                            {
                                filterTuple.Display = filterTuple.Display.Replace(',', '♫');
                                filterTuple.Key = filterTuple.Key.Replace(',', '♫');
                                filterName = filterTuple.Display;
                                ListInstanceDisplay.Add(filterName);
                            }
                        }
                        else
                        {
                            foreach (var filterTuple in property.Values)
                            {
                                filterTuple.Display = filterTuple.Display.Replace(',', '♫');
                                filterTuple.Key = filterTuple.Key.Replace(',', '♫');
                                filterName = filterTuple.Display;
                                blockHistorical = true;
                            }
                        }
                    }
                }
                else
                {
                    // With no filters at all, every instance from p_GetInstanceAvailability is
                    // used.
                    blockHistorical = true;
                }

                if (blockHistorical)
                {
                    using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                            "p_GetInstanceAvailability"))
                        {
                            while (reader.Read())
                            {
                                ListInstanceDisplay.Add(reader.ReadColumn<string>("name"));
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                throw new DAOException(exception.Message, exception.InnerException);
            }

            if (ListInstanceDisplay.Count > 0)
            {
                // Keeps one name per host: the part before a backslash is the key, and only names
                // passing CheckMonitoredTaskStatus are kept. E.g. "SRV1\\A", "SRV1\\B", "SRV2" all
                // passing yields "SRV1\\A" and "SRV2"; a host's first failing name does not block
                // a later passing one.
                var uniqueByInstanceName = new HashSet<string>();
                var instanceNameList = new List<string>();
                foreach (var name in ListInstanceDisplay)
                {
                    var mainInstanceName = name != null && name.Contains('\\') ? name.Split('\\')[0] : name;
                    if (CheckMonitoredTaskStatus(name) && uniqueByInstanceName.Add(mainInstanceName))
                    {
                        instanceNameList.Add(name);
                    }
                }
                foreach (string instanceName in instanceNameList)
                {
                    if (CheckMonitoredTaskStatus(instanceName))
                    {
                        try
                        {
                            // When the start is after the end, the instance adds nothing and no
                            // Task Scheduler connection is made.
                            if (startDateTime <= endDateTime)
                            {
                                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                                {
                                    var parameters =
                                        new[]
                                        {
                                            SqlServerHelper.NewParameter("@Start_Time", SqlDbType.DateTime, startDateTime),
                                            SqlServerHelper.NewParameter("@Instance_Name", SqlDbType.NVarChar,
                                                instanceName),
                                            SqlServerHelper.NewParameter("@End_Time", SqlDbType.DateTime, endDateTime)
                                        };
                                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                                        "p_GetPastTaskSchedules", parameters))
                                    {
                                        while (reader.Read())
                                        {
                                            var levelStatus = reader.ReadColumn<string>("task_level");
                                            // History levels map to statuses: Information and
                                            // Warning both count as RanToCompletion, Error as
                                            // Faulted, and anything else, null included, as Ready.
                                            switch (levelStatus)
                                            {
                                                case "Information":
                                                    taskStatus = TaskStatus.RanToCompletion;
                                                    break;

                                                case "Error":
                                                    taskStatus = TaskStatus.Faulted;
                                                    break;

                                                case "Warning":
                                                    taskStatus = TaskStatus.RanToCompletion;
                                                    break;

                                                default:
                                                    taskStatus = TaskStatus.Ready;
                                                    break;
                                            }
                                            output.Page.Add(new TaskScheduleItem
                                            {
                                                ServerName = reader.ReadColumn<string>("server_name"),
                                                StartTime = reader.ReadColumn<DateTime>("date_time"),
                                                Status = taskStatus,
                                                ModifiedTime = new DateTime?(new DateTime()),
                                                TimeZoneKey = timeZoneStandartname,
                                                OldStarTime = new DateTime?(new DateTime()),
                                                TaskName = reader.ReadColumn<string>("task_name")
                                            });
                                        }
                                    }
                                }
                                // SetLoginParameters fills the login fields for this instance
                                // before TaskService uses them.
                                SetLoginParameters(instanceName);
                                var tService = new TaskService(targetServer, userName, accountDomain, password, false);
                                IEnumerable<Task> tasks = tService.AllTasks;
                                // One scratch item is reused for every task; only its Status is
                                // read, copied into descriptionStatus before the run times are
                                // listed.
                                var taskScheduleItem = new TaskScheduleItem();
                                foreach (var task in tasks)
                                {
                                    // Maps Task Scheduler states to domain statuses: Unknown
                                    // becomes Faulted, Queued becomes Scheduled, and any state not
                                    // listed becomes RanToCompletion.
                                    switch (task.State)
                                    {
                                        case Microsoft.Win32.TaskScheduler.TaskState.Unknown:
                                            taskScheduleItem.Status = TaskStatus.Faulted;
                                            break;
                                        case Microsoft.Win32.TaskScheduler.TaskState.Disabled:
                                            taskScheduleItem.Status = TaskStatus.Disabled;
                                            break;
                                        case Microsoft.Win32.TaskScheduler.TaskState.Queued:
                                            taskScheduleItem.Status = TaskStatus.Scheduled;
                                            break;
                                        case Microsoft.Win32.TaskScheduler.TaskState.Ready:
                                            taskScheduleItem.Status = TaskStatus.Ready;
                                            break;
                                        case Microsoft.Win32.TaskScheduler.TaskState.Running:
                                            taskScheduleItem.Status = TaskStatus.Running;
                                            break;

                                        default:
                                            taskScheduleItem.Status = TaskStatus.RanToCompletion;
                                            break;
                                    }
                                    taskName = task.Name;
                                    var descriptionStatus = taskScheduleItem.Status;
                                    // ServerName is the host part of the instance, e.g. "SRV1" for
                                    // "SRV1\\A", or the whole name when there is no backslash.
                                    serverName = instanceName != null && instanceName.Contains('\\')
                                        ? instanceName.Split('\\')[0]
                                        : instanceName;
                                    // The window is shifted back by the offset for the query and
                                    // each run time is shifted forward again. E.g. offset 60 with
                                    // window 10:00–12:00 queries 09:00–11:00, and a run found at
                                    // 09:30 is reported as 10:30.
                                    var startTimeAdjusted = startDateTime.AddMinutes(-timeDiffereneceOffset);
                                    startTimeAdjusted = DateTime.SpecifyKind(startTimeAdjusted, DateTimeKind.Local);
                                    var endTimeAdjusted = endDateTime.AddMinutes(-timeDiffereneceOffset);
                                    endTimeAdjusted = DateTime.SpecifyKind(endTimeAdjusted, DateTimeKind.Local);

                                    // The start is moved one millisecond earlier, so a run equal
                                    // to the adjusted start lies strictly inside the range passed.
                                    foreach (var dateTime in task.GetRunTimes(startTimeAdjusted.AddMilliseconds(-1),
                                        endTimeAdjusted))
                                    {
                                        var scheduleitem = new TaskScheduleItem
                                        {
                                            StartTime = new DateTime?(dateTime.AddMinutes(timeDiffereneceOffset)),
                                            TaskName = taskName,
                                            ModifiedTime = new DateTime?(new DateTime()),
                                            TimeZoneKey = timeZoneStandartname,
                                            OldStarTime = new DateTime?(new DateTime()),
                                            ServerName = serverName,
                                            Status = descriptionStatus
                                        };
                                        output.Page.Add(scheduleitem);
                                    }
                                }
                                // Running total over all instances so far; it stays 0 when no
                                // instance passes the checks, which gives an empty page.
                                scheduleItemCount = output.Page.Count;
                            }
                        }
                        catch (Exception dex)
                        {
                            // A failure on any one instance aborts the whole call; items already
                            // gathered are not returned.
                            throw new DAOException(dex.Message, dex.InnerException);
                        }
                    }
                }
            }

            var result = new PaginationWrapper<TaskScheduleItem>(new List<TaskScheduleItem>());
            var counter = 0;
            // Paging happens in memory after every instance has been queried: items from offset up
            // to offset + limit are copied. A null offset starts at 0; a null limit takes every
            // item from the offset.
            for (var i = offset ?? 0; i < scheduleItemCount; i++)
            {
                counter++;
                // Example: offset 10, limit 5 and 23 items copy indexes 10–14; counter reaches 6
                // at index 15 and the loop stops, while TotalCount stays 23. An offset at or past
                // the count gives an empty page.
                if (limit.HasValue && !(counter <= limit))
                {
                    break;
                }

                result.Page.Add(output.Page[i]);
            }

            result.TotalCount = scheduleItemCount;
            return result;
        }

        /// <summary>
        /// Adds the parameters for one schedule filter. For schedulestatus it also adds two bit
        /// flags, set when the Running or Ready status code appears among the filter keys. Unknown
        /// property names leave the key parameter empty.
        /// </summary>
        private void AddFilteringParametersForSchedule(FilterProperty filterProperty,
            IList<SqlParameter> sqlParameters)
        {
            if (sqlParameters == null)
            {
                sqlParameters = new List<SqlParameter>();
            }
            var keyParameter = string.Empty;
            switch (filterProperty.Property.ToLower())
            {
                case "schedulestatus":
                    keyParameter = "@Filter_Run_Outcome";
                    if (filterProperty.Values != null && filterProperty.Values.Count > 0)
                    {
                        // Keys are compared to the statuses' integer values written as
                        // invariant-culture strings. E.g. keys {Ready's code, another code} give
                        // @Filter_Running = false and @Filter_Scheduled = true.
                        var keyToRemove = Convert.ToInt32(TaskStatus.Running);
                        var running = keyToRemove.ToString(CultureInfo.InvariantCulture);
                        var ready = Convert.ToInt32(TaskStatus.Ready).ToString(CultureInfo.InvariantCulture);
                        var contains = false;
                        var containsready = false;
                        foreach (var filter in filterProperty.Values)
                        {
                            if (running.Equals(filter.Key))
                                contains = true;
                            else if (ready.Equals(filter.Key))
                                containsready = true;
                        }
                        // The flags are added only when values exist, and the full value list
                        // still goes to @Filter_Run_Outcome below.
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Filter_Running", SqlDbType.Bit, contains));
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Filter_Scheduled", SqlDbType.Bit, containsready));
                    }
                    break;

                case "instance":
                    keyParameter = "@Filter_Instance";
                    break;

                case "name":
                    keyParameter = "@Filter_Name";
                    break;

                case "runduration":
                    keyParameter = "@Filter_Duration";
                    break;
            }
            DaoUtils.Instance.AddFilteringParameters(sqlParameters, keyParameter, filterProperty.Values);
        }

        private TaskScheduleItem GetTaskScheduleItemFromDataReader(SqlDataReader sqlReader)
        {
            var TimeZoneStandartname = TimeZone.CurrentTimeZone.StandardName;
            // ModifiedTime and OldStarTime hold default(DateTime), not null. TimeZoneKey is the
            // standard name of the machine's local time zone, not the server's.
            var taskScheduleItem = new TaskScheduleItem
            {
                ServerName = sqlReader.ReadColumn<string>("server_name"),
                TaskName = sqlReader.ReadColumn<string>("task_name"),
                StartTime = sqlReader.ReadColumn<DateTime>("start_date_time"),

                Status = sqlReader.ReadColumn<TaskStatus>("status"),
                ModifiedTime = new DateTime?(new DateTime()),
                TimeZoneKey = TimeZoneStandartname,
                OldStarTime = new DateTime?(new DateTime())
            };

            return taskScheduleItem;
        }

        private TaskScheduleItem GetTaskScheduleItemFromDataReaderforEllipsis(SqlDataReader sqlReader)
        {
            // Same mapping as GetTaskScheduleItemFromDataReader; only StartTime is replaced, with
            // GetTimeinUTC applied to the value read from the row.
            var ell = GetTaskScheduleItemFromDataReader(sqlReader);
            ell.StartTime = GetTimeinUTC(ell.StartTime);
            return ell;
        }
    }
}
