/*
 * Reads Windows task records, task histories and per-field filter values from SQL Server stored
 * procedures, and builds a schedule summary from the local Task Scheduler. Every database method
 * opens its own connection from sqlServerConnectionInfo, runs one procedure, maps rows through
 * ReadColumn, and rethrows any failure as DAOException. The two private row mappers turn reader
 * rows into WindowsTask objects, and GetHistoryTaskPage uses the history mapper.
 * GetTaskScheduleSummary first settles which instances to process from the filters and
 * p_GetInstanceAvailability, then expands each task's run times into items converted by
 * GetTimeinUTC, and finally counts them by status.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Microsoft.Win32.TaskScheduler;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class TaskDAO : ITaskDAO
    {
        #region Private Methods

        /// <summary>
        /// Maps the current row of a task query to a WindowsTask, including the scheduled, enabled
        /// and path columns that the history mapper does not read. The caller must already have
        /// advanced the reader with Read.
        /// </summary>
        private WindowsTask GetTaskFullFromDataReader(SqlDataReader sqlReader)
        {
            double ts = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes;
            WindowsTask task = new WindowsTask
                                   {
                                       id = sqlReader.ReadColumn<int>("task_id"),
                                       name = sqlReader.ReadColumn<string>("task_name"),
                                       status = sqlReader.ReadColumn<TaskStatus>("status"),
                                       scheduled = sqlReader.ReadColumn<bool>("scheduled"),
                                       enabled = sqlReader.ReadColumn<bool>("enabled"),
                                       serverName = sqlReader.ReadColumn<string>("server_name"),
                                       nextRun = sqlReader.ReadColumn<DateTime>("next_run"),
                                       lastRun = sqlReader.ReadColumn<DateTime>("last_run"),
                                       path = sqlReader.ReadColumn<string>("task_path"),
                                       lastRunOutcome = sqlReader.ReadColumn<string>("last_run_outcome")
                                   };
			// The task name is stored with quotes escaped, so it is turned back into its display
			// form before the task is returned.
			task.name= SqlServerHelper.ReverseEscapeQuotes(task.name);
			return task;
        }

        #endregion

        /// <summary>
        /// Shifts a local time to UTC by subtracting the local offset in effect right now, not the
        /// offset at the value's own date. For example, with an offset of +120 minutes the bias is
        /// -120, so 14:00 becomes 12:00.
        /// </summary>
        public DateTime GetTimeinUTC(DateTime? existingValue)
        {
            double timebiasInMinutes = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes * -1;
            // existingValue must not be null, because reading .Value on an empty nullable throws
            // InvalidOperationException.
            DateTime val = existingValue.Value;
            // DateTime.MinValue is returned unchanged. It marks "no time", and with a positive
            // offset, subtracting minutes from it would throw ArgumentOutOfRangeException.
            if (!(val.Equals(DateTime.MinValue)))
                val = val.AddMinutes(timebiasInMinutes);
            return val;
        }

        /// <summary>
        /// Maps one row of p_GetTasksHistories. Unlike GetTaskFullFromDataReader, it reads
        /// task_level, does not set scheduled, enabled or path, and leaves the name escaped as
        /// stored.
        /// </summary>
        private WindowsTask GetTaskHistoryFullFromDataReader(SqlDataReader sqlReader)
        {
            double ts = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes;
            WindowsTask task = new WindowsTask
            {
                id = sqlReader.ReadColumn<int>("task_id"),
                name = sqlReader.ReadColumn<string>("task_name"),
                status = sqlReader.ReadColumn<TaskStatus>("status"),
                serverName = sqlReader.ReadColumn<string>("server_name"),
                nextRun = sqlReader.ReadColumn<DateTime>("next_run"),
                lastRun = sqlReader.ReadColumn<DateTime>("last_run"),
                lastRunOutcome = sqlReader.ReadColumn<string>("last_run_outcome"),
                level = sqlReader.ReadColumn<string>("task_level")
            };
            return task;
        }

        #region Read Methods

        #region Task and History Task reports

        /// <summary>
        /// Returns the distinct id/value pairs that p_GetTaskProperty yields for the field named in
        /// property. An empty result gives an empty list, not null.
        /// </summary>
        public IList<FilterTuple> GetPropertySummary(string property)
        {
            List<FilterTuple> propertyList = new List<FilterTuple>(5);
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] parameters =
                    {
                        SqlServerHelper.NewParameter("@Field_Name", System.Data.SqlDbType.NVarChar, 128, property)
                    };
                    using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(
                            connection, "p_GetTaskProperty", parameters))
                    {
                        while (sqlReader.Read())
                        {
                            propertyList.Add(new FilterTuple(
                                                sqlReader.ReadColumn<string>("id"),
                                                sqlReader.ReadColumn<string>("value")));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return propertyList;
        }

        /// <summary>
        /// Reads the single summary row of p_GetTaskSummary. If the procedure returns no row, the
        /// zeros set below are returned, and if it returns several rows, the last one wins.
        /// </summary>
        public TaskSummary GetTaskSummary()
        {
            TaskSummary summaryCount =
                new TaskSummary
                {
                    Failed = 0,
                    Running = 0,
                    Scheduled = 0,
                    Total = 0
                };
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(
                        connection, "p_GetTaskSummary"))
                {
                    while (sqlReader.Read())
                    {
                        summaryCount.Failed = sqlReader.ReadColumn<int>("failed");
                        summaryCount.Running = sqlReader.ReadColumn<int>("running");
                        summaryCount.Scheduled = sqlReader.ReadColumn<int>("scheduled");
                        summaryCount.Total = sqlReader.ReadColumn<int>("total");
                        summaryCount.DisabledTask = sqlReader.ReadColumn<int>("disabled_task");

                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }

            return summaryCount;
        }

        /// <summary>
        /// Same as the filtered overload with no filters, so every row the procedure returns for
        /// the sort order is paged.
        /// </summary>
        public PaginationWrapper<WindowsTask> GetHistoryTaskPage(int offset, int limit, Sorter sorter)
        {
            return GetHistoryTaskPage(offset, limit, sorter, null);
        }

        /// <summary>
        /// Fetches history rows through p_GetTasksHistories using server-side pagination, sorting
        /// and filter parameters, and then slices the rows read again in memory starting at offset.
        /// For example, if 25 rows come back with offset 10 and limit 5, rows 10 to 14 are returned
        /// with TotalCount 25.
        /// </summary>
        public PaginationWrapper<WindowsTask> GetHistoryTaskPage(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
        {
            // paginationWrapperMain collects every row the reader yields, and
            // paginationWrapperReturn holds only the slice handed back.
            PaginationWrapper<WindowsTask> paginationWrapperMain = new PaginationWrapper<WindowsTask>(
                new List<WindowsTask>(), 0);
            PaginationWrapper<WindowsTask> paginationWrapperReturn = new PaginationWrapper<WindowsTask>(
                new List<WindowsTask>(), 0);

            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    List<SqlParameter> parameters = new List<SqlParameter>(3);

                    DaoUtils.Instance.AddPaginationParameters(parameters, offset, limit);
                    DaoUtils.Instance.AddSortingParameters(parameters, sorter);

                    // Property names are matched case-insensitively. Any other name leaves filter
                    // as String.Empty, and its values are still passed to AddFilteringParameters.
                    if (filterBy != null)
                    {
                        foreach (FilterProperty property in filterBy)
                        {
                            string filter = String.Empty;
                            switch (property.Property.ToLower())
                            {
                                case "taskstatus":
                                    filter = "@Filter_TaskStatus";
                                    break;
                                case "servername":
                                    filter = "@Filter_ServerName";
                                    break;
                                case "taskname":
                                    filter = "@Filter_TaskName";
                                    break;
                            }
                            // Commas in both Display and Key become '♫' before the values are
                            // added as parameters. This edits the caller's FilterTuple objects in
                            // place, so they keep the replaced text after the call.
                            foreach (FilterTuple val in property.Values)
                            {
                                val.Display = val.Display.Replace(',', '♫');
                                val.Key = val.Key.Replace(',', '♫');
                            }
                            DaoUtils.Instance.AddFilteringParameters(parameters, filter, property.Values);
                        }
                    }
                    // Uses extendedTimeOut instead of the default timeout that the other
                    // procedures in this class use.
                    using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(
                            connection, "p_GetTasksHistories", extendedTimeOut,
                            parameters.ToArray()))
                    {
                        paginationWrapperMain.Metadata = new StringHashMap<string>();

                        while (sqlReader.Read())
                        {
                            paginationWrapperMain.Page.Add(GetTaskHistoryFullFromDataReader(sqlReader));
                        }

                        // The second result set carries total_count. If it holds several rows, the
                        // last one is kept, and TotalCount is later replaced by the number of rows
                        // read.
                        if (sqlReader.NextResult())
                        {
                            while (sqlReader.Read())
                            {
                                paginationWrapperMain.TotalCount = sqlReader.ReadColumn<int>("total_count");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            int totalPageCount = paginationWrapperMain.Page.Count;
            int count = 0;

            // count is incremented before the check, so at most limit rows are copied. A limit of
            // 0, or an offset at or past the row count, yields an empty page.
            for (int i = offset; i < totalPageCount; i++)
            {
                count++;
                if (count > limit)
                    break;

                paginationWrapperReturn.Page.Add(paginationWrapperMain.Page[i]);
            }
            // The reported total is the number of rows read from the first result set, not the
            // size of the slice.
            paginationWrapperReturn.TotalCount = totalPageCount;

            return paginationWrapperReturn;
        }

        /// <summary>
        /// Same as GetPropertySummary but reads from p_GetTaskHistoryProperty, so the filter values
        /// come from history data.
        /// </summary>
        public IList<FilterTuple> GetHistoryPropertySummary(string stringProperty)
        {
            List<FilterTuple> propertyList = new List<FilterTuple>(3);
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] parameters =
                    {
                        SqlServerHelper.NewParameter("@Field_Name", System.Data.SqlDbType.NVarChar, 128, stringProperty)
                    };
                    using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(
                            connection, "p_GetTaskHistoryProperty", parameters))
                    {
                        while (sqlReader.Read())
                        {
                            propertyList.Add(new FilterTuple(
                                                sqlReader.ReadColumn<string>("id"),
                                                sqlReader.ReadColumn<string>("value")));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return propertyList;
        }

        /// <summary>
        /// Same pattern as the other property summaries, backed by p_GetTaskScheduleProperty.
        /// </summary>
        public IList<FilterTuple> GetSchedulePropertySummary(string property)
        {
            List<FilterTuple> propertyList = new List<FilterTuple>();
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] parameters =
                    {
                        SqlServerHelper.NewParameter("@Field_Name", System.Data.SqlDbType.NVarChar, 128, property)
                    };
                    using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(
                        connection, "p_GetTaskScheduleProperty", parameters))
                    {
                        while (sqlReader.Read())
                        {
                            propertyList.Add(new FilterTuple(
                                                sqlReader.ReadColumn<string>("id"),
                                                sqlReader.ReadColumn<string>("value")));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return propertyList;
        }

        #endregion

        #region TaskScheduller Schedule Report

        /// <summary>
        /// Builds upcoming run times of local scheduled tasks for each monitored instance. Only the
        /// instance named in an "Instance" filter is used, plus every available instance when there
        /// is no filter or when a non-instance filter has values, and returns one summary of those
        /// runs counted by status.
        /// </summary>
        public IList<TaskScheduleSummary> GetTaskScheduleSummary(DateTime start, DateTime end,
             IList<FilterProperty> filterBy)     {
            List<TaskScheduleSummary> summaryCount = new List<TaskScheduleSummary>(35);
            List<TaskScheduleItem> summary = new List<TaskScheduleItem>(35);
            List<string> instanceList = new List<string>();
            string instance = null;
            bool doIt = false;

            try
            {
                // The match on "Instance" is case-sensitive, unlike the lower-cased switch in
                // GetHistoryTaskPage. Commas in every filter value are replaced with '♫' here as
                // well.
                if (filterBy != null)
                {
                    foreach (FilterProperty property in filterBy)
                    {
                        if (property.Property == "Instance")
                        {
                            foreach (FilterTuple val in property.Values)
                            {
                                val.Display = val.Display.Replace(',', '♫');
                                val.Key = val.Key.Replace(',', '♫');
                                instance = val.Display;
                                string temp = property.Property;
                                instanceList.Add(instance);
                            }
                                // Instance filters only add their Display values to instanceList
                                // and never set doIt.
                                continue;
                        }
                        // Any other filter that has at least one value sets doIt, which later adds
                        // every available instance. With an Instance filter and such a filter
                        // together, the filtered instance appears twice.
                        foreach (FilterTuple val in property.Values)
                        {
                            val.Display = val.Display.Replace(',', '♫');
                            val.Key = val.Key.Replace(',', '♫');
                            instance = val.Display;
                            string temp = property.Property;
                            doIt = true;
                        }
                    }
                } 
                else
                {
                    // With no filters at all, every available instance is processed. A non-null
                    // but empty filter list leaves doIt false and instanceList empty, so the
                    // result is a summary of zeros.
                    doIt = true;
                }
                if (doIt)
                {
                    using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(
                            connection, "p_GetInstanceAvailability"))
                    {
                        while (sqlReader.Read())
                        {
                            instanceList.Add(sqlReader.ReadColumn<string>("name"));
                        }
                    }
                }
            }
            catch (Exception ex)
            { throw new DAOException(ex.Message, ex.InnerException); }

            // Instances that fail CheckMonitoredTaskStatus are skipped without error and add no
            // items.
            if (instanceList.Count > 0)
            {
                foreach (string curr in instanceList)
                {
                    if (CheckMonitoredTaskStatus(curr))
                    {
                        try
                        {
                            // The window always spans 30 days from start in local time. end only
                            // decides whether any run times are read, through the start <= end
                            // check.
                            DateTime startOn = start.ToLocalTime();
                            DateTime endOn = startOn.AddDays(30);
                            DateTime[] nextTime = new DateTime[] { };
                            string name = null;
                            string serverName = null;
                            string tzName = TimeZone.CurrentTimeZone.StandardName;

                            if (start <= end)
                            {
                                // TaskService is created with no target, so each instance pass
                                // reads the local machine's tasks. Only serverName changes per
                                // instance, through GetServerNameofTask.
                                var s = new TaskService();
                                var tasks = s.AllTasks;

                                foreach (var t in tasks)
                                {
                                    name = t.Name;
                                    TaskStatus statusof;
                                    // Maps scheduler states onto TaskStatus values. Unknown counts
                                    // as Faulted, Queued as Scheduled, and any unlisted state as
                                    // RanToCompletion.
                                    switch (t.State)
                                    {
                                        case TaskState.Unknown:
                                            statusof = TaskStatus.Faulted;
                                            break;
                                        case TaskState.Disabled:
                                            statusof = TaskStatus.Disabled;
                                            break;
                                        case TaskState.Queued:
                                            statusof = TaskStatus.Scheduled;
                                            break;
                                        case TaskState.Ready:
                                            statusof = TaskStatus.Ready;
                                            break;
                                        case TaskState.Running:
                                            statusof = TaskStatus.Running;
                                            break;
                                        default:
                                            statusof = TaskStatus.RanToCompletion;
                                            break;
                                    }

                                    serverName = GetServerNameofTask(t.Name, t.Path, curr);

                                    // GetRunTimes returns every planned occurrence between startOn
                                    // and endOn. Each occurrence becomes its own item, so a task
                                    // that runs hourly adds about 720 items per instance.
                                    nextTime = t.GetRunTimes(startOn, endOn);
                                    foreach (DateTime dtVal in nextTime)
                                    {
                                        // StartTime goes through GetTimeinUTC, while TimeZoneKey
                                        // records the local standard time zone name. The modified
                                        // and old start times stay at DateTime's default value.
                                        TaskScheduleItem ap = new TaskScheduleItem()
                                        {
                                            StartTime = GetTimeinUTC(dtVal),
                                            TaskName = name,
                                            ModifiedTime = new DateTime(),
                                            TimeZoneKey = tzName,
                                            OldStarTime = new DateTime(),
                                            Status = statusof,
                                            ServerName = serverName
                                        };
                                        summary.Add(ap);
                                    }
                                }
                            }
                        }

                        catch (Exception ex)
                        {
                            throw new DAOException(ex.Message, ex.InnerException);
                        }
                    }
                }
            }
            // The list always holds exactly one summary. Scheduled counts every occurrence, and
            // the other fields count only occurrences of their status, so Disabled and Ready
            // occurrences appear only in Scheduled.
            summaryCount.Add(new TaskScheduleSummary
            {
                Scheduled = summary.Count,
                Running = summary.Count(r => r.Status == TaskStatus.Running),
                Completed = summary.Count(r => r.Status == TaskStatus.RanToCompletion),
                Canceled = summary.Count(r => r.Status == TaskStatus.Canceled),
                Failed = summary.Count(r => r.Status == TaskStatus.Faulted)
            });
            return summaryCount;
        }

        #endregion

        #endregion
    }
}
