using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class TaskDAO : ITaskDAO
    {
        #region Public methods

        #region Task Creation methods

        /// <summary>
        /// Works out the trigger end time to hand to the scheduler from the stored expiry. It
        /// undoes the shift applied when triggers are read: the Get*Trigger methods add
        /// timeDiffereneceOffset and this method subtracts it. A missing expiry, or one equal to
        /// DateTime.MinValue, becomes DateTime.MaxValue, so the trigger never expires.
        /// </summary>
        public DateTime SetEndBoundary(TaskTriggers remTkTrigger)
        {
            DateTime endBoundary = DateTime.UtcNow;
            DateTime taskExpireDateTime = DateTime.MinValue;
            if (remTkTrigger.taskExpireDateTime != null && remTkTrigger.taskExpireDateTime != DateTime.MinValue)
            {
                taskExpireDateTime = remTkTrigger.taskExpireDateTime.Value;
                try
                {
                    // Expiries synced across time zones are only re-tagged as UTC and not shifted.
                    // The clock value stays the same and only its Kind changes.
                    if (remTkTrigger.expireIsSyncAcrossTimeZones == true)
                    {
                        endBoundary = DateTime.SpecifyKind(taskExpireDateTime, DateTimeKind.Utc);
                    }
                    else
                    {
                        // Expiries in the first or last representable year become
                        // DateTime.MaxValue instead of being shifted. Moving a value that close to
                        // the edge of the DateTime range by the offset could leave the range, and
                        // AddMinutes would throw.
                        if (taskExpireDateTime.Year == DateTime.MinValue.Year || taskExpireDateTime.Year == DateTime.MaxValue.Year)
                            endBoundary = DateTime.MaxValue;
                        else
                            endBoundary = taskExpireDateTime.AddMinutes(-timeDiffereneceOffset);
                    }
                }
                catch (Exception ex)
                {
                    // Only the inner exception is passed on, so the original exception itself is
                    // not chained.
                    throw new DAOException(ex.Message, ex.InnerException);
                }
            }
            else
            {
                // No usable expiry means no end boundary.
                endBoundary = DateTime.MaxValue;
            }

            return endBoundary;
        }

        /// <summary>
        /// Throws DAOException when creating a task whose path is already taken, ignoring case.
        /// Updates are never checked.
        /// </summary>
        public void TaskNameAlreadyExists(WindowsTask remoteTask, TaskService ts)
        {
            if (remoteTask.createOrUpdate == TaskCreateOrUpdate.Create)
            {
                // Regex.Escape makes the name match literally, so characters such as '.' or '(' in
                // a task name are not treated as regex syntax. The pattern matches anywhere in a
                // name, so it only narrows the candidates.
                Regex regex = new Regex(Regex.Escape(remoteTask.name), RegexOptions.IgnoreCase);
                Task[] taskList = ts.FindAllTasks(regex, true);
                foreach (Task item in taskList)
                {
                    // The exact path comparison decides. A task that merely contains the name, or
                    // has the same name in another folder, does not count.
                    if (string.Equals(item.Path, remoteTask.path, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new DAOException(string.Format("Error: A task with this name already exists."));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the whole seconds in the span as text. The cast truncates, so 1.9 s becomes "1".
        /// </summary>
        public string GetTimeSpanInSeconds(TimeSpan time)
        {
            string triggerRepeatDurationInSeconds = null;
            try
            {
                triggerRepeatDurationInSeconds = ((int)time.TotalSeconds).ToString();
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return triggerRepeatDurationInSeconds;
        }

        /// <summary>
        /// Returns whole minutes as text, truncated. For example, 90 s becomes "1" and 30 s becomes
        /// "0".
        /// </summary>
        public string GetTimeSpanInMinutes(TimeSpan time)
        {
            string triggerRepeatDurationInMinutes = null;
            try
            {
                triggerRepeatDurationInMinutes = ((int)time.TotalMinutes).ToString();
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return triggerRepeatDurationInMinutes;
        }

        /// <summary>
        /// Returns whole hours as text, truncated. For example, 1.9 h becomes "1".
        /// </summary>
        public string GetTimeSpanInHours(TimeSpan time)
        {
            string triggerRepeatDurationInHours = null;
            try
            {
                triggerRepeatDurationInHours = ((int)time.TotalHours).ToString();
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return triggerRepeatDurationInHours;
        }

        /// <summary>
        /// Returns whole days as text, truncated. For example, 36 h becomes "1".
        /// </summary>
        public string GetTimeSpanInDays(TimeSpan time)
        {
            string triggerRepeatDurationInDays = null;
            try
            {
                triggerRepeatDurationInDays = ((int)time.TotalDays).ToString();
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return triggerRepeatDurationInDays;
        }

        #endregion

        #region Trigger Populating methods
        ///<summary>1.GetOneTimeTrigger(Trigger,TaskTriggerList)-Converts Remote task Trigger and adds the converted Trigger to the last passed TaskTriggerList </summary>
        ///<returns>Returns the TaskTriggerList</returns>
        public IList<TaskTriggers> GetOneTimeTrigger(Trigger trigger, IList<TaskTriggers> listTriggers)
        {
            // Every Get*Trigger method follows the same pattern. A trigger of any other type
            // leaves the list unchanged. A matching trigger adds one converted record to the list
            // it was given, and the same list is returned. Any failure is wrapped in DAOException
            // with the cause kept as the inner exception.
            try
            {
                if (TaskTriggerType.Time == trigger.TriggerType)
                {
                    TimeTrigger xmlTimeTrigger = (TimeTrigger)trigger;
                    TaskTriggers taskTrigger = new TaskTriggers();
                    taskTrigger.triggerType = xmlTimeTrigger.TriggerType;
                    // A UTC start is kept as it is and marked as synced across time zones. Any
                    // other Kind is shifted by timeDiffereneceOffset into the job manager's time.
                    if (xmlTimeTrigger.StartBoundary.Kind == DateTimeKind.Utc)
                    {
                        taskTrigger.advIsSyncAcrossTimeZones = true;
                        taskTrigger.taskStartDateTime = xmlTimeTrigger.StartBoundary;
                    }
                    else
                    {
                        taskTrigger.advIsSyncAcrossTimeZones = false;
                        taskTrigger.taskStartDateTime = xmlTimeTrigger.StartBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    // A span that rounds down to "0" is stored as null, meaning "not set". Because
                    // of the truncation, a repetition interval or time limit under one minute is
                    // stored as unset.
                    taskTrigger.delayTaskUpto = GetTimeSpanInSeconds(xmlTimeTrigger.RandomDelay) == "0" ? null : GetTimeSpanInSeconds(xmlTimeTrigger.RandomDelay);
                    taskTrigger.taskRepeatFrequency = GetTimeSpanInMinutes(xmlTimeTrigger.Repetition.Interval) == "0" ? null : GetTimeSpanInMinutes(xmlTimeTrigger.Repetition.Interval);
                    taskTrigger.taskRepeatDuration = GetTimeSpanInMinutes(xmlTimeTrigger.Repetition.Duration) == "0" ? null : GetTimeSpanInMinutes(xmlTimeTrigger.Repetition.Duration);
                    taskTrigger.stopAllTask = xmlTimeTrigger.Repetition.StopAtDurationEnd;
                    taskTrigger.stopLongrunTask = GetTimeSpanInMinutes(xmlTimeTrigger.ExecutionTimeLimit) == "0" ? null : GetTimeSpanInMinutes(xmlTimeTrigger.ExecutionTimeLimit);
                    var eb = xmlTimeTrigger.EndBoundary;
                    if (eb.Kind == DateTimeKind.Utc)
                    {
                        taskTrigger.expireIsSyncAcrossTimeZones = true;
                        taskTrigger.taskExpireDateTime = xmlTimeTrigger.EndBoundary;
                    }
                    else
                    {
                        taskTrigger.expireIsSyncAcrossTimeZones = false;
                        // Boundaries in the first or last representable year are converted with
                        // ToUniversalTime instead of being shifted. This avoids offset arithmetic
                        // that could run past the DateTime range. An unset end boundary is
                        // expected to fall here.
                        if (xmlTimeTrigger.EndBoundary.Year == DateTime.MaxValue.Year || xmlTimeTrigger.EndBoundary.Year == DateTime.MinValue.Year)
                            taskTrigger.taskExpireDateTime = xmlTimeTrigger.EndBoundary.ToUniversalTime();
                        else
                            taskTrigger.taskExpireDateTime = xmlTimeTrigger.EndBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    taskTrigger.enabled = xmlTimeTrigger.Enabled;
                    listTriggers.Add(taskTrigger);
                }

            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return listTriggers;
        }


        /// <summary>
        /// 2.GetDailyTrigger(Trigger,TaskTriggerList)-Converts Remote task Trigger and adds the converted Trigger to the last passed TaskTriggerList 
        /// </summary>
        /// <param name="">Converts Remote task Trigger and adds the converted Trigger to the last passed TaskTriggerList </param>
        /// <returns>Returns the TaskTriggerList</returns>
        public IList<TaskTriggers> GetDailyTrigger(Trigger trigger, IList<TaskTriggers> listTriggers)
        {
            try
            {
                if (TaskTriggerType.Daily == trigger.TriggerType)
                {
                    DailyTrigger xmlDailyTrigger = (DailyTrigger)trigger;
                    TaskTriggers taskTrigger = new TaskTriggers();

                    // Stores the day interval, for example 2 for "every other day".
                    taskTrigger.taskRecurDays = xmlDailyTrigger.DaysInterval;
                    taskTrigger.triggerType = xmlDailyTrigger.TriggerType;
                    if (xmlDailyTrigger.StartBoundary.Kind == DateTimeKind.Utc)
                    {
                        taskTrigger.advIsSyncAcrossTimeZones = true;
                        taskTrigger.taskStartDateTime = xmlDailyTrigger.StartBoundary;
                    }
                    else
                    {
                        taskTrigger.advIsSyncAcrossTimeZones = false;
                        // Same offset shift as the one-time trigger. See GetOneTimeTrigger.
                        taskTrigger.taskStartDateTime = xmlDailyTrigger.StartBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    taskTrigger.delayTaskUpto = GetTimeSpanInSeconds(xmlDailyTrigger.RandomDelay) == "0" ? null : GetTimeSpanInSeconds(xmlDailyTrigger.RandomDelay);
                    taskTrigger.taskRepeatFrequency = GetTimeSpanInMinutes(xmlDailyTrigger.Repetition.Interval) == "0" ? null : GetTimeSpanInMinutes(xmlDailyTrigger.Repetition.Interval);
                    taskTrigger.taskRepeatDuration = GetTimeSpanInMinutes(xmlDailyTrigger.Repetition.Duration) == "0" ? null : GetTimeSpanInMinutes(xmlDailyTrigger.Repetition.Duration);
                    taskTrigger.stopAllTask = xmlDailyTrigger.Repetition.StopAtDurationEnd;
                    taskTrigger.stopLongrunTask = GetTimeSpanInMinutes(xmlDailyTrigger.ExecutionTimeLimit) == "0" ? null : GetTimeSpanInMinutes(xmlDailyTrigger.ExecutionTimeLimit);
                    var eb = xmlDailyTrigger.EndBoundary;
                    if (eb.Kind == DateTimeKind.Utc)
                    {
                        taskTrigger.expireIsSyncAcrossTimeZones = true;
                        taskTrigger.taskExpireDateTime = xmlDailyTrigger.EndBoundary;
                    }
                    else
                    {
                        taskTrigger.expireIsSyncAcrossTimeZones = false;
                        // Same range guard as the one-time trigger before the offset shift.
                        if (xmlDailyTrigger.EndBoundary.Year == DateTime.MaxValue.Year || xmlDailyTrigger.EndBoundary.Year == DateTime.MinValue.Year)
                            taskTrigger.taskExpireDateTime = xmlDailyTrigger.EndBoundary.ToUniversalTime();
                        else
                            taskTrigger.taskExpireDateTime = xmlDailyTrigger.EndBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    taskTrigger.enabled = xmlDailyTrigger.Enabled;
                    listTriggers.Add(taskTrigger);
                }

            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return listTriggers;
        }


        /// <summary>
        /// 3.GetWeeklyTrigger(Trigger,TaskTriggerList)-Converts Remote task Trigger and adds the converted Trigger to the last passed TaskTriggerList 
        /// </summary>
        /// <param name="">Converts Remote task Trigger and adds the converted Trigger to the last passed TaskTriggerList </param>
        /// <returns>Returns the TaskTriggerList</returns>
        public IList<TaskTriggers> GetWeeklyTrigger(Trigger trigger, IList<TaskTriggers> listTriggers)
        {
            try
            {
                if (TaskTriggerType.Weekly == trigger.TriggerType)
                {
                    WeeklyTrigger xmlWeeklyTrigger = (WeeklyTrigger)trigger;
                    TaskTriggers taskTrigger = new TaskTriggers();

                    // Stores the week interval and the day-of-week flags as the scheduler reports
                    // them.
                    taskTrigger.taskRecurWeeks = xmlWeeklyTrigger.WeeksInterval;
                    taskTrigger.taskDaysOfWeek = xmlWeeklyTrigger.DaysOfWeek;
                    taskTrigger.triggerType = xmlWeeklyTrigger.TriggerType;
                    if (xmlWeeklyTrigger.StartBoundary.Kind == DateTimeKind.Utc)
                    {
                        taskTrigger.advIsSyncAcrossTimeZones = true;
                        taskTrigger.taskStartDateTime = xmlWeeklyTrigger.StartBoundary;
                    }
                    else
                    {
                        taskTrigger.advIsSyncAcrossTimeZones = false;
                        taskTrigger.taskStartDateTime = xmlWeeklyTrigger.StartBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    taskTrigger.delayTaskUpto = GetTimeSpanInSeconds(xmlWeeklyTrigger.RandomDelay) == "0" ? null : GetTimeSpanInSeconds(xmlWeeklyTrigger.RandomDelay);
                    taskTrigger.taskRepeatFrequency = GetTimeSpanInMinutes(xmlWeeklyTrigger.Repetition.Interval) == "0" ? null : GetTimeSpanInMinutes(xmlWeeklyTrigger.Repetition.Interval);
                    taskTrigger.taskRepeatDuration = GetTimeSpanInMinutes(xmlWeeklyTrigger.Repetition.Duration) == "0" ? null : GetTimeSpanInMinutes(xmlWeeklyTrigger.Repetition.Duration);
                    taskTrigger.stopAllTask = xmlWeeklyTrigger.Repetition.StopAtDurationEnd;
                    taskTrigger.stopLongrunTask = GetTimeSpanInMinutes(xmlWeeklyTrigger.ExecutionTimeLimit) == "0" ? null : GetTimeSpanInMinutes(xmlWeeklyTrigger.ExecutionTimeLimit);
                    var eb = xmlWeeklyTrigger.EndBoundary;
                    if (eb.Kind == DateTimeKind.Utc)
                    {
                        taskTrigger.expireIsSyncAcrossTimeZones = true;
                        taskTrigger.taskExpireDateTime = xmlWeeklyTrigger.EndBoundary;
                    }
                    else
                    {
                        taskTrigger.expireIsSyncAcrossTimeZones = false;
                        if (xmlWeeklyTrigger.EndBoundary.Year == DateTime.MaxValue.Year || xmlWeeklyTrigger.EndBoundary.Year == DateTime.MinValue.Year)
                            taskTrigger.taskExpireDateTime = xmlWeeklyTrigger.EndBoundary.ToUniversalTime();
                        else
                            taskTrigger.taskExpireDateTime = xmlWeeklyTrigger.EndBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    taskTrigger.enabled = xmlWeeklyTrigger.Enabled;
                    listTriggers.Add(taskTrigger);
                }

            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return listTriggers;
        }
        /// <summary>
        /// 4.GetMonthlyTrigger(Trigger,TaskTriggerList)-Converts Remote task Trigger and adds the converted Trigger to the last passed TaskTriggerList 
        /// </summary>
        /// <param name="">Converts Remote task Trigger and adds the converted Trigger to the last passed TaskTriggerList </param>
        /// <returns>Returns the TaskTriggerList</returns>
        public IList<TaskTriggers> GetMonthlyTrigger(Trigger trigger, IList<TaskTriggers> listTriggers)
        {
            try
            {
                if (TaskTriggerType.Monthly == trigger.TriggerType)
                {
                    MonthlyTrigger xmlMonthlyTrigger = (MonthlyTrigger)trigger;
                    TaskTriggers taskTrigger = new TaskTriggers();

                    // MonthsOfYear is a flags value.
                    taskTrigger.taskRecurMonths = xmlMonthlyTrigger.MonthsOfYear;

                    taskTrigger.taskDaysOfMonth = xmlMonthlyTrigger.DaysOfMonth;
                    // The scheduler's "last day of month" flag becomes an extra explicit day
                    // number added after the listed days.
                    if (xmlMonthlyTrigger.RunOnLastDayOfMonth)
                    {
                        // The parse only succeeds when the flags' text is a single full English
                        // month name, for example "March" gives 3. A combination such as "January,
                        // March" does not parse and throws, which surfaces as DAOException; a
                        // trigger without the last-day flag never needs the month.
                        var val = DateTime.ParseExact(taskTrigger.taskRecurMonths.ToString(), "MMMM", CultureInfo.InvariantCulture).Month;
                        var combinedArray = new List<int>();
                        for (var i = 0; i < taskTrigger.taskDaysOfMonth.Length; i++)
                        {
                            combinedArray.Add(xmlMonthlyTrigger.DaysOfMonth[i]);
                        }

                        // The length comes from the current UTC year and the parsed month. For
                        // example, February gives 29 in a leap year and 28 otherwise, so the
                        // stored day depends on when the trigger is read.
                        var daysInMonth = DateTime.DaysInMonth(DateTime.UtcNow.Year, val);
                        combinedArray.Add(daysInMonth);
                        // The result replaces the original array. The listed days come first and
                        // the last-day number comes last, and it can repeat a day already listed.
                        taskTrigger.taskDaysOfMonth = combinedArray.ToArray();
                    }

                    taskTrigger.triggerType = xmlMonthlyTrigger.TriggerType;
                    // Same start handling as the other trigger types.
                    var sb = xmlMonthlyTrigger.StartBoundary;
                    if (sb.Kind == DateTimeKind.Utc)
                    {
                        taskTrigger.advIsSyncAcrossTimeZones = true;
                        taskTrigger.taskStartDateTime = xmlMonthlyTrigger.StartBoundary;
                    }
                    else
                    {
                        taskTrigger.advIsSyncAcrossTimeZones = false;
                        taskTrigger.taskStartDateTime = xmlMonthlyTrigger.StartBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    taskTrigger.delayTaskUpto = GetTimeSpanInSeconds(xmlMonthlyTrigger.RandomDelay) == "0" ? null : GetTimeSpanInSeconds(xmlMonthlyTrigger.RandomDelay);
                    taskTrigger.taskRepeatFrequency = GetTimeSpanInMinutes(xmlMonthlyTrigger.Repetition.Interval) == "0" ? null : GetTimeSpanInMinutes(xmlMonthlyTrigger.Repetition.Interval);
                    taskTrigger.taskRepeatDuration = GetTimeSpanInMinutes(xmlMonthlyTrigger.Repetition.Duration) == "0" ? null : GetTimeSpanInMinutes(xmlMonthlyTrigger.Repetition.Duration);
                    taskTrigger.stopAllTask = xmlMonthlyTrigger.Repetition.StopAtDurationEnd;
                    taskTrigger.stopLongrunTask = GetTimeSpanInMinutes(xmlMonthlyTrigger.ExecutionTimeLimit) == "0" ? null : GetTimeSpanInMinutes(xmlMonthlyTrigger.ExecutionTimeLimit);
                    var eb = xmlMonthlyTrigger.EndBoundary;
                    if (eb.Kind == DateTimeKind.Utc)
                    {
                        taskTrigger.expireIsSyncAcrossTimeZones = true;
                        taskTrigger.taskExpireDateTime = xmlMonthlyTrigger.EndBoundary;
                    }
                    else
                    {
                        taskTrigger.expireIsSyncAcrossTimeZones = false;
                        // Same range guard on the end boundary as the other trigger types.
                        if (xmlMonthlyTrigger.EndBoundary.Year == DateTime.MaxValue.Year || xmlMonthlyTrigger.EndBoundary.Year == DateTime.MinValue.Year)
                            taskTrigger.taskExpireDateTime = xmlMonthlyTrigger.EndBoundary.ToUniversalTime();
                        else
                            taskTrigger.taskExpireDateTime = xmlMonthlyTrigger.EndBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    taskTrigger.enabled = xmlMonthlyTrigger.Enabled;
                    listTriggers.Add(taskTrigger);
                }

            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return listTriggers;
        }

        /// <summary>
        /// 5.GetMonthlyDOWTrigger(Trigger,TaskTriggerList)-Converts Remote task Trigger and adds the converted Trigger to the last passed TaskTriggerList On specific day of the month
        /// </summary>
        /// <param name="">Converts Remote task Trigger and adds the converted Trigger to the last passed TaskTriggerList </param>
        /// <returns>Returns the TaskTriggerList</returns>
        public IList<TaskTriggers> GetMonthlyDOWTrigger(Trigger trigger, IList<TaskTriggers> listTriggers)
        {
            try
            {
                if (TaskTriggerType.MonthlyDOW == trigger.TriggerType)
                {
                    MonthlyDOWTrigger xmlMonthlyDOWTrigger = (MonthlyDOWTrigger)trigger;

                    TaskTriggers taskTrigger = new TaskTriggers();
                    // Stores which months, which weeks of the month and which weekdays as
                    // scheduler flags. No conversion to month numbers is done here, unlike
                    // GetMonthlyTrigger.
                    taskTrigger.taskRecurMonths = xmlMonthlyDOWTrigger.MonthsOfYear;
                    taskTrigger.taskMonthOnWeek = xmlMonthlyDOWTrigger.WeeksOfMonth;
                    taskTrigger.taskDaysOfWeek = xmlMonthlyDOWTrigger.DaysOfWeek;

                    taskTrigger.triggerType = xmlMonthlyDOWTrigger.TriggerType;
                    // Same start handling as the other trigger types.
                    if (xmlMonthlyDOWTrigger.StartBoundary.Kind == DateTimeKind.Utc)
                    {
                        taskTrigger.advIsSyncAcrossTimeZones = true;
                        taskTrigger.taskStartDateTime = xmlMonthlyDOWTrigger.StartBoundary;
                    }
                    else
                    {
                        taskTrigger.advIsSyncAcrossTimeZones = false;
                        taskTrigger.taskStartDateTime = xmlMonthlyDOWTrigger.StartBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    taskTrigger.delayTaskUpto = GetTimeSpanInSeconds(xmlMonthlyDOWTrigger.RandomDelay) == "0" ? null : GetTimeSpanInSeconds(xmlMonthlyDOWTrigger.RandomDelay);
                    taskTrigger.taskRepeatFrequency = GetTimeSpanInMinutes(xmlMonthlyDOWTrigger.Repetition.Interval) == "0" ? null : GetTimeSpanInMinutes(xmlMonthlyDOWTrigger.Repetition.Interval);
                    taskTrigger.taskRepeatDuration = GetTimeSpanInMinutes(xmlMonthlyDOWTrigger.Repetition.Duration) == "0" ? null : GetTimeSpanInMinutes(xmlMonthlyDOWTrigger.Repetition.Duration);
                    taskTrigger.stopAllTask = xmlMonthlyDOWTrigger.Repetition.StopAtDurationEnd;
                    taskTrigger.stopLongrunTask = GetTimeSpanInMinutes(xmlMonthlyDOWTrigger.ExecutionTimeLimit) == "0" ? null : GetTimeSpanInMinutes(xmlMonthlyDOWTrigger.ExecutionTimeLimit);
                    var eb = xmlMonthlyDOWTrigger.EndBoundary;
                    if (eb.Kind == DateTimeKind.Utc)
                    {
                        taskTrigger.expireIsSyncAcrossTimeZones = true;
                        taskTrigger.taskExpireDateTime = xmlMonthlyDOWTrigger.EndBoundary;
                    }
                    else
                    {
                        taskTrigger.expireIsSyncAcrossTimeZones = false;
                        // Same range guard on the end boundary as the other trigger types.
                        if (xmlMonthlyDOWTrigger.EndBoundary.Year == DateTime.MaxValue.Year || xmlMonthlyDOWTrigger.EndBoundary.Year == DateTime.MinValue.Year)
                            taskTrigger.taskExpireDateTime = xmlMonthlyDOWTrigger.EndBoundary.ToUniversalTime();
                        else
                            taskTrigger.taskExpireDateTime = xmlMonthlyDOWTrigger.EndBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    taskTrigger.enabled = xmlMonthlyDOWTrigger.Enabled;
                    listTriggers.Add(taskTrigger);
                }

            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return listTriggers;
        }

        ///<summary>6.GetBootTrigger(Trigger,TaskTriggerList)-Converts Remote task Trigger and adds the converted Trigger to the last passed TaskTriggerList </summary>
        ///<returns>Returns the TaskTriggerList</returns>
        public IList<TaskTriggers> GetBootTrigger(Trigger trigger, IList<TaskTriggers> listTriggers)
        {
            try
            {
                if (TaskTriggerType.Boot == trigger.TriggerType)
                {
                    BootTrigger xmlBootTrigger = (BootTrigger)trigger;
                    TaskTriggers taskTrigger = new TaskTriggers();
                    taskTrigger.triggerType = xmlBootTrigger.TriggerType;
                    // Boot triggers still carry a start boundary, converted the same way as for
                    // the other trigger types.
                    if (xmlBootTrigger.StartBoundary.Kind == DateTimeKind.Utc)
                    {
                        taskTrigger.advIsSyncAcrossTimeZones = true;
                        taskTrigger.taskStartDateTime = xmlBootTrigger.StartBoundary;
                    }
                    else
                    {
                        taskTrigger.advIsSyncAcrossTimeZones = false;
                        taskTrigger.taskStartDateTime = xmlBootTrigger.StartBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    // Boot triggers fill delayTaskUpto from the fixed Delay, not from RandomDelay
                    // as the other trigger types do.
                    taskTrigger.delayTaskUpto = GetTimeSpanInSeconds(xmlBootTrigger.Delay) == "0" ? null : GetTimeSpanInSeconds(xmlBootTrigger.Delay);
                    taskTrigger.taskRepeatFrequency = GetTimeSpanInMinutes(xmlBootTrigger.Repetition.Interval) == "0" ? null : GetTimeSpanInMinutes(xmlBootTrigger.Repetition.Interval);
                    taskTrigger.taskRepeatDuration = GetTimeSpanInMinutes(xmlBootTrigger.Repetition.Duration) == "0" ? null : GetTimeSpanInMinutes(xmlBootTrigger.Repetition.Duration);
                    taskTrigger.stopAllTask = xmlBootTrigger.Repetition.StopAtDurationEnd;
                    taskTrigger.stopLongrunTask = GetTimeSpanInMinutes(xmlBootTrigger.ExecutionTimeLimit) == "0" ? null : GetTimeSpanInMinutes(xmlBootTrigger.ExecutionTimeLimit);
                    var eb = xmlBootTrigger.EndBoundary;
                    if (eb.Kind == DateTimeKind.Utc)
                    {
                        taskTrigger.expireIsSyncAcrossTimeZones = true;
                        taskTrigger.taskExpireDateTime = xmlBootTrigger.EndBoundary;
                    }
                    else
                    {
                        taskTrigger.expireIsSyncAcrossTimeZones = false;
                        // Same range guard on the end boundary as the other trigger types.
                        if (xmlBootTrigger.EndBoundary.Year == DateTime.MaxValue.Year || xmlBootTrigger.EndBoundary.Year == DateTime.MinValue.Year)
                            taskTrigger.taskExpireDateTime = xmlBootTrigger.EndBoundary.ToUniversalTime();
                        else
                            taskTrigger.taskExpireDateTime = xmlBootTrigger.EndBoundary.AddMinutes(timeDiffereneceOffset);
                    }
                    taskTrigger.enabled = xmlBootTrigger.Enabled;
                    listTriggers.Add(taskTrigger);
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return listTriggers;
        }

        #endregion

        #endregion
    }
}
