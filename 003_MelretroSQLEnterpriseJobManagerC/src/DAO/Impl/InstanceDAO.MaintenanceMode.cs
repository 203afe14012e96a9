/*
 * Puts monitored SQL Server instances into and out of maintenance mode through the repository
 * database, and collects data from remote instances. StartMaintenanceMode marks the instance, asks
 * the repository whether its non-maintenance jobs may be disabled, and hands those jobs to
 * JobDAO.BulkDisable. StopMaintenanceMode reverses this. It reads the start time, marks the
 * instance normal and re-enables the jobs flagged as disabled by maintenance mode. It then stops
 * executing maintenance jobs with BulkStop and records a history row through
 * AddInstanceScheduleHistory. InitMaintModeStop finds the instances that are due to stop and runs
 * StopMaintenanceMode for each on its own thread. GetRemoteInstanceData reads an instance's msdb
 * data and then triggers the maintenance start/stop evaluation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Instance = Melretro.SQLEnterpriseJobManager.Core.Domain.Instance;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class InstanceDAO : IInstanceDAO
    {
        /// <summary>
        /// When starting the mainteance mode, if the instance has maintenance mode disabled, then disable each job invidually
        /// </summary>
        public void StartMaintenanceMode(int instanceID)
        {
            // One UTC timestamp is taken so that the mark query and the flag query carry the same
            // moment. It is formatted as text in "MM-dd-yyyy HH:mm:ss" and embedded in the SQL
            // string, not passed as a parameter.
            DateTime dateTime = DateTime.UtcNow;
            // Stays false when the flag query returns no rows, and then no job is disabled.
            bool disable = false;
            try
            {
                List<SqlParameter> dbParams = new List<SqlParameter>();
                Action<string, SqlDbType, int, object> AddDbParam = (name, paramType, size, value) =>
                {
                    dbParams.Add(size > 0
                                     ? SqlServerHelper.NewParameter(name, paramType, size, value)
                                     : SqlServerHelper.NewParameter(name, paramType, value));
                };

                // StopMaintenanceMode uses the same MARK_INSTANCE_MAINT_MODE text with
                // Normal.Mode, so the mode argument alone decides which way the instance is
                // switched.
                string updateQuery = string.Format(MARK_INSTANCE_MAINT_MODE, dateTime.ToString("MM-dd-yyyy HH:mm:ss"), (int)Maintenance.Mode, instanceID);
                string getNonMaintQuery = string.Format(START_MAINT_MODE, dateTime.ToString("MM-dd-yyyy HH:mm:ss"), (int)Maintenance.Mode, instanceID);
                // Candidates are selected with Enabled.Enable, HasMaintenanceMode.No and
                // DisabledBy.NotDisabled. StopMaintenanceMode reuses this query with
                // Enabled.Disabled and DisabledBy.MaintenanceMode to find jobs marked by this
                // method.
                string getDisableQuery = string.Format(GET_NON_MAINT_JOBS_TO_DISABLE, (int)Enabled.Enable, (int)HasMaintenanceMode.No, (int)DisabledBy.NotDisabled, instanceID);


                // A single connection serves every query in sequence. Each reader is disposed
                // before the next query runs, because a SqlConnection normally allows only one
                // open reader at a time.
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    //Mark the instance for maint
                    using (SqlDataReader dataRead = SqlServerHelper.ExecuteQueryR(sqlConnection, updateQuery))
                    {

                    }

                    // The flag is read from the first row only; the break below ignores any later
                    // rows.
                    using (SqlDataReader dataRead = SqlServerHelper.ExecuteQueryR(sqlConnection, getNonMaintQuery))
                    {
                        while (dataRead.Read())
                        {
                            disable = dataRead.ReadColumn<bool>("can_disable_nonmaint_jobs");
                            break;
                        }
                    }

                    if (disable)
                    {
                        // If reading the job list fails, the error is logged and BulkDisable still
                        // runs with the rows read before the failure, possibly none.
                        List<Job> dbJobs = new List<Job>();
                        try
                        {
                            using (SqlDataReader dataRead = SqlServerHelper.ExecuteQueryR(sqlConnection, getDisableQuery))
                            {
                                while (dataRead.Read())
                                {
                                    // DisableBy is set to MaintenanceMode so that the jobs
                                    // disabled here carry that marker for the stop path.
                                    dbJobs.Add(new Job
                                    {
                                        Id = dataRead.ReadColumn<int>("job_id"),
                                        Name = dataRead.ReadColumn<string>("name"),
                                        InstanceId = dataRead.ReadColumn<int>("instance_id"),
                                        CategoryId = dataRead.ReadColumn<int>("category_id"),
                                        Status = dataRead.ReadColumn<JobStatus>("status"),
                                        Scheduled = dataRead.ReadColumn<bool>("scheduled"),
                                        Enabled = dataRead.ReadColumn<bool>("enabled"),
                                        DisableBy = (int)DisabledBy.MaintenanceMode
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {

                            logger.Error("Exception Occured when getting list of jobs to disable. Exception is: {0}", ex.Message);
                        }

                        Dictionary<int, IList<Job>> dbJobsAndInstanceID = new Dictionary<int, IList<Job>>();
                        // BulkDisable takes jobs grouped by instance id; here the dictionary holds
                        // exactly one entry, for this instance.
                        dbJobsAndInstanceID.Add(instanceID, dbJobs);

                        //Disable the jobs
                        JobDAO jobDAO = new JobDAO(sqlServerConnectionInfo);
                        // Runs only when the repository flag allowed disabling; the instance stays
                        // marked for maintenance either way.
                        jobDAO.BulkDisable(dbJobsAndInstanceID);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure outside the inner job-list read is wrapped in a DAOException,
                // including opening the connection or running the mark query.
                throw new DAOException(ex.Message, ex);
            }

        }



        /// <summary>
        /// Evaluates all the instances that can come out of maintenance mode, and invokes StopMaintenanceMode('instanceID') 
        /// </summary>
        /// <param name="result"> List of instances that are currently in maintenance, details includes the instance id, and when to stop maintenance mode </param>
        private void InitMaintModeStop(IList<MaintenanceMode> result)
        {
            // Every instance is checked against the same @CurrentTime, so all due-checks in one
            // call use one moment.
            DateTime dateTime = DateTime.UtcNow;
            List<int> instanceIDs = new List<int>();
            try
            {
                foreach (var inst in result)
                {
                    // A connection is opened and disposed for each instance in the list.
                    using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        SqlParameter[] sqlParams = new[] { SqlServerHelper.NewParameter("@InstanceId", SqlDbType.Int, inst.Instance.Id), SqlServerHelper.NewParameter("@CurrentTime", SqlDbType.DateTime, dateTime) };
                        // p_GetMaintStopDateTime returns instance_id rows for instances whose stop
                        // time has come. Each row adds its id, and ids are not deduplicated.
                        using (SqlDataReader dataReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetMaintStopDateTime", sqlParams))
                        {
                            while (dataReader.Read())
                            {
                                instanceIDs.Add(dataReader.ReadColumn<int>("instance_id"));
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // A failure ends the gathering loop. Ids collected before the failure are still
                // stopped below.
                logger.Error("Error in determining the instances that need to stop maint. Error message is :", ex.Message);
            }

            //Starting threads to stop maintenance. Each thread is for stop it for each instance
            try
            {
                foreach (var ins in instanceIDs)
                {

                    // The threads are not marked as background, so they keep the process alive
                    // until StopMaintenanceMode returns. Each lambda captures its own ins, because
                    // the foreach variable is fresh per iteration.
                    new Thread(() =>
                    {
                        try
                        {
                            // The exception is caught inside the thread, because an unhandled
                            // exception on a worker thread would end the process.
                            StopMaintenanceMode(ins);
                        }
                        catch (Exception e)
                        {
                            logger.Error("Exception occured while stopping Maintenance mode: {0}", e.Message);
                        }
                    }) { Name = "Stopping Maintenance mode for Instance ID - " + ins }.Start();
                }
            }
            catch (Exception ex)
            {
                // Sees only failures while creating or starting threads, not errors raised inside
                // StopMaintenanceMode.
                logger.Error("Exception occured while stopping Maintenance mode: ", ex.Message);
            }
        }



        /// <summary>
        /// Takes the instance out of "Maintenance Mode". This essentially, updates the db and resets the flag in the "instance" table for 
        /// that particular instance id
        /// </summary>
        /// <param name="instanceID"> The instance in consideration </param>
        public void StopMaintenanceMode(int instanceID)
        {
            JobDAO jobDAO = new JobDAO(sqlServerConnectionInfo);
            DateTime dateTime = DateTime.UtcNow;
            bool enable = false;
            // Stays at the current time if GET_MAINT_START_DATETIME returns no row, so the history
            // entry then spans almost no time.
            DateTime maintenanceStartTime = DateTime.UtcNow;
            try
            {
                List<SqlParameter> dbParams = new List<SqlParameter>();
                Action<string, SqlDbType, int, object> AddDbParam = (name, paramType, size, value) =>
                {
                    dbParams.Add(size > 0
                                     ? SqlServerHelper.NewParameter(name, paramType, size, value)
                                     : SqlServerHelper.NewParameter(name, paramType, value));
                };

                string getMaintStartTime = string.Format(GET_MAINT_START_DATETIME, instanceID);
                // The same mark query as StartMaintenanceMode, with Normal.Mode to take the
                // instance out of maintenance.
                string updateQuery = string.Format(MARK_INSTANCE_MAINT_MODE, dateTime.ToString("MM-dd-yyyy HH:mm:ss"), (int)Normal.Mode, instanceID);
                string getNonMaintQuery = string.Format(START_MAINT_MODE, dateTime.ToString("MM-dd-yyyy HH:mm:ss"), (int)Normal.Mode, instanceID);
                // Enabled.Disabled with DisabledBy.MaintenanceMode picks the jobs that
                // StartMaintenanceMode disabled, leaving jobs disabled for other reasons alone.
                string getDisableQuery = string.Format(GET_NON_MAINT_JOBS_TO_DISABLE, (int)Enabled.Disabled, (int)HasMaintenanceMode.No, (int)DisabledBy.MaintenanceMode, instanceID);


                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {

                    // If several rows come back, the last one's start date wins.
                    using (SqlDataReader dataRead = SqlServerHelper.ExecuteQueryR(sqlConnection, getMaintStartTime))
                    {
                        while (dataRead.Read())
                        {
                            maintenanceStartTime = dataRead.ReadColumn<DateTime>("maintmode_start_date");
                        }
                    }
                    //Mark the instance out of maint
                    using (SqlDataReader dataRead = SqlServerHelper.ExecuteQueryR(sqlConnection, updateQuery))
                    {
                        dataRead.Close();
                    }

                    // Re-enabling is gated by the same can_disable_nonmaint_jobs flag as
                    // disabling, read from the first row.
                    using (SqlDataReader dataRead = SqlServerHelper.ExecuteQueryR(sqlConnection, getNonMaintQuery))
                    {
                        while (dataRead.Read())
                        {
                            enable = dataRead.ReadColumn<bool>("can_disable_nonmaint_jobs");
                            break;
                        }
                    }

                    if (enable)
                    {
                        List<Job> dbJobs = new List<Job>();
                        try
                        {
                            using (SqlDataReader dataRead = SqlServerHelper.ExecuteQueryR(sqlConnection, getDisableQuery))
                            {
                                while (dataRead.Read())
                                {
                                    // DisableBy is reset to NotDisabled, clearing the
                                    // maintenance-mode marker as the jobs are enabled.
                                    dbJobs.Add(new Job
                                    {
                                        Id = dataRead.ReadColumn<int>("job_id"),
                                        Name = dataRead.ReadColumn<string>("name"),
                                        InstanceId = dataRead.ReadColumn<int>("instance_id"),
                                        CategoryId = dataRead.ReadColumn<int>("category_id"),
                                        Status = dataRead.ReadColumn<JobStatus>("status"),
                                        Scheduled = dataRead.ReadColumn<bool>("scheduled"),
                                        Enabled = dataRead.ReadColumn<bool>("enabled"),
                                        DisableBy = (int)DisabledBy.NotDisabled
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // As with disabling, a failed read is only logged, and BulkEnable
                            // below still runs on what was read.
                            logger.Error("Exception Occured when getting list of jobs to disable: {0}", ex.Message);
                        }

                        Dictionary<int, IList<Job>> dbJobsAndInstanceID = new Dictionary<int, IList<Job>>();
                        dbJobsAndInstanceID.Add(instanceID, dbJobs);

                        //Enable the jobs
                        JobDAO _jobDAO = new JobDAO(sqlServerConnectionInfo);
                        // The jobs are passed keyed by this instance id, in the same one-entry
                        // shape used for BulkDisable.
                        _jobDAO.BulkEnable(dbJobsAndInstanceID);
                    }
                }

                //Evaluate the running maint schedules, and if any stop them

                #region Evaluate Running Maintenance Schedules
                try
                {

                    // HasMaintenanceMode.Yes with JobStatus.Executing selects maintenance jobs
                    // still running on this instance after it has left maintenance mode.
                    string jobsToBeStopped = string.Format(MAINT_MODE_RUNNING_JOBS, (int)HasMaintenanceMode.Yes, (int)Melretro.SQLEnterpriseJobManager.Core.Domain.JobStatus.Executing, instanceID);
                    List<Job> dbJobsToStop = new List<Job>();
                    // A second connection is opened after the first one has been disposed.
                    using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        //Get the running maintenance jobs for a particular instance
                        using (SqlDataReader dataRead = SqlServerHelper.ExecuteQueryR(sqlConnection, jobsToBeStopped))
                        {
                            while (dataRead.Read())
                            {
                                dbJobsToStop.Add(new Job
                                {
                                    Id = dataRead.ReadColumn<int>("job_id"),
                                    Name = dataRead.ReadColumn<string>("name"),
                                    InstanceId = dataRead.ReadColumn<int>("instance_id"),
                                    CategoryId = dataRead.ReadColumn<int>("category_id"),
                                    Status = dataRead.ReadColumn<JobStatus>("status"),
                                    Scheduled = dataRead.ReadColumn<bool>("scheduled"),
                                    Enabled = dataRead.ReadColumn<bool>("enabled"),
                                    DisableBy = (int)DisabledBy.NotDisabled,
                                    HasMaintenanceMode = dataRead.ReadColumn<HasMaintenanceMode>("has_maintmode")
                                });
                            }
                        }
                    }

                    //If there are running maintenance jobs
                    Dictionary<int, IList<Job>> dbJobsToStopInstances = new Dictionary<int, IList<Job>>();
                    if (dbJobsToStop != null)
                    { 
                        // The entry is added even when no running jobs were found, so BulkStop can
                        // receive an empty list.
                        dbJobsToStopInstances.Add(instanceID, dbJobsToStop);
                    }

                    JobDAO _jobDAO = new JobDAO(sqlServerConnectionInfo);

                    //Stop the maintenance job. Execute the stop command by calling the JobDAO.cs stop method
                    if (dbJobsToStopInstances != null)
                    {
                        _jobDAO.BulkStop(dbJobsToStopInstances);
                    }

                    //Add schedule history for instance end maintenance mode
                    this.AddInstanceScheduleHistory(instanceID, "instance maintenance mode ended", maintenanceStartTime, DateTime.UtcNow);
                }
                catch (Exception ex)
                {
                    // Errors in stopping jobs or writing history are logged and swallowed, so the
                    // instance remains out of maintenance mode.
                    logger.Error("Failed to stop maintenance jobs. Error message is: {0}", ex.Message);
                }
                #endregion // End of Evaluating maintenance schedules to stop
            }
            catch (Exception ex)
            {
                // Failures before the running-jobs region surface as a ServiceException whose
                // message is the stack trace text.
                throw new ServiceException(ex.StackTrace.ToString(),ex);
            }


        }

        /// <summary>
        /// Inserts one history row through p_AddInstanceScheduleHistory; the message goes into an
        /// NVarChar parameter of size 4000.
        /// </summary>
        public void AddInstanceScheduleHistory(int instance_id, string message, DateTime startDateTime, DateTime endDateTime)
        {
            try
            {
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] sqlParams = new[] 
                    {   
                        SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, instance_id),
                        SqlServerHelper.NewParameter("@Message", SqlDbType.NVarChar, 4000, message),
                        SqlServerHelper.NewParameter("@Start_Datetime", SqlDbType.DateTime, startDateTime),
                        SqlServerHelper.NewParameter("@End_Datetime", SqlDbType.DateTime, endDateTime)
                    };
                    // The reader is opened only to run the procedure and is disposed without being
                    // read.
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_AddInstanceScheduleHistory", sqlParams))
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
        }


        /// <summary>
        /// Opens its connection to the remote instance's msdb database, not to the repository that
        /// sqlServerConnectionInfo points at.
        /// </summary>
        public Instance GetRemoteInstanceData(InstanceConnection connection)
        {
            Instance result = null;

            try
            {
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(GetConnectionInfo(connection, "msdb")))
                {
                    // The last stored job-history id is fetched from the repository first, because
                    // GetRemoteJobs is passed it below.
                    connection.LastJobHistoryOriginalId = GetLastJobHistoryOriginalId(connection.Id);
                    bool isSupportedVersion;
                    // isSupportedVersion decides whether schedules, jobs and categories are
                    // loaded.
                    result = GetRemoteInstance(sqlConnection, out isSupportedVersion);
                    if (result != null)
                    {
                        // Id and Name are taken from the connection record and replace what the
                        // remote query returned.
                        result.Id = connection.Id;
                        result.Name = connection.Name;
                        if (isSupportedVersion)
                        {
                            result.Schedules = GetRemoteSchedules(sqlConnection, connection.Id);
                            result.Jobs = GetRemoteJobs(sqlConnection, connection.Id, connection.Name, connection.LastJobHistoryOriginalId, result.TimeDifference);
                            result.Categories = GetRemoteCategories(sqlConnection, connection.Id);
                        }
                        else
                        {
                            // An unsupported version is not thrown. The instance is returned with
                            // the error attached and its schedules, jobs and categories left
                            // unset.
                            result.InstanceConnectionException = new CoreException(CoreErrorCode.SqlVersionNotSupported, String.Format("SQL Server version ({0} - {1}) is not supported.", result.Version, result.Edition));
                        }

                        TaskDAO taskDAO = new TaskDAO(sqlServerConnectionInfo);
                        // Tasks are collected only when the repository reports the instance's task
                        // monitoring as on.
                        if (taskDAO.CheckMonitoredTaskStatus(result.Name))
                        {
                            result.Tasks = taskDAO.GetRemoteTasksIfEnabled(result.Name);
                            SetLoginParameters(result.Name);
                            // Runs after SetLoginParameters and passes the class's targetServer,
                            // accountDomain, userName and password fields.
                            IList<TaskHistory> taskHistory = taskDAO.GetTaskHistory(result.Id, targetServer, accountDomain, userName, password);
                            taskDAO.AddTaskHistory(taskHistory, targetServer);
                        }

                        // LastCollectedTime comes from the remote server's UTC clock, because the
                        // query runs on the msdb connection.
                        UpdateCollectedTimeDate(sqlConnection, result);
                    }

                }
                // Check every Interval , which instance needs maint start and stop
                this.StartStopMaintModeInstances();
                // Runs after the remote connection is closed and whether or not the remote
                // instance returned data, once the maintenance start/stop check has run.
                ServiceFacade.Instance.CollectorService.IncreaseCollectedTaskVersion();
            }
            catch (NotSupportedVersionException nsv)
            {
                // Version and sysadmin-role errors are logged and rethrown as a DAOException, with
                // no connection check.
                Common.ExceptionLogger.Log(nsv);
                throw new DAOException(nsv.Message, nsv);
            }
            catch (NoSysAdminRoleException nrole)
            {
                Common.ExceptionLogger.Log(nrole);
                throw new DAOException(nrole.Message, nrole);
            }
            catch (Exception ex)
            {
                // Other errors are logged and the connection is checked by
                // VerifyInstanceConnection. If that does not throw, the method returns normally
                // with result null or partly filled.
                try
                {
                    logger.ErrorFormat("Error getting data from instance. {0} {1}. Error Message {2}", connection.Id, connection.Name, ex.Message);
                    VerifyInstanceConnection(connection);
                }
                catch (Exception e)
                {
                    Common.ExceptionLogger.Log(e);
                    throw new DAOException(e.Message, e);
                }
            }

            return result;
        }

        /// <summary>
        /// The parameter shadows the field of the same name, so the delete runs against whatever
        /// connection info the caller passes.
        /// </summary>
        private void CleanupUnnecessaryTasks(SqlServerConnectionInfo sqlServerConnectionInfo)
        {
            using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
            {
                // Delete for all repo instances.
                SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_DeleteTaggedTasks");
            }
        }


        /// <summary>
        /// Reads the current UTC date through the given connection; if several rows come back, the
        /// last one sets LastCollectedTime.
        /// </summary>
        private void UpdateCollectedTimeDate(ISqlConnection sqlConnection, Instance result)
        {
            using (SqlDataReader dataRead = SqlServerHelper.ExecuteQueryR(sqlConnection, SQL_GET_UTCDATE))
            {
                while (dataRead.Read())
                {
                    result.LastCollectedTime = dataRead.ReadColumn<DateTime>("utcdate");
                }
            }
        }


        public IList<InstanceConnection> GetInstanceConnectionByID(ICollection<int> instanceIDs)
        {
            // The capacity of 5 is only an initial size; the list grows with the rows returned.
            var rslt = new List<InstanceConnection>(5);

            try
            {
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] sqlParams = new[] 
                    { 
                        SqlServerHelper.NewParameter("@List_IDs", SqlDbType.NVarChar, instanceIDs.ToDelimitedString(",")),
                        SqlServerHelper.NewParameter("@Managed", SqlDbType.Bit, true)
                    };
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetInstanceConnectionsByID", sqlParams))
                    {
                        while (reader.Read())
                        {
                            rslt.Add(GetInstanceConnectionFromDataReader(reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, from opening the connection to reading rows, is wrapped in a
                // DAOException.
                throw new DAOException(ex.Message, ex);
            }

            return rslt;
        }

        /// <summary>
        /// Looks up a single id through GetInstanceConnectionByID and returns the first match, or
        /// null when nothing is found.
        /// </summary>
        public InstanceConnection GetInstanceConnectionById(int instanceId)
        {
            InstanceConnection rslt = null;

            try
            {
                MelretroCoreInstances iderainstances = new MelretroCoreInstances();
                var instanceConnections = GetInstanceConnectionByID(new List<int> { instanceId });
                if (instanceConnections.Count > 0)
                {
                    rslt = instanceConnections[0];
                    var entityInstance = new Instance() { Name = rslt.Name };
                    var entityMelretroCoreInstance = new MelretroCoreInstance(entityInstance);
                    iderainstances.Add(entityMelretroCoreInstance);
                }
            }
            catch (Exception ex)
            {
                // The error is logged here before being wrapped and rethrown as a DAOException.
                logger.Error("Exception in Getting InstanceConnection - " + ex.Message);
                throw new DAOException(ex.Message, ex);
            }

            return rslt;
        }

    }
}
