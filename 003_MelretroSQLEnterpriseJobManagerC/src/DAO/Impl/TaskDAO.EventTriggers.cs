/*
 * Turns Windows Task Scheduler triggers into flat TaskTriggers rows, and runs task lookups and
 * history collection against SQL Server. Each Get...Trigger method checks one trigger type, copies
 * that trigger's boundaries, delay, repetition and time limit into a new row, appends it to the
 * caller's list and returns that same list. Non-UTC times are shifted by timeDiffereneceOffset
 * minutes, and zero-length spans become null. The SQL methods open a connection through
 * SqlServerHelper, call a stored procedure or formatted query, and read only the first row or
 * whether any rows came back. GetTaskHistory reads the last collection time, pulls task events
 * from the machine's log from that point, appends them to taskHistories and then bumps the
 * collector's history version.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Microsoft.Win32.TaskScheduler;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Core.Facade;


namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class TaskDAO : ITaskDAO
    {
        /// <summary>
        /// Adds one row for an idle trigger and returns the same list instance it was given. A
        /// trigger of any other type leaves the list untouched. The trigger types checked by the
        /// five Get...Trigger methods are all different, so running a trigger through all of them
        /// adds at most one row.
        /// </summary>
        public IList<TaskTriggers> GetIdleTrigger(Trigger trigger, IList<TaskTriggers> listTriggers)
        {
            try
            {
                if (TaskTriggerType.Idle == trigger.TriggerType)
                {
                    IdleTrigger idleTrigger = (IdleTrigger)trigger;
                    TaskTriggers taskTriggers = new TaskTriggers();
                    taskTriggers.triggerType = trigger.TriggerType;
                    // A UTC start is kept as is and marked as synced across time zones. Any other
                    // kind is moved by timeDiffereneceOffset minutes; for example, an offset of 60
                    // turns a 08:00 start into 09:00.
                    if (idleTrigger.StartBoundary.Kind == DateTimeKind.Utc)
                    {
                        taskTriggers.advIsSyncAcrossTimeZones = true;
                        taskTriggers.taskStartDateTime = idleTrigger.StartBoundary;
                    }
                    else
                    {
                        taskTriggers.advIsSyncAcrossTimeZones = false;
                        taskTriggers.taskStartDateTime = idleTrigger.StartBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    // GetTimeSpanInMinutes returns a string, and "0" means no repetition, so it is
                    // stored as null rather than "0". The helper is called twice for each field,
                    // once to test the value and once to store it.
                    taskTriggers.taskRepeatFrequency = ((GetTimeSpanInMinutes(idleTrigger.Repetition.Interval) == "0") ? null : GetTimeSpanInMinutes(idleTrigger.Repetition.Interval));
                    taskTriggers.taskRepeatDuration = ((GetTimeSpanInMinutes(idleTrigger.Repetition.Duration) == "0") ? null : GetTimeSpanInMinutes(idleTrigger.Repetition.Duration));
                    // StopAtDurationEnd is copied even when the interval and duration were nulled
                    // above.
                    taskTriggers.stopAllTask = idleTrigger.Repetition.StopAtDurationEnd;
                    taskTriggers.stopLongrunTask = ((GetTimeSpanInMinutes(idleTrigger.ExecutionTimeLimit) == "0") ? null : GetTimeSpanInMinutes(idleTrigger.ExecutionTimeLimit));
                    // The end boundary uses the same UTC test as the start, but it sets the
                    // separate expireIsSyncAcrossTimeZones flag.
                    if (idleTrigger.EndBoundary.Kind == DateTimeKind.Utc)
                    {
                        taskTriggers.expireIsSyncAcrossTimeZones = true;
                        taskTriggers.taskExpireDateTime = idleTrigger.EndBoundary;
                    }
                    else
                    {
                        taskTriggers.expireIsSyncAcrossTimeZones = false;
                        // An end in year 9999 or year 1 goes through ToUniversalTime instead of
                        // the offset. AddMinutes throws ArgumentOutOfRangeException when its
                        // result leaves the DateTime range, for example DateTime.MaxValue plus 60
                        // minutes. The start boundary has no such year check.
                        taskTriggers.taskExpireDateTime = ((idleTrigger.EndBoundary.Year == DateTime.MaxValue.Year || idleTrigger.EndBoundary.Year == DateTime.MinValue.Year) ? idleTrigger.EndBoundary.ToUniversalTime() : idleTrigger.EndBoundary.AddMinutes(timeDiffereneceOffset));
                    }
                    taskTriggers.enabled = idleTrigger.Enabled;
                    listTriggers.Add(taskTriggers);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed cast, is rethrown as a DAOException carrying the
                // original message and the original exception as its inner exception.
                throw new DAOException(ex.Message, ex);
            }
            return listTriggers;
        }

        /// <summary>
        /// Adds one row for a logon trigger and returns the same list; other trigger types leave it
        /// unchanged. It fills the same fields as the idle case, plus the user and the delay.
        /// </summary>
        public IList<TaskTriggers> GetLogOnTrigger(Trigger trigger, IList<TaskTriggers> listTriggers)
        {
            try
            {
                if (TaskTriggerType.Logon == trigger.TriggerType)
                {
                    LogonTrigger logonTrigger = (LogonTrigger)trigger;
                    TaskTriggers taskTriggers = new TaskTriggers();
                    taskTriggers.triggerType = trigger.TriggerType;
                    // A null UserId sets anyUser and leaves specifiedUser unset. A non-null UserId
                    // sets specifiedUser, and anyUser keeps whatever default TaskTriggers gives
                    // it.
                    if (logonTrigger.UserId != null)
                    {
                        taskTriggers.specifiedUser = logonTrigger.UserId;
                    }
                    else
                    {
                        taskTriggers.anyUser = true;
                    }
                    if (logonTrigger.StartBoundary.Kind == DateTimeKind.Utc)
                    {
                        taskTriggers.advIsSyncAcrossTimeZones = true;
                        taskTriggers.taskStartDateTime = logonTrigger.StartBoundary;
                    }
                    else
                    {
                        taskTriggers.advIsSyncAcrossTimeZones = false;
                        taskTriggers.taskStartDateTime = logonTrigger.StartBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    // Delay is converted with GetTimeSpanInSeconds, while repetition and time
                    // limit use minutes, so a 90-second delay is stored as seconds. A zero delay
                    // becomes null.
                    taskTriggers.delayTaskUpto = ((GetTimeSpanInSeconds(logonTrigger.Delay) == "0") ? null : GetTimeSpanInSeconds(logonTrigger.Delay));
                    taskTriggers.taskRepeatFrequency = ((GetTimeSpanInMinutes(logonTrigger.Repetition.Interval) == "0") ? null : GetTimeSpanInMinutes(logonTrigger.Repetition.Interval));
                    taskTriggers.taskRepeatDuration = ((GetTimeSpanInMinutes(logonTrigger.Repetition.Duration) == "0") ? null : GetTimeSpanInMinutes(logonTrigger.Repetition.Duration));
                    taskTriggers.stopAllTask = logonTrigger.Repetition.StopAtDurationEnd;
                    taskTriggers.stopLongrunTask = ((GetTimeSpanInMinutes(logonTrigger.ExecutionTimeLimit) == "0") ? null : GetTimeSpanInMinutes(logonTrigger.ExecutionTimeLimit));
                    if (logonTrigger.EndBoundary.Kind == DateTimeKind.Utc)
                    {
                        taskTriggers.expireIsSyncAcrossTimeZones = true;
                        taskTriggers.taskExpireDateTime = logonTrigger.EndBoundary;
                    }
                    else
                    {
                        taskTriggers.expireIsSyncAcrossTimeZones = false;
                        // Same year-9999 or year-1 guard as the idle case, so AddMinutes is never
                        // called on an extreme end boundary.
                        taskTriggers.taskExpireDateTime = ((logonTrigger.EndBoundary.Year == DateTime.MaxValue.Year || logonTrigger.EndBoundary.Year == DateTime.MinValue.Year) ? logonTrigger.EndBoundary.ToUniversalTime() : logonTrigger.EndBoundary.AddMinutes(timeDiffereneceOffset));
                    }

                    taskTriggers.enabled = logonTrigger.Enabled;
                    listTriggers.Add(taskTriggers);
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return listTriggers;
        }

        /// <summary>
        /// Adds one row for an event trigger and returns the same list. Alongside the usual
        /// boundaries, delay and repetition, it copies the log, source and event ID that GetBasic
        /// can extract.
        /// </summary>
        public IList<TaskTriggers> GetEventTrigger(Trigger trigger, IList<TaskTriggers> listTriggers)
        {
            try
            {
                if (trigger.TriggerType == TaskTriggerType.Event)
                {
                    EventTrigger eventTrigger = (EventTrigger)trigger;
                    TaskTriggers taskTriggers = new TaskTriggers();
                    taskTriggers.triggerType = trigger.TriggerType;
                    string subscription = default(string);
                    string path = default(string);
                    int? eventId = default(int?);
                    // If GetBasic returns false, eventLog, eventSource and eventId keep their
                    // defaults. The other fields are still filled and the row is still added. When
                    // it succeeds, the first out value goes to eventLog and the second to
                    // eventSource.
                    if (eventTrigger.GetBasic(out subscription, out path, out eventId))
                    {
                        taskTriggers.eventLog = subscription;
                        taskTriggers.eventSource = path;
                        taskTriggers.eventId = eventId;
                    }
                    if (eventTrigger.StartBoundary.Kind == DateTimeKind.Utc)
                    {
                        taskTriggers.advIsSyncAcrossTimeZones = true;
                        taskTriggers.taskStartDateTime = eventTrigger.StartBoundary;
                    }
                    else
                    {
                        taskTriggers.advIsSyncAcrossTimeZones = false;
                        // A non-UTC start is shifted by the same offset as in the other trigger
                        // types, so rows from every type share one time basis.
                        taskTriggers.taskStartDateTime = eventTrigger.StartBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    taskTriggers.delayTaskUpto = ((GetTimeSpanInSeconds(eventTrigger.Delay) == "0") ? null : GetTimeSpanInSeconds(eventTrigger.Delay));
                    taskTriggers.taskRepeatFrequency = ((GetTimeSpanInMinutes(eventTrigger.Repetition.Interval) == "0") ? null : GetTimeSpanInMinutes(eventTrigger.Repetition.Interval));
                    taskTriggers.taskRepeatDuration = ((GetTimeSpanInMinutes(eventTrigger.Repetition.Duration) == "0") ? null : GetTimeSpanInMinutes(eventTrigger.Repetition.Duration));
                    taskTriggers.stopAllTask = eventTrigger.Repetition.StopAtDurationEnd;
                    taskTriggers.stopLongrunTask = ((GetTimeSpanInMinutes(eventTrigger.ExecutionTimeLimit) == "0") ? null : GetTimeSpanInMinutes(eventTrigger.ExecutionTimeLimit));
                    if (eventTrigger.EndBoundary.Kind == DateTimeKind.Utc)
                    {
                        taskTriggers.expireIsSyncAcrossTimeZones = true;
                        taskTriggers.taskExpireDateTime = eventTrigger.EndBoundary;
                    }
                    else
                    {
                        taskTriggers.expireIsSyncAcrossTimeZones = false;
                        // Extreme end years skip AddMinutes here as in the other methods; other
                        // non-UTC ends are shifted by the offset.
                        taskTriggers.taskExpireDateTime = ((eventTrigger.EndBoundary.Year == DateTime.MaxValue.Year || eventTrigger.EndBoundary.Year == DateTime.MinValue.Year) ? eventTrigger.EndBoundary.ToUniversalTime() : eventTrigger.EndBoundary.AddMinutes(timeDiffereneceOffset));
                    }
                    taskTriggers.enabled = eventTrigger.Enabled;
                    listTriggers.Add(taskTriggers);
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return listTriggers;
        }

        /// <summary>
        /// Adds one row for a registration trigger and returns the same list. It has no user, event
        /// or session fields, only boundaries, delay, repetition, time limit and enabled state.
        /// </summary>
        public IList<TaskTriggers> GetRegistrationTrigger(Trigger trigger, IList<TaskTriggers> listTriggers)
        {
            try
            {
                if (TaskTriggerType.Registration == trigger.TriggerType)
                {
                    RegistrationTrigger registrationTrigger = (RegistrationTrigger)trigger;
                    TaskTriggers taskTriggers = new TaskTriggers();
                    taskTriggers.triggerType = trigger.TriggerType;
                    {
                        if (registrationTrigger.StartBoundary.Kind == DateTimeKind.Utc)
                        {
                            taskTriggers.advIsSyncAcrossTimeZones = true;
                            taskTriggers.taskStartDateTime = registrationTrigger.StartBoundary;
                        }
                        else
                        {
                            taskTriggers.advIsSyncAcrossTimeZones = false;
                            taskTriggers.taskStartDateTime = registrationTrigger.StartBoundary.AddMinutes(timeDiffereneceOffset);
                        }
                        // The delay is stored in seconds and nulled at zero, matching the logon
                        // and event cases.
                        taskTriggers.delayTaskUpto = ((GetTimeSpanInSeconds(registrationTrigger.Delay) == "0") ? null : GetTimeSpanInSeconds(registrationTrigger.Delay));
                        taskTriggers.taskRepeatFrequency = ((GetTimeSpanInMinutes(registrationTrigger.Repetition.Interval) == "0") ? null : GetTimeSpanInMinutes(registrationTrigger.Repetition.Interval));
                        taskTriggers.taskRepeatDuration = ((GetTimeSpanInMinutes(registrationTrigger.Repetition.Duration) == "0") ? null : GetTimeSpanInMinutes(registrationTrigger.Repetition.Duration));
                        taskTriggers.stopAllTask = registrationTrigger.Repetition.StopAtDurationEnd;
                        taskTriggers.stopLongrunTask = ((GetTimeSpanInMinutes(registrationTrigger.ExecutionTimeLimit) == "0") ? null : GetTimeSpanInMinutes(registrationTrigger.ExecutionTimeLimit));
                        if (registrationTrigger.EndBoundary.Kind == DateTimeKind.Utc)
                        {
                            taskTriggers.expireIsSyncAcrossTimeZones = true;
                            taskTriggers.taskExpireDateTime = registrationTrigger.EndBoundary;
                        }
                        else
                        {
                            taskTriggers.expireIsSyncAcrossTimeZones = false;
                            // End boundaries in year 9999 or year 1 are converted with
                            // ToUniversalTime so that AddMinutes cannot overflow.
                            taskTriggers.taskExpireDateTime = ((registrationTrigger.EndBoundary.Year == DateTime.MaxValue.Year || registrationTrigger.EndBoundary.Year == DateTime.MinValue.Year) ? registrationTrigger.EndBoundary.ToUniversalTime() : registrationTrigger.EndBoundary.AddMinutes(timeDiffereneceOffset));
                        }
                        taskTriggers.enabled = registrationTrigger.Enabled;
                        listTriggers.Add(taskTriggers);
                    }

                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return listTriggers;
        }

        /// <summary>
        /// Adds one row for a session-state-change trigger and returns the same list. It combines
        /// the logon-style user handling with the kind of state change that fires the trigger.
        /// </summary>
        public IList<TaskTriggers> GetSessionStateTrigger(Trigger trigger, IList<TaskTriggers> listTriggers)
        {
            try
            {
                if (TaskTriggerType.SessionStateChange == trigger.TriggerType)
                {
                    SessionStateChangeTrigger sessionStateChangeTrigger = (SessionStateChangeTrigger)trigger;
                    TaskTriggers taskTriggers = new TaskTriggers();
                    taskTriggers.triggerType = trigger.TriggerType;
                    // As with logon triggers, a null UserId means any user and a non-null one is
                    // stored as specifiedUser.
                    if (sessionStateChangeTrigger.UserId != null)
                    {
                        taskTriggers.specifiedUser = sessionStateChangeTrigger.UserId;
                    }
                    else
                    {
                        taskTriggers.anyUser = true;
                    }
                    // The StateChange value is copied without conversion into sessionStateType.
                    taskTriggers.sessionStateType = sessionStateChangeTrigger.StateChange;
                    if (sessionStateChangeTrigger.StartBoundary.Kind == DateTimeKind.Utc)
                    {
                        taskTriggers.advIsSyncAcrossTimeZones = true;
                        taskTriggers.taskStartDateTime = sessionStateChangeTrigger.StartBoundary;
                    }
                    else
                    {
                        taskTriggers.advIsSyncAcrossTimeZones = false;
                        taskTriggers.taskStartDateTime = sessionStateChangeTrigger.StartBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    taskTriggers.delayTaskUpto = ((GetTimeSpanInSeconds(sessionStateChangeTrigger.Delay) == "0") ? null : GetTimeSpanInSeconds(sessionStateChangeTrigger.Delay));
                    taskTriggers.taskRepeatFrequency = ((GetTimeSpanInMinutes(sessionStateChangeTrigger.Repetition.Interval) == "0") ? null : GetTimeSpanInMinutes(sessionStateChangeTrigger.Repetition.Interval));
                    taskTriggers.taskRepeatDuration = ((GetTimeSpanInMinutes(sessionStateChangeTrigger.Repetition.Duration) == "0") ? null : GetTimeSpanInMinutes(sessionStateChangeTrigger.Repetition.Duration));
                    taskTriggers.stopAllTask = sessionStateChangeTrigger.Repetition.StopAtDurationEnd;
                    taskTriggers.stopLongrunTask = ((GetTimeSpanInMinutes(sessionStateChangeTrigger.ExecutionTimeLimit) == "0") ? null : GetTimeSpanInMinutes(sessionStateChangeTrigger.ExecutionTimeLimit));
                    if (sessionStateChangeTrigger.EndBoundary.Kind == DateTimeKind.Utc)
                    {
                        taskTriggers.expireIsSyncAcrossTimeZones = true;
                        taskTriggers.taskExpireDateTime = sessionStateChangeTrigger.EndBoundary;
                    }
                    else
                    {
                        taskTriggers.expireIsSyncAcrossTimeZones = false;
                        // The same extreme-year guard keeps AddMinutes from running past the
                        // DateTime range.
                        taskTriggers.taskExpireDateTime = ((sessionStateChangeTrigger.EndBoundary.Year == DateTime.MaxValue.Year || sessionStateChangeTrigger.EndBoundary.Year == DateTime.MinValue.Year) ? sessionStateChangeTrigger.EndBoundary.ToUniversalTime() : sessionStateChangeTrigger.EndBoundary.AddMinutes(timeDiffereneceOffset));
                    }
                    taskTriggers.enabled = sessionStateChangeTrigger.Enabled;
                    listTriggers.Add(taskTriggers);
                }


            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return listTriggers;
        }

        /// <summary>
        /// Looks up the server name stored for a task by calling p_GetServerNameforTasks with the
        /// task name, path and instance name. It returns the server_name from the first row, or
        /// null when no row comes back. Failures are rethrown as DAOException.
        /// </summary>
        public string GetServerNameofTask(string taskname, string taskpath, string instanceName)
        {
            string serverName = null;
            try
            {
                List<SqlParameter> dbParams = new List<SqlParameter>();
                // The local delegate picks the sized NewParameter overload when size is above zero
                // and the unsized one otherwise. Every call below passes 256.
                Action<string, SqlDbType, int, object> addParam = delegate (string name, SqlDbType paramType, int size, object value)
                {
                    dbParams.Add(size > 0 ? SqlServerHelper.NewParameter(name, paramType, size, value) : SqlServerHelper.NewParameter(name, paramType, value));
                };
                // The using blocks dispose the reader first and then the connection, even when
                // reading throws.
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    dbParams.Clear();
                    addParam("@TaskName", SqlDbType.NVarChar, 256, taskname);
                    addParam("@TaskPath", SqlDbType.NVarChar, 256, taskpath);
                    addParam("@InstanceName", SqlDbType.NVarChar, 256, instanceName);
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetServerNameforTasks", dbParams.ToArray()))
                    {
                        // The loop breaks after the first row, so it acts as an "if". Any further
                        // rows are ignored, and with no rows serverName stays null.
                        while (reader.Read())
                        {
                            serverName = reader.ReadColumn<string>("server_name");
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);

            }

            return serverName;
        }
        /// <summary>
        /// Builds one TaskScheduleItem per run time, with the same name, status and server on every
        /// item. Each start time is shifted by timeDiffereneceOffset minutes. An empty array gives
        /// an empty list, and a null array fails with a NullReferenceException wrapped in
        /// DAOException.
        /// </summary>
        public List<TaskScheduleItem> GetTaskScheduleDetails(DateTime[] dateTimes, string name, TaskStatus statusLocal, string taskServerName)
        {
            // StandardName is the local machine's standard-time name, even while daylight saving
            // time is in effect. It is read once and shared by every item.
            var timeZoneName = TimeZone.CurrentTimeZone.StandardName;
            List<TaskScheduleItem> taskScheduleItems = new List<TaskScheduleItem>();
            try
            {
                for (int i = 0; i < dateTimes.Length; i++)
                {
                    // ModifiedTime and OldStarTime are left at default(DateTime). Only StartTime
                    // depends on the index, for example an input of 10:00 with an offset of 60
                    // becomes 11:00.
                    TaskScheduleItem taskScheduleItem = new TaskScheduleItem
                    {
                        StartTime = dateTimes[i].AddMinutes(timeDiffereneceOffset),
                        TaskName = name,
                        ModifiedTime = default(DateTime),
                        TimeZoneKey = timeZoneName,
                        OldStarTime = default(DateTime),
                        Status = statusLocal,
                        ServerName = taskServerName
                    };
                    taskScheduleItems.Add(taskScheduleItem);
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return taskScheduleItems;
        }

        /// <summary>
        /// Calls p_CheckMonitoredTaskStatus for an instance and returns true when the procedure
        /// returns at least one row. It never reads the column values.
        /// </summary>
        public bool CheckMonitoredTaskStatus(string instanceName)
        {
            bool returnValue = false;

            try
            {
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {

                    SqlParameter[] paramCol = new SqlParameter[] { SqlServerHelper.NewParameter("@instance_name", SqlDbType.NVarChar, instanceName) };
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_CheckMonitoredTaskStatus", paramCol))
                    {
                        // HasRows is checked without calling Read, so the content of the rows has
                        // no effect. An empty result gives false.
                        if (reader.HasRows)
                        {
                            returnValue = true;
                        }
                        else returnValue = false;
                    }
                }

            }

            catch (Exception dbe)
            {
                throw new DAOException(dbe.Message, dbe.InnerException);
            }

            return returnValue;
        }

        /// <summary>
        /// Collects task events from a machine's log since the instance's last recorded collection
        /// time. Each event is converted into a TaskHistory and appended to taskHistories, which is
        /// then returned. The collector's history version is bumped only after every event has been
        /// added.
        /// </summary>
        public IList<TaskHistory> GetTaskHistory(int instanceId, string machine, string domain, string user, string pass)
        {
            // Starts at the current UTC time, so if the query returns no row, collection begins
            // from now.
            DateTime lastCollectedDateTime = DateTime.UtcNow;
            // instanceId is formatted into the query text with string.Format rather than passed as
            // a SqlParameter.
            string taskCollectionQuery = string.Format(SQL_CHECK_TASK_LAST_COLLECTION, instanceId);
            try
            {
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(sqlConnection, taskCollectionQuery))
                    {
                        // Only the first row's last_collected_time is used; the loop breaks right
                        // after reading it.
                        while (reader.Read())
                        {
                            lastCollectedDateTime = reader.ReadColumn<DateTime>("last_collected_time");
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The bare throw rethrows the original exception unchanged. Errors from this first
                // query therefore reach the caller unwrapped, while errors later in the method are
                // wrapped in DAOException.
                throw;
            }
            // A stored time equal to this fixed date is replaced with the current UTC time, the
            // same start used when no row exists.
            if (lastCollectedDateTime == new DateTime(1990, 01, 01))
            {
                lastCollectedDateTime = DateTime.UtcNow;
            }

            try
            {
                // The log is opened on the given machine with the domain, user and password passed
                // in, with null for the first two arguments and lastCollectedDateTime as the start
                // time.
                TaskEventLog log = new TaskEventLog(null, null, lastCollectedDateTime, machine, domain, user, pass);
                // With reverse enumeration the list is built newest event first, so taskHistories
                // receives entries in that order.
                log.EnumerateInReverse = true;

                //convert it to list
                List<TaskEvent> AllTaskHistory = new List<TaskEvent>(log);
                // Building the List above enumerates the whole log once, so all matching events
                // are in memory before any conversion starts.
                DateTime convertedDateTime;
                foreach (TaskEvent taskevent in AllTaskHistory)
                {
                    // TimeCreated is nullable, and .Value throws InvalidOperationException when it
                    // has no value. That aborts the loop and surfaces as a DAOException, with the
                    // version bump skipped.
                    convertedDateTime = taskevent.TimeCreated.Value;
                    // taskHistories is not a local variable. Entries are appended to it and it is
                    // not cleared here, so anything already in it stays ahead of the new entries.
                    taskHistories.Add(new TaskHistory
                    {
                        TaskLevel = taskevent.Level,
                        DateTime = (convertedDateTime).ToUniversalTime(),
                        EventId = taskevent.EventId,
                        TaskCategory = taskevent.TaskCategory,
                        OperationalCode = taskevent.OpCode,
                        CorrelationID = taskevent.ActivityId.ToString(),
                        Computer = taskevent.EventRecord.MachineName,
                        TaskPath = taskevent.TaskPath,
                        instanceID = instanceId
                    });
                }

                // The version increment runs only after the whole loop has succeeded, so a failure
                // partway through leaves the version unchanged even though some entries may
                // already have been appended.
                ServiceFacade.Instance.CollectorService.IncreaseCollectedTaskHistoryVersion();
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            // Returns the taskHistories field itself, not a copy, so later changes to it are
            // visible to the caller.
            return taskHistories;
        }
    }
}
