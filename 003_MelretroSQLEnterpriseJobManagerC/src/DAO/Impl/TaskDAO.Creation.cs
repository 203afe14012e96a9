/*
 * Builds a Windows Task Scheduler task on a remote server from a WindowsTask model, then records
 * the task and its XML in the SQL Server repository. CreateTask first calls SetLoginParameters,
 * which fills the shared fields targetServer, userName, accountDomain, password and
 * monitorTaskStatus that every later step reads. It then opens a TaskService connection, fills a
 * fresh TaskDefinition through the Set...Tab methods, registers it in the scheduler's root folder
 * and saves it through AddUpdateTask. SetTriggersTab passes each trigger to AddUpdateTriggers, and
 * the Add...Trigger methods copy boundaries, delay, repetition, execution limit and the enabled
 * flag onto a scheduler trigger. Failures are rethrown as DAOException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Extensions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Microsoft.Win32.TaskScheduler;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class TaskDAO : ITaskDAO
    {
        /// <summary>
        /// Entry point for creating or overwriting a scheduled task: scheduler registration happens
        /// before the repository write, so a failure while saving to SQL Server leaves the task
        /// registered on the remote server.
        /// </summary>
        public void CreateTask(WindowsTask remoteTask)
        {
            try
            {
                // Must run first: it sets monitorTaskStatus and the credentials used for the
                // TaskService connection, the principal and the registration account. If the
                // procedure returns no row, the fields keep the values from the previous call on
                // this object.
                SetLoginParameters(remoteTask.instanceName);
                if (monitorTaskStatus)
                {
                    // Connects to the host part of the instance name with the credentials from
                    // SetLoginParameters; the connection is disposed when the block ends, after
                    // the repository write.
                    using (TaskService ts = new TaskService(targetServer, userName, accountDomain, password, false))
                    {
                        // The definition starts empty, and the tab methods below fill it in order
                        // before anything is registered.
                        TaskDefinition td = ts.NewTask();
                        TaskNameAlreadyExists(remoteTask, ts);
                        SetGeneralTab(td, remoteTask);
                        SetActionsTab(td, remoteTask);
                        SetConditionsTab(td, remoteTask);
                        SetSettingsTab(td, remoteTask);
                        SetTriggersTab(td, remoteTask);
                        // Looked up before registration; a result of 0 means the repository has no
                        // row for this name, path and server, which AddUpdateTask turns into an
                        // insert rather than an update.
                        int oldTaskId = GetTaskIdbyName(remoteTask.name, remoteTask.path, remoteTask.serverName);
                        ts.RootFolder.RegisterTaskDefinition(SqlServerHelper.ReverseEscapeQuotes(remoteTask.name), td,
                        TaskCreation.CreateOrUpdate, accountDomain + "\\" + userName, password, td.Principal.LogonType, null);
                        // The instance id is looked up by name and stored on the model before the
                        // XML is built and before AddUpdateTask sends it as @InstanceId.
                        InstanceDAO instDAO = new InstanceDAO(sqlServerConnectionInfo);
                        Instance serverInstance = instDAO.GetInstanceByName(remoteTask.instanceName);
                        remoteTask.instanceId = serverInstance.Id;

                        AddUpdateTask(remoteTask, oldTaskId, remoteTask.ToXmlString());
                    }
                }
                else
                {
                    // Thrown inside the try, so it passes through the catch below; its text
                    // matches none of the checked patterns, so it is logged and wrapped again with
                    // the same message.
                    throw new DAOException($@"Tasks are not monitored on {remoteTask.instanceName}");
                }
            }
            catch (Exception ex)
            {
                // Scheduler errors are recognised only by substrings of their message, checked in
                // this order; the first match decides which DAOException replaces the original.
                if (ex.Message.Contains("Subscription:<QueryList>"))
                {
                    throw new DAOException("System does not support the current Event Log");
                }
                else if (ex.Message.Contains("UserId:"))
                {
                    // 'Specified User' will be taken from trigger's specified user
                    string user = null;
                    // Only the last trigger's specifiedUser survives the loop, so with triggers
                    // for users A and then B the message names B; with no triggers user stays null
                    // and the name part of the message is empty.
                    foreach (TaskTriggers triggers in remoteTask.triggers)
                    {
                        user = triggers.specifiedUser;
                    }
                    throw new DAOException($@"Specified User: {user} does not have the permissions to create Tasks");
                }
                else if (ex.Message.EndsWith("LogonType:"))
                {
                    // Chosen only when the message ends with "LogonType:", which is a stricter
                    // test than the Contains checks above.
                    throw new DAOException($@"Current User does not have the permissions to create Tasks on the remote Server:");
                }
                else
                {
                    // Any other failure is logged at debug level and rethrown with its message
                    // unchanged and the original exception kept as the inner exception.
                    logger.Debug($@"----Exception occured in Creating a Task----", ex);
                    throw new DAOException($@"{ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Returns the repository id of a task through p_GetTaskIDByName; with no rows the result
        /// stays 0, and with several rows the last row read wins.
        /// </summary>
        private int GetTaskIdbyName(string taskName, string taskPath, string serverName)
        {
            int cur = 0;
            try
            {
                List<SqlParameter> dbParams = new List<SqlParameter>();
                // Builds parameters into dbParams; a size above zero picks the sized overload, so
                // ("@TaskName", NVarChar, 256, x) gets a length of 256 while a size of 0 uses the
                // unsized overload.
                Action<string, SqlDbType, int, object> AddDbParam = (name, paramType, size, value) =>
                {
                    dbParams.Add((size > 0) ? SqlServerHelper.NewParameter(name, paramType, size, value) :
                    SqlServerHelper.NewParameter(name, paramType, value));
                };
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    AddDbParam("@TaskName", SqlDbType.NVarChar, 256, taskName);
                    AddDbParam("@TaskPath", SqlDbType.NVarChar, 3500, taskPath);
                    AddDbParam("@ServerName", SqlDbType.NVarChar, 256, serverName);
                    SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetTaskIDByName", dbParams.ToArray());
                    while (reader.Read())
                    {
                        cur = reader.ReadColumn<int>("task_id");
                    }
                }
                return cur;
            }
            catch (Exception ex)
            {
                // Any SQL or read failure is rethrown as DAOException with the original kept as
                // inner exception.
                throw new DAOException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes the task row and its XML through p_AddTaskXml and returns the task_id the
        /// procedure reports, or 0 when it returns no row.
        /// </summary>
        private int AddUpdateTask(WindowsTask task, int orignalTaskId, string xml)
        {
            int taskId = 0;
            int id;
            try
            {
                // A non-zero id from GetTaskIdbyName means the row already exists: that id is sent
                // and the mode becomes Update; otherwise the model's own id is sent with Create.
                if (orignalTaskId != 0)
                {
                    id = orignalTaskId;
                    task.createOrUpdate = TaskCreateOrUpdate.Update;
                }
                else
                {
                    id = task.id;
                    task.createOrUpdate = TaskCreateOrUpdate.Create;
                }
                List<SqlParameter> dbParams = new List<SqlParameter>();
                Action<string, SqlDbType, int, object> AddDbParam = (name, paramType, size, value) =>
                {
                    dbParams.Add((size > 0) ? SqlServerHelper.NewParameter(name, paramType, size, value) :
                    SqlServerHelper.NewParameter(name, paramType, value));
                };

                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    dbParams.Clear();
                    // The mode set above travels as a bit parameter, so the stored procedure
                    // decides between insert and update from it together with @TaskId.
                    AddDbParam("@CreateOrUpdate", SqlDbType.Bit, 0, task.createOrUpdate);
                    AddDbParam("@TaskId", SqlDbType.Int, 0, id);
                    AddDbParam("@InstanceId", SqlDbType.Int, 0, task.instanceId);
                    AddDbParam("@TaskName", SqlDbType.NVarChar, 256, task.name);
                    AddDbParam("@ServerName", SqlDbType.NVarChar, 256, task.serverName);
                    // The XML string built by the caller is passed as an Xml-typed parameter.
                    AddDbParam("@xmldata", SqlDbType.Xml, 0, xml);
                    AddDbParam("@Path", SqlDbType.NVarChar, 256, task.path);
                    AddDbParam("@Enabled", SqlDbType.Bit, 0, task.enabled);
                    AddDbParam("@Status", SqlDbType.Int, 0, task.status);
                    AddDbParam("@Scheduled", SqlDbType.Bit, 0, task.scheduled);

                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection,
                            "p_AddTaskXml", dbParams.ToArray()))
                    {
                        // Only the first row is read; the break stops the loop even if the
                        // procedure returns more.
                        while (reader.Read())
                        {
                            taskId = reader.ReadColumn<int>("task_id");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return taskId;
        }

        /// <summary>
        /// Loads the WMI login details of an instance from p_GetInstanceWmiDetails into the shared
        /// fields, then derives the values the TaskService connection needs. With several rows, the
        /// last row's values win.
        /// </summary>
        public void SetLoginParameters(string instanceName)
        {
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var dbParams = new SqlParameter[] { SqlServerHelper.NewParameter("@instanceName", SqlDbType.NVarChar, instanceName) };
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetInstanceWmiDetails", dbParams))
                    {
                        while (reader.Read())
                        {
                            // A NULL account or password becomes an empty string here so the
                            // defaults in the finally block apply.
                            accountDomain = reader.IsDBNull("wmi_user_account") ? String.Empty : reader.ReadColumn<String>("wmi_user_account");
                            password = reader.IsDBNull("wmi_password") ? String.Empty : reader.ReadColumn<String>("wmi_password");
                            authType = reader.ReadColumn<int>("wmi_authentication_type");
                            // The instance name is replaced by the repository's spelling, and
                            // targetServer is derived from this value rather than from the
                            // argument.
                            this.instanceName = reader.ReadColumn<string>("name");
                            timeDiffereneceOffset = reader.ReadColumn<int>("time_difference");
                            monitorTaskStatus = reader.ReadColumn<bool>("monitor_tasks");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Exception occured while getting authentication data. Exception is: {0}", ex.Message);
                // Rethrown as-is after logging, unlike the other methods, which wrap in
                // DAOException; the finally block still runs first.
                throw;
            }
            finally
            {
                // Runs even when the query failed. A named instance such as "HOST\SQL01" gives
                // target server "HOST"; a name without a backslash is used whole.
                targetServer = this.instanceName != null && this.instanceName.Contains("\\") ? this.instanceName.Split('\\')[0] : this.instanceName;
                if (String.IsNullOrEmpty(accountDomain))
                    accountDomain = ConfigurationFacade.Instance.ServiceAdminUser;
                // An empty password falls back to the configured service admin password; a stored
                // password is passed through EncryptionHelper.DecodePassword first.
                password = string.IsNullOrEmpty(password) ? ConfigurationFacade.Instance.ServiceAdminPassword : EncryptionHelper.DecodePassword(password);
                userName = accountDomain.Substring(accountDomain.IndexOf('\\') + 1);
                accountDomain = accountDomain.Substring(0, accountDomain.IndexOf("\\"));
            }
        }

        /// <summary>
        /// Copies the general properties onto the definition; the registration date is the current
        /// UTC time, not a value from the model.
        /// </summary>
        public void SetGeneralTab(TaskDefinition taskdef, WindowsTask remtask)
        {
            try
            {
                taskdef.RegistrationInfo.Description = remtask.description;
                taskdef.RegistrationInfo.Author = remtask.Author;
                taskdef.RegistrationInfo.Date = DateTime.UtcNow;
                taskdef.Settings.Enabled = remtask.enabled;
                taskdef.Settings.Hidden = remtask.isHidden;
                taskdef.Settings.Compatibility = remtask.settings.taskCompatibility;
                // The principal is set only when security options exist; otherwise it keeps the
                // defaults of a new definition, and CreateTask registers with that default logon
                // type.
                if (remtask.taskSecurityOptions != null)
                {
                    // The principal id is the domain part from SetLoginParameters, so that method
                    // must have run before this one.
                    taskdef.Principal.Id = accountDomain;
                    taskdef.Principal.UserId = remtask.taskSecurityOptions.userAccount;
                    taskdef.Principal.LogonType = remtask.taskSecurityOptions.logonType;
                    taskdef.Principal.RunLevel = remtask.taskSecurityOptions.runHigh;
                }
            }
            catch (Exception ex)
            {
                // The new DAOException keeps the original message but takes the original's inner
                // exception as its own inner, so the original exception object itself is not
                // attached.
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Adds one scheduler action per model action, in list order; action types other than
        /// Execute, ShowMessage and SendEmail are passed over without error.
        /// </summary>
        public void SetActionsTab(TaskDefinition taskdef, WindowsTask remtask)
        {
            try
            {
                if (remtask.actions.Count > 0)
                {
                    int i = 0;
                    foreach (TaskActions item in remtask.actions)
                    {
                        var action = taskdef.Actions;
                        // The action collection's context is set to the domain part of the login
                        // account on every pass; the value is the same each time.
                        taskdef.Actions.Context = accountDomain;
                        if (item.actionType == TaskActionType.Execute)
                        {
                            // Execute actions map script path, arguments and start-in folder onto
                            // an ExecAction.
                            var newAction = new ExecAction();
                            newAction.Arguments = item.arguments;
                            newAction.Path = item.scriptPath;
                            newAction.WorkingDirectory = item.startIn;
                            taskdef.Actions.Add(newAction);
                        }
                        else if (item.actionType == TaskActionType.ShowMessage)
                        {
                            var newAction = new ShowMessageAction();
                            newAction.MessageBody = item.messageBody;
                            newAction.Title = item.title;
                            taskdef.Actions.Add(newAction);
                        }
                        else if (item.actionType == TaskActionType.SendEmail)
                        {
                            // SendEmail actions copy recipient, sender, subject, body and SMTP
                            // server; other EmailAction fields are left at their defaults.
                            var newAction = new EmailAction();
                            newAction.To = item.emailTo;
                            newAction.From = item.emailFrom;
                            newAction.Subject = item.emailSubject;
                            newAction.Body = item.emailText;
                            newAction.Server = item.smtpServer;
                            taskdef.Actions.Add(newAction);
                        }
                        i = i + 1;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Copies idle, power and network conditions; when the model has no condition object, the
        /// definition keeps its default settings.
        /// </summary>
        public void SetConditionsTab(TaskDefinition taskdef, WindowsTask remtask)
        {
            try
            {
                if (remtask.condition != null)
                {
                    // startOnIdle is a number of minutes held as text, and "0" means no idle
                    // condition. Both branches write the same idle values and differ only in
                    // RunOnlyIfIdle, so "10" gives RunOnlyIfIdle true and a 10-minute
                    // IdleDuration.
                    if (remtask.condition.startOnIdle != "0")
                    {
                        taskdef.Settings.RunOnlyIfIdle = true;
                        // Convert.ToInt32 turns null into 0 and throws FormatException on
                        // non-numeric text, which the catch wraps in DAOException.
                        taskdef.Settings.IdleSettings.IdleDuration =
                            TimeSpan.FromMinutes(Convert.ToInt32(remtask.condition.startOnIdle));
                        taskdef.Settings.IdleSettings.WaitTimeout =
                            TimeSpan.FromMinutes(Convert.ToInt32(remtask.condition.waitForIdle));
                        taskdef.Settings.IdleSettings.StopOnIdleEnd = remtask.condition.stopOnIdle;
                        taskdef.Settings.IdleSettings.RestartOnIdle = remtask.condition.restartOnIdle;
                    }
                    else
                    {
                        taskdef.Settings.RunOnlyIfIdle = false;
                        taskdef.Settings.IdleSettings.IdleDuration =
                            TimeSpan.FromMinutes(Convert.ToInt32(remtask.condition.startOnIdle));
                        taskdef.Settings.IdleSettings.WaitTimeout =
                            TimeSpan.FromMinutes(Convert.ToInt32(remtask.condition.waitForIdle));
                        taskdef.Settings.IdleSettings.StopOnIdleEnd = remtask.condition.stopOnIdle;
                        taskdef.Settings.IdleSettings.RestartOnIdle = remtask.condition.restartOnIdle;
                    }
                    // The startOnAc flag maps onto DisallowStartIfOnBatteries, so true means the
                    // task does not start on battery power.
                    taskdef.Settings.DisallowStartIfOnBatteries = remtask.condition.startOnAc;
                    taskdef.Settings.StopIfGoingOnBatteries = remtask.condition.stopOnBattery;
                    taskdef.Settings.WakeToRun = remtask.condition.wakeToRun;
                    taskdef.Settings.RunOnlyIfNetworkAvailable = remtask.condition.runOnlyIfNetworkAvailable;
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

        }

        /// <summary>
        /// Copies the settings tab, and each value carries its own unit: restart interval in
        /// minutes, execution limit in hours and delete-after in days.
        /// </summary>
        public void SetSettingsTab(TaskDefinition taskdef, WindowsTask remtask)
        {
            try
            {
                if (remtask.settings != null)
                {
                    taskdef.Settings.AllowDemandStart = remtask.settings.allowOnDemand;
                    taskdef.Settings.StartWhenAvailable = remtask.settings.rerunIfScheduledMissed;
                    // Restart interval and count are set together and only when an interval is
                    // given; otherwise both keep their defaults.
                    if (remtask.settings.ifFailsRestart != null)
                    {
                        taskdef.Settings.RestartInterval =
                           TimeSpan.FromMinutes(Convert.ToInt32(remtask.settings.ifFailsRestart));
                        taskdef.Settings.RestartCount = remtask.settings.restartAttempts;
                    }
                    // Hours, not minutes: a stopIfTaskRunMore of 72 gives a three-day limit, and
                    // null gives TimeSpan.Zero.
                    taskdef.Settings.ExecutionTimeLimit =
                            TimeSpan.FromHours(Convert.ToInt32(remtask.settings.stopIfTaskRunMore));
                    taskdef.Settings.AllowHardTerminate = remtask.settings.forceStop;
                    if (remtask.settings.deleteItAfter != null)
                    {
                        // A deleteItAfter of 30 gives 30 days; when it is null,
                        // DeleteExpiredTaskAfter is left unchanged.
                        taskdef.Settings.DeleteExpiredTaskAfter =
                            TimeSpan.FromDays(Convert.ToInt32(remtask.settings.deleteItAfter));
                    }
                    taskdef.Settings.MultipleInstances = remtask.settings.taskInstancesPolicy;
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Passes each model trigger to AddUpdateTriggers in list order; a null triggers list fails
        /// on Count and is wrapped in DAOException.
        /// </summary>
        public void SetTriggersTab(TaskDefinition taskdef, WindowsTask remtask)
        {
            try
            {
                if (remtask.triggers.Count > 0)
                {
                    int i = 0;
                    foreach (TaskTriggers item in remtask.triggers)
                    {
                        var triggers = taskdef.Triggers;
                        AddUpdateTriggers(taskdef, item);
                        i = i + 1;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Fills a boot trigger. Like the other trigger builders, it sets start and end boundaries
        /// first, then the optional delay, repetition and execution limit, and sets Enabled last.
        /// </summary>
        public void AtStartUpTrigger(BootTrigger boot, TaskTriggers remTkTrigger)
        {
            try
            {
                boot.StartBoundary = SetStartBoundary(remTkTrigger);
                boot.EndBoundary = SetEndBoundary(remTkTrigger);
                if (remTkTrigger.delayTaskUpto != null)
                {
                    // delayTaskUpto is in seconds, so "30" delays the task 30 seconds after
                    // startup.
                    int delayUptoSeconds = Convert.ToInt32(remTkTrigger.delayTaskUpto);
                    var delay = TimeSpan.FromSeconds(delayUptoSeconds);
                    boot.Delay = delay;
                }
                // Repetition is applied only when both frequency and duration are given;
                // stopAllTask decides whether running instances are stopped when the repetition
                // duration ends.
                if (remTkTrigger.taskRepeatFrequency != null && remTkTrigger.taskRepeatDuration != null)
                {
                    var taskFreq = SetTaskRepeatFrequency(remTkTrigger);
                    var taskDuration = SetTaskRepeatDuration(remTkTrigger);
                    boot.SetRepetition(taskFreq, taskDuration, remTkTrigger.stopAllTask);
                }
                // The execution limit on the trigger is set only when stopLongrunTask is given;
                // otherwise the trigger keeps its default.
                if (remTkTrigger.stopLongrunTask != null)
                {
                    var stopLongruntask = SetStopLongRunTask(remTkTrigger);
                    boot.ExecutionTimeLimit = stopLongruntask;
                }
                boot.Enabled = remTkTrigger.enabled;
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Fills an idle trigger; unlike the other builders it sets no delay, so delayTaskUpto is
        /// ignored for this type.
        /// </summary>
        public void AddIdleTrigger(IdleTrigger idle, TaskTriggers remTkTrigger)
        {
            try
            {
                idle.StartBoundary = SetStartBoundary(remTkTrigger);
                idle.EndBoundary = SetEndBoundary(remTkTrigger);
                if (remTkTrigger.taskRepeatFrequency != null && remTkTrigger.taskRepeatDuration != null)
                {
                    var taskFreq = SetTaskRepeatFrequency(remTkTrigger);
                    var taskDuration = SetTaskRepeatDuration(remTkTrigger);
                    idle.SetRepetition(taskFreq, taskDuration, remTkTrigger.stopAllTask);
                }
                if (remTkTrigger.stopLongrunTask != null)
                {
                    var stopLongruntask = SetStopLongRunTask(remTkTrigger);
                    idle.ExecutionTimeLimit = stopLongruntask;
                }
                idle.Enabled = remTkTrigger.enabled;
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Fills a logon trigger. When anyUser is true the UserId is left empty instead of using
        /// specifiedUser.
        /// </summary>
        public void AddLogOnTrigger(LogonTrigger logOn, TaskTriggers remTkTrigger)
        {
            try
            {
                logOn.StartBoundary = SetStartBoundary(remTkTrigger);
                logOn.EndBoundary = SetEndBoundary(remTkTrigger);
                // The user choice is made before the delay and repetition are applied; a false
                // anyUser with a null specifiedUser assigns null.
                if (remTkTrigger.anyUser)
                {
                    logOn.UserId = "";
                }
                else
                {
                    logOn.UserId = remTkTrigger.specifiedUser;
                }
                if (remTkTrigger.delayTaskUpto != null)
                {
                    int delayUptoSeconds = Convert.ToInt32(remTkTrigger.delayTaskUpto);
                    var delay = TimeSpan.FromSeconds(delayUptoSeconds);
                    logOn.Delay = delay;
                }
                if (remTkTrigger.taskRepeatFrequency != null && remTkTrigger.taskRepeatDuration != null)
                {
                    var taskFreq = SetTaskRepeatFrequency(remTkTrigger);
                    var taskDuration = SetTaskRepeatDuration(remTkTrigger);
                    logOn.SetRepetition(taskFreq, taskDuration, remTkTrigger.stopAllTask);
                }
                if (remTkTrigger.stopLongrunTask != null)
                {
                    var stopLongruntask = SetStopLongRunTask(remTkTrigger);
                    logOn.ExecutionTimeLimit = stopLongruntask;
                }
                logOn.Enabled = remTkTrigger.enabled;
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Fills an event trigger; SetBasic subscribes it to the given event log, source and event
        /// id before the shared delay, repetition and limit steps.
        /// </summary>
        public void AddEventTrigger(EventTrigger eventTrigger, TaskTriggers remTkTrigger)
        {

            try
            {
                eventTrigger.StartBoundary = SetStartBoundary(remTkTrigger);
                eventTrigger.EndBoundary = SetEndBoundary(remTkTrigger);
                // Event values come straight from the model, and a log the remote system cannot
                // query can surface later as the "Subscription:<QueryList>" message that
                // CreateTask turns into its event log error.
                eventTrigger.SetBasic(remTkTrigger.eventLog, remTkTrigger.eventSource, remTkTrigger.eventId);
                if (remTkTrigger.delayTaskUpto != null)
                {
                    int delayUptoSeconds = Convert.ToInt32(remTkTrigger.delayTaskUpto);
                    var delay = TimeSpan.FromSeconds(delayUptoSeconds);
                    eventTrigger.Delay = delay;
                }
                if (remTkTrigger.taskRepeatFrequency != null && remTkTrigger.taskRepeatDuration != null)
                {
                    var taskFreq = SetTaskRepeatFrequency(remTkTrigger);
                    var taskDuration = SetTaskRepeatDuration(remTkTrigger);
                    eventTrigger.SetRepetition(taskFreq, taskDuration, remTkTrigger.stopAllTask);
                }
                if (remTkTrigger.stopLongrunTask != null)
                {
                    var stopLongruntask = SetStopLongRunTask(remTkTrigger);
                    eventTrigger.ExecutionTimeLimit = stopLongruntask;
                }
                eventTrigger.Enabled = remTkTrigger.enabled;
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Fills a registration trigger, which fires when the task is registered, using the same
        /// delay, repetition and limit steps as the boot trigger.
        /// </summary>
        public void AddRegTrigger(RegistrationTrigger regTr, TaskTriggers remTkTrigger)
        {
            try
            {
                regTr.StartBoundary = SetStartBoundary(remTkTrigger);
                regTr.EndBoundary = SetEndBoundary(remTkTrigger);
                if (remTkTrigger.delayTaskUpto != null)
                {
                    int delayUptoSeconds = Convert.ToInt32(remTkTrigger.delayTaskUpto);
                    var delay = TimeSpan.FromSeconds(delayUptoSeconds);
                    regTr.Delay = delay;
                }
                if (remTkTrigger.taskRepeatFrequency != null && remTkTrigger.taskRepeatDuration != null)
                {
                    var taskFreq = SetTaskRepeatFrequency(remTkTrigger);
                    var taskDuration = SetTaskRepeatDuration(remTkTrigger);
                    regTr.SetRepetition(taskFreq, taskDuration, remTkTrigger.stopAllTask);
                }
                if (remTkTrigger.stopLongrunTask != null)
                {
                    var stopLongruntask = SetStopLongRunTask(remTkTrigger);
                    regTr.ExecutionTimeLimit = stopLongruntask;
                }
                regTr.Enabled = remTkTrigger.enabled;
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Fills a session state trigger; as with logon, anyUser leaves UserId empty and otherwise
        /// the specified user is set.
        /// </summary>
        public void AddSessionTrigger(SessionStateChangeTrigger sessionTr, TaskTriggers remTkTrigger)
        {
            try
            {
                sessionTr.StartBoundary = SetStartBoundary(remTkTrigger);
                sessionTr.EndBoundary = SetEndBoundary(remTkTrigger);
                if (remTkTrigger.anyUser)
                {
                    sessionTr.UserId = "";
                }
                else
                {
                    sessionTr.UserId = remTkTrigger.specifiedUser;
                }
                if (remTkTrigger.delayTaskUpto != null)
                {
                    int delayUptoSeconds = Convert.ToInt32(remTkTrigger.delayTaskUpto);
                    var delay = TimeSpan.FromSeconds(delayUptoSeconds);
                    sessionTr.Delay = delay;
                }
                if (remTkTrigger.taskRepeatFrequency != null && remTkTrigger.taskRepeatDuration != null)
                {
                    var taskFreq = SetTaskRepeatFrequency(remTkTrigger);
                    var taskDuration = SetTaskRepeatDuration(remTkTrigger);
                    sessionTr.SetRepetition(taskFreq, taskDuration, remTkTrigger.stopAllTask);
                }
                if (remTkTrigger.stopLongrunTask != null)
                {
                    var stopLongruntask = SetStopLongRunTask(remTkTrigger);
                    sessionTr.ExecutionTimeLimit = stopLongruntask;
                }
                sessionTr.Enabled = remTkTrigger.enabled;
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Fills a one-time trigger; it is the only builder that is private and the only one that
        /// puts delayTaskUpto into RandomDelay rather than Delay.
        /// </summary>
        private void AddOneTimeTrigger(TimeTrigger tTrigger, TaskTriggers remTkTrigger)
        {
            try
            {
                tTrigger.StartBoundary = SetStartBoundary(remTkTrigger);
                tTrigger.EndBoundary = SetEndBoundary(remTkTrigger);
                if (remTkTrigger.delayTaskUpto != null)
                {
                    int delayUptoSeconds = Convert.ToInt32(remTkTrigger.delayTaskUpto);
                    var delay = TimeSpan.FromSeconds(delayUptoSeconds);
                    // For a time trigger, "60" becomes a random delay of up to 60 seconds after
                    // the start boundary rather than a fixed delay.
                    tTrigger.RandomDelay = delay;
                }
                if (remTkTrigger.taskRepeatFrequency != null && remTkTrigger.taskRepeatDuration != null)
                {
                    var taskFreq = SetTaskRepeatFrequency(remTkTrigger);
                    var taskDuration = SetTaskRepeatDuration(remTkTrigger);
                    tTrigger.SetRepetition(taskFreq, taskDuration, remTkTrigger.stopAllTask);
                }
                if (remTkTrigger.stopLongrunTask != null)
                {
                    var stopLongruntask = SetStopLongRunTask(remTkTrigger);
                    tTrigger.ExecutionTimeLimit = stopLongruntask;
                }
                // Enabled is set last, after any conversion that could throw, so a failing value
                // leaves the caller with an exception instead of a registered task.
                tTrigger.Enabled = remTkTrigger.enabled;
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }
    }
}
