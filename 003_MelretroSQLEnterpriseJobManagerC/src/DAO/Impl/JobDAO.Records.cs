/*
 * Stores jobs, job steps, job-to-schedule links and run history through stored procedures, and
 * maps remote job and step ids to local ids. Almost every method opens its own connection via
 * SqlServerHelper, builds SqlParameters, runs one procedure and reads at most the first row of its
 * first result set. The one exception is AddJobHistory with a unit of work, which reuses that
 * unit's connection and transaction. Adding and updating share p_AddUpdateJob and
 * p_AddUpdateJobStep, with the parameters sent deciding the call. Most methods turn a caught
 * exception into a DAOException, and the updates and schedule insert throw one when no row was
 * affected.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using System.Text;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class JobDAO : IJobDAO
    {
        /// <summary>
        /// Picks the job's local Id before saving. If GetLastJobId returns 41, a single-instance
        /// job gets 42. A multi-instance job with Id 0 gets 41, joining the existing id, while one
        /// with Id 7 keeps 7. Returns the job, with its Id changed, if the procedure yields any
        /// row, or null if it yields none.
        /// </summary>
        public Job AddJob(Job job, bool isMultiInstanceJob)
        {
            Job result = null;
            // This call sits outside the try block, so its exceptions reach the caller without
            // being wrapped in DAOException.
            int lastJobId = GetLastJobId();
            if (isMultiInstanceJob)
            {
                if (job.Id > 0)
                {
                    job.Id = job.Id;
                }
                else
                {
                    job.Id = lastJobId;
                }
            }
            else
            {
                job.Id = lastJobId + 1;
            }
            

            try
            {
                List<SqlParameter> dbParams = new List<SqlParameter>();
                // Collects parameters in call order. A positive size picks the sized overload,
                // used for the NVarChar fields. A size of 0 picks the unsized one, used for ints,
                // bits, dates and GUIDs.
                Action<string, SqlDbType, int, object> p = (name, paramType, size, value) => dbParams.Add(size > 0 ? SqlServerHelper.NewParameter(name, paramType, size, value) : SqlServerHelper.NewParameter(name, paramType, value));

                using (var connection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo))
                {
                    // A 1 here is what separates this insert call from UpdateJob, which sends 0 to
                    // the same procedure.
                    p("@IsNew", SqlDbType.Int, 0, 1);
                    p("@Job_ID", SqlDbType.Int, 0, job.Id);
                    p("@Instance_ID", SqlDbType.Int, 0, job.InstanceId);
                    p("@Category_ID", SqlDbType.Int, 0, job.CategoryId);
                    // new Guid throws on a null or badly formed RemoteId. Because that happens
                    // inside the try, it surfaces as a DAOException carrying the parse error's
                    // message.
                    p("@Original_Job_ID", SqlDbType.UniqueIdentifier, 0, new Guid(job.RemoteId));
                    p("@Name", SqlDbType.NVarChar, 256, job.Name);
                    p("@Status", SqlDbType.Int, 0, job.Status);
                    p("@Scheduled", SqlDbType.Bit, 0, job.Scheduled);
                    p("@Enabled", SqlDbType.Bit, 0, job.Enabled);
                    p("@UpdatedByUserID", SqlDbType.Int, 0, job.UpdatedByUserId);
                    p("@UpdatedByUserName", SqlDbType.NVarChar, 256, job.UpdatedByUserName);
                    p("@HasMaintenanceMode", SqlDbType.Int, 0, job.HasMaintenanceMode);
                    // New jobs are always saved as not disabled, whatever job.DisableBy holds.
                    // UpdateJob, by contrast, sends the job's own value.
                    p("@DisabledBy", SqlDbType.Int, 0, (int)DisabledBy.NotDisabled);
                // Run details and owner are left out of the parameter list when absent, rather
                // than being sent as nulls.
                if (job.JobRunDetails != null)
                {
                    p("@Next_Run", SqlDbType.DateTime, 0, job.JobRunDetails.NextRun);
                    p("@Last_Run", SqlDbType.DateTime, 0, job.JobRunDetails.LastRun);
                    p("@Last_Run_Duration", SqlDbType.BigInt, 0, job.JobRunDetails.LastRunDuration);
                    p("@Last_Run_Outcome", SqlDbType.Int, 0, job.JobRunDetails.LastRunOutcome);
                    p("@Start_Datetime", SqlDbType.DateTime, 0, job.JobRunDetails.StartTime);
                }
                if (job.Owner != null)
                {
                    p("@Owner", SqlDbType.NVarChar, 256, job.Owner.Name);
                }
                    // Only the presence of a row matters here; none of its columns are read.
                    using (var r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddUpdateJob", dbParams.ToArray()))
                {
                    while (r.Read())
                    {
                        result = job;
                        break;
                    }
                }
                }
            }
            catch (Exception e)
            {
                // Only the message and the caught exception's inner exception are kept. The caught
                // exception's own type and stack trace are not passed on.
                throw new DAOException(e.Message, e.InnerException);
            }

            return result;
        }
        public Job UpdateJob(Job job)
        {
            Job result = null;
            int affected_rows = 0;

            
            try
            {
                List<SqlParameter> dbParams = new List<SqlParameter>();
                Action<string, SqlDbType, int, object> p = (name, paramType, size, value)  => dbParams.Add(size > 0 ? SqlServerHelper.NewParameter(name, paramType, size, value) : SqlServerHelper.NewParameter(name, paramType, value));

                using (var connection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo))
                {
                    p("@IsNew", SqlDbType.Int, 0, 0);
                    p("@Job_ID", SqlDbType.Int, 0, job.Id);
                    p("@Category_ID", SqlDbType.Int, 0, job.CategoryId);
                    p("@Name", SqlDbType.NVarChar, 256, job.Name);
                    p("@Status", SqlDbType.Int, 0, job.Status);
                    p("@Scheduled", SqlDbType.Bit, 0, job.Scheduled);
                    p("@Enabled", SqlDbType.Bit, 0, job.Enabled);
                    p("@UpdatedByUserID", SqlDbType.Int, 0, job.UpdatedByUserId);
                    p("@UpdatedByUserName", SqlDbType.NVarChar, 256, job.UpdatedByUserName);
                    p("@HasMaintenanceMode", SqlDbType.Int, 0, job.HasMaintenanceMode);
                    // Unlike AddJob, the caller's disabled-by value is stored as given.
                    p("@DisabledBy", SqlDbType.Int, 0, job.DisableBy);
                    if (job.JobRunDetails != null)
                    {
                        p("@Next_Run", SqlDbType.DateTime, 0, job.JobRunDetails.NextRun);
                        p("@Last_Run", SqlDbType.DateTime, 0, job.JobRunDetails.LastRun);
                        p("@Last_Run_Duration", SqlDbType.BigInt, 0, job.JobRunDetails.LastRunDuration);
                        p("@Last_Run_Outcome", SqlDbType.Int, 0, job.JobRunDetails.LastRunOutcome);
                        p("@Start_Datetime", SqlDbType.DateTime, 0, job.JobRunDetails.StartTime);
                    }
                    if (job.Owner != null)
                    {
                        p("@Owner", SqlDbType.NVarChar, 256, job.Owner.Name);
                    }
                    // Uses the longer overload that AddJobHistory also uses with a unit of work.
                    // Here null stands where that call passes the transaction.
                    using (var r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, null, "p_AddUpdateJob", 90, dbParams.ToArray()))
                    {
                        while (r.Read())
                        {
                            affected_rows = r.ReadColumn<int>("affected_rows");
                            break;
                        }
                        // A second result set is optional. When it is present, JobRunDetails is
                        // created if missing so the returned duration has somewhere to go.
                        if (r.NextResult())
                        {
                            if (job.JobRunDetails == null)
                            {
                                job.JobRunDetails = new JobRunDetails();
                            }

                            // This loop has no break, so if several rows come back the last row's
                            // duration is kept.
                            while (r.Read())
                            {
                                job.JobRunDetails.LastRunDuration = r.ReadColumn<long>("last_run_duration");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }

            // This check sits after the try, so the "not found" DAOException is thrown directly
            // rather than re-wrapped.
            if (affected_rows > 0)
            {
                result = job;
            }
            else
            {
                throw new DAOException("Job wasn't found");
            }

            return result;
        }
        /// <summary>
        /// Delegates to GetJobById and treats any non-null result as existing. Exceptions from that
        /// lookup pass through unchanged.
        /// </summary>
        public bool JobExist(int jobId, int instanceId)
        {
            return (this.GetJobById(jobId, instanceId) != null);
        }
        /// <summary>
        /// Sends no step id, so the procedure takes the insert path. The step_id it returns is
        /// written into the passed object's Id. Returns that same object, or null when no row comes
        /// back.
        /// </summary>
        public JobStep AddJobStep(JobStep jobStep)
        {
            JobStep result = null;

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo))
                {
                    var dbParams = new[]
                    {
                        SqlServerHelper.NewParameter("@Job_ID", SqlDbType.Int, jobStep.JobId),
                        SqlServerHelper.NewParameter("@Original_Step_ID", SqlDbType.Int, jobStep.RemoteId),
                        SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, 128, jobStep.Name)
                    };

                    using (var r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddUpdateJobStep", dbParams))
                    {
                        while (r.Read())
                        {
                            result = jobStep;
                            result.Id = r.ReadColumn<int>("step_id");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }

            return result;
        }
        public JobStep UpdateJobStep(JobStep jobStep)
        {
            JobStep result = null;
            int affected_rows = 0;

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo))
                {
                    var dbParams = new[]
                    {
                        SqlServerHelper.NewParameter("@Step_ID", SqlDbType.Int, jobStep.Id),
                        SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, 128, jobStep.Name)
                    };

                    using (var r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddUpdateJobStep", dbParams))
                    {
                        while (r.Read())
                        {
                            affected_rows = r.ReadColumn<int>("affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }

            if (affected_rows > 0)
            {
                result = jobStep;
            }
            else
            {
                throw new DAOException("Job Step wasn't found");
            }

            return result;
        }
        /// <summary>
        /// Links a schedule to a job on one instance and returns the passed object on success.
        /// Every path either assigns result or throws, so it needs no initial value.
        /// </summary>
        public JobSchedule AddJobSchedule(JobSchedule jobSchedule, int instance_id)
        {
            JobSchedule result;
            int affectedRows = 0;

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo))
                {
                    var dbParams = new[]
                    {
                        SqlServerHelper.NewParameter("@Job_Id", SqlDbType.Int, jobSchedule.JobId),
                        SqlServerHelper.NewParameter("@Schedule_Id", SqlDbType.Int, jobSchedule.ScheduleId),
                        SqlServerHelper.NewParameter("@Instance_Id", SqlDbType.Int, instance_id)
                    };

                    using (var r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddJobSchedule", dbParams))
                    {
                        while (r.Read())
                        {
                            affectedRows = r.ReadColumn<int>("affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Unlike the other methods, the caught exception itself becomes the inner
                // exception, so its full type and stack trace are kept.
                throw new DAOException(e.Message, e);
            }

            if (affectedRows > 0)
            {
                result = jobSchedule;
            }
            else
            {
                // Zero affected rows, including an empty reply, is treated as a failed insert.
                throw new DAOException("Can not add jobSchedule.");
            }

            return result;
        }
        /// <summary>
        /// Writes a batch of history entries over one shared connection, one procedure call per
        /// entry, with no try block. Database errors therefore reach the caller unwrapped. Entries
        /// written before a failure stay written, since no transaction is used here. A null
        /// collection throws from OrderBy. An empty one opens a connection and makes no calls.
        /// </summary>
        public void AddJobHistory(ICollection<JobHistory> jobHistorys)
        {
            using (var connection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo))
            {
                // Sends entries in ascending RemoteId order, so RemoteIds 12, 5, 9 are written as
                // 5, 9, 12.
                foreach (var history in jobHistorys.OrderBy<JobHistory, Int32>(h => h.RemoteId))
                {
                    var dbParams = new[]
                    {
                         SqlServerHelper.NewParameter("@Job_ID", SqlDbType.Int,history.JobId),
                         SqlServerHelper.NewParameter("@Step_ID", SqlDbType.Int, history.RemoteStepId),
                         SqlServerHelper.NewParameter("@Step_Name", SqlDbType.NVarChar, 128, history.Name),
                         SqlServerHelper.NewParameter("@Message", SqlDbType.NVarChar, 4000, history.Message),
                         SqlServerHelper.NewParameter("@Run_Status", SqlDbType.Int, history.RunStatus),
                         SqlServerHelper.NewParameter("@Run_Datetime", SqlDbType.DateTime, history.Run),
                         SqlServerHelper.NewParameter("@Run_Duration", SqlDbType.Int, history.RunDuration),
                         SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, history.InstanceId),
                         SqlServerHelper.NewParameter("@Last_Remote_Job_History_ID", SqlDbType.Int, history.RemoteId),
                         SqlServerHelper.NewParameter("@CPUCycles", SqlDbType.Decimal, history.CPUCycles)
                     };

                    // The reader is disposed at once; any rows the procedure returns are ignored.
                    using (SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddJobHistory", dbParams))
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Inserts one history entry, then sets its Id from the returned history_id. Returns it, or
        /// null when no row comes back. With a null unit of work the method opens and closes its
        /// own connection. Otherwise it runs on the unit's connection and transaction, leaving
        /// commit and disposal to the unit's owner.
        /// </summary>
        public JobHistory AddJobHistory(JobHistory jobHistory, IUnitOfWork unitOfWork)
        {
            JobHistory result = null;

            try
            {
                
                var dbParams = new[]
                {
                    SqlServerHelper.NewParameter("@Job_ID", SqlDbType.Int, jobHistory.JobId),
                    SqlServerHelper.NewParameter("@Step_ID", SqlDbType.Int, jobHistory.RemoteStepId),
                    SqlServerHelper.NewParameter("@Step_Name", SqlDbType.NVarChar, 128, jobHistory.Name),
                    SqlServerHelper.NewParameter("@Message", SqlDbType.NVarChar, 4000, jobHistory.Message),
                    SqlServerHelper.NewParameter("@Run_Status", SqlDbType.Int, jobHistory.RunStatus),
                    SqlServerHelper.NewParameter("@Run_Datetime", SqlDbType.DateTime, jobHistory.Run),
                    SqlServerHelper.NewParameter("@Run_Duration", SqlDbType.Int, jobHistory.RunDuration),
                    SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, jobHistory.InstanceId),
                    SqlServerHelper.NewParameter("@Last_Remote_Job_History_ID", SqlDbType.Int, jobHistory.RemoteId),
                    SqlServerHelper.NewParameter("@CPUCycles", SqlDbType.Decimal, jobHistory.CPUCycles)
                };

                // Shared by both paths below. It writes into the captured result variable, which
                // is what the method returns.
                Action<SqlDataReader> whileFunction = (r) => {
                    while (r.Read()) {
                        result = jobHistory;
                        result.Id = r.ReadColumn<int>("history_id");
                        break;
                    }
                };

                if (unitOfWork == null)
                {
                    using (var connection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo))
                    {
                        using (var r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddJobHistory", dbParams))
                        {
                            whileFunction(r);
                        }
                    }
                }
                else
                {
                    // The unit of work must be a UnitOfWork instance. Any other implementation
                    // makes the cast yield null, and the resulting NullReferenceException is
                    // reported as a DAOException.
                    using (var r = SqlServerHelper.ExecuteStoredProcedureQueryR((unitOfWork as UnitOfWork).Connection, (unitOfWork as UnitOfWork).Transaction, "p_AddJobHistory", dbParams))
                    {
                        whileFunction(r);
                    }

                    
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }

            return result;
        }
        /// <summary>
        /// Returns the local job id for a remote GUID on one instance, or -1 when no row matches. A
        /// jobRemoteId that is not a valid GUID string ends up as a DAOException.
        /// </summary>
        public int GetJobIdByRemoteId(int instanceId, string jobRemoteId)
        {
            int result = -1;

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo))
                {
                    var dbParams = new[]
                    {
                        SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, instanceId),
                        SqlServerHelper.NewParameter("@Original_Job_ID", SqlDbType.UniqueIdentifier, new Guid(jobRemoteId))
                    };

                    using (var r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetJobIdByOriginalId", dbParams))
                    {
                        while (r.Read())
                        {
                            result = r.ReadColumn<int>("job_id");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }

            return result;
        }
        /// <summary>
        /// Returns the local step id for a remote step id within a job, or -1 when no row matches.
        /// </summary>
        public int GetJobStepIdByRemoteId(int jobId, int jobStepRemoteId)
        {
            int result = -1;

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo))
                {
                    var dbParams = new[]
                    {
                        SqlServerHelper.NewParameter("@Job_ID", SqlDbType.Int, jobId),
                        SqlServerHelper.NewParameter("@Original_Job_Step_ID", SqlDbType.Int, jobStepRemoteId)
                    };

                    using (var r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetJobStepIdByOriginalId", dbParams))
                    {
                        while (r.Read())
                        {
                            result = r.ReadColumn<int>("step_id");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }

            return result;
        }
        /// <summary>
        /// Returns a new JobSchedule holding only JobId and ScheduleId when the procedure yields
        /// any row, and null otherwise. The instance id is used only in the lookup and is not
        /// copied into the result.
        /// </summary>
        public JobSchedule GetJobScheduleByJobAndSchedule(int jobId, int scheduleId, int instance_id)
        {
            JobSchedule result = null;

            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo))
                {
                    var dbParams = new[]
                    {
                        SqlServerHelper.NewParameter("@Job_ID", SqlDbType.Int, jobId),
                        SqlServerHelper.NewParameter("@Schedule_ID", SqlDbType.Int, scheduleId),
                        SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, instance_id)
                    };

                    using (var r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_JobScheduleExist", dbParams))
                    {
                        // This loop has no break, so each row builds a fresh object and the last
                        // one is kept. The objects are identical either way.
                        while (r.Read())
                        {
                            result = new JobSchedule()
                            {
                                JobId = jobId,
                                ScheduleId = scheduleId
                            };
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }

            return result;
        }
        /// <summary>
        /// Returns the procedure's affected_rows, or 0 when jobs is null or no row comes back. A
        /// null jobs still opens a connection but makes no call.
        /// </summary>
        public int DeleteJobsOfInstanceThatAreNotIn(int instanceId, ICollection<Job> jobs)
        {
            int result = 0;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo))
                {
                    if (jobs != null)
                    {
                        // Joins the job Ids with commas and no spaces, so Ids 3, 7 and 9 become
                        // "3,7,9". An empty collection sends an empty string.
                        var ids = new StringBuilder();
                        foreach (var job in jobs)
                        {
                            ids.AppendFormat("{0}{1}", ids.Length > 0 ? "," : string.Empty, job.Id);
                        }

                        var dbParams = new[]
                        {
                            SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, instanceId),
                            SqlServerHelper.NewParameter("@List_IDs", SqlDbType.NVarChar, ids.ToString())
                        };
                        using (var r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_DeleteJobsNotIn", dbParams))
                        {
                            while (r.Read())
                            {
                                result = r.ReadColumn<Int32>("affected_rows");
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }

            return result;
        }
    }
}
