/*
 * Runs actions on SQL Server Agent jobs (start, stop, start at a named step, enable, disable,
 * delete) against each job's own instance, then mirrors the result into the local repository
 * database. A public action calls DoAction, which maps the local integer job ids to the instance's
 * original job GUIDs and runs the matching msdb stored procedure on a connection built from the
 * instance's stored credentials. Only after that step succeeds does the code reload or update the
 * local copy, or delete it. Local-repository updates and deletes log their own errors and return
 * normally, while remote-action and lookup failures surface as DAOException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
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
    // NOTE: each method will open and close connection to the database instead of just opening the connection
    // in the dao's constructor.  Using a database connection singleton was ran into a
    // problem of delayed processing at the database when the connection was used over
    // multiple calls.
    public partial class JobDAO : IJobDAO
    {
        /// <summary>
        /// Retrieves the steps of a job.
        /// </summary>
        /// <param name="jobId">The job to search for.</param>
        /// <returns>A list of job steps that were found for the specified job.</returns>
        public IList<JobStep> GetStepById(int jobId)
        {
            // The capacity of 5 is only an initial size, and the list grows as rows arrive. If the
            // job has no steps, an empty list is returned rather than null.
            IList<JobStep> jobSteps = new List<JobStep>(5);

            try
            {
                // This reads from the local repository database, not from the job's own instance,
                // and disposing the connection ends its use when the block exits.
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] sqlParameters = new[]
                    {
                        SqlServerHelper.NewParameter("@Job_ID", SqlDbType.Int, jobId)
                    };

                    SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetJobStepByJobId", sqlParameters);

                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            // JobId comes from the argument rather than a column, because every
                            // row returned belongs to the requested job. RemoteId keeps the step
                            // id as it is known on the instance itself.
                            Core.Domain.JobStep step = new Core.Domain.JobStep
                            {
                                Id = sqlReader.ReadColumn<Int32>("step_id"),
                                JobId = jobId,
                                Name = sqlReader.ReadColumn<String>("name"),
                                RemoteId = sqlReader.ReadColumn<Int32>("original_step_id")
                            };

                            jobSteps.Add(step);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing column in ReadColumn, reaches callers as a
                // DAOException built from the original message.
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return jobSteps;
        }

        public void StartStopJob(InstanceConnection instanceConnection, int jobId, JobAction jobAction)
        {
            // Nothing happens unless the action map carries an "execute" key. The value "true"
            // starts the job, and any other value, for example "false" or "no", stops it.
            if (jobAction.Action.ContainsKey("execute"))
            {
                DoJobAction doJobAction = jobAction.Action["execute"] == "true" ? DoJobAction.Start : DoJobAction.Stop;
                DoAction(instanceConnection, jobId, doJobAction);
                // The job is reloaded from the local repository after the remote call succeeds, so
                // the local status changes only once the instance has accepted the start or stop.
                Job job = GetJobByIdFull(jobId, instanceConnection.Id);
                UpdateJobInLocalRepository(job, instanceConnection.Id, doJobAction);
            }
        }

        /// <summary>
        /// This affects only the instance, so the local repository copy of the job is left
        /// unchanged.
        /// </summary>
        public void StartJobByStep(InstanceConnection instanceConnection, int jobId, string stepName)
        {
            DoAction(instanceConnection, jobId, DoJobAction.StartStep, stepName);
        }

        public void EnableDisableJob(InstanceConnection instanceConnection, int jobId, JobAction jobAction)
        {
            // This acts only when the action map carries an "enable" key. The value "true" enables
            // the job, and any other value disables it.
            if (jobAction.Action.ContainsKey("enable"))
            {
                DoJobAction doJobAction = jobAction.Action["enable"] == "true" ? DoJobAction.Enable : DoJobAction.Disable;
                DoAction(instanceConnection, jobId, doJobAction);
                // If the reload finds no row, job is null, and the property assignments below
                // throw a NullReferenceException that is not caught here.
                Job job = GetJobByIdFull(jobId, instanceConnection.Id);

                if (doJobAction == DoJobAction.Enable)
                {
                    job.DisableBy = JobDisableState.Manager;
                }
                else
                {
                    job.DisableBy = JobDisableState.No;
                }

                UpdateJobInLocalRepository(job, instanceConnection.Id, doJobAction);
            }
        }

        /// <summary>
        /// The instance job, and its alerts, are removed first. The local row is then removed by
        /// id, and a local failure there is logged but not reported back to the caller.
        /// </summary>
        public void DeleteJob(InstanceConnection instanceConnection, int jobId)
        {
            DoAction(instanceConnection, jobId, DoJobAction.Delete);
            DeleteJobsBy(jobId.ToString(), instanceConnection.Id);
        }

        public Job RefreshData(int jobId, int instanceId)
        {
            return GetJobByIdFull(jobId, instanceId);
        }

        /// <summary>
        /// The keys of the dictionary are instance ids and the values are the jobs on that
        /// instance. Every instance is acted on before any local row is touched, so an exception
        /// from the remote step leaves the whole local repository unchanged.
        /// </summary>
        public void BulkStart(IDictionary<int, IList<Job>> jobDictionary)
        {
            DoAction(jobDictionary, DoJobAction.Start);
            UpdateJobInLocalRepository(jobDictionary, DoJobAction.Start);
        }

        public void BulkStop(IDictionary<int, IList<Job>> jobDictionary)
        {
            DoAction(jobDictionary, DoJobAction.Stop);
            UpdateJobInLocalRepository(jobDictionary, DoJobAction.Stop);
        }

        public void BulkEnable(IDictionary<int, IList<Job>> jobDictionary)
        {
            DoAction(jobDictionary, DoJobAction.Enable);
            UpdateJobInLocalRepository(jobDictionary, DoJobAction.Enable);
        }

        public void BulkDisable(IDictionary<int, IList<Job>> jobDictionary)
        {
            DoAction(jobDictionary, DoJobAction.Disable);
            UpdateJobInLocalRepository(jobDictionary, DoJobAction.Disable);
        }

        public void BulkDelete(IDictionary<int, IList<Job>> jobDictionary)
        {
            // Local rows are deleted per instance with one comma-separated id list, not job by
            // job.
            DoAction(jobDictionary, DoJobAction.Delete);
            DeleteJobsFromLocalRepository(jobDictionary);
        }

        /// <summary>
        /// The ids are sent as one comma-separated list, and the jobs come back in whatever order
        /// the stored procedure returns them.
        /// </summary>
        public IList<Job> BulkRefresh(IList<int> jobList)
        {
            return GetJobsByIdFull(jobList);
        }

        private void UpdateJobInLocalRepository(IDictionary<int, IList<Job>> jobDictionary, DoJobAction doJobAction)
        {
            foreach (int instanceId in jobDictionary.Keys)
            {
                // An instance whose list is null is skipped here, but the same entry still reaches
                // DoAction earlier in the Bulk methods.
                if (jobDictionary[instanceId] != null)
                {
                    Logger.DebugFormat("Try to update jobs in local repository. Action {0} for instance {1}", doJobAction, instanceId);

                    foreach (Job job in jobDictionary[instanceId])
                    {
                        // Each job is updated on its own, so a failure on one job is logged inside
                        // the call and the loop moves on to the next.
                        UpdateJobInLocalRepository(job, instanceId, doJobAction);
                    }
                }
            }
        }

        private void DeleteJobsFromLocalRepository(IDictionary<int, IList<Job>> jobDictionary)
        {
            foreach (int instanceId in jobDictionary.Keys)
            {
                if (jobDictionary[instanceId] != null)
                {
                    Logger.DebugFormat("Try to delete jobs in local repository for the instance {0}", instanceId);
                    // For jobs 4, 7 and 9 this builds "4,7,9", because the comma is added only
                    // once the builder already holds text. An empty job list still calls
                    // DeleteJobsBy with an empty string.
                    StringBuilder sb = new StringBuilder();
                    foreach (Job job in jobDictionary[instanceId])
                    {
                        sb.AppendFormat("{0}{1}", sb.Length > 0 ? "," : String.Empty, job.Id);
                    }

                    DeleteJobsBy(sb.ToString(), instanceId);
                }
            }
        }

        /// <summary>
        /// Returns the affected_rows value reported by p_DeleteJob, or 0 when no row comes back or
        /// the call fails. Failures are logged and never rethrown.
        /// </summary>
        private int DeleteJobsBy(String jobs, Int32 instanceId, Boolean removeById = true)
        {
            int results = 0;
            try
            {
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    List<SqlParameter> sqlParameters = new List<SqlParameter>();
                    sqlParameters.Add(SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, instanceId));

                    // By default the list holds job ids. Passing removeById as false sends the
                    // same text as job names instead, though every caller in this file uses the
                    // default.
                    String listParameter = removeById ? "@List_IDs" : "@List_Names";
                    sqlParameters.Add(SqlServerHelper.NewParameter(listParameter, SqlDbType.NVarChar, jobs));

                    using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_DeleteJob", sqlParameters.ToArray()))
                    {
                        // Only the first row is read, and the break ends the loop after it is
                        // taken.
                        while (sqlReader.Read())
                        {
                            results = sqlReader.ReadColumn<int>("affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(Logger, "Exception deleting jobs from the local repository.", ex);
            }

            return results;
        }

        private void UpdateJobInLocalRepository(Job job, int instanceId, DoJobAction action)
        {
            try
            {
                // Start and Stop change only Status, while Enable and Disable change only Enabled.
                // Delete and StartStep fall through the switch and leave both as they are.
                switch (action)
                {
                    case DoJobAction.Start:
                        job.Status = JobStatus.Executing;
                        break;
                    case DoJobAction.Stop:
                        job.Status = JobStatus.Idle;
                        break;
                    case DoJobAction.Enable:
                        job.Enabled = true;
                        break;
                    case DoJobAction.Disable:
                        job.Enabled = false;
                        break;
                }

                // Run details are cleared before the save, so the UpdateJob call does not write
                // the stale run times back to the local row.
                job.JobRunDetails = null;
                // A category id of zero or less means it is unknown, so it is looked up by
                // instance and category name before the save.
                if (job.CategoryId <= 0)
                {
                    job.CategoryId = GetLocalCategoryId(instanceId, job.Category);
                }                

                UpdateJob(job);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the remote action already done on the
                // instance stands even if the local copy stays out of date.
                ExceptionLogger.Log(Logger, "Error updating job in local repository." + ex.Message, ex);
            }
        }

        /// <summary>
        /// This is a light mapping with only identity, instance and schedules. Status and run
        /// details are left at their defaults, unlike GetJobFullFromDataReader.
        /// </summary>
        private Job GetJobFromDataReader(SqlDataReader sqlReader)
        {
            return new Job
            {
                Id = sqlReader.ReadColumn<int>("job_id"),
                Name = sqlReader.ReadColumn<string>("name"),
                InstanceId = sqlReader.ReadColumn<int>("instance_id"),
                Instance = sqlReader.ReadColumn<String>("instance_name"),
                Schedules = GetSchedulesFromString(sqlReader.ReadColumn<String>("schedules"))
            };
        }

        private Job GetJobFullFromDataReader(SqlDataReader sqlReader)
        {
            return new Job
            {
                Id = sqlReader.ReadColumn<int>("job_id"),
                Name = sqlReader.ReadColumn<string>("name"),
                InstanceId = sqlReader.ReadColumn<int>("instance_id"),
                Instance = sqlReader.ReadColumn<String>("instance_name"),
                isMultiInstanceJob = sqlReader.ReadColumn<String>("instance_name").ToLower() == "multi-instance",
                Status = sqlReader.ReadColumn<JobStatus>("status"),
                Scheduled = sqlReader.ReadColumn<bool>("scheduled"),
                Enabled = sqlReader.ReadColumn<bool>("enabled"),
                JobRunDetails = new JobRunDetails
                {
                    NextRun = sqlReader.ReadColumn<System.DateTime>("next_run"),
                    LastRun = sqlReader.ReadColumn<System.DateTime>("last_run"),
                    LastRunDuration = sqlReader.ReadColumn<long>("last_run_duration"),
                    LastRunOutcome = sqlReader.ReadColumn<RunOutcome>("last_run_outcome")
                },
                HasMaintenanceMode = sqlReader.ReadColumn<HasMaintenanceMode>("has_maintmode"),
                Category = sqlReader.ReadColumn<string>("category"),
Owner = new Owner { Name = sqlReader.ReadColumn<string>("owner") },
                UpdatedByUserId = sqlReader.ReadColumn<int>("updatedbyuser_id"),
                UpdatedByUserName = sqlReader.ReadColumn<String>("updatedbyuser_name"),
                DisableBy = sqlReader.ReadColumn<int>("disabled_by")
            };
        }

        private IList<JobSchedule> GetSchedulesFromString(String schedulesStringFormat)
        {
            // Each schedule is separated by '|', and each schedule holds an id and a next-run time
            // separated by ','. Two entries produce two schedules.
            IList<JobSchedule> jobSchedules = new List<JobSchedule>(5);

            foreach (String schedule in schedulesStringFormat.Split('|'))
            {
                String[] jobScheduleData = schedule.Split(',');

                // Pieces with fewer than two fields are dropped, so an empty input string yields
                // an empty list instead of an error. Convert.ToDateTime parses the time using the
                // current culture.
                if (jobScheduleData.Length > 1)
                {
                    jobSchedules.Add(new JobSchedule
                    {
                        Id = Convert.ToInt32(jobScheduleData[0]),
                        NextRun = Convert.ToDateTime(jobScheduleData[1])
                    });
                }
            }
            return jobSchedules;
        }

        /// <summary>
        /// Starts or stops a job depending on the job action from the specified instance on the model.
        /// </summary>
        /// <param name="jobId">The id of the job to start or stop.</param>
        /// <param name="doJobAction">Start, stop, enable or disable 'step' table values to dictate whether the job should be started or stopped.</param>
        /// <param name="jobStepName">If specified, the job will start at this particular job step.</param>
        private void DoAction(InstanceConnection instanceConnection, int jobId, DoJobAction doJobAction, string jobStepName = "")
        {
            // The connection goes to the job's own instance, in the msdb database where SQL Server
            // Agent keeps its jobs. It uses the stored login and the password after
            // EncryptionHelper decodes it.
            SqlServerConnectionInfo instanceCredentials = new SqlServerConnectionInfo(instanceConnection.Name,
                                                          "msdb",
                                                          instanceConnection.UserCredentials.AuthType,
                                                          instanceConnection.UserCredentials.Login,
                                                          EncryptionHelper.DecodePassword(instanceConnection.UserCredentials.Password));

            // For a delete, the job's alerts are removed first through the DELETE_ALERTS query,
            // run once for each original job GUID.
            if (doJobAction.Equals(DoJobAction.Delete))
            {
                try
                {
                    using (ISqlConnection job_cnn = SqlServerHelper.OpenConnection(instanceCredentials))
                    {
                        IList<string> orgJobIds = GetJobUniqueIdentifierWithInstanceID(new List<int> { jobId }, instanceConnection.Id);

                        foreach (var orgJobId in orgJobIds)
                        {
                            string query = string.Format(DELETE_ALERTS, orgJobId);
                            SqlDataReader reader = SqlServerHelper.ExecuteQueryR(job_cnn, query);
                            using (reader)
                            {
                                // The reader is drained only so that the query runs to completion,
                                // and the rows themselves are ignored.
                                while (reader.Read())
                                {
                                    continue;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An alert-cleanup failure is logged and swallowed, so the job delete below
                    // still runs.
                    Logger.ErrorFormat("Error deleting alert from sysalerts");
                    ExceptionLogger.Log(Logger, ex.Message, ex);
                }
            }
            
            // The local id is mapped again to its original GUID on this instance, and the shared
            // overload then runs the Agent procedure.
            DoAction(instanceCredentials, GetJobUniqueIdentifierWithInstanceID(new List<int> { jobId }, instanceConnection.Id), doJobAction, jobStepName);
        }

        /// <summary>
        /// Local job ids are mapped to the original job GUIDs for a single instance, and each GUID
        /// is returned as a string. A lookup failure is rethrown as DAOException.
        /// </summary>
        private IList<string> GetJobUniqueIdentifierWithInstanceID(IList<int> jobIDs,int instance_id)
        {
            IList<string> jobUniqueIdetifiers = new List<string>(5);

            try
            {
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] sqlParameters = new[]
                    {
                        SqlServerHelper.NewParameter("@List_IDs", SqlDbType.NVarChar, jobIDs.ToDelimitedString(",")),
                        SqlServerHelper.NewParameter("@InstanceId", SqlDbType.NVarChar, instance_id)
                    };
                    SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetOriginalJobId", sqlParameters);

                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            // The column is cast straight to Guid, so the procedure must return
                            // uniqueidentifier values in original_job_id.
                            Guid job_id = (Guid)sqlReader["original_job_id"];
                            jobUniqueIdetifiers.Add(job_id.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return jobUniqueIdetifiers;
        }

        /// <summary>
        /// This works like the method above, but it calls p_GetJobsUniqueIdentifier with the ids
        /// alone and does not filter by instance.
        /// </summary>
        private IList<string> GetJobUniqueIdentifier(IList<int> jobIDs)
        {
            IList<string> jobUniqueIdetifiers = new List<string>(5);

            try
            {
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] sqlParameters = new[]
                    {
                        SqlServerHelper.NewParameter("@List_IDs", SqlDbType.NVarChar, jobIDs.ToDelimitedString(","))
                    };
                    SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetJobsUniqueIdentifier", sqlParameters);

                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            Guid job_id = (Guid)sqlReader["original_job_id"];
                            jobUniqueIdetifiers.Add(job_id.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return jobUniqueIdetifiers;
        }

        /// <summary>
        /// All the jobs in the list are expected to share one instance, since only the last job's
        /// InstanceId is passed on. An empty list passes instance 0 together with an empty id list.
        /// </summary>
        private IList<string> GetJobUniqueIdentifier(IList<Job> jobs)
        {
            List<int> jobIDs = new List<int>(jobs.Count);
            int instance_id = 0;

            foreach(Job job in jobs)
            {
                jobIDs.Add(job.Id);
                instance_id = job.InstanceId;
            }
            return GetJobUniqueIdentifierWithInstanceID(jobIDs,instance_id);
        }

        /// <summary>
        /// Starts, stops, enables or disables a job depending on the job action for each instance on the model.
        /// </summary>
        /// <param name="doJobAction">Start, stop, enable or disable 'step' table values to dictate whether the job should be started or stopped.</param>
        /// <param name="jobStepName">If specified, the job will start at this particular job step.</param>
        private void DoAction(IDictionary<int, IList<Job>> jobDictionary, DoJobAction doJobAction, string jobStepName = "")
        {
            // The connection details are loaded for all the instances named by the dictionary
            // keys. Each returned connection's Id then selects its job list from the dictionary.
            InstanceDAO iDAO = new InstanceDAO(sqlServerConnectionInfo);
            foreach (InstanceConnection instanceConnection in iDAO.GetInstanceConnectionByID(jobDictionary.Keys))
            {
                SqlServerConnectionInfo instanceCredentials = new SqlServerConnectionInfo(instanceConnection.Name,
                                                                                          "msdb",
                                                                                          instanceConnection.UserCredentials.AuthType,
                                                                                          instanceConnection.UserCredentials.Login,
                                                                                          EncryptionHelper.DecodePassword(instanceConnection.UserCredentials.Password));
                // The jobs of each instance go in one call over one connection, and the instances
                // are processed one after another.
                DoAction(instanceCredentials, GetJobUniqueIdentifier(jobDictionary[instanceConnection.Id]), doJobAction, jobStepName);
            }
        }

        private void DoAction(SqlServerConnectionInfo connectionInfo, IList<string> jobIDs, DoJobAction doJobAction, string jobStepName = "")
        {
            // StartStep uses the same procedure as Start, and Enable and Disable both use
            // sp_update_job. What separates them is the extra arguments added when the command
            // text is built below.
            string actionName = string.Empty;
            switch (doJobAction)
            {
                case DoJobAction.Start:
                case DoJobAction.StartStep:
                    actionName = "EXEC msdb.dbo.sp_start_job";
                    break;
                case DoJobAction.Stop:
                    actionName = "EXEC msdb.dbo.sp_stop_job";
                    break;
                case DoJobAction.Delete:
                    actionName = "EXEC msdb.dbo.sp_delete_job";
                    break;
                case DoJobAction.Enable:
                case DoJobAction.Disable:
                    actionName = "EXEC msdb.dbo.sp_update_job";
                    break;
            }

            try
            {
                using (ISqlConnection job_cnn = SqlServerHelper.OpenConnection(connectionInfo))
                {
                    // The jobs are processed in order on one connection. If one job fails, the
                    // loop stops and any jobs already handled keep their new state.
                    foreach (string jobId in jobIDs)
                    {
                        // For an Enable of job GUID g, this builds "EXEC msdb.dbo.sp_update_job
                        // @job_id=N'g' , @enabled=1 ". For a StartStep, ", @step_name=@step_name"
                        // is appended instead.
                        string sql = string.Format("{0} @job_id=N'{1}' {2} {3}", actionName, jobId,
                            doJobAction == DoJobAction.Enable || doJobAction == DoJobAction.Disable ? string.Format(", @enabled={0}", doJobAction == DoJobAction.Enable ? 1 : 0) : string.Empty,
                            doJobAction == DoJobAction.StartStep ? ", @step_name=@step_name" : string.Empty);
                        // Only StartStep sends a parameter, and a null step name is sent as an
                        // empty string. The other actions run with an empty parameter array.
                        SqlParameter[] sqlParameters = doJobAction == DoJobAction.StartStep
                            ? new[] { SqlServerHelper.NewParameter("@step_name", SqlDbType.NVarChar, jobStepName ?? string.Empty) }
                            : new SqlParameter[0];
                        SqlServerHelper.ExecuteScalar(job_cnn, sql, sqlParameters);
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and then rethrown, so callers skip the local-repository
                // update that would otherwise follow.
                Logger.Error("Unable to perform job action in DoAction");
                throw new DAOException(ex.Message, ex.InnerException);
            }            
        }

        /// <summary>
        /// Retrieves a job
        /// </summary>
        /// <param name="jobId">The job to search for.</param>
        /// <param name="instanceId">The instance to search in.</param>
        /// <returns>A job if found.</returns>
        public Job GetJobByIdFull(int jobId, int instanceId)
        {
            // This stays null when no row matches, so callers receive null instead of an
            // exception.
            Job job = null;

            try
            {
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] sqlParameters = new[]
                    {
                        SqlServerHelper.NewParameter("@Job_ID", SqlDbType.Int, jobId),
                        SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, instanceId)
                    };
                    SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetJobByIdFull", sqlParameters);

                    using (sqlReader)
                    {
                        // If the procedure returns more than one row, each one replaces the last,
                        // and the final row is the one returned.
                        while (sqlReader.Read())
                        {
                            job = GetJobFullFromDataReader(sqlReader);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return job;
        }

        private IList<Job> GetJobsByIdFull(IList<int> jobIDs)
        {
            IList<Job> jobs = new List<Job>(5);           

            try
            {
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] sqlParameters = new[]
                    {
                        SqlServerHelper.NewParameter("@List_IDs", SqlDbType.NVarChar, jobIDs.ToDelimitedString(","))
                    };
                    SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetJobsByIdFull", sqlParameters);

                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            // One job is added for each row returned, so ids that are not found
                            // simply do not appear in the result.
                            jobs.Add(GetJobFullFromDataReader(sqlReader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return jobs;
        }

        /// <summary>
        /// Retrieves job run history properties that match the specified property.
        /// </summary>
        /// <param name="stringProperty">The job property to return values for.</param>
        /// <returns>All possible history values found for the specified property.</returns>
        public IList<FilterTuple> GetHistoryPropertySummary(string stringProperty)
        {
            // The capacity of 3 is only an initial size. Each row becomes an id/value pair read
            // from the id and value columns.
            IList<FilterTuple> stepIds = new List<FilterTuple>(3);

            try
            {
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] sqlParameters =
                        new[]
                            {
                                SqlServerHelper.NewParameter("@Field_Name", SqlDbType.NVarChar, 128, stringProperty)
                            };
                    SqlDataReader sqlReader =
                        SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetJobHistoryProperty", sqlParameters);
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            stepIds.Add(new FilterTuple( sqlReader.ReadColumn<String>("id"), sqlReader.ReadColumn<String>("value")));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return stepIds;
        }

        /// <summary>
        /// Retrieves run history based on the specified filters, paginating the result.
        /// </summary>
        /// <param name="offset">Page position in the query result.</param>
        /// <param name="limit">The number of records to return from the query.</param>
        /// <param name="sorter">The sort filter for the query.</param>
        /// <param name="startDate">The start of the period to return data for.</param>
        /// <param name="endDate">The end of the period to return data for.</param>
        /// <returns>Run history that match the specified filters.</returns>
        public PaginationWrapper<JobHistoyRecord> GetHistoryJobPage(int offset, int limit, Sorter sorter, DateTime startDate, DateTime endDate)
        {
            // This delegates to the wider overload, passing null for its last argument.
            return GetHistoryJobPage(offset, limit, sorter, startDate, endDate, null);
        }
    }
}
