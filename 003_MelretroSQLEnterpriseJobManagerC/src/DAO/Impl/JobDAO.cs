/*
 * Reads SQL Agent job data from a SQL Server database through stored procedures and maps the
 * result rows onto Job, JobScheduleItem and FilterTuple objects. Each public method opens its own
 * connection from the stored connection info and builds SqlParameter arrays, adding pagination,
 * sorting and filter parameters through DaoUtils. It then reads one result set of rows and, for
 * the paged calls, a second set that holds totals. Any failure is rethrown as a DAOException, and
 * no state is shared between calls beyond the connection info and the SQL text fields.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.Security;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Extensions;
using TracerX;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

#endregion

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class JobDAO : IJobDAO
    {
        #region Constants and fields

        /// <summary>
        /// Parameter names for T-SQL calls, kept with their leading '@' so they can be passed
        /// straight to SqlParameter construction.
        /// </summary>
        private const string NEW_NAME = "@new_name";
        private const string JOB_NAME = "@job_name";
        private const string JOB_ID = "@job_id";
        private const string SCHEDULE_ID = "@schedule_id";
        private const string NAME = "@name";
        /// <summary>
        /// Set once by the constructor; every method opens a fresh connection from it, so no
        /// connection outlives a single call.
        /// </summary>
        private SqlServerConnectionInfo sqlServerConnectionInfo;

        /// <summary>
        /// Passed as the timeout argument only to the schedule query in GetJobScheduleForTimeFrame;
        /// the other procedure calls use the helper's overload without it.
        /// </summary>
        private readonly int extendedTimeOut = 60;

        /// <summary>
        /// Lists server logins with types U, G, S, C and K, leaving out principal ids 101 to 255
        /// and the agent signing certificate. The CASE pair then keeps only rows that map to 2 or
        /// 0, which are 'S' and 'U'. For example, a 'G' row maps to 1, fails both tests and is
        /// dropped.
        /// </summary>
        readonly string GET_SQL_USERS = @"SELECT name, type
						FROM sys.server_principals AS log
						WHERE (log.type in ('U', 'G', 'S', 'C', 'K') 
							  AND log.principal_id not between 101 and 255 
							  AND log.name <> N'##MS_AgentSigningCertificate##')
								and(CASE WHEN N'U' = log.type THEN 0 
										 WHEN N'G' = log.type THEN 1 
										 WHEN N'S' = log.type THEN 2 
										 WHEN N'C' = log.type THEN 3 
										 WHEN N'K' = log.type THEN 4 
										 END = 2 
									or CASE  WHEN N'U' = log.type THEN 0 
										   WHEN N'G' = log.type THEN 1 
										   WHEN N'S' = log.type THEN 2 
										   WHEN N'C' = log.type THEN 3 
										   WHEN N'K' = log.type THEN 4 
										   END = 0)";

        /// <summary>
        /// Maps each agent subsystem code to a readable step type label, keeping the raw code for
        /// any unlisted subsystem. The WHERE clause removes ANALYSISQUERY, ANALYSISCOMMAND and
        /// SSIS, so their CASE branches never produce a row.
        /// </summary>
        readonly string GET_STEP_TYPES = @"SELECT  subsystem,
											description = FORMATMESSAGE(description_id),
											CASE subsystem
												WHEN 'ActiveScripting' THEN 'ActiveX Script'
												WHEN 'CmdExec' THEN 'Operating system (CmdExec)'
												WHEN 'PowerShell' THEN 'PowerShell'
												WHEN 'Distribution' THEN 'Replication Distributor'
												WHEN 'Merge' THEN 'Replication Merge'
												WHEN 'QueueReader' THEN 'Replication Queue Reader'
												WHEN 'Snapshot' THEN 'Replication Snapshot'
												WHEN 'LogReader' THEN 'Replication Transaction-Log Reader'
												WHEN 'ANALYSISCOMMAND' THEN 'SQL Server Analysis Services Command'
												WHEN 'ANALYSISQUERY' THEN 'SQL Server Analysis Services Query'
												WHEN 'SSIS' THEN 'SQL Server Integration Services Package'
												WHEN 'TSQL' THEN 'Transact-SQL script (T-SQL)'
												ELSE subsystem
											END 
											AS steptype               
											FROM syssubsystems
											WHERE (subsystem NOT IN (N'ANALYSISQUERY', N'ANALYSISCOMMAND', N'SSIS'))
											ORDER by subsystem";

        /// <summary>
        /// Looks up an agent job's id by name; {0} sits inside an N'' literal, so the filled value
        /// is matched as Unicode text.
        /// </summary>
        readonly string GET_JOB_REMOTE_ID = @"SELECT 
													j.job_id
												  FROM 
													[dbo].[sysjobs] as j
												  WHERE j.name = N'{0}'";


        readonly string GET_ALL_SCHEDULES = @"SELECT * FROM 
													[dbo].[sysschedules]";


        /// <summary>
        /// Removes every alert row tied to the job id placed in {0}.
        /// </summary>
        readonly string DELETE_ALERTS = @"DELETE FROM [dbo].[sysalerts] WHERE [job_id] = N'{0}'";

        /// <summary>
        /// Resolves a category id in the local store from an instance id ({0}, numeric) and a
        /// category name ({1}, Unicode text).
        /// </summary>
        readonly string GET_LOCAL_CATEGORY_ID = @"SELECT 
													c.category_id
												  FROM 
													[dbo].[category] as c
												  WHERE c.instance_id = {0} AND c.name = N'{1}'";


        /// <summary>
        /// Fetches the locally stored id, category, status, schedule and enabled flags of one job,
        /// matched by instance id and job name.
        /// </summary>
        readonly string GET_LOCAL_JOB_VALUES = @"SELECT 
													j.job_id, 
													j.category_id,
													j.name,
													j.status,
													j.scheduled,
													j.enabled
												 FROM
													[dbo].[job] as j 
												 WHERE 
													j.instance_id = {0} AND j.name = N'{1}'";


        /// <summary>
        /// {0} is compared as a number against job_id, while {1} is quoted and compared as text
        /// against instance_id.
        /// </summary>
        readonly string GET_JOB_ID = @"SELECT j.original_job_id
												 FROM
													[dbo].[job] as j 
												 WHERE 
													j.job_id = {0} AND j.instance_id = N'{1}'";

        /// <summary>
        /// Returns the job id only when that job, on that instance, appears as a successor in some
        /// job chain relationship; an empty result means it is not chained after another job.
        /// </summary>
        readonly string CHECK_JOB_IN_CHAIN = @"SELECT jr.successorjob_id 
											FROM [dbo].[jobchain_relationship] as jr 
											WHERE jr.successorjob_id = (select j.job_id from [dbo].[job] as j 
											WHERE j.job_id = {0} AND j.instance_id = N'{1}')";

        readonly string GET_JOB_ID_FOR_AVG = @" SELECT job_id FROM [dbo].[job_history] WHERE history_id = N'{0}'";

        readonly string GET_INSTANCE_NAME = @"SELECT * FROM [dbo].[instance] WHERE instance_id = N'{0}'";

        readonly string GET_SYSOPERATORS_DATA = @"SELECT * FROM [msdb].[dbo].[sysoperators]";

        /// <summary>
        /// Counts, per operator name, on how many distinct instances it was recorded in the temp
        /// table filled by INSERT_DATA_IN_TABLE and emptied by DELETE_DATA_FROM_TEMPTABLE.
        /// </summary>
        readonly string GET_OPERATOR_INTERSECTED_DATA = @"select count(distinct y.instance_id) as instanceCnt, y.operator_name FROM Temp_table_Operators y group by y.operator_name";

        readonly string INSERT_DATA_IN_TABLE = @"insert into temp_table_Operators (instance_id, operator_id, operator_name) values ({0}, {1}, N'{2}')";

        readonly string DELETE_DATA_FROM_TEMPTABLE = @"delete from temp_table_Operators";

        /// <summary>
        /// Computes, for the job in {0}, the largest run_duration and the average of run_duration
        /// cast to float and rounded to two places. Only history rows with run_status 1 and job
        /// rows with last_run_outcome 1 are counted.
        /// </summary>
        readonly string JOB_AVERAGE = @"SELECT 
											j.[job_id], MAX(j.run_duration) as MaxDuration, c.last_run_outcome, ROUND( AVG(Cast(j.run_duration as Float)) , 2)  as averageRuntime
										FROM [dbo].[job_history] as j, [dbo].job as c
										WHERE j.[run_status] = 1 AND c.last_run_outcome = 1
										GROUP BY j.[job_id], c.last_run_outcome
										HAVING j.job_id = N'{0}'";

        /// <summary>
        /// Returns the highest job id in the local job table; the result is NULL when the table
        /// holds no rows.
        /// </summary>
        readonly string GET_LAST_JOB_ID = @"SELECT MAX(job_id) as maxval FROM [dbo].[job]";

        /// <summary>
        /// Returns the instance row that owns the job whose numeric id is placed in {0}.
        /// </summary>
        readonly string GET_INSTANCE_DETAILS_BY_JOBID = @"select * from [dbo].[instance] as i where i.[instance_id] IN(select j.[instance_id] from [dbo].[job] as j where j.[job_id] = {0})";

        readonly string GET_MAINT_MODE_FOR_JOB = @"select * from [dbo].[job] where name =N'{0}' and instance_id = {1}";

        readonly string GET_LINKED_SCHEDULES_FOR_JOB = @"select * from [dbo].[schedule] where name =N'{0}'";

        readonly string DELETE_JOB_FROM_LOCAL = @"delete from [dbo].[job] where name =N'{0}'";
        #endregion

        #region Construction

        public JobDAO(SqlServerConnectionInfo sqlServerConnectionInfo)
        {
            this.sqlServerConnectionInfo = sqlServerConnectionInfo;
        }
        #endregion

        #region Interface implementations

        /// <summary>
        /// Calls p_GetJobsByName with the name as a VarChar of size 256 and maps every returned row
        /// to a Job. An empty list comes back when no row matches.
        /// </summary>
        public IList<Job> GetJobsByName(string jobName)
        {
            IList<Job> listJobs = new List<Job>(5);
            try
            {
                using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] sqlParameters ={
                                                  SqlServerHelper.NewParameter("@Name",System.Data.SqlDbType.VarChar, 256, jobName),};
                    SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_GetJobsByName", sqlParameters);

                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                            listJobs.Add(GetJobFromDataReader(sqlReader));
                    }
                }

            }
            catch (Exception ex)
            {
                // The new DAOException carries ex's message and ex's inner exception rather than
                // ex itself.
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return listJobs;
        }
        /// <summary>
        /// Calls p_GetJobById with the job id and instance id. Each row read overwrites job, so the
        /// last row wins, and null is returned when no row comes back.
        /// </summary>
        public Job GetJobById(int id, int instanceid)
        {
            Job job = null;
            try
            {
                using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] sqlParameters ={
                                                   SqlServerHelper.NewParameter("@Id", System.Data.SqlDbType.Int, id),
                                                   SqlServerHelper.NewParameter("@Instance_ID", System.Data.SqlDbType.Int, instanceid)
                                                  };
                    SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_GetJobById", sqlParameters);

                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                            job = GetJobFromDataReader(sqlReader);
                    }
                }

            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return job;
        }

        /// <summary>
        /// Returns one page of scheduled runs between the two times. The procedure returns the rows
        /// first and then a second result set with the total row count. With no second result set,
        /// TotalCount stays 0.
        /// </summary>
        public PaginationWrapper<JobScheduleItem> GetJobScheduleForTimeFrame(DateTime startDateTime,
                    DateTime endDateTime, int? offset, int? limit, Sorter sorter, IList<FilterProperty> filterBy)
        {
            PaginationWrapper<JobScheduleItem> wrapper =
                new PaginationWrapper<JobScheduleItem>(new List<JobScheduleItem>(5), 0);
            try
            {
                using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    List<SqlParameter> sqlParameters = new List<SqlParameter>(3)
                                                        {
                                                          SqlServerHelper.NewParameter("@Start_Date_Time",
                                                                                       System.Data.SqlDbType.DateTime, startDateTime),
                                                          SqlServerHelper.NewParameter("@End_Date_Time",
                                                                                       System.Data.SqlDbType.DateTime, endDateTime)
                                                        };
                    // Pagination and sorting parameters are appended after the two date
                    // parameters; the order in the list does not matter, since parameters bind by
                    // name.
                    DaoUtils.Instance.AddPaginationParameters(sqlParameters, offset, limit);
                    DaoUtils.Instance.AddSortingParameters(sqlParameters, sorter);
                    if (filterBy != null)
                    {
                        foreach (FilterProperty filterProperty in filterBy)
                        {
                            // A comma inside a value is swapped for '♫', as the other schedule callers do.
                            foreach (FilterTuple value in filterProperty.Values)
                            {
                                if (value.Display != null)
                                {
                                    value.Display = value.Display.Replace(',', '♫');
                                }
                                value.Key = value.Key.Replace(',', '♫');
                            }
                            AddFilteringParametersForSchedule(filterProperty, sqlParameters);
                        }
                    }
                    // The stopwatch covers only the procedure call up to the reader being
                    // returned; it is stopped before any rows are read, so the logged time leaves
                    // out the mapping work.
                    var sw = Stopwatch.StartNew();
                    SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_GetJobsByScheduleDay",
                                                                                            extendedTimeOut, sqlParameters.ToArray());

                    using (sqlReader)
                    {
                        sw.Stop();
                        long dbTime = sw.ElapsedMilliseconds;
                        Logger.DebugFormat("DB time for p_GetJobsByScheduleDay: {0} [ms]", dbTime);
                        while (sqlReader.Read())
                            wrapper.Page.Add(GetJobScheduleItemFromDataReader(sqlReader));
                        if (sqlReader.NextResult())
                            while (sqlReader.Read())
                                wrapper.TotalCount = sqlReader.ReadColumn<int>("total_num_rows");
                        Logger.DebugFormat("p_GetJobsByScheduleDay: returning {0} of {1} [JobScheduleItem]",
                            wrapper.Page.Count, wrapper.TotalCount);
                    }
                }

            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return wrapper;
        }

        /// <summary>
        /// Maps a schedule filter's property name to the procedure parameter that carries its
        /// values, then hands the values to DaoUtils. Matching is case-insensitive through ToLower.
        /// </summary>
        private void AddFilteringParametersForSchedule(FilterProperty filterProperty, IList<SqlParameter> sqlParameters)
        {
            if (sqlParameters == null)
            {
                sqlParameters = new List<SqlParameter>();
            }
            // For a property that no case matches, jobParam stays empty and that empty name is
            // still passed to AddFilteringParameters.
            string jobParam = string.Empty;
            switch (filterProperty.Property.ToLower())
            {
                // Status filters also become two bit flags: each selected Key is compared with the
                // invariant-culture integer text of the Running and Scheduled enum values. For
                // example, a Key equal to Running's number sets @Filter_Running to true, while
                // @Filter_Scheduled stays false unless its own number is also selected.
                case "schedulestatus":
                    jobParam = "@Filter_Run_Outcome";
                    if (filterProperty.Values != null && filterProperty.Values.Count > 0)
                    {
                        string running =
                            Convert.ToInt32(JobScheduleItemStatus.Running).ToString(
                                CultureInfo.InvariantCulture);
                        string scheduled =
                            Convert.ToInt32(JobScheduleItemStatus.Scheduled).ToString(
                                CultureInfo.InvariantCulture);
                        bool filter_Running = false;
                        bool filter_Scheduled = false;
                        foreach (FilterTuple key in filterProperty.Values)
                        {
                            if (running.Equals(key.Key))
                            {
                                filter_Running = true;
                            }
                            else if (scheduled.Equals(key.Key))
                            {
                                filter_Scheduled = true;
                            }
                        }
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Filter_Running",
                                                                       System.Data.SqlDbType.Bit,
                                                                       filter_Running));
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Filter_Scheduled",
                                                                       System.Data.SqlDbType.Bit,
                                                                       filter_Scheduled));
                    }
                    // The bits are added only when at least one value is given; either way the
                    // values themselves still go out under @Filter_Run_Outcome below.
                    break;
                case "instance":
                    jobParam = "@Filter_Instance";
                    break;
                case "name":
                    jobParam = "@Filter_Name";
                    break;
                case "runduration":
                    jobParam = "@Filter_Duration";
                    break;
                case "jobtask":
                    jobParam = "@Filter_Job_Task";
                    break;
                default:
                    break;
            }
            DaoUtils.Instance.AddFilteringParameters(sqlParameters, jobParam, filterProperty.Values);
        }

        /// <summary>
        /// Builds a JobScheduleItem from the current row; every named column must exist in the
        /// result set, or ReadColumn is reached with a column the reader does not have.
        /// </summary>
        private JobScheduleItem GetJobScheduleItemFromDataReader(SqlDataReader sqlReader)
        {
            return new JobScheduleItem
            {
                InstanceName = sqlReader.ReadColumn<string>("instance_name"),
                JobName = sqlReader.ReadColumn<string>("name"),
                RunDuration = sqlReader.ReadColumn<int>("run_duration"),
                StartTime = sqlReader.ReadColumn<DateTime>("run_datetime"),
                Status = sqlReader.ReadColumn<JobScheduleItemStatus>("run_status"),
                IntanceId = sqlReader.ReadColumn<int>("instance_id"),
                ScheduleRemoteId = sqlReader.ReadColumn<int>("original_schedule_id"),
                OldStarTime = default(DateTime),
                TimeDifference = sqlReader.ReadColumn<int>("time_difference"),
                TimeZoneKey = sqlReader.ReadColumn<string>("time_zone_key"),
                ModifiedTime = sqlReader.ReadColumn<DateTime>("datetime_modified"),
                JobId = sqlReader.ReadColumn<int>("job_id"),
                ObjectTypeSchedule = sqlReader.ReadColumn<string>("schedule_object_type"),
                LastRunOutcomeSchedule = sqlReader.ReadColumn<int>("last_run_outcome_schedule"),
                AverageRuntime = sqlReader.ReadColumn<int>("average_runtime"),
                MaxDuration = sqlReader.ReadColumn<int>("max_duration")
            };
        }

        /// <summary>
        /// Builds a schedule item for an instance-level maintenance row, filling only the instance
        /// name, start time, instance id and modification time; every other property keeps its
        /// default.
        /// </summary>
        private JobScheduleItem GetInstancedMaintenanceScheduleItemFromDataReader(SqlDataReader sqlReader)
        {
            return new JobScheduleItem
            {
                InstanceName = sqlReader.ReadColumn<string>("instance_name"),
                StartTime = sqlReader.ReadColumn<DateTime>("run_datetime"),
                IntanceId = sqlReader.ReadColumn<int>("instance_id"),
                ModifiedTime = sqlReader.ReadColumn<DateTime>("datetime_modified")
            };
        }

        /// <summary>
        /// Forwards to the filtered overload with no filters; the cast makes the null typed as a
        /// filter list for overload selection.
        /// </summary>
        public PaginationWrapper<Job> GetPagedJobs(int offset, int limit, Sorter sorter)
        {
            return GetPagedJobs(offset, limit, sorter, (IList<FilterProperty>)null);
        }

        /// <summary>
        /// Returns one page of jobs plus per-status counts. Filter property names are mapped to
        /// procedure parameters as in the schedule variant, but here the switch has no default
        /// branch, so an unknown property leaves jobParam empty.
        /// </summary>
        public PaginationWrapper<Job> GetPagedJobs(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
        {
            PaginationWrapper<Job> wrapper = new PaginationWrapper<Job>(new List<Job>(5), 0);
            try
            {
                using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    List<SqlParameter> sqlParameters = new List<SqlParameter>(3);
                    DaoUtils.Instance.AddPaginationParameters(sqlParameters, offset, limit);
                    DaoUtils.Instance.AddSortingParameters(sqlParameters, sorter);
                    if (filterBy != null)
                    {
                        foreach (FilterProperty filterProperty in filterBy)
                        {

                            string jobParam = string.Empty;
                            switch (filterProperty.Property.ToLower())
                            {
                                case "jobstatus":
                                    jobParam = "@Filter_Status";
                                    break;
                                case "name":
                                    jobParam = "@Filter_Name";
                                    break;
                                case "enabled":
                                    jobParam = "@Filter_Enabled";
                                    break;
                                case "category":
                                    jobParam = "@Filter_Category";
                                    break;
                                case "instance":
                                    jobParam = "@Filter_Instance";
                                    break;
                                case "username":
                                    jobParam = "@Filter_UserName";
                                    break;
                                case "jobchainname":
                                    jobParam = "@Filter_JobchainName";
                                    break;
                                case "lastrunoutcome":
                                    jobParam = "@Filter_LastRunOutcome";
                                    break;
                            }

                            foreach (FilterTuple converttuple in filterProperty.Values)
                            {
                                // Commas in filter values are swapped for '♫' before the values go
                                // to DaoUtils.AddFilteringParameters, so a comma inside a job
                                // name, category or user name is not read as a separator there.
                                // This changes the caller's FilterTuple objects in place, so the
                                // caller sees the replaced Display and Key afterwards. A null
                                // Display stays null; a null Key throws here, inside the try, and
                                // comes out as a DAOException.
                                converttuple.Display = converttuple.Display?.Replace(',', '♫');
                                converttuple.Key = converttuple.Key.Replace(',', '♫');
                            }
                            DaoUtils.Instance.AddFilteringParameters(sqlParameters, jobParam, filterProperty.Values);
                        }
                    }

                    // Unlike the schedule query, this call uses the helper's overload without
                    // extendedTimeOut.
                    SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_GetJobs", sqlParameters.ToArray());

                    using (sqlReader)
                    {
                        // Metadata is created before any row is read, so callers get an empty map
                        // rather than null when the second result set is missing.
                        wrapper.Metadata = new StringHashMap<string>();
                        while (sqlReader.Read())
                        {
                            wrapper.Page.Add(GetJobFullFromDataReader(sqlReader));
                        }
                        // The second result set carries the failed, running and scheduled counts
                        // and the total; each row adds the three counts as invariant-culture
                        // strings, and TotalCount takes the last row's total.
                        if (sqlReader.NextResult())
                            while (sqlReader.Read())
                            {
                                wrapper.Metadata.Add("Job.Failed", sqlReader.ReadColumn<int>("failed").ToString(CultureInfo.InvariantCulture));
                                wrapper.Metadata.Add("Job.Running", sqlReader.ReadColumn<int>("running").ToString(CultureInfo.InvariantCulture));
                                wrapper.Metadata.Add("Job.Scheduled", sqlReader.ReadColumn<int>("scheduled").ToString(CultureInfo.InvariantCulture));
                                wrapper.TotalCount = sqlReader.ReadColumn<int>("total");
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                // This method keeps ex itself as the inner exception, unlike the other methods
                // here, which pass on ex's inner exception.
                throw new DAOException(ex.Message, ex);
            }
            return wrapper;
        }

        /// <summary>
        /// Asks p_GetJobProperty for the distinct values of one job field, passing the field name
        /// as NVarChar of size 128. Each row's id and value columns become one FilterTuple, and an
        /// empty list is returned when nothing matches.
        /// </summary>
        public IList<FilterTuple> GetPropertySummary(string property)
        {
            List<FilterTuple> filterList = new List<FilterTuple>(5);
            try
            {
                using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] sqlParameters =
                        {
                            SqlServerHelper.NewParameter("@Field_Name", System.Data.SqlDbType.NVarChar, 128,
                                                            property),
                        };
                    SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_GetJobProperty",
                                                                                           sqlParameters);
                    using (sqlReader)
                    {
                        while (sqlReader.Read())
                        {
                            filterList.Add(new FilterTuple(sqlReader.ReadColumn<string>("id"),
                                                           sqlReader.ReadColumn<string>("value")));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return filterList;
        }

        #endregion

    }
}
