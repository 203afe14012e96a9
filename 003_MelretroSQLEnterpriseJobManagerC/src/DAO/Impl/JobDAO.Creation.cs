/*
 * Reads and changes SQL Server Agent jobs, both in the application's own repository database and
 * on remote instances through their msdb database. Most methods open their own connection, run one
 * stored procedure or query, read its rows into domain objects and wrap any failure in a
 * DAOException. CreateJob works in a fixed order: it adds the job by itself, then opens one
 * connection for the job's server targets, operators, alerts, steps, schedules, a final job update
 * and notification settings, then records the job locally. If any of those later steps fails, it
 * deletes the partly created job by name before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class JobDAO : IJobDAO
    {
        /// <summary>
        /// Returns one page of job history rows from p_GetJobsHistories in the local repository,
        /// plus totals taken from the procedure's second result set. An empty page with a total of
        /// zero is the starting result, so a run with no rows still returns a usable wrapper.
        /// </summary>
        public PaginationWrapper<JobHistoyRecord> GetHistoryJobPage(int offset, int limit, Sorter sorter,
            DateTime startDate, DateTime endDate, IList<FilterProperty> filterBy)
        {
            // Out-of-range dates are clamped to these bounds before they are sent as parameters.
            var minDate = new DateTime(1973, 1, 1);
            var maxDate = new DateTime(9999, 12, 31);
            startDate = startDate <= minDate ? minDate : startDate;
            endDate = endDate >= maxDate ? maxDate : endDate;

            var paginationWrapper = new PaginationWrapper<JobHistoyRecord>(new List<JobHistoyRecord>(), 0);
            try
            {
                using (var conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new List<SqlParameter>(3);
                    parameters.Add(SqlServerHelper.NewParameter("@Start_Date_Time", SqlDbType.DateTime, startDate));
                    parameters.Add(SqlServerHelper.NewParameter("@End_Date_Time", SqlDbType.DateTime2, endDate));
                    DaoUtils.Instance.AddPaginationParameters(parameters, offset, limit);
                    DaoUtils.Instance.AddSortingParameters(parameters, sorter);
                    // A null filter list adds no filter parameters. Each listed property adds one
                    // parameter group through AddFilteringParameters.
                    if (filterBy != null)
                    {
                        foreach (var property in filterBy)
                        {
                            var paramName = string.Empty;
                            // The property name is matched without regard to case. A name outside
                            // these four cases leaves paramName as the empty string, and its
                            // values are still passed on under that name.
                            switch (property.Property.ToLower())
                            {
                                case "runstatus":
                                    paramName = "@Filter_RunStatus";
                                    break;
                                case "instance":
                                    paramName = "@Filter_InstanceName";
                                    break;
                                case "name":
                                    paramName = "@Filter_Name";
                                    break;
                                case "runduration":
                                    paramName = "@Filter_RunDuration";
                                    break;
                            }

                            // This edits the caller's filter values in place, so they still hold
                            // "<>" in place of each comma after the call returns. Display may be
                            // null and is skipped, but a null Key throws, and that ends in a
                            // DAOException.
                            foreach (var filter in property.Values)
                            {
                                filter.Display = filter.Display?.Replace(",", "<>");
                                filter.Key = filter.Key.Replace(",", "<>");
                            }
                            DaoUtils.Instance.AddFilteringParameters(parameters, paramName, property.Values);
                        }
                    }
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_GetJobsHistories", extendedTimeOut, parameters.ToArray()))
                    {
                        try
                        {
                            // Metadata is set before any row is read, so it is never null once the
                            // procedure has run, even if the second result set is missing.
                            paginationWrapper.Metadata = new StringHashMap<string>();
                            while (reader.Read())
                            {
                                var job = DaoUtils.Instance.GetJobHistoryFromDataReader(reader);
                                job.AverageRuntime = reader.ReadColumn<int>("average_runtime");
                                job.MaxDuration = reader.ReadColumn<int>("max_duration");
                                paginationWrapper.Page.Add(job);
                            }

                            // The second result set holds the counts. If it has several rows,
                            // TotalCount keeps the value from the last one.
                            if (reader.NextResult())
                            {
                                while (reader.Read())
                                {
                                    paginationWrapper.Metadata.Add("Job.Total",reader.ReadColumn<int>("total_jobs").ToString(CultureInfo.InvariantCulture));
                                    paginationWrapper.Metadata.Add("Job.Failed",reader.ReadColumn<int>("total_failed").ToString(CultureInfo.InvariantCulture));
                                    paginationWrapper.TotalCount = reader.ReadColumn<int>("total_count");
                                }
                            }
                        }
                        finally
                        {
                            reader?.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a failed connection, reaches the caller as a
                // DAOException that wraps the original exception.
                throw new DAOException(ex.Message, ex);
            }
            return paginationWrapper;
        }

        /// <summary>
        /// Reads the local job counts from p_GetJobSummary. If no row comes back, all four counts
        /// stay zero. If several rows come back, the last row's values are the ones kept.
        /// </summary>
        public JobSummary GetJobSummary()
        {
            var jobSummary = new JobSummary
            {
                Failed = 0,
                Running = 0,
                Scheduled = 0,
                Total = 0
            };
            try
            {
                using (var sqlconnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                using (var dataReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlconnection, "p_GetJobSummary"))
                {
                    try
                    {
                        while (dataReader.Read())
                        {
                            jobSummary.Failed = dataReader.ReadColumn<int>("failed");
                            jobSummary.Running = dataReader.ReadColumn<int>("running");
                            jobSummary.Scheduled = dataReader.ReadColumn<int>("scheduled");
                            jobSummary.Total = dataReader.ReadColumn<int>("total");
                        }
                    }
                    finally
                    {
                        dataReader?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return jobSummary;
        }

        /// <summary>
        /// Lists the step records of one job run, identified by its history id, in the order the
        /// procedure returns them. An unknown id gives an empty list.
        /// </summary>
        public IList<JobStepRecord> GetJobHistoryStepsById(int jobHistoryId)
        {
            var jobSteps = new List<JobStepRecord>();
            try
            {
                var parameters = new[]{
                            SqlServerHelper.NewParameter("@Job_History_Id", SqlDbType.Int, jobHistoryId)
                            };
                using (var sqlconnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                using (var dataReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlconnection, "p_GetJobHistoryStepsById", parameters.ToArray()))
                {
                    try
                    {
                        while (dataReader.Read())
                        {
                            jobSteps.Add(DaoUtils.Instance.GetJobStepHistoryFromDataReader(dataReader));
                        }
                    }
                    finally
                    {
                        dataReader?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return jobSteps;
        }

        /// <summary>
        /// Deletes the job's stored steps whose ids are not in the given list and returns the
        /// affected_rows value from the first row of the result.
        /// </summary>
        public int DeleteJobStepsThatAreNotIn(int jobId, IList<JobStep> steps)
        {
            var rows = 0;
            try
            {
                using (var conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var builder = new StringBuilder();
                    // The ids are joined with commas and no spaces. For steps with Id 4, 7 and 9
                    // this gives "4,7,9". An empty list gives an empty string, and a null list
                    // throws before the procedure runs.
                    foreach (var item in steps)
                    {
                        builder.AppendFormat("{0}{1}", builder.Length > 0 ? "," : string.Empty, item.Id);
                    }
                    var parameters = new[]
                        {
                            SqlServerHelper.NewParameter("@Job_ID", SqlDbType.Int, jobId),
                            SqlServerHelper.NewParameter("@List_IDs", SqlDbType.NVarChar, builder.ToString())
                        };
                    using (var dataReader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_DeleteJobStepsNotIn", parameters))
                    {
                        try
                        {
                            // Only the first row is read, and the loop breaks after it. If no row
                            // comes back, rows stays 0.
                            while (dataReader.Read())
                            {
                                rows = dataReader.ReadColumn<int>("affected_rows");
                                break;
                            }
                        }
                        finally
                        {
                            dataReader?.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the other methods here, the DAOException wraps the inner exception of the
                // failure, not the failure itself.
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return rows;
        }

        /// <summary>
        /// Deletes the job's schedule links on one instance that are not in the given list, and
        /// returns the affected_rows value from the first result row.
        /// </summary>
        public int DeleteJobSchedulesThatAreNotIn(int jobId, int instance_id, IList<JobSchedule> schedules)
        {
            var rows = 0;
            try
            {
                using (var conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new List<SqlParameter> { SqlServerHelper.NewParameter("@Job_ID", SqlDbType.Int, jobId), SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, instance_id) };
                    // When the list is null or empty, @List_Pair_IDs is left out of the call
                    // altogether, not sent as an empty string.
                    if (schedules != null && schedules.Count > 0)
                    {
                        var builder = new StringBuilder();
                        // Each schedule becomes "jobId,scheduleId,instanceId", and the entries are
                        // joined with "-". For schedules (5,12) and (5,13) on instance 2 this
                        // gives "5,12,2-5,13,2".
                        foreach (var item in schedules)
                        {
                            builder.AppendFormat("{0}{1},{2},{3}", builder.Length > 0 ? "-" : string.Empty, item.JobId, item.ScheduleId, instance_id);
                        }
                        parameters.Add(SqlServerHelper.NewParameter("@List_Pair_IDs", SqlDbType.NVarChar, builder.ToString()));
                    }
                    using (var dataReader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_DeleteJobSchedulesNotIn", parameters.ToArray()))
                    {
                        try
                        {
                            while (dataReader.Read())
                            {
                                rows = dataReader.ReadColumn<int>("affected_rows");
                                break;
                            }
                        }
                        finally
                        {
                            dataReader?.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return rows;
        }

        /// <summary>
        /// Returns only the job categories found on every given instance. Each instance is queried
        /// in turn through GetJobCategories, and the list is narrowed after each one. For example,
        /// {X,Y,Z} on the first instance and {Y,Z,W} on the second leave {Y,Z}.
        /// </summary>
        public IList<string> GetIntersectedCategories(List<InstanceConnection> instanceConnections, string serverType)
        {
            IList<string> allCategories = new List<string>();
            IList<string> categoriesToReturn = new List<string>();
            try
            {
                // An empty list of instances returns an empty list and opens no connection.
                if (instanceConnections.Count > 0)
                {
                    allCategories = GetJobCategories(instanceConnections[0], serverType);
                    // Intersecting the list with itself removes duplicate names. The names keep
                    // the order in which the first instance returned them.
                    List<string> intersectedList = allCategories.Intersect(allCategories).ToList();
                    for (int idx = 1; idx < instanceConnections.Count; idx++)
                    {
                        // Each instance opens its own connection. An error on any instance ends
                        // the whole call, and the DAOException it throws is wrapped again in a new
                        // one.
                        allCategories = GetJobCategories(instanceConnections[idx], serverType);
                        intersectedList = intersectedList.Intersect(allCategories).ToList();
                    }
                    categoriesToReturn = intersectedList.ToList();
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return categoriesToReturn;
        }

        public IList<string> GetJobCategories(InstanceConnection instanceConnection, string serverType)
        {
            IList<string> categories = new List<string>();
            try
            {
                var conninfo = GetSqlConnectionInfo(instanceConnection, "msdb");
                using (var sqlconnection = SqlServerHelper.OpenConnection(conninfo))
                {
                    var parameters = new List<SqlParameter>() { SqlServerHelper.NewParameter("@class", SqlDbType.VarChar, "JOB"), SqlServerHelper.NewParameter("@type", SqlDbType.VarChar, serverType) };
                    using (var dataReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlconnection, "sp_help_category", parameters.ToArray()))
                    {
                        try
                        {
                            while (dataReader.Read())
                            {
                                categories.Add(dataReader.ReadColumn<string>("name"));
                            }
                        }
                        finally
                        {
                            dataReader?.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return categories;
        }

        /// <summary>
        /// Lists the users returned by the GET_SQL_USERS query on the instance's msdb database,
        /// keeping each one's name and type.
        /// </summary>
        public IList<Owner> GetJobOwner(InstanceConnection instanceConnection)
        {
            IList<Owner> gallOwners = new List<Owner>();
            try
            {
                var conninfo = GetSqlConnectionInfo(instanceConnection, "msdb");
                using (var sqlconnection = SqlServerHelper.OpenConnection(conninfo))
                {
                    using(var dataReader = SqlServerHelper.ExecuteQueryR(sqlconnection, GET_SQL_USERS))
                    {
                        while (dataReader.Read())
                        {
                            gallOwners.Add(new Owner() { Name = dataReader.ReadColumn<string>("name"), Type = dataReader.ReadColumn<string>("type") });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return gallOwners;
        }

        /// <summary>
        /// Builds the T-SQL script that creates the job (sp_add_job, then sp_add_jobstep and
        /// sp_add_schedule for each step and schedule, separated by GO). Nothing is executed.
        /// </summary>
        public string CreateScript(RemoteJob remoteJob)
        {
            try
            {
                // Normalize() converts the script text to Unicode normalization form C.
                return DaoUtils.Instance.CreateStript(remoteJob).ToString().Normalize();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(Logger, ex.Message, ex);
                throw new DAOException("Job: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates the job on the instance and then records it locally. On the way it sets the
        /// caller's RemoteJob Name (from NewName), RemoteId and CategoryId.
        /// </summary>
        public void CreateJob(InstanceConnection instanceConnection, RemoteJob remoteJob, bool isMultiInstanceJob, bool createFromEditMulti)
        {
            var conninfo = GetSqlConnectionInfo(instanceConnection, "msdb");
            string command = string.Empty;
            string errorReference = string.Empty;
            try
            {
                // NewName replaces Name before any script is built, so every later command uses
                // the new name.
                if (remoteJob.NewName != null)
                {
                    remoteJob.Name = remoteJob.NewName;
                }
                // The job itself is added through ExecuteScalar with conninfo, not through the
                // shared connection opened below. If this step fails, the exception is rethrown at
                // once, and the cleanup at the end of the method does not run.
                command = DaoUtils.Instance.CreateAddJobScript(remoteJob);
                Logger.DebugFormat("Create job command. Instance {0} - {1} Command: {2}", instanceConnection.Id, instanceConnection.Name, command);
                SqlServerHelper.ExecuteScalar(conninfo, command.Normalize());
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(Logger, ex.Message, ex);
                throw new DAOException("Job: " + ex.Message, ex);
            }
            // From here on, each phase stores a label in errorReference before rethrowing. The
            // outer catch puts that label in front of the message. If the failure comes from
            // AddJobToLocalRepository, the label is still empty.
            try
            {
                using (var sqlconnection = SqlServerHelper.OpenConnection(conninfo))
                {
                    try
                    {
                        // When the job has server targets, they are added. Otherwise the job is
                        // tied to the local server. After that, the remote job id and the local
                        // category id are looked up by name.
                        if (remoteJob.ServerTargets != null && remoteJob.ServerTargets.Count > 0)
                        {
                            AddJobServer(sqlconnection, remoteJob.ServerTargets, remoteJob.Name);
                        }
                        else
                        {
                            AddLocalServer(sqlconnection, remoteJob.Name);
                        }
                        SetJobRemoteId(remoteJob, sqlconnection);
                        SetLocalCategory(remoteJob);
                    }
                    catch
                    {
                        errorReference = "Server Info:";
                        throw;
                    }
                    try
                    {
                        // Each operator is passed to AddEditSysOperator over the shared
                        // connection.
                        if (remoteJob.Operators != null)
                        {
                            foreach (var item in remoteJob.Operators)
                            {
                                AddEditSysOperator(item, sqlconnection);
                            }
                        }
                    }
                    catch
                    {
                        errorReference = "Operators:";
                        throw;
                    }
                    try
                    {
                        if (remoteJob.Alerts != null)
                        {
                            foreach (var item in remoteJob.Alerts)
                            {
                                // Only alerts marked New are created. Alerts with any other status
                                // are skipped.
                                if (item.Status != EditStatus.New)
                                {
                                    continue;
                                }
                                ProcessJobAlertToCreate(item);
                                command = DaoUtils.Instance.CreateAddJobAlert(item);
                                // The job name is added to the alert command as one more N''
                                // literal parameter, with its quotes doubled. Each notification
                                // then refers to its alert by name.
                                command = string.Format("{0}{1}N'{2}'", command, ",@job_name = ", EscapeSqlLiteral(remoteJob.Name));
                                SqlServerHelper.ExecuteScalar(sqlconnection, command.Normalize());

                                if (item.AlertNotifications != null)
                                {
                                    foreach (var notificationItem in item.AlertNotifications)
                                    {
                                        command = DaoUtils.Instance.AddJobAlertNotification(notificationItem, item.Name);
                                        SqlServerHelper.ExecuteScalar(sqlconnection, command.Normalize());
                                    }
                                }
                            }
                            // This logs only the last command built in the loop, which may be a
                            // notification command and not an alert command.
                            Logger.DebugFormat("Create alert command. Instance {0} - {1} Command: {2}", instanceConnection.Id, instanceConnection.Name, command);
                        }
                    }
                    catch
                    {
                        errorReference = "Alerts:";
                        throw;
                    }
                    try
                    {
                        if (remoteJob.RemoteSteps != null)
                        {
                            // The steps are passed through ChangeStatusToLastStep before each one
                            // is scripted, and they are added in the order that method returns
                            // them.
                            foreach (var item in ChangeStatusToLastStep(remoteJob.RemoteSteps))
                            {
                                command = DaoUtils.Instance.CreateAddJobStep(item);
                                command = string.Format("{0}{1}N'{2}'", command, ",@job_name = ", EscapeSqlLiteral(remoteJob.Name));
                                Logger.DebugFormat("Create step command. Instance {0} - {1} Command: {2}", instanceConnection.Id, instanceConnection.Name, command);
                                SqlServerHelper.ExecuteScalar(sqlconnection, command.Normalize());
                            }
                        }
                    }
                    catch
                    {
                        errorReference = "Steps:";
                        throw;
                    }
                    try
                    {
                        if (remoteJob.RemoteSchedule != null)
                        {
                            foreach (var item in remoteJob.RemoteSchedule)
                            {
                                // A RemoteId of -1 means the schedule is created here, named after
                                // item.Name and tied to the job by name. Any other RemoteId
                                // attaches the existing schedule with that id and then applies the
                                // item's settings through EditSchedule.
                                if (item.RemoteId == -1)
                                {
                                    command = DaoUtils.Instance.CreateAddJobSchedule(item);
                                    command = string.Format("{0}{1}N'{2}'", command, ",@job_name = ", EscapeSqlLiteral(remoteJob.Name));
                                    command = string.Format("{0} ,{1} = N'{2}'", command, NAME, EscapeSqlLiteral(item.Name));
                                    Logger.DebugFormat("Create schedule command. Instance {0} - {1} Command: {2}", instanceConnection.Id, instanceConnection.Name, command);
                                    SqlServerHelper.ExecuteScalar(sqlconnection, command.Normalize());

                                }
                                else
                                {
                                    command = DaoUtils.Instance.CreateAttachSchedule(item.RemoteId, remoteJob.Name);
                                    Logger.DebugFormat("Create schedule command. Instance {0} - {1} Command: {2}", instanceConnection.Id, instanceConnection.Name, command);
                                    SqlServerHelper.ExecuteScalar(sqlconnection, command.Normalize());
                                    EditSchedule(remoteJob.Name, conninfo, item);
                                }
                            }
                        }
                    }
                    catch
                    {
                        errorReference = "Schedule:";
                        throw;
                    }
                    try
                    {
                        // The job update runs after the steps and schedules exist. Unlike the
                        // other commands, it is not normalized.
                        SqlServerHelper.ExecuteScalar(sqlconnection, DaoUtils.Instance.CreateUpdateJob(remoteJob));
                    }
                    catch
                    {
                        errorReference = "Job:";
                        throw;
                    }
                    try
                    {
                        var notifyConfiguration = remoteJob.NotifyConfiguration;
                        // A null notification configuration is skipped.
                        if (notifyConfiguration != null)
                        {
                            command = DaoUtils.Instance.UpdateNotifyConfiguration(notifyConfiguration, remoteJob.Name);
                            SqlServerHelper.ExecuteScalar(sqlconnection, command.Normalize());
                            Logger.DebugFormat("Create notify configuration command. Instance {0} - Job {1} Command: {2}",instanceConnection.Id, remoteJob.RemoteId, command);
                        }
                    }
                    catch
                    {
                        errorReference = "Notifications:";
                        throw;
                    }
                }

                //Add to local database.
                AddJobToLocalRepository(remoteJob, isMultiInstanceJob);
            }
            catch (Exception ex)
            {
                // Cleanup deletes the job by name from the instance. If that delete throws, its
                // exception leaves the method in place of the DAOException below, and the local
                // cleanup and logging are skipped.
                DeleteJobByName(instanceConnection, remoteJob.Name);

                // The local record is deleted only for a multi-instance job that is not being
                // created from a multi-instance edit.
                if (!createFromEditMulti)
                {
                    if (isMultiInstanceJob)
                    {
                        DeleteAnyMultiJobFromLocal(instanceConnection, remoteJob.Name);
                    }
                }

                ExceptionLogger.Log(Logger, ex.Message, ex);
                throw new DAOException(string.Format("{0} {1}", errorReference, ex.Message), ex);
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside an N'' literal. For example, it's
        /// becomes it''s. Null stays null, and string.Format writes a null as an empty string.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Runs DELETE_JOB_FROM_LOCAL against the local repository for the given job name.
        /// </summary>
        private void DeleteAnyMultiJobFromLocal(InstanceConnection instanceConnection, string jobName)
        {
            using (var sqleconn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
            {
                try
                {
                    string cmdText = string.Format(DELETE_JOB_FROM_LOCAL, EscapeSqlLiteral(jobName));

                    using (var rdr = SqlServerHelper.ExecuteQueryR(sqleconn, cmdText))
                    {
                        // The reader is read to the end so that the whole batch runs before the
                        // reader is disposed.
                        while (rdr.Read()) { }
                    }
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes the job from the instance's msdb database by running DELETE_JOB_BY_NAME with the
        /// escaped name. Any exception is passed to the caller unchanged.
        /// </summary>
        public void DeleteJobByName(InstanceConnection instanceConnection, string jobName)
        {
            try
            {
                var conninfo = GetSqlConnectionInfo(instanceConnection, "msdb");
                string command = string.Format(SQLQueryUtils.DELETE_JOB_BY_NAME, EscapeSqlLiteral(jobName));
                SqlServerHelper.ExecuteScalar(conninfo, command.Normalize());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Reads the job's job_id by name over the connection CreateJob is using and stores it as a
        /// string. If several rows come back, the last one wins. Errors are logged and not
        /// rethrown, so RemoteId keeps its earlier value.
        /// </summary>
        private void SetJobRemoteId(RemoteJob remoteJob, ISqlConnection sqlconnection)
        {
            try
            {
                string querytext = string.Format(GET_JOB_REMOTE_ID, EscapeSqlLiteral(remoteJob.Name));
                using (var rdr = SqlServerHelper.ExecuteQueryR(sqlconnection, querytext))
                {
                    while (rdr.Read())
                    {
                        // The column is cast straight to Guid, so a null value throws here, and
                        // the catch below handles it.
                        remoteJob.RemoteId = ((Guid)rdr["job_id"]).ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Error getting the remote id for the job {0}", remoteJob.Name);

                ExceptionLogger.Log(Logger, ex.Message, ex);
            }
        }

        /// <summary>
        /// The category is looked up by the job's InstanceId and CategoryName in the local
        /// repository, not on the remote instance.
        /// </summary>
        private void SetLocalCategory(RemoteJob remoteJob)
        {
            remoteJob.CategoryId = GetLocalCategoryId(remoteJob.InstanceId, remoteJob.CategoryName);
        }

        /// <summary>
        /// Returns the local category id for an instance and a category name. If no row matches or
        /// the query fails, it returns 0. If several rows match, the last one wins.
        /// </summary>
        private int GetLocalCategoryId(int instanceId, string categoryName)
        {
            int categoryId = 0;
            try
            {
                // The instance id is an int and is formatted in as it is. Only the category name
                // needs its quotes doubled.
                string querytext = string.Format(GET_LOCAL_CATEGORY_ID, instanceId, EscapeSqlLiteral(categoryName));
                using (var sqlconnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    using (var dataReader = SqlServerHelper.ExecuteQueryR(sqlconnection, querytext))
                    {
                        while (dataReader.Read())
                        {
                            categoryId = dataReader.ReadColumn<int>("category_id");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Error getting the category id for the instance {0} category name {1}", instanceId, categoryName);
                ExceptionLogger.Log(Logger, ex.Message, ex);
            }
            return categoryId;
        }
    }
}
