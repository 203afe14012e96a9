/*
 * Converts between the application's TaskTriggers and WindowsTask objects and the Windows Task
 * Scheduler objects from Microsoft.Win32.TaskScheduler, in both directions. To write,
 * AddUpdateTriggers picks a scheduler trigger class from triggerType and creates it with
 * placeholder arguments. An Add*Trigger helper then overwrites those values, using
 * SetStartBoundary, SetEndBoundary and the string-to-TimeSpan lookups, before the trigger is
 * appended to the TaskDefinition. To read, GetCompleteTaskProperties loads a definition from a
 * file and passes one WindowsTask through a chain of Get* methods, each filling one area and
 * returning the same object. Most methods rethrow failures as DAOException, carrying the original
 * message and the original's inner exception.
 */
using System;
using System.Collections.Generic;
using TracerX;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System.Security.Principal;
using Melretro.SQLEnterpriseJobManager.Core.Tasks;
using TaskSettings = Melretro.SQLEnterpriseJobManager.Core.Domain.TaskSettings;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class TaskDAO : ITaskDAO
    {
        /// <summary>
        /// Copies a daily schedule onto the trigger: boundaries, day interval, then the optional
        /// random delay, repetition and run-time limit, and finally the enabled flag. taskRecurDays
        /// is cast to short, so it must fit that range.
        /// </summary>
        private void AddDailyTrigger(DailyTrigger dailyTr, TaskTriggers remTkTrigger)
        {
            try
            {
                dailyTr.StartBoundary = SetStartBoundary(remTkTrigger);
                dailyTr.EndBoundary = SetEndBoundary(remTkTrigger);
                dailyTr.DaysInterval = (short)remTkTrigger.taskRecurDays;
                // A null delay leaves RandomDelay at the trigger's default. Otherwise the value
                // goes through Convert.ToInt32 and is read as seconds, so 90 gives a random delay
                // of 1 minute 30 seconds. A value that cannot convert throws, and the catch below
                // wraps it.
                if (remTkTrigger.delayTaskUpto != null)
                {
                    int iRandDelay = Convert.ToInt32(remTkTrigger.delayTaskUpto);
                    TimeSpan RandDelay = TimeSpan.FromSeconds(iRandDelay);
                    dailyTr.RandomDelay = RandDelay;
                }
                // Repetition is set only when both frequency and duration are present; if either
                // is null, the trigger gets no repetition at all. stopAllTask is passed as the
                // third SetRepetition argument.
                if ((remTkTrigger.taskRepeatFrequency != null) && (remTkTrigger.taskRepeatDuration != null))
                {
                    TimeSpan taskRepeatFreq = SetTaskRepeatFrequency(remTkTrigger);
                    TimeSpan taskRepeatDur = SetTaskRepeatDuration(remTkTrigger);
                    dailyTr.SetRepetition(taskRepeatFreq, taskRepeatDur, remTkTrigger.stopAllTask);
                }
                // The run-time limit comes from the fixed string table in SetStopLongRunTask, so
                // unlisted values become one day.
                if (remTkTrigger.stopLongrunTask != null)
                {
                    TimeSpan stoplongrunTask = SetStopLongRunTask(remTkTrigger);
                    dailyTr.ExecutionTimeLimit = stoplongrunTask;
                }
                dailyTr.Enabled = remTkTrigger.enabled;
            }
            catch (Exception em)
            {
                // Wrapping keeps em.Message and em.InnerException, so callers receive a
                // DAOException whatever the scheduler library threw.
                throw new DAOException(em.Message, em.InnerException);
            }
        }


        /// <summary>
        /// Same sequence as AddDailyTrigger, with a week interval and a day-of-week mask in place
        /// of a day interval.
        /// </summary>
        private void AddWeeklyTrigger(WeeklyTrigger weeklyTr, TaskTriggers remTkTrigger)
        {
            try
            {
                weeklyTr.StartBoundary = SetStartBoundary(remTkTrigger);
                weeklyTr.EndBoundary = SetEndBoundary(remTkTrigger);
                weeklyTr.WeeksInterval = (short)remTkTrigger.taskRecurWeeks;
                // Clearing the mask first drops the Sunday placeholder set by AddUpdateTriggers,
                // so the OR loop below starts from no days.
                weeklyTr.DaysOfWeek = 0;
                // A non-zero combined flags value in taskDaysOfWeek wins. Only when it is zero is
                // the taskDaysOfWeeks collection ORed together; for example, Monday and Friday
                // give a mask with both bits set.
                if (remTkTrigger.taskDaysOfWeek != 0)
                {
                    weeklyTr.DaysOfWeek = remTkTrigger.taskDaysOfWeek;
                }
                else
                {
                    // If taskDaysOfWeeks is null here, foreach throws NullReferenceException,
                    // which the catch wraps as a DAOException.
                    foreach (DaysOfTheWeek d in remTkTrigger.taskDaysOfWeeks)
                    {
                        weeklyTr.DaysOfWeek = (weeklyTr.DaysOfWeek | d);
                    }

                }
                if (remTkTrigger.delayTaskUpto != null)
                {
                    int iRandDelay = Convert.ToInt32(remTkTrigger.delayTaskUpto);
                    TimeSpan RandDelay = TimeSpan.FromSeconds(iRandDelay);
                    weeklyTr.RandomDelay = RandDelay;
                }
                if ((remTkTrigger.taskRepeatFrequency != null) && (remTkTrigger.taskRepeatDuration != null))
                {
                    TimeSpan taskRepeatFreq = SetTaskRepeatFrequency(remTkTrigger);
                    TimeSpan taskRepeatDur = SetTaskRepeatDuration(remTkTrigger);
                    weeklyTr.SetRepetition(taskRepeatFreq, taskRepeatDur, remTkTrigger.stopAllTask);
                }
                if (remTkTrigger.stopLongrunTask != null)
                {
                    TimeSpan stoplongrunTask = SetStopLongRunTask(remTkTrigger);
                    weeklyTr.ExecutionTimeLimit = stoplongrunTask;
                }
                weeklyTr.Enabled = remTkTrigger.enabled;

            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }
        }

        /// <summary>
        /// Same sequence for a day-of-month schedule. MonthsOfYear and DaysOfMonth are copied as
        /// given and replace the constructor's placeholder of day 1 in all months.
        /// </summary>
        private void AddMonthlyTrigger(MonthlyTrigger monthlyTr, TaskTriggers remTkTrigger)
        {
            try
            {
                monthlyTr.StartBoundary = SetStartBoundary(remTkTrigger);
                monthlyTr.EndBoundary = SetEndBoundary(remTkTrigger);
                monthlyTr.MonthsOfYear = remTkTrigger.taskRecurMonths;
                monthlyTr.DaysOfMonth = remTkTrigger.taskDaysOfMonth;
                if (remTkTrigger.delayTaskUpto != null)
                {
                    int iRandDelay = Convert.ToInt32(remTkTrigger.delayTaskUpto);
                    TimeSpan RandDelay = TimeSpan.FromSeconds(iRandDelay);
                    monthlyTr.RandomDelay = RandDelay;
                }
                if ((remTkTrigger.taskRepeatFrequency != null) && (remTkTrigger.taskRepeatDuration != null))
                {
                    TimeSpan taskRepeatFreq = SetTaskRepeatFrequency(remTkTrigger);
                    TimeSpan taskRepeatDur = SetTaskRepeatDuration(remTkTrigger);
                    monthlyTr.SetRepetition(taskRepeatFreq, taskRepeatDur, remTkTrigger.stopAllTask);
                }
                if (remTkTrigger.stopLongrunTask != null)
                {
                    TimeSpan stoplongrunTask = SetStopLongRunTask(remTkTrigger);
                    monthlyTr.ExecutionTimeLimit = stoplongrunTask;
                }
                monthlyTr.Enabled = remTkTrigger.enabled;
            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }
        }



        /// <summary>
        /// Same sequence for a "which week, which weekday" schedule. Unlike the weekly helper, this
        /// one reads only the combined taskDaysOfWeek value and never the taskDaysOfWeeks
        /// collection.
        /// </summary>
        private void AddMonthlyDOWTrigger(MonthlyDOWTrigger monthlyDowTr, TaskTriggers remTkTrigger)
        {
            try
            {
                monthlyDowTr.StartBoundary = SetStartBoundary(remTkTrigger);
                monthlyDowTr.EndBoundary = SetEndBoundary(remTkTrigger);
                monthlyDowTr.MonthsOfYear = remTkTrigger.taskRecurMonths;
                monthlyDowTr.WeeksOfMonth = remTkTrigger.taskMonthOnWeek;
                monthlyDowTr.DaysOfWeek = remTkTrigger.taskDaysOfWeek;
                if (remTkTrigger.delayTaskUpto != null)
                {
                    int iRandDelay = Convert.ToInt32(remTkTrigger.delayTaskUpto);
                    TimeSpan RandDelay = TimeSpan.FromSeconds(iRandDelay);
                    monthlyDowTr.RandomDelay = RandDelay;
                }
                if ((remTkTrigger.taskRepeatFrequency != null) && (remTkTrigger.taskRepeatDuration != null))
                {
                    TimeSpan taskRepeatFreq = SetTaskRepeatFrequency(remTkTrigger);
                    TimeSpan taskRepeatDur = SetTaskRepeatDuration(remTkTrigger);
                    monthlyDowTr.SetRepetition(taskRepeatFreq, taskRepeatDur, remTkTrigger.stopAllTask);
                }
                if (remTkTrigger.stopLongrunTask != null)
                {
                    TimeSpan stoplongrunTask = SetStopLongRunTask(remTkTrigger);
                    monthlyDowTr.ExecutionTimeLimit = stoplongrunTask;
                }
                monthlyDowTr.Enabled = remTkTrigger.enabled;
            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }
        }

        /// <summary>
        /// Maps the repeat-frequency string, in minutes, to a TimeSpan by exact string match. Only
        /// "5", "10", "15" and "30" are recognised. Any other value, including "60", null or " 5"
        /// with a space, keeps the one-hour default.
        /// </summary>
        public TimeSpan SetTaskRepeatFrequency(TaskTriggers remTkTrigger)
        {
            TimeSpan taskRepeatFrequency= TimeSpan.FromHours(1);
            try
            {
                if (remTkTrigger.taskRepeatFrequency == "5")
                {
                    taskRepeatFrequency = TimeSpan.FromMinutes(5);
                }
                else if (remTkTrigger.taskRepeatFrequency == "10")
                {
                    taskRepeatFrequency = TimeSpan.FromMinutes(10);
                }
                else if (remTkTrigger.taskRepeatFrequency == "15")
                {
                    taskRepeatFrequency = TimeSpan.FromMinutes(15);
                }
                else if (remTkTrigger.taskRepeatFrequency == "30")
                {
                    taskRepeatFrequency = TimeSpan.FromMinutes(30);
                }

            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }
            return taskRepeatFrequency;

        }

        /// <summary>
        /// Maps the repeat-duration string, in minutes, by exact match: "15", "30", "60" and "720"
        /// (12 hours), plus "0", which gives TimeSpan.Zero. Anything else keeps the one-day
        /// default.
        /// </summary>
        public TimeSpan SetTaskRepeatDuration(TaskTriggers remTkTrigger)
        {
            TimeSpan taskRepeatDuration= TimeSpan.FromDays(1);
            try
            {
                if (remTkTrigger.taskRepeatDuration == "15")
                {
                    taskRepeatDuration = TimeSpan.FromMinutes(15);
                }
                else if (remTkTrigger.taskRepeatDuration == "30")
                {
                    taskRepeatDuration = TimeSpan.FromMinutes(30);
                }
                else if (remTkTrigger.taskRepeatDuration == "60")
                {
                    taskRepeatDuration = TimeSpan.FromHours(1);
                }
                else if (remTkTrigger.taskRepeatDuration == "720")
                {
                    taskRepeatDuration = TimeSpan.FromHours(12);
                }
                else if (remTkTrigger.taskRepeatDuration == "0")
                {
                    taskRepeatDuration = TimeSpan.FromHours(0);
                }

            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }
            return taskRepeatDuration;
        }

        /// <summary>
        /// Maps the run-time limit string, in minutes, by exact match. For example, "240" gives 4
        /// hours and "4320" gives 3 days (4320 / 60 / 24). Unlisted strings keep the one-day
        /// default.
        /// </summary>
        public TimeSpan SetStopLongRunTask(TaskTriggers remTkTrigger)
        {
            TimeSpan stopLongrunTask= TimeSpan.FromDays(1);
            try
            {
                if (remTkTrigger.stopLongrunTask == "30")
                {
                    stopLongrunTask = TimeSpan.FromMinutes(30);
                }
                else if (remTkTrigger.stopLongrunTask == "60")
                {
                    stopLongrunTask = TimeSpan.FromHours(1);
                }
                else if (remTkTrigger.stopLongrunTask == "120")
                {
                    stopLongrunTask = TimeSpan.FromHours(2);
                }
                else if (remTkTrigger.stopLongrunTask == "240")
                {
                    stopLongrunTask = TimeSpan.FromHours(4);
                }
                else if (remTkTrigger.stopLongrunTask == "480")
                {
                    stopLongrunTask = TimeSpan.FromHours(8);
                }
                else if (remTkTrigger.stopLongrunTask == "720")
                {
                    stopLongrunTask = TimeSpan.FromHours(12);
                }
                else if (remTkTrigger.stopLongrunTask == "4320")
                {
                    stopLongrunTask =TimeSpan.FromDays(3);
                }

            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }
            return stopLongrunTask;

        }

        /// <summary>
        /// Builds one scheduler trigger from remTkTrigger and appends it to taskdef.Triggers. There
        /// is no try block here, so DAOExceptions from the helpers reach the caller unchanged. A
        /// triggerType with no case below adds nothing and raises no error.
        /// </summary>
        public void AddUpdateTriggers(TaskDefinition taskdef, TaskTriggers remTkTrigger)
        {
            switch (remTkTrigger.triggerType)
            {
                case TaskTriggerType.Time:
                    // The Time, Registration, Boot, Logon, Idle, Event and SessionStateChange
                    // cases call helpers in TaskDAO's other parts; only the calendar-based helpers
                    // are in this part.
                    TimeTrigger oneTimetrig = new TimeTrigger();
                    AddOneTimeTrigger(oneTimetrig, remTkTrigger);
                    taskdef.Triggers.Add(oneTimetrig);
                    break;

                case TaskTriggerType.Daily:
                    // The interval 1 passed to the constructor is a placeholder; AddDailyTrigger
                    // overwrites it from taskRecurDays.
                    DailyTrigger daily = new DailyTrigger(1);
                    AddDailyTrigger(daily, remTkTrigger);
                    taskdef.Triggers.Add(daily);
                    break;

                case TaskTriggerType.Weekly:
                    // The Sunday and every-week arguments are placeholders; AddWeeklyTrigger
                    // resets the day mask to 0 and sets the interval itself.
                    WeeklyTrigger weekly = new WeeklyTrigger(DaysOfTheWeek.Sunday, 1);
                    AddWeeklyTrigger(weekly, remTkTrigger);
                    taskdef.Triggers.Add(weekly);
                    break;

                case TaskTriggerType.Monthly:
                    // Day 1 in all months is a placeholder that AddMonthlyTrigger replaces with
                    // the stored months and days.
                    MonthlyTrigger monthly = new MonthlyTrigger(1, MonthsOfTheYear.AllMonths);
                    AddMonthlyTrigger(monthly, remTkTrigger);
                    taskdef.Triggers.Add(monthly);
                    break;

                case TaskTriggerType.MonthlyDOW:
                    // All three constructor arguments are placeholders that AddMonthlyDOWTrigger
                    // overwrites.
                    MonthlyDOWTrigger monthlyDOW = new MonthlyDOWTrigger(DaysOfTheWeek.Sunday, MonthsOfTheYear.AllMonths, WhichWeek.FirstWeek);
                    AddMonthlyDOWTrigger(monthlyDOW, remTkTrigger);
                    taskdef.Triggers.Add(monthlyDOW);
                    break;

                case TaskTriggerType.Registration:
                    RegistrationTrigger registration = new RegistrationTrigger();
                    AddRegTrigger(registration, remTkTrigger);
                    taskdef.Triggers.Add(registration);
                    break;

                case TaskTriggerType.Boot:
                    BootTrigger boot = new BootTrigger();
                    AtStartUpTrigger(boot, remTkTrigger);
                    taskdef.Triggers.Add(boot);
                    break;

                case TaskTriggerType.Logon:
                    LogonTrigger logon = new LogonTrigger();
                    AddLogOnTrigger(logon, remTkTrigger);
                    taskdef.Triggers.Add(logon);
                    break;

                case TaskTriggerType.Idle:
                    IdleTrigger idle = new IdleTrigger();
                    AddIdleTrigger(idle, remTkTrigger);
                    taskdef.Triggers.Add(idle);
                    break;

                case TaskTriggerType.Event:
                    EventTrigger eventtrigger = new EventTrigger();
                    AddEventTrigger(eventtrigger, remTkTrigger);
                    taskdef.Triggers.Add(eventtrigger);
                    break;

                case TaskTriggerType.SessionStateChange:
                    SessionStateChangeTrigger statechange = new SessionStateChangeTrigger();
                    AddSessionTrigger(statechange, remTkTrigger);
                    // StateChange is assigned after AddSessionTrigger returns, so this value
                    // replaces anything that helper set.
                    statechange.StateChange = remTkTrigger.sessionStateType;
                    taskdef.Triggers.Add(statechange);
                    break;

              }
        }

        /// <summary>
        /// Loads the task definition stored at taskPath and fills a new WindowsTask from it.
        /// SetLoginParameters(instanceName) runs before the TaskService is created. The service is
        /// disposed when the using block ends, so every read of td1 happens inside it.
        /// </summary>
        public WindowsTask GetCompleteTaskProperties(string taskPath, string serverName, string instanceName)
        {
            WindowsTask windowsTask = new WindowsTask();
            try
            {
                SetLoginParameters(instanceName);
                using (TaskService ts = new TaskService())
                {
                    // fetch task definition with the retrieved information
                    TaskDefinition td1 = ts.NewTaskFromFile(taskPath);
                    // nextRun and lastRun are reset to the default DateTime; nothing in this
                    // method reads run history.
                    windowsTask.nextRun = new DateTime();
                    windowsTask.lastRun = new DateTime();
                    windowsTask.Author = td1.RegistrationInfo.Author;
                    windowsTask.path = td1.RegistrationInfo.URI;
                    windowsTask.serverName = serverName;
                    windowsTask.instanceName=instanceName;

                    
                    //fetch other parameters

                    windowsTask = GetActionsCompleteInfo(td1, windowsTask);
                    // Each Get* call returns the same object it was given, so reassigning
                    // windowsTask only passes it along the chain. Author is set again by
                    // GetGeneralTabSettings from the same RegistrationInfo field.
                    windowsTask = GetSecurityOptions(td1, windowsTask);
                    windowsTask = GetTaskSettings(td1, windowsTask);
                    windowsTask = GetTaskConditions(td1, windowsTask);
                    windowsTask = GetGeneralTabSettings(td1, windowsTask);
                    windowsTask = GetTaskTriggers(td1, windowsTask);
                }
            }
            catch (Exception em)
            {
                // Failures here include a missing or unreadable task file and errors rethrown by
                // the chained Get* methods.
                throw new DAOException(em.Message, em.InnerException);
            }
            return windowsTask;

        }

        /// <summary>
        /// Converts each supported action into a TaskActions record. Execute, ShowMessage,
        /// SendEmail and ComHandler actions are handled; a ComHandler keeps only its action type.
        /// Other action types are skipped.
        /// </summary>
        public WindowsTask GetActionsCompleteInfo(TaskDefinition td1, WindowsTask task)
        {
            IList<TaskActions> taskActions = new List<TaskActions>();
            int i;
            int AcCollCount = td1.Actions.Count;
            try
            {
                for (i = 0; i < AcCollCount; i++)
                {
                    if (td1.Actions[i].ActionType == TaskActionType.Execute)
                    {

                        ExecAction exeAction = (ExecAction)td1.Actions[i];
                        TaskActions tActions = new TaskActions();
                        tActions.actionType = exeAction.ActionType;
                        tActions.scriptPath = exeAction.Path;
                        tActions.arguments = exeAction.Arguments;
                        tActions.startIn = exeAction.WorkingDirectory;
                        taskActions.Add(tActions);
                        // task.actions is set to the shared list each time an action is added. If
                        // the definition has no supported actions, the existing task.actions value
                        // is left unchanged rather than replaced by an empty list.
                        task.actions = taskActions;

                    }
                    // These are separate if statements rather than else-if, but each action has
                    // exactly one ActionType, so at most one branch runs per index.
                    if (td1.Actions[i].ActionType == TaskActionType.ShowMessage)
                    {

                        ShowMessageAction exeAction = (ShowMessageAction)td1.Actions[i];
                        TaskActions tActions = new TaskActions();
                        tActions.actionType = exeAction.ActionType;
                        tActions.messageBody = exeAction.MessageBody;
                        tActions.title = exeAction.Title;
                        taskActions.Add(tActions);
                        task.actions = taskActions;

                    }
                    if (td1.Actions[i].ActionType == TaskActionType.SendEmail)
                    {

                        EmailAction exeAction = (EmailAction)td1.Actions[i];
                        TaskActions tActions = new TaskActions();
                        tActions.actionType = exeAction.ActionType;
                        tActions.emailTo = exeAction.To;
                        tActions.emailFrom = exeAction.From;
                        tActions.emailSubject = exeAction.Subject;
                        tActions.emailText = exeAction.Body;
                        tActions.smtpServer = exeAction.Server;
                        taskActions.Add(tActions);
                        task.actions = taskActions;

                    }
                    if (td1.Actions[i].ActionType == TaskActionType.ComHandler)
                    {
                        ComHandlerAction exeAction = (ComHandlerAction)td1.Actions[i];
                        TaskActions tActions = new TaskActions();
                        tActions.actionType = exeAction.ActionType;
                        taskActions.Add(tActions);
                        task.actions = taskActions;
                    }
                }
            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }

            return task;
        }

        /// <summary>
        /// Copies the principal's logon type, run level and user id into a new TaskSecurityOptions
        /// and attaches it to task.
        /// </summary>
        public WindowsTask GetSecurityOptions(TaskDefinition td1, WindowsTask task)
        {
            try
            {
                TaskSecurityOptions tsecure = new TaskSecurityOptions();
                tsecure.logonType = td1.Principal.LogonType;
                tsecure.runHigh = td1.Principal.RunLevel;
                tsecure.userAccount = td1.Principal.UserId;
                task.taskSecurityOptions = tsecure;
                
            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }
            return task;
        }

        /// <summary>
        /// Copies the definition's settings into a TaskSettings record. The TimeSpan values are
        /// converted by the GetTimeSpanIn* helpers: the expiry delete delay to days, the restart
        /// interval to minutes and the execution limit to hours.
        /// </summary>
        public WindowsTask GetTaskSettings(TaskDefinition td1, WindowsTask task)
        {
            try
            {
                TaskSettings tSet = new TaskSettings();
                tSet.allowOnDemand = td1.Settings.AllowDemandStart;
                tSet.deleteItAfter = GetTimeSpanInDays(td1.Settings.DeleteExpiredTaskAfter);
                tSet.taskInstancesPolicy = td1.Settings.MultipleInstances;
                tSet.rerunIfScheduledMissed = td1.Settings.StartWhenAvailable;
                tSet.ifFailsRestart = GetTimeSpanInMinutes(td1.Settings.RestartInterval);
                tSet.restartAttempts = td1.Settings.RestartCount;
                tSet.stopIfTaskRunMore = GetTimeSpanInHours(td1.Settings.ExecutionTimeLimit);
                tSet.forceStop = td1.Settings.AllowHardTerminate;
                tSet.taskCompatibility = td1.Settings.Compatibility;
                task.settings = tSet;
            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }
            return task;
        }

        /// <summary>
        /// Copies idle, power, network and wake settings into a TaskCondition. The idle wait
        /// timeout and idle duration are converted to minutes.
        /// </summary>
        public WindowsTask GetTaskConditions(TaskDefinition td1, WindowsTask task)
        {
            try
            {
                TaskCondition c = new TaskCondition();
                c.restartOnIdle = td1.Settings.IdleSettings.RestartOnIdle;
                c.runOnlyIfNetworkAvailable = td1.Settings.RunOnlyIfNetworkAvailable;
                c.stopOnBattery = td1.Settings.StopIfGoingOnBatteries;
                // startOnAc is filled from DisallowStartIfOnBatteries.
                c.startOnAc = td1.Settings.DisallowStartIfOnBatteries;
                c.stopOnIdle = td1.Settings.IdleSettings.StopOnIdleEnd;
                c.waitForIdle = GetTimeSpanInMinutes(td1.Settings.IdleSettings.WaitTimeout);
                c.wakeToRun = td1.Settings.WakeToRun;
                c.startOnIdle = GetTimeSpanInMinutes(td1.Settings.IdleSettings.IdleDuration);
                task.condition = c;
            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }
            return task;
        }

        /// <summary>
        /// Copies description, author, enabled and hidden flags from the definition onto task.
        /// </summary>
        public WindowsTask GetGeneralTabSettings(TaskDefinition td1, WindowsTask task)
        {
            try
            {
                task.description = td1.RegistrationInfo.Description;
                task.Author = td1.RegistrationInfo.Author;
                task.enabled = td1.Settings.Enabled;
                task.isHidden = td1.Settings.Hidden;
            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }
            return task;
        }


        /// <summary>
        /// Walks every trigger in the definition and dispatches on its type. The same list is
        /// handed to each Get*Trigger call, and that call's result is stored in task.triggers. When
        /// no trigger matches a case, including a definition with no triggers, task.triggers keeps
        /// its previous value.
        /// </summary>
        public WindowsTask GetTaskTriggers(TaskDefinition td1, WindowsTask task)
        {
            try
            {
                IList<TaskTriggers> triggers = new List<TaskTriggers>();
                int i;


                for (i = 0; i < td1.Triggers.Count; i++)
                {
                    switch (td1.Triggers[i].TriggerType)
                    {
                        case TaskTriggerType.Time:
                            task.triggers = GetOneTimeTrigger(td1.Triggers[i], triggers);
                            break;

                        case TaskTriggerType.Daily:
                            task.triggers = GetDailyTrigger(td1.Triggers[i], triggers);
                            break;

                        case TaskTriggerType.Weekly:
                            task.triggers = GetWeeklyTrigger(td1.Triggers[i], triggers);
                            break;

                        case TaskTriggerType.Monthly:
                            task.triggers = GetMonthlyTrigger(td1.Triggers[i], triggers);
                            break;

                        case TaskTriggerType.MonthlyDOW:
                            task.triggers = GetMonthlyDOWTrigger(td1.Triggers[i], triggers);
                            break;

                        case TaskTriggerType.Boot:
                            task.triggers = GetBootTrigger(td1.Triggers[i], triggers);
                            break;

                        case TaskTriggerType.Idle:
                            task.triggers = GetIdleTrigger(td1.Triggers[i], triggers);
                            break;

                        case TaskTriggerType.Logon:
                            task.triggers = GetLogOnTrigger(td1.Triggers[i], triggers);
                            break;

                        case TaskTriggerType.Event:
                            task.triggers = GetEventTrigger(td1.Triggers[i], triggers);
                            break;

                        case TaskTriggerType.Registration:
                            task.triggers = GetRegistrationTrigger(td1.Triggers[i], triggers);
                            break;

                        case TaskTriggerType.SessionStateChange:
                            task.triggers = GetSessionStateTrigger(td1.Triggers[i], triggers);
                            break;
                    }
                }
            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }
            return task;
        }

        /// <summary>
        /// Lists event log names on computerName through SystemEventEnumerator, removes duplicates
        /// from the list in place, and sorts it with the default string comparer.
        /// </summary>
        public IList<string> GetEventLogs(string computerName)
        {
            List<string> logs = new List<string>();
            try
            {
                logs = new List<string>(SystemEventEnumerator.GetEventLogs(computerName));
                SystemEventEnumerator.RemoveDuplicates<string>(logs);
                logs.Sort();
            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }
            return logs;

        }

        /// <summary>
        /// Lists event providers for one log on computerName, sorted. Unlike GetEventLogs,
        /// duplicates are not removed here.
        /// </summary>
        public IList<string> GetProvidersforEvents(string log, string computerName)
        {
            List<string> logs = new List<string>();
            try
            {
                logs = new List<string>(SystemEventEnumerator.GetEventProviders(computerName, log, false));
                logs.Sort();
            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }
            return logs;
        }

        /// <summary>
        /// Works out a trigger's start boundary from taskStartDateTime. .Value is read before the
        /// try, so a null start time throws InvalidOperationException unwrapped instead of a
        /// DAOException.
        /// </summary>
        public DateTime SetStartBoundary(TaskTriggers remTkTrigger)
        {
            DateTime startBoundary = DateTime.MinValue;
            DateTime taskStartDateTime = remTkTrigger.taskStartDateTime.Value;
            try
            {
                
                // With sync across time zones, the clock value is kept and only its Kind is
                // relabelled as UTC; no conversion happens.
                if (remTkTrigger.advIsSyncAcrossTimeZones)
                {
                    startBoundary = DateTime.SpecifyKind(taskStartDateTime, DateTimeKind.Utc);
                }
                else
                {
                    // A start in year 1, the year of DateTime.MinValue, is treated as unset and
                    // returned as DateTime.MinValue, with no offset applied.
                    if (taskStartDateTime.Year == DateTime.MinValue.Year)
                    {
                        startBoundary = DateTime.MinValue;
                    }
                    else
                    {
                        // Otherwise timeDiffereneceOffset minutes are subtracted; for example, an
                        // offset of 60 turns a 10:00 start into 09:00, and a negative offset moves
                        // the start later.
                        startBoundary = taskStartDateTime.AddMinutes(-timeDiffereneceOffset);

                    }
                }
            }
            catch (Exception em)
            {
                throw new DAOException(em.Message, em.InnerException);
            }
            return startBoundary;

        }


    }
}
