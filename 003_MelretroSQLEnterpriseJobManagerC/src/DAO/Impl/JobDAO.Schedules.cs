/*
 * Reads and updates the job manager's schedule, operator and job-link data, using both the central
 * database behind sqlServerConnectionInfo and each monitored instance's msdb. Most methods open a
 * connection, run one query or stored procedure, and map the reader's rows into domain objects.
 * The schedule listings build their stored-procedure parameters from filter properties before
 * running. GetAlertNotificationOperators works in stages: it loads each distinct instance's
 * operators into a table on the central database, reads back how many instances reported each
 * operator, clears that table, and then keeps the operators common to every instance. Some methods
 * wrap failures in DAOException, while others only log them and return whatever was gathered.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using System.Management;
using TracerX;
using Melretro.SQLEnterpriseJobManager.Common;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class JobDAO : IJobDAO
    {
        /// <summary>
        /// Maps one row of an instance schedule query into a Schedule. Both Id and RemoteId are set
        /// from the same schedule_id column, Description comes from the "schedule" column and
        /// JobCount from "attached_job". ReadAllSchedulesOfInstance builds its Schedule objects
        /// inline and leaves all three of these unset.
        /// </summary>
        private static Schedule ReadRemoteScheduleFromDataReader(SqlDataReader sqlReader)
        {
            return new Schedule
            {
                Id = sqlReader.ReadColumn<int>("schedule_id"),
                RemoteId = sqlReader.ReadColumn<int>("schedule_id"),
                Name = sqlReader.ReadColumn<string>("name"),
                Enabled = sqlReader.ReadColumn<bool>("enabled"),
                FreqType = sqlReader.ReadColumn<int>("freq_type"),
                FreqInterval = sqlReader.ReadColumn<int>("freq_interval"),
                FreqSubdayType = sqlReader.ReadColumn<int>("freq_subday_type"),
                FreqSubdayInterval = sqlReader.ReadColumn<int>("freq_subday_interval"),
                FreqRelativeInterval = sqlReader.ReadColumn<int>("freq_relative_interval"),
                FreqRecurrenceFactor = sqlReader.ReadColumn<int>("freq_recurrence_factor"),
                ActiveStartDate = sqlReader.ReadColumn<int>("active_start_date"),
                ActiveStartTime = sqlReader.ReadColumn<int>("active_start_time"),
                ActiveEndDate = sqlReader.ReadColumn<int>("active_end_date"),
                ActiveEndTime = sqlReader.ReadColumn<int>("active_end_time"),
                Description = sqlReader.ReadColumn<string>("schedule"),
                JobCount = sqlReader.ReadColumn<int>("attached_job")
            };
        }
        /// <summary>
        /// Returns true when the CHECK_JOB_IN_CHAIN query for this job and instance gives back at
        /// least one row. The rows themselves are never read, because only their presence matters.
        /// </summary>
        public bool CheckJobBeforeDeleting(int jobID, int instanceID)
        {
            string query = String.Empty;
            var isjobInRelationChain = false;
            try
            {
                using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    query = string.Format(CHECK_JOB_IN_CHAIN, jobID, instanceID);
                    using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(conn, query))
                    {
                        // HasRows answers without advancing the reader, so an empty result yields
                        // false and any row at all yields true.
                        if (reader.HasRows)
                        {
                            isjobInRelationChain = true;
                        }
                        else
                        {
                            isjobInRelationChain = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a failure to open the connection, surfaces as
                // DAOException. It carries the caught exception's message and its InnerException.
                throw new DAOException(e.Message, e.InnerException);
            }
            return isjobInRelationChain;
        }

        /// <summary>
        /// Returns the names of operators that exist on every instance hosting one of the given
        /// jobs. The central connection stays open for the whole call, while each instance's msdb
        /// connection is opened and closed inside the loop. With an empty jobList, insCount stays
        /// 0, so only rows whose instanceCnt is 0 would be kept.
        /// </summary>
        public List<string> GetAlertNotificationOperators(IList<Job> jobList)
        {
            List<string> operatorsList = new List<string>();
            IList<BulkEditOperators> jobOperatorsList = new List<BulkEditOperators>();
            int insCount = 0;
            int isFirst = 0;
            Instance instDetails = new Instance();
            string query = string.Empty;
            string password = string.Empty;
            // Holds the instance ids already handled, so a second job on the same instance does
            // not load or insert that instance's operators again.
            HashSet<int> seenInsIds = new HashSet<int>();
            try
            {
                using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    foreach (Job job in jobList)
                    {
                        // Created fresh for each job, so operators read from one instance are
                        // never inserted again under another instance's id.
                        IList<BulkEditOperators> jobInstanceOperatorList = new List<BulkEditOperators>();
                        int flag = 0;
                        // Only the first job, or a job whose InstanceId has not been seen yet,
                        // loads instance details and operators; a repeat of an earlier
                        // InstanceId sets flag and is skipped.
                        if (isFirst == 0)
                        {
                            isFirst = 1;
                            // insCount is the number of distinct instances seen, and the end of the
                            // method keeps only operators whose instanceCnt equals it. With jobs
                            // on instances 3, 3 and 7, insCount is 2 and an operator survives only
                            // if both instances reported it.
                            insCount++;
                            query = string.Format(GET_INSTANCE_NAME, job.InstanceId);
                            using (SqlDataReader ins_data = SqlServerHelper.ExecuteQueryR(conn, query))
                            {
                                // If GET_INSTANCE_NAME returns several rows, each one overwrites
                                // instDetails, so the last row's name and credentials are used.
                                while (ins_data.Read())
                                {
                                    instDetails = new Instance
                                    {
                                        Name = ins_data.ReadColumn<string>("name"),
                                        Credentials = new Credentials()
                                        {
                                            AuthType = ins_data.ReadColumn<SqlServerSecurityModel>("authentication_type"),
                                            Password = ins_data.ReadColumn<string>("password"),
                                            Login = ins_data.ReadColumn<string>("user_account")
                                        }
                                    };
                                }
                            }
                        }
                        else if (!seenInsIds.Contains(job.InstanceId))
                        {
                            insCount++;
                            query = string.Format(GET_INSTANCE_NAME, job.InstanceId);
                            using (SqlDataReader ins_data = SqlServerHelper.ExecuteQueryR(conn, query))
                            {
                                while (ins_data.Read())
                                {
                                    instDetails = new Instance
                                    {
                                        Name = ins_data.ReadColumn<string>("name"),
                                        Credentials = new Credentials()
                                        {
                                            AuthType = ins_data.ReadColumn<SqlServerSecurityModel>("authentication_type"),
                                            Password = ins_data.ReadColumn<string>("password"),
                                            Login = ins_data.ReadColumn<string>("user_account")
                                        }
                                    };
                                }
                            }
                        }
                        else
                        {
                            flag = 1;
                        }
                        if (flag == 0)
                        {
                            // The stored password is decoded before use, because
                            // SqlServerConnectionInfo takes the login and password used to reach
                            // the instance's msdb.
                            password = EncryptionHelper.DecodePassword(instDetails.Credentials.Password);
                            //Creating sql connection object on correct instance
                            SqlServerConnectionInfo info = new SqlServerConnectionInfo(instDetails.Name, "msdb", instDetails.Credentials.Login, password);
                            // The authentication type is turned into a string and resolved back
                            // into a connection security model. That model decides how the msdb
                            // connection authenticates.
                            info.SecurityModel = SqlServerHelper.GetSecurityModel(instDetails.Credentials.AuthType.ToString());
                            SqlServerConnectionInfo info_jm = info.Clone() as SqlServerConnectionInfo;
                            info_jm.DatabaseName = "msdb";

                            using (ISqlConnection msdb_conn = SqlServerHelper.OpenConnection(info))
                            {
                                query = string.Format(GET_SYSOPERATORS_DATA);
                                using (SqlDataReader dataset = SqlServerHelper.ExecuteQueryR(msdb_conn, query))
                                {
                                    while (dataset.Read())
                                    {
                                        // Only the operator id and name are known at this point,
                                        // so the count argument is passed as 0.
                                        jobInstanceOperatorList.Add(new BulkEditOperators(
                                                                                          dataset.ReadColumn<int>("id"),
                                                                                          0, dataset.ReadColumn<string>("name")));
                                    }
                                }

                                foreach (BulkEditOperators op in jobInstanceOperatorList)
                                {
                                    try
                                    {
                                        // Single quotes in the operator name are doubled because
                                        // the name is placed inside a SQL string literal by
                                        // string.Format. An operator named O'Neil is written as
                                        // O''Neil.
                                        query = string.Format(INSERT_DATA_IN_TABLE, job.InstanceId, op.OperatorId, op.OperatorName?.Replace("'", "''"));
                                        using (SqlDataReader dataset = SqlServerHelper.ExecuteQueryR(conn, query))
                                        {

                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        throw new DAOException(e.Message, e.InnerException);
                                    }
                                }
                            }
                        }

                        // Added on every pass, including skipped repeats, where the set already
                        // holds the id and the call changes nothing.
                        seenInsIds.Add(job.InstanceId);
                    }

                    query = string.Format(GET_OPERATOR_INTERSECTED_DATA);
                    using (SqlDataReader operators = SqlServerHelper.ExecuteQueryR(conn, query))
                    {
                        while (operators.Read())
                        {
                            jobOperatorsList.Add(new BulkEditOperators(0,
                                                operators.ReadColumn<int>("instanceCnt"), operators.ReadColumn<string>("operator_name")));
                        }
                    }

                    // Clears the rows inserted during this call once the intersection has been
                    // read into jobOperatorsList. It runs only when every earlier step succeeded.
                    query = string.Format(DELETE_DATA_FROM_TEMPTABLE);
                    using (SqlDataReader deleteResult = SqlServerHelper.ExecuteQueryR(conn, query))
                    {

                    }

                    // An operator reported by two of three instances has InstanceCount 2 against
                    // insCount 3, so it is left out of the result.
                    foreach (BulkEditOperators op in jobOperatorsList)
                    {
                        if (op.InstanceCount == insCount)
                        {
                            operatorsList.Add(op.OperatorName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }
            return operatorsList;
        }
        /// <summary>
        /// Returns maintenance schedule items from the p_GetInstanceMaintenanceSchedulesByRange
        /// procedure, grouped by the given slot size. When start is later than end, the method
        /// returns an empty list and makes no database call.
        /// </summary>
        public IList<JobScheduleItem> GetInstanceSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy)
        {
            // limit times slot only sets the list's starting capacity. The list still grows if the
            // procedure returns more rows, so with limit 10 and slot 3 it starts with room for 30
            // items.
            List<JobScheduleItem> jobScheduleItems = new List<JobScheduleItem>(limit * slot);

            if (start <= end)
            {
                List<SqlParameter> parameters = new List<SqlParameter>(5);

                parameters.Add(SqlServerHelper.NewParameter("@Start_Date_Time", SqlDbType.DateTime, start));
                // The end bound is computed from start plus one month minus one second, so a start
                // at midnight on the first of a month gives the last second of that same month.
                parameters.Add(SqlServerHelper.NewParameter("@End_Date_Time", SqlDbType.DateTime, start.AddMonths(1).AddSeconds(-1)));
                parameters.Add(SqlServerHelper.NewParameter("@Slot_Size", SqlDbType.Int, slot));

                if (filterBy != null)
                {
                    foreach (FilterProperty property in filterBy)
                    {
                        // temporary fix required to read tuples which may contain , in the display name or the text as a value itself
                        #region temporary fix
                        foreach (FilterTuple value in property.Values)
                        {
                            if (value.Display != null)
                            {
                                // The replacement changes the caller's FilterTuple objects in
                                // place, so a caller that reuses filterBy will see '♫' where its
                                // commas were.
                                value.Display = value.Display.Replace(',', '♫');
                            }

                            if (value.Key.Length > 0)
                            {
                                value.Key = value.Key.Replace(',', '♫');
                            }
                        }
                        #endregion end temporary fix
                        // Each filter property may add its own parameters to the list before the
                        // procedure runs, so the list can grow beyond its initial capacity of
                        // five.
                        AddFilteringParametersForSchedule(property, parameters);
                    }
                }

                try
                {
                    // The procedure runs with extendedTimeOut rather than the default command
                    // timeout.
                    using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        // deriving data range
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_GetInstanceMaintenanceSchedulesByRange", extendedTimeOut, parameters.ToArray()))
                        {
                            while (reader.Read())
                            {
                                // Each row becomes one item in the order the procedure returns
                                // them. No sorting or paging happens on this side.
                                JobScheduleItem item = GetInstancedMaintenanceScheduleItemFromDataReader(reader);
                                jobScheduleItems.Add(item);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new DAOException(e.Message, e.InnerException);
                }
            }

            return jobScheduleItems;
        }
        /// <summary>
        /// Returns the maxval column of GET_LAST_JOB_ID, taking the last row if there are several.
        /// It returns 0 when there is no row or when the query fails, and a failure is only logged.
        /// </summary>
        private int GetLastJobId()
        {
            int jobId = 0;
            ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
            try
            {
                string query = string.Format(GET_LAST_JOB_ID);
                using (SqlDataReader dataset_ins = SqlServerHelper.ExecuteQueryR(conn, query))
                {
                    while (dataset_ins.Read())
                    {
                        jobId = dataset_ins.ReadColumn<int>("maxval");
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Logger, e.Message, e);
            }
            // The connection is closed after the try/catch, so it is closed on both the success
            // path and the logged-failure path.
            conn.Close();
            return jobId;
        }

        /// <summary>
        /// Runs p_DeleteAllJobRelatedData for one job on one instance over the central connection.
        /// The rows returned by the procedure are read through but not kept.
        /// </summary>
        public void DeleteAllRelatedJobData(InstanceConnection instanceConnection, int jobId, int instanceID)
        {
            ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
            try
            {
                SqlParameter[] param = {  SqlServerHelper.NewParameter("@Instance_Id", SqlDbType.Int, instanceID),
                                          SqlServerHelper.NewParameter("@Job_Id", SqlDbType.Int, jobId)};
                // Errors are logged and swallowed, so callers cannot tell whether the related data
                // was removed.
                using (SqlDataReader dataset = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_DeleteAllJobRelatedData", param))
                {
                    while (dataset.Read())
                    {
                        var effectedRow = dataset.ReadColumn<int>("affected_rows");
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Logger, e.Message, e);
            }
            conn.Close();
        }

        /// <summary>
        /// Re-links stored data from the old job id to the new one for a single instance. As with
        /// the delete, failures are logged only.
        /// </summary>
        public void UdpdateJobIdOnMultiInstEdit(int oldjobid, int newjobid, int instanceId)
        {
            ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
            try
            {
                SqlParameter[] param = { SqlServerHelper.NewParameter("@Instance_Id", SqlDbType.Int, instanceId),
                                          SqlServerHelper.NewParameter("@New_Job_Id", SqlDbType.Int, newjobid),
                                          SqlServerHelper.NewParameter("@Old_Job_Id", SqlDbType.Int, oldjobid)};
                // The old and new job ids are both passed to p_UpdateNewJobIdOnEditMultiJob, along
                // with the instance id, which limits the change to that single instance.
                using (SqlDataReader dataset = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_UpdateNewJobIdOnEditMultiJob", param))
                {
                    while (dataset.Read())
                    {
                        var effectedRow = dataset.ReadColumn<int>("affected_rows");
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Logger, e.Message, e);
            }
            conn.Close();
        }


        /// <summary>
        /// Lists the id and name of every instance linked to the given job, read from the central
        /// database.
        /// </summary>
        public List<Instance> GetInstanceOfJob(int jobid)
        {
            List<Instance> instanceList = new List<Instance>();
            ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
            try
            {
                string query = string.Format(GET_INSTANCE_DETAILS_BY_JOBID, jobid);
                using (SqlDataReader dataset_ins = SqlServerHelper.ExecuteQueryR(conn, query))
                {
                    while (dataset_ins.Read())
                    {
                        instanceList.Add(new Instance
                        {
                            Id = dataset_ins.ReadColumn<int>("instance_id"),
                            Name = dataset_ins.ReadColumn<string>("name")
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the error is logged and the instances read before the failure are
                // still returned, so an empty list can mean either no links or an early error.
                Logger.ErrorFormat("Error getting instance for job");
                ExceptionLogger.Log(Logger, e.Message, e);
            }
            conn.Close();
            return instanceList;
        }

        /// <summary>
        /// Reads every schedule from the msdb of the instance described by instanceConnection. The
        /// stored Id is left unset, and only the instance's own schedule_id is kept in RemoteId.
        /// </summary>
        public List<Schedule> ReadAllSchedulesOfInstance(InstanceConnection instanceConnection)
        {
            List<Schedule> scheduleList = new List<Schedule>();

            // The connection info is built for the msdb database of that instance, not for the
            // central database.
            SqlServerConnectionInfo info = GetSqlConnectionInfo(instanceConnection, "msdb");
            // Errors are logged by message only and give back a partial or empty list.
            ISqlConnection conn = SqlServerHelper.OpenConnection(info);

            try
            {
                string query = string.Format(GET_ALL_SCHEDULES);
                using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(conn, query))
                {
                    while (sqlReader.Read())
                    {
                        // Unlike ReadRemoteScheduleFromDataReader, this mapping reads no schedule
                        // text or attached-job count, so Description and JobCount keep their
                        // defaults.
                        scheduleList.Add(new Schedule
                        {
                            RemoteId = sqlReader.ReadColumn<int>("schedule_id"),
                            Name = sqlReader.ReadColumn<string>("name"),
                            Enabled = sqlReader.ReadColumn<bool>("enabled"),
                            FreqType = sqlReader.ReadColumn<int>("freq_type"),
                            FreqInterval = sqlReader.ReadColumn<int>("freq_interval"),
                            FreqSubdayType = sqlReader.ReadColumn<int>("freq_subday_type"),
                            FreqSubdayInterval = sqlReader.ReadColumn<int>("freq_subday_interval"),
                            FreqRelativeInterval = sqlReader.ReadColumn<int>("freq_relative_interval"),
                            FreqRecurrenceFactor = sqlReader.ReadColumn<int>("freq_recurrence_factor"),
                            ActiveStartDate = sqlReader.ReadColumn<int>("active_start_date"),
                            ActiveStartTime = sqlReader.ReadColumn<int>("active_start_time"),
                            ActiveEndDate = sqlReader.ReadColumn<int>("active_end_date"),
                            ActiveEndTime = sqlReader.ReadColumn<int>("active_end_time")
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error reading schedules of instance - " + instanceConnection.Name + ". " + e.Message);
            }
            conn.Close();

            return scheduleList;
        }

        /// <summary>
        /// Returns one page of job schedule items between start and end, using offset and limit for
        /// paging. When isSnapshot is true, it calls the snapshot procedure instead of the paging
        /// one.
        /// </summary>
        public IList<JobScheduleItem> GetJobSchedulePaging(DateTime start, DateTime end, int limit, int offset, IList<FilterProperty> filterBy, bool isSnapshot)
        {
            List<JobScheduleItem> jobScheduleItems = new List<JobScheduleItem>();
            // When start is later than end, an empty list is returned without opening a
            // connection.
            if (start <= end)
            {
                List<SqlParameter> parameters = new List<SqlParameter>(5);

                parameters.Add(SqlServerHelper.NewParameter("@Start_Date_Time", SqlDbType.DateTime, start));
                parameters.Add(SqlServerHelper.NewParameter("@End_Date_Time", SqlDbType.DateTime, end));
                parameters.Add(SqlServerHelper.NewParameter("@Offset", SqlDbType.Int, offset));
                parameters.Add(SqlServerHelper.NewParameter("@Limit", SqlDbType.Int, limit));

                if (filterBy != null)
                {
                    foreach (FilterProperty property in filterBy)
                    {
                        // temporary fix required to read tuples which may contain , in the display name or the text as a value itself
                        #region temporary fix
                        foreach (FilterTuple value in property.Values)
                        {
                            if (value.Display != null)
                            {
                                value.Display = value.Display.Replace(',', '♫');
                            }

                            if (value.Key.Length > 0)
                            {
                                value.Key = value.Key.Replace(',', '♫');
                            }
                        }
                        #endregion end temporary fix
                        AddFilteringParametersForSchedule(property, parameters);
                    }
                }

                try
                {
                    using (ISqlConnection conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        // Comparing isSnapshot's string form with bool.TrueString selects
                        // p_GetJobSnapshotSchedule for true and p_GetJobSchedulePaging for false.
                        // Both procedures receive the same parameters and timeout.
                        string strproc = (isSnapshot.ToString() == bool.TrueString ? "p_GetJobSnapshotSchedule" : "p_GetJobSchedulePaging");

                        // deriving data range
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, strproc, extendedTimeOut, parameters.ToArray()))
                        {
                            while (reader.Read())
                            {
                                JobScheduleItem item = GetJobScheduleItemFromDataReader(reader);
                                jobScheduleItems.Add(item);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The message and stack trace are logged here before the exception is
                    // rethrown, because only the message and inner exception are carried into the
                    // DAOException.
                    Logger.ErrorFormat("GetJobSchedulePaging: " + e.Message);
                    Logger.ErrorFormat(e.StackTrace);
                    throw new DAOException(e.Message, e.InnerException);
                }
            }

            return jobScheduleItems;
        }
    }
}
