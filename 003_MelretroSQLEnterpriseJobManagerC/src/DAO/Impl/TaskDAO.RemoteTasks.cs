/*
 * Moves Windows Task Scheduler data between remote servers and SQL Server stored procedures for
 * the TaskDAO class. Task history entries are written only when a check procedure reports no
 * matching row, and a whole instance's task data can be removed by instance id. The remote sync
 * path first logs into the instance's server, deletes stored tasks that no longer exist there,
 * then rebuilds each scheduler task from its XML and saves it through InstanceDAO. Every public
 * method turns failures into DAOException, and the sync relies on the connection fields set by
 * SetLoginParameters before the TaskService is built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Extensions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Microsoft.Win32.TaskScheduler;
using TracerX;
using System.Xml;
using System.Linq;
using System.IO;


namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    /// <summary>
    /// TAsk related DAO class
    /// </summary>
    public partial class TaskDAO : ITaskDAO
    {
        private static readonly Logger Logger = Logger.GetLogger(typeof (TaskDAO));
        /// <summary>
        /// Log calls in this part of the class use this field, which is keyed to InstanceDAO's type
        /// rather than to TaskDAO.
        /// </summary>
        private static Logger logger = Logger.GetLogger(typeof(InstanceDAO));

        private enum DoTaskAction
        {
            Start,
            Stop,
            Delete,
            Enable,
            Disable
        }

        /// <summary>
        /// Stores each history entry for the given server unless an equal entry already exists, so
        /// calling it twice with the same list inserts nothing the second time. Entries whose
        /// TaskPath is null are skipped without error.
        /// </summary>
        public void AddTaskHistory(IList<TaskHistory> taskHistoryList, string server)
        {

            int exists = 0;

            try
            {

                List<SqlParameter> dbParams = new List<SqlParameter>();
                // Chooses the sized NewParameter overload only when size is above zero; every call
                // below passes 0, so the unsized form is used.
                Action<string, SqlDbType, int, object> Parameter = (name, paramType, size, value) =>
                    dbParams.Add(size > 0
                        ? SqlServerHelper.NewParameter(name, paramType, size, value)
                        : SqlServerHelper.NewParameter(name, paramType, value));

                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    
                    foreach (TaskHistory task in taskHistoryList)
                    {
                        if (task.TaskPath != null)
                        {
                            // Both the parameter list and the flag are reset per entry so one
                            // entry's values never leak into the next check.
                            dbParams.Clear();
                            exists = 0;
                            // Path, time, event id and server together define a duplicate; two
                            // events sharing all four are treated as the same entry.
                            Parameter("@task_path", SqlDbType.NVarChar, 0, task.TaskPath);
                            Parameter("@datetime", SqlDbType.DateTime, 0, task.DateTime);
                            Parameter("@event_id", SqlDbType.Int, 0, task.EventId);
                            Parameter("@server_name", SqlDbType.NVarChar, 0, server);


                            using (
                                SqlDataReader r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                                    "p_CheckTaskHistoryEntries", dbParams.ToArray()))
                            {
                                // The first result set of the check procedure is skipped and
                                // affected_rows is read from the second; if several rows come
                                // back, the last one wins.
                                if (r.NextResult())
                                {
                                    while (r.Read())
                                    {
                                        exists = r.ReadColumn<int>("affected_rows");
                                    }
                                }

                                r.Close();
                            }

                            // Zero means the check found no match, so the entry is inserted; any
                            // other count, including a negative one, skips it.
                            if (exists == 0)
                            {
                                try
                                {

                                    // A second connection is opened for the insert while the outer
                                    // connection stays open for the next entry's check.
                                    using (var conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                                    {

                                        // NewHistory is passed as 1, so the add/update procedure
                                        // receives the row as a new history record together with
                                        // the entry's own Id and instance id.
                                        SqlParameter[] param =
                                        {
                                         SqlServerHelper.NewParameter("@NewHistory", SqlDbType.Bit,1),
                                         SqlServerHelper.NewParameter("@HistoryId", SqlDbType.Int,task.Id),
                                         SqlServerHelper.NewParameter("@InstanceId", SqlDbType.Int,task.instanceID),
                                         SqlServerHelper.NewParameter("@DateTime", SqlDbType.DateTime, task.DateTime),
                                         SqlServerHelper.NewParameter("@TaskLevel", SqlDbType.NVarChar, task.TaskLevel),
                                        SqlServerHelper.NewParameter("@TaskPath", SqlDbType.NVarChar, task.TaskPath),
                                        SqlServerHelper.NewParameter("@EventId", SqlDbType.Int, task.EventId),
                                        SqlServerHelper.NewParameter("@TaskCategory", SqlDbType.NVarChar, task.TaskCategory),
                                        SqlServerHelper.NewParameter("@OperationalCode", SqlDbType.NVarChar, task.OperationalCode),
                                        SqlServerHelper.NewParameter("@CorrelationId", SqlDbType.NVarChar, task.CorrelationID),
                                        SqlServerHelper.NewParameter("@Computer", SqlDbType.NVarChar, task.Computer),
                                          SqlServerHelper.NewParameter("@Server_name", SqlDbType.NVarChar, server)

                                    };

                                        // The reader is disposed at once; the procedure's result
                                        // rows are not used.
                                        using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn,
                                            "p_AddUpdateTaskHistories",
                                            param))
                                        {
                                        }



                                    }


                                }
                                catch (Exception ex)
                                {


                                    throw new DAOException(ex.Message, ex);
                                }


                            }
                        }


                    }

                }



            }
            catch (Exception ex)
            {
                // A DAOException from the inner catch also lands here and is wrapped a second
                // time.
                throw new DAOException(ex.Message, ex);
            }



        }

        /// <summary>
        /// Runs p_DeleteUnMonitoredTaskData for one instance id; the reader is drained so the
        /// procedure finishes before the connection closes.
        /// </summary>
        public void DeleteTasksfromInstance(int instanceId)
        {

            try
            {

                using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var param = new[]
                    {
                        SqlServerHelper.NewParameter("@instance_ID", SqlDbType.Int, 0, instanceId )
                    };

                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_DeleteUnMonitoredTaskData",param))
                    {
                        // iterating only to make sure all the rows are read!


                        while (reader.Read()) { }
                    }
                }
            }
            catch (Exception ex)
            {

                // The new exception carries the caught message and the caught exception's own
                // inner exception, which is null when it had none.
                throw new DAOException(ex.Message, ex.InnerException);
            }


        }

        /// <summary>
        /// Returns remote tasks if enabled
        /// </summary>
        /// <param name="instanceName">Name of the selected instance</param>
        /// <returns>List of <see cref="WindowsTask">WindowsTask's</see></returns>
        public IList<WindowsTask> GetRemoteTasksIfEnabled(string instanceName)
        {
            // Only tasks that were saved to the database are added here, so the returned list can
            // be shorter than the scheduler's task list.
            IList<WindowsTask> windowsTask = new List<WindowsTask>();

            try
            {

                //Set parameters for remote task connection;
                SetLoginParameters(instanceName);

                // SetLoginParameters runs first because this constructor takes targetServer,
                // userName, accountDomain and password from the class's fields.
                TaskService taskService = new TaskService(targetServer, userName, accountDomain, password);


                // AllTasks walks every folder of the remote scheduler, so tasks outside the root
                // folder are included.
                var tasks = taskService.AllTasks;

                Instance instance;
                int instanceId = 0;
                int taskID = 0;

                var instanceDAO = new InstanceDAO(sqlServerConnectionInfo);

                // A null result here would fail on Id and reach the outer catch as a DAOException.
                instance = instanceDAO.GetInstanceByName(instanceName);
                instanceId = instance.Id;

                // Asking for a page of int.MaxValue tasks from offset 0 brings back every stored
                // task for the cleanup pass.
                var TaskList = GetPagedTasks(0, int.MaxValue, null).Page;


                // for cleaning up the deleted tasks
                var taskItems = tasks.ToList();


                // Removes stored tasks for this server whose names no longer appear in the
                // scheduler. Matching is by name only, so a stored task named Backup stays as long
                // as any folder on the server still holds a task named Backup.
                foreach (var wt in TaskList)
                {

                    if (wt.serverName == targetServer)
                    {

                        if (taskItems.Exists(x => x.Name == wt.name) == false)
                        {
                            DeleteTasksBy(wt.id.ToString(), true);
                            
                        }
                    }
                   
                }



                // clean up ends here

                foreach (var task in tasks)
                {

                    string xml = null;

                    // A task whose definition XML cannot be read is skipped and neither saved nor
                    // returned.
                    try
                    {
                        xml = task.Definition.XmlText;
                    }
                    catch(Exception ex)
                    {
                        continue;
                    }

                    XmlDocument Doc = new XmlDocument();
                    Doc.LoadXml(xml);

                    // A nextrun value ending in Z loses its last two characters, the Z and the one
                    // before it; values without Z are left unchanged.
                    if (Doc.SelectSingleNode("//nextrun") != null)
                    {
                        string nextRun = Doc.SelectSingleNode("//nextrun").InnerText;
                        Doc.SelectSingleNode("//nextrun").InnerText = nextRun.EndsWith("Z") ? nextRun.Substring(0, nextRun.Length - 2) : nextRun;
                    }

                    
                    if (Doc.SelectSingleNode("//lastrun") != null)
                    {
                        string lastRun = Doc.SelectSingleNode("//lastrun").InnerText;
                        Doc.SelectSingleNode("//lastrun").InnerText = lastRun.EndsWith("Z") ? lastRun.Substring(0, lastRun.Length - 2) : lastRun;
                    }


                    Random _rand = new Random();
                    // A random number is appended after the extension so tasks in one run do not
                    // overwrite each other's files.
                    string tempFileName = "tempTask.xml" + _rand.Next().ToString();

                    var tempFilePath = Path.Combine(Path.GetTempPath(), tempFileName);


                    // GetCompleteTaskProperties reads the task from this saved file, so the edited
                    // XML, not the scheduler's raw text, is what it parses.
                    Doc.Save(tempFilePath);


                    var completeTask = new WindowsTask();

                    try
                    {
                        completeTask = GetCompleteTaskProperties(tempFilePath, targetServer, instanceName);
                    }
                    catch (System.IO.IOException ex)
                    {
                        logger.Error("catch block IOException. Throw exception - " + ex.Message);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        logger.Error("catch block Exception . Throw exception - " + ex.Message);
                        throw;
                    }



                    WindowsTask Task = new WindowsTask();

                    // An id above zero marks a task that is already stored for this name, path and
                    // server; zero or less leads to a new insert below.
                    taskID = GetTaskIdbyName(task.Name, task.Path, targetServer);

                    Task.name = task.Name;
                    Task.serverName = targetServer;
                    Task.actions = completeTask.actions;
                    Task.triggers = completeTask.triggers;
                    Task.settings = completeTask.settings;
                    Task.condition = completeTask.condition;
                    Task.taskSecurityOptions = completeTask.taskSecurityOptions;
                    Task.path = task.Path;
                    Task.enabled = task.Enabled;
                    Task.description = completeTask.description;
                    Task.isHidden = completeTask.isHidden;

              // DateTime.MinValue marks a task with no next run and is kept as is, since
              // AddMinutes on MinValue with a negative offset would throw. With an offset of 60, a
              // next run of 10:00 is stored as 11:00.
              if (task.NextRunTime != DateTime.MinValue)
                {
                    Task.nextRun = task.NextRunTime.AddMinutes(timeDiffereneceOffset);
                }
                else
                { Task.nextRun = task.NextRunTime; }

                // Same rule as the next run: MinValue stays untouched, any other last run time is
                // shifted by the offset in minutes.
                if (task.LastRunTime != DateTime.MinValue)
                {
                    Task.lastRun = task.LastRunTime.AddMinutes(timeDiffereneceOffset); ;
                }
                else
                {
                    Task.lastRun = task.LastRunTime;
                }
                    
                    
                    Task.lastRunOutcome = task.LastTaskResult.ToString();

                    try
                    {
                        // If the registration info cannot be read, the service admin user from
                        // configuration is recorded as the author.
                        Task.Author = task.Definition.RegistrationInfo.Author;
                    }
                    catch (Exception ex)
                    {
                        Task.Author = ConfigurationFacade.Instance.ServiceAdminUser;
                    }

                    
                    try
                    {
                        // A task counts as scheduled when it has at least one trigger; if reading
                        // the triggers fails, the task is skipped and not saved.
                        Task.scheduled = task.Definition.Triggers.Count == 0 ? false : true;

                    }
                    catch
                    {
                        continue;
                    }


                    // Scheduler states map to domain statuses; Queued becomes Scheduled, Unknown
                    // becomes Faulted, and any state not listed becomes RanToCompletion.
                    switch (task.State)
                    {
                        case (TaskState.Unknown):
                            Task.status = TaskStatus.Faulted;

                            break;

                        case (TaskState.Disabled):
                            Task.status = TaskStatus.Disabled;

                            break;

                        case (TaskState.Queued):
                            Task.status = TaskStatus.Scheduled;

                            break;

                        case (TaskState.Ready):
                            Task.status = TaskStatus.Ready;

                            break;

                        case (TaskState.Running):
                            Task.status = TaskStatus.Running;

                            break;

                        default:
                            Task.status = TaskStatus.RanToCompletion;

                            break;
                    }

                    Task.instanceId = instanceId;

                    try
                    {
                        var InstanceDAO = new InstanceDAO(sqlServerConnectionInfo);

                        // An existing task is saved with XML built from the merged WindowsTask,
                        // while a new one is saved with the scheduler's raw definition XML.
                        if (taskID > 0)
                        {
                            Task.id = InstanceDAO.AddUpdateTask(Task, taskID, Task.ToXmlString());
                        }
                        else
                        {
                            Task.id = InstanceDAO.AddUpdateTask(Task, taskID, task.Definition.XmlText);
                        }

                        windowsTask.Add(Task);
                    }
                    catch (Exception ex)
                    {
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Catch exception - " + ex.Message);

                throw new DAOException(ex.Message, ex);
            }

            return windowsTask;
        }

        /// <summary>
        /// Looks up the author for the task's instance name through p_GetCurrentAuthor. When
        /// several rows come back, the last row's values are used, and with no rows the result is
        /// null.
        /// </summary>
        public string GetCurrentAuthor(WindowsTask task)
        {
            string wmi_account = null;
            string Local_account = null;
            string current_author = null;

              try
            {
                using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var param = new[]
                    {
                        SqlServerHelper.NewParameter("@instance_Name", SqlDbType.NVarChar,256,task.instanceName)
                    };


                    // Both account columns are read on every row, so a later row replaces the
                    // values from an earlier one.
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_GetCurrentAuthor", param))
                    {
                        // iterating only to make sure all the rows are read!


                        while (reader.Read()) {
                            wmi_account = reader.ReadColumn<string>("wmi_user_account");
                            Local_account = reader.ReadColumn<string>("user_account");

                           

                        }

                     
                    }
                }



              }
              catch (Exception ex)
              {

                  throw new DAOException(ex.Message, ex.InnerException);
            }

            // The WMI account takes priority; the plain user account is returned only when the WMI
            // value read is null.
            if (wmi_account != null)
            {
                current_author = wmi_account;
            }
            else
            {
                current_author = Local_account;
            }


            return current_author;
        }


    }
}
