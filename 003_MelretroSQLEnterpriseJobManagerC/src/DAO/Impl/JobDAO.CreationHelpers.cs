/*
 * Helpers for a partial JobDAO that move job, operator, alert, schedule and performance-counter
 * data between SQL Server and the domain objects. Queries against the local repository use the
 * shared sqlServerConnectionInfo field. Queries against a managed instance build their own
 * connection through GetSqlConnectionInfo, pointed at msdb or master. The private repository
 * helpers log failures and return normally. The server-target helpers and the public query methods
 * rethrow failures as DAOException. The schedule methods run stored procedures, and
 * AddFilteringParametersForSchedule turns each filter into extra parameters after commas in the
 * filter values are replaced.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using TracerX;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using System.Data;


namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    /// <summary>
    /// All the sql scripts for interacting with the job server will reside here.
    ///  </summary>
    public partial class JobDAO : IJobDAO
    {
        #region Methods

        /// <summary>
        /// Loads the stored values of one job, matched by instance id and name. It returns a new
        /// Job whose fields are filled only from rows the query returns.
        /// </summary>
        private Job SetLocalJobValues(RemoteJob remoteJob)
        {
            Job localModel = new Job();
            
            try
            {
                // Doubling each single quote keeps a name such as O'Brien inside the SQL string
                // literal built by string.Format. A null name passes through as null.
                var command = string.Format(GET_LOCAL_JOB_VALUES, remoteJob.InstanceId, remoteJob.Name?.Replace("'", "''"));

                using (ISqlConnection sqlconnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(sqlconnection, command))
                    {
                        // Each row overwrites the same fields, so with several rows the last one
                        // read wins. With no rows the Job keeps its default values.
                        while (reader.Read())
                        {
                            // Only these six columns are copied. InstanceId and the other fields
                            // stay at their defaults.
                            localModel.CategoryId = reader.ReadColumn<int>("category_id");
                            localModel.Id = reader.ReadColumn<int>("job_id");
                            localModel.Enabled = reader.ReadColumn<bool>("enabled");
                            localModel.Name = reader.ReadColumn<string>("name");
                            localModel.Status = reader.ReadColumn<JobStatus>("status");
                            localModel.Scheduled = reader.ReadColumn<bool>("scheduled");                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers get a Job that may be unfilled
                // instead of an exception.
                Logger.ErrorFormat("Error getting the category id for the job {0}", remoteJob.Name);
                ExceptionLogger.Log(Logger, ex.Message, ex);
            }

            // A new Job is returned even after a failure, so callers cannot tell a missing job
            // from a failed read.
            return localModel;

        }

        /// <summary>
        /// Builds a local Job from a remote one and stores it through AddJob, passing the
        /// multi-instance flag on unchanged.
        /// </summary>
        private void AddJobToLocalRepository(RemoteJob job, bool isMultiInstanceJob)
        {
            try
            {
                // A job without a remote id is only logged and never stored, so it cannot be
                // linked back to its remote copy.
                if (string.IsNullOrEmpty(job.RemoteId))
                {
                    Logger.ErrorFormat("Error creating the job {0} in the local repository. The remote id is missing", job.Name);
                    return;
                }

                // New jobs always start Idle, with an Unknown last run outcome, whatever state the
                // remote job is in.
                var localJob = new Job()
                {
                    Status = JobStatus.Idle,
                    InstanceId = job.InstanceId,
                    Category = job.CategoryName,
                    CategoryId = job.CategoryId,
                    Enabled = job.Enabled,
                    RemoteCategoryId = job.RemoteCategoryId,
                    Name = job.Name,
                    RemoteId = job.RemoteId,
                    UpdatedByUserId = job.UpdatedByUserId,
                    UpdatedByUserName = job.UpdatedByUserName,
                    HasMaintenanceMode = job.HasMaintenanceMode,
                    Id = job.Id,
                    JobRunDetails = new JobRunDetails() { LastRunOutcome = RunOutcome.Unknown }
                };               

                AddJob(localJob, isMultiInstanceJob);

            }
            catch (Exception ex)
            {
                // Any failure in AddJob is logged and not rethrown, so the caller carries on as if
                // the add had succeeded.
                ExceptionLogger.Log(Logger, ex.Message, ex);
            }
        }

        /// <summary>
        /// Copies the editable remote fields onto an existing local job, then persists it with
        /// UpdateJob.
        /// </summary>
        private void UpdateJobInLocalRepository(Job localjob, RemoteJob job)
        {
            try
            {
                // The name is only replaced by a non-empty value, so a remote job with a blank
                // name keeps the local name.
                if (!string.IsNullOrEmpty(job.Name))
                {
                    localjob.Name = job.Name;
                }

                // Unlike the name, these fields are copied every time, including false, zero or
                // null values.
                localjob.UpdatedByUserId = job.UpdatedByUserId;
                localjob.UpdatedByUserName = job.UpdatedByUserName;
                localjob.CategoryId = job.CategoryId;
                localjob.Enabled = job.Enabled;
                localjob.HasMaintenanceMode = job.HasMaintenanceMode;

                UpdateJob(localjob);
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Error updating the job {0} in the local repository.", job.Name);
                ExceptionLogger.Log(Logger, ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs the create, update or delete script for one operator, chosen by its edit status, on
        /// a connection the caller already opened. Any other status runs nothing, and SQL errors
        /// reach the caller because nothing is caught here.
        /// </summary>
        private void AddEditSysOperator(SysOperator op, ISqlConnection sqlConnection)
        {
            string createCommand = "";
            switch (op.Status)
            {
                case EditStatus.New:
                    createCommand = DaoUtils.Instance.CreateOperator(op);
                    Logger.DebugFormat("Create operator command. Operator name {0} Command: {1}", op.Name, createCommand);
                    SqlServerHelper.ExecuteScalar(sqlConnection, createCommand);
                    break;
                case EditStatus.Updated:
                    createCommand = DaoUtils.Instance.UpdateOperator(op);
                    Logger.DebugFormat("Update operator command. Operator name {0} Command: {1}", op.Name, createCommand);
                    SqlServerHelper.ExecuteScalar(sqlConnection, createCommand);
                    break;
                case EditStatus.Deleted:
                    createCommand = DaoUtils.Instance.DeleteOperator(op);
                    Logger.DebugFormat("Delete operator command. Operator name {0} Command: {1}", op.Name, createCommand);
                    SqlServerHelper.ExecuteScalar(sqlConnection, createCommand);
                    break;
            }
        }

        /// <summary>
        /// Adds each listed server as a target of the named job, one statement per target.
        /// </summary>
        private void AddJobServer(ISqlConnection sqlConnection,
            IList<ServerTarget> targetList,
            string jobName
            )
        {
            try
            {
                // The first failing target stops the loop, so targets before it stay added and the
                // rest are skipped.
                foreach (var target in targetList)
                {
                    SqlServerHelper.ExecuteNonQuery(sqlConnection,
                        DaoUtils.Instance.CreateAddJobServerTarget(target.Server, jobName)
                        );
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(Logger, ex.Message, ex);
                // The rethrown DAOException carries only the message, not the original exception.
                throw new DAOException(ex.Message); 
            }
        }

        /// <summary>
        /// Makes the connected server itself a target of the job, using the name from
        /// GetLocalServerName.
        /// </summary>
        private void AddLocalServer(ISqlConnection sqlConnection,
            string jobName
            )
        {
            try
            {
                string  localServer = GetLocalServerName(sqlConnection, jobName);

                SqlServerHelper.ExecuteNonQuery(sqlConnection,
                    DaoUtils.Instance.CreateAddJobServerTarget(localServer, jobName)
                    );
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(Logger, ex.Message, ex);
                throw new DAOException(ex.Message);
            }
        }

        /// <summary>
        /// Reads the local_server column from the first row of the local server name query.
        /// Failures are logged and rethrown as DAOException. The jobName argument is not used in
        /// the query.
        /// </summary>
        private string GetLocalServerName(ISqlConnection sqlConnection, string jobName)
        {
            string localServer;
            try
            {
                using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(sqlConnection,
                SQLQueryUtils.GET_LOCAL_SERVERNAME))
                {
                    // The result of Read is not checked, so the read relies on the query returning
                    // a row.
                    reader.Read();
                    localServer = reader.ReadColumn<string>("local_server");
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(Logger, ex.Message, ex);
                throw new DAOException(ex.Message);
            }
            return localServer;
        }

        /*
        * Method: ProcessJobAlertToCreate
        * It validates the attributes of jobAlert
        * object in order to erase intermediate unused attributes values
        * and sets the calculated attributes
        */
        private void ProcessJobAlertToCreate(JobAlert alert)
        {
            //Set NullValues 
            if (alert.WmiQuery == string.Empty)
            {
                // Empty WMI strings become null so that later checks and the create script see
                // them as absent, not as blank values.
                alert.WmiQuery = null;
            }
            if (alert.WmiNamespace == string.Empty)
            {
                alert.WmiNamespace = null;
            }
            //Erase db, event or database alert
            if (!String.IsNullOrEmpty(alert.WmiQuery) && !String.IsNullOrEmpty(alert.WmiNamespace))
            {
                // A complete WMI query and namespace make this a WMI alert, so the database and
                // event keyword values are cleared.
                alert.DatabaseName = string.Empty;
                alert.EventDescriptionKeyword = string.Empty;
            }
            //Erase newName
            if (alert.NewName.Equals(alert.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                // A NewName equal to Name, ignoring case, is cleared, so changing only the case is
                // not sent as a new name.
                alert.NewName = null;
            }
            //Set Calculated Fields
            alert.DelayBetweenResponses = GetJobAlertDelayBetweenResponses(alert.DelayMinutes, alert.DelaySeconds);
            alert.IncludeEventDescriptionIn = GetJobAlertEventDescriptionId(alert.AlertErrorInEmail, alert.AlertErrorInPager, alert.AlertErrorInNetsend);
        }

        /// <summary>
        /// Classifies an alert by its fields. WMI is checked first, so an alert with both WMI data
        /// and a performance condition counts as a WMI alert. Anything else falls back to the SQL
        /// Server event alert, id 0.
        /// </summary>
        private JobAlertType GetJobAlertType(JobAlert alert)
        {
            // The list is rebuilt on every call, and the returned items are indexed by position,
            // which matches each Id.
            var alertTypes = new List<JobAlertType>()
            {
                new JobAlertType() {Id = 0, Name = "SQL Server event alert"},
                new JobAlertType() {Id = 1, Name = "SQL Server Performance condition alert"},
                new JobAlertType() {Id = 2, Name = "WMI event alert"},
            };

            if (!string.IsNullOrEmpty(alert.WmiNamespace) && !string.IsNullOrEmpty(alert.WmiQuery))
            {
                return alertTypes[2];
            }
            else if (!string.IsNullOrEmpty(alert.PerformanceCondition))
            {
                return alertTypes[1];
            }
            return alertTypes[0];
        }

        #endregion

        #region Job Alert

        /*
         * Method: GetJobAlertDelayBetweenResponses
         * This method is used to calculate the Delay Between Responses
         */
        public static int GetJobAlertDelayBetweenResponses(int minutes, int seconds)
        {
            // Converts minutes and seconds to total seconds, for example 3 minutes and 20 seconds
            // gives 200.
            var delay = (minutes * 60) + seconds;

            // Larger totals are capped. For example, 721 minutes and 0 seconds gives 43260, which
            // is logged and changed to 43259. Negative totals are not changed.
            if (delay > 43259)
            {
                Logger.WarnFormat("The value {0} is not valid. Changing to 43259", delay);
                delay = 43259;
            }

            return delay;
        }

        /*
         * Method: GetJobAlertDelayBetweenResponses
         * This method is used to calculate minutes and seconds based on totalDelay
         */
        public static void GetJobAlertDelayBetweenResponses(
            int totalDelay,
            out int minutes,
            out int seconds
            )
        {
            // The inverse of the overload above. Integer division splits the total back, so 125
            // gives 2 minutes and 5 seconds.
            minutes = totalDelay / 60;
            seconds = totalDelay - (minutes * 60);
        }

        /*
         * Method: GetJobAlertEventDescriptionId
         * This method gets the varible to include Event Description In
         */
        public static int GetJobAlertEventDescriptionId(bool email, bool pager, bool netsend)
        {
            // Builds a bit mask with email as 1, pager as 2 and net send as 4. Email and net send
            // together give 1 | 4 = 5.
            int descriptionId = 0;
            if (email)
            {
                descriptionId = descriptionId | 1;
            }
            if (pager)
            {
                descriptionId = descriptionId | 2;
            }
            if (netsend)
            {
                descriptionId = descriptionId | 4;
            }

            return descriptionId;
        }

        /*
         * Method: GetJobAlertEventDescriptionId
         * This method gets the varible to include Event Description In
         */
        public static void GetJobAlertEventDescriptionId(
            int descriptionId,
            out bool email,
            out bool pager,
            out bool netsend
            )
        {
            // Each flag is true when its bit is set. For example, 5 gives email true, pager false
            // and net send true, and 0 clears all three.
            email = Convert.ToBoolean(descriptionId & 1);
            pager = Convert.ToBoolean(descriptionId & 2);
            netsend = Convert.ToBoolean(descriptionId & 4);
        }

        #endregion

        /// <summary>
        /// Builds connection info for the given database on the instance. The stored password is
        /// passed through EncryptionHelper.DecodePassword before use.
        /// </summary>
        private SqlServerConnectionInfo GetSqlConnectionInfo(InstanceConnection instanceConnection, string dataBase)
        {
            var sqlServerInfo = new SqlServerConnectionInfo(instanceConnection.Name,
                dataBase,
                instanceConnection.UserCredentials.AuthType,
                instanceConnection.UserCredentials.Login,
                EncryptionHelper.DecodePassword(instanceConnection.UserCredentials.Password));

            return sqlServerInfo;
        }

        #region Utils

        /// <summary>
        /// Returns the instance's step types from msdb as subsystem and step type pairs, in the
        /// order the query returns them.
        /// </summary>
        public IList<KeyValuePair<string, string>> GetStepTypes(InstanceConnection instanceConnection)
        {
            SqlServerConnectionInfo sqlServerInfo = GetSqlConnectionInfo(instanceConnection, "msdb");

            IList<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();

            try
            {
                using (ISqlConnection sqlconnection = SqlServerHelper.OpenConnection(sqlServerInfo))
                {

                    using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(sqlconnection, GET_STEP_TYPES))
                    {
                        while (reader.Read())
                        {
                            // The subsystem goes into the Key and the step type name into the
                            // Value.
                            result.Add(new KeyValuePair<string, string>(reader.ReadColumn<string>("subsystem"), reader.ReadColumn<string>("steptype")));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed connection, is wrapped in DAOException with the
                // original exception kept as the inner exception.
                throw new DAOException(ex.Message, ex);
            }

            return result;
        }

        public IList<string> GetListRunAsUser(InstanceConnection instanceConnection, string stepType)
        {
            SqlServerConnectionInfo sqlServerInfo;

            IList<String> result = new List<string>();
            string sqlCommand;

            // A null stepType lists run-as users from master. Otherwise the users allowed for that
            // step type are read from msdb.
            if (stepType == null)
            {
                sqlServerInfo = GetSqlConnectionInfo(instanceConnection, "master");
                sqlCommand = SQLQueryUtils.GET_RUN_AS_USER;
            }
            else
            {
                sqlServerInfo = GetSqlConnectionInfo(instanceConnection, "msdb");
                // Single quotes are doubled so the step type stays inside the SQL literal of the
                // formatted query.
                sqlCommand = string.Format(SQLQueryUtils.GET_RUN_AS_STEP_USER, stepType.Replace("'", "''"));
            }

            try
            {
                using (ISqlConnection sqlconnection = SqlServerHelper.OpenConnection(sqlServerInfo))
                {

                    using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(sqlconnection, sqlCommand))
                    {
                        while (reader.Read())
                        {
                            result.Add(reader.ReadColumn<string>("name"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }

            return result;
        }
        #endregion

        #region Schedules

        /// <summary>
        /// Calls p_GetScheduleProperty for one field name and returns each row as an id and value
        /// pair. These pairs can be used as filter choices.
        /// </summary>
        public IList<FilterTuple> GetSchedulePropertySummary(string property)
        {
            List<FilterTuple> result = new List<FilterTuple>();
            try
            {
                using (ISqlConnection sqlconnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] parameters = {
                             SqlServerHelper.NewParameter("@Field_Name" , SqlDbType.NVarChar , 128, property) 
                        };

                    // The field name travels as an NVarChar(128) parameter instead of being
                    // formatted into the SQL text.
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlconnection, "p_GetScheduleProperty", parameters))
                    {
                        while (reader.Read())
                        {
                            result.Add(new FilterTuple(
                                reader.ReadColumn<string>("id"),
                                reader.ReadColumn<string>("value")
                                ));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return result;
        }

        /// <summary>
        /// Returns one count summary per day from start up to end. For example, a start at midnight
        /// and an end two days later gives two entries, and days with no rows get all-zero counts.
        /// </summary>
        public IList<JobScheduleSummary> GetJobScheduleSummary(DateTime start, DateTime end, IList<FilterProperty> filterBy)
        {
            List<JobScheduleSummary> summaries = new List<JobScheduleSummary>(35);

            try
            {

                using (ISqlConnection sqlconnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    List<SqlParameter> parameters = new List<SqlParameter>(5);
                    parameters.Add(SqlServerHelper.NewParameter("@Start_Datetime", SqlDbType.DateTime, start));
                    parameters.Add(SqlServerHelper.NewParameter("@End_Datetime", SqlDbType.DateTime, end));
                    // Commas in filter keys and display values are replaced with '♫' before the
                    // parameters are built. The FilterTuple objects are changed in place, so the
                    // caller's filter values keep the replacement.
                    if (filterBy != null)
                        foreach (FilterProperty filter in filterBy)
                        {
                            
                            //Removing characters thach interfere with the command execution 
                            foreach (FilterTuple value in filter.Values)
                            {
                                value.Display = value.Display?.Replace(',', '♫');
                                // Display is checked for null but Key is not, so every filter
                                // value needs a key.
                                value.Key = value.Key.Replace(',', '♫');
                            }
                            AddFilteringParametersForSchedule(filter, parameters);
                        }

                    // The row walk below needs rows in ascending time order, because a row after
                    // the current day is held and compared again on the next day.
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlconnection,
                        "p_GetJobScheduleSummary", extendedTimeOut, parameters.ToArray()))
                    {
                        int canceled = 0, completed = 0, failed = 0, running = 0, scheduled = 0, retried = 0;
                        DateTime time;
                        bool keepReading = false;
                        // Each pass covers one day, from start through start plus one day minus
                        // one second, so a row at 23:59 still counts for that day.
                        while (start < end)
                        {
                            canceled = completed = failed = running = scheduled = retried = 0;
                            DateTime rangeEnd = start.AddDays(1).AddSeconds(-1);
                            // keepReading is true when a row has been read but not yet counted.
                            // Such a row is reused here instead of skipping it by calling Read
                            // again.
                            if (!keepReading)
                                keepReading = reader.Read();
                            if (keepReading)
                            {
                                // Row times are rebuilt from the year, month, day, hour and minute
                                // columns with zero seconds.
                                time = new DateTime(reader.ReadColumn<int>("year_part"), reader.ReadColumn<int>("month_part"), reader.ReadColumn<int>("day_part"), reader.ReadColumn<int>("hour_part"), reader.ReadColumn<int>("minute_part"), 0);
                                while (time >= start && time <= rangeEnd)
                                {
                                    failed += reader.ReadColumn<int>("failed");
                                    completed += reader.ReadColumn<int>("completed");
                                    canceled += reader.ReadColumn<int>("canceled");
                                    running += reader.ReadColumn<int>("running");
                                    scheduled += reader.ReadColumn<int>("scheduled");
                                    retried += reader.ReadColumn<int>("retried");
                                    // Reading the next row before rechecking the loop condition
                                    // lets a row from a later day stay held in the reader for the
                                    // next pass.
                                    if (reader.Read())
                                        time = new DateTime(reader.ReadColumn<int>("year_part"), reader.ReadColumn<int>("month_part"), reader.ReadColumn<int>("day_part"), reader.ReadColumn<int>("hour_part"), reader.ReadColumn<int>("minute_part"), 0);
                                    else
                                    {
                                        // Once the reader is exhausted, the remaining days still
                                        // get summaries, all with zero counts.
                                        keepReading = false;
                                        break;
                                    }
                                }
                            }
                            summaries.Add(new JobScheduleSummary
                            {
                                Failed = failed,
                                Completed = completed,
                                Canceled = canceled,
                                Running = running,
                                Scheduled = scheduled,
                                Retried = retried
                            });
                            // start is moved forward by one day in place. The returned list has no
                            // dates, so entry n is the nth day after the original start.
                            start = start.AddDays(1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The DAOException gets the inner exception of the caught error, not the caught
                // error itself.
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return summaries;
        }

        /// <summary>
        /// Returns the schedule items from p_GetJobSchedulesByRange for the range, passing the slot
        /// size and the per-slot limit as parameters.
        /// </summary>
        public IList<JobScheduleItem> GetJobSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy)
        {
            // The list is presized to limit times slot. A negative product throws here, before any
            // query runs.
            List<JobScheduleItem> jobExecutions = new List<JobScheduleItem>(limit * slot);
            // A start later than end returns an empty list without opening a connection.
            if (start <= end)
            {

                List<SqlParameter> parameters = new List<SqlParameter>(5);

                parameters.Add(SqlServerHelper.NewParameter("@Start_Date_Time", SqlDbType.DateTime, start));
                parameters.Add(SqlServerHelper.NewParameter("@End_Date_Time", SqlDbType.DateTime, end));
                parameters.Add(SqlServerHelper.NewParameter("@Slot_Size", SqlDbType.Int, slot));
                parameters.Add(SqlServerHelper.NewParameter("@Slot_Limit", SqlDbType.Int, limit));

                if (filterBy != null)
                    foreach (FilterProperty filter in filterBy)
                    {
                        foreach (FilterTuple value in filter.Values)
                        {
                            //Removing characters thach interfere with the command execution 
                            if (value.Display != null)
                            {
                                value.Display = value.Display.Replace(',', '♫');
                            }
                            // Unlike the summary method, these replacements are guarded. An empty
                            // key is left alone and a null display is skipped.
                            if (value.Key.Length > 0)
                            {
                                value.Key = value.Key.Replace(',', '♫');
                            }
                        }
                        AddFilteringParametersForSchedule(filter, parameters);
                    }

                try
                {
                    using (ISqlConnection sqlconnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlconnection, "p_GetJobSchedulesByRange",
                            extendedTimeOut, parameters.ToArray()))
                        {
                            while (reader.Read())
                            {
                                // Each row becomes one JobScheduleItem through
                                // GetJobScheduleItemFromDataReader.
                                JobScheduleItem jobExecution = GetJobScheduleItemFromDataReader(reader);
                                jobExecutions.Add(jobExecution);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // The message and stack trace are logged before the DAOException is raised.
                    Logger.ErrorFormat("GetJobSchedulesByRange: " + ex.Message);
                    Logger.ErrorFormat(ex.StackTrace);
                    throw new DAOException(ex.Message, ex.InnerException);
                }
            }
            return jobExecutions;
        }
        #endregion

        #region Performance counters

        /// <summary>
        /// Lists the performance objects of the instance. The raw object name is kept as KeyName,
        /// and the DisplayName is shortened when NeedToChangeDisplayName is true for this
        /// connection.
        /// </summary>
        public IList<PerformanceName> GetPerformanceObjects(InstanceConnection instanceConnection)
        {
            SqlServerConnectionInfo sqlServerInfo = GetSqlConnectionInfo(instanceConnection, "msdb");

            List<PerformanceName> result = new List<PerformanceName>();

            try
            {
                using (ISqlConnection sqlconnection = SqlServerHelper.OpenConnection(sqlServerInfo))
                {
                    // The check is done once per call, before reading rows, so every row in the
                    // result is shortened or none are.
                    bool needToChangeDisplayName = this.NeedToChangeDisplayName(sqlServerInfo);
                    using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(sqlconnection, SQLQueryUtils.GET_PERFORMANCE_OBJECTS))
                    {
                        while (reader.Read())
                        {
                            // The same column is read twice, so the key and the display name start
                            // equal and only the display name may change.
                            string keyName = reader.ReadColumn<string>("object_name");
                            string displayName = reader.ReadColumn<string>("object_name");
                            if (needToChangeDisplayName)
                            {
                                displayName = this.GetNormalizedDisplayName(displayName);
                            }
                            result.Add(
                                new PerformanceName
                                {
                                    KeyName = keyName,
                                    DisplayName = displayName
                                });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// Keeps the part after the colon when the name has exactly one colon. For example,
        /// "SQLServer:Buffer Manager" gives "Buffer Manager".
        /// </summary>
        private string GetNormalizedDisplayName(string name)
        {
            string[] nameSplit = name.Split(new string[] { ":" }, StringSplitOptions.None);
            if (nameSplit != null && nameSplit.Length == 2) // NOTE: something like SQLServer:Buffer Manager
            {
                return nameSplit[1];
            }
            // Names with no colon or with more than one colon are returned unchanged. An empty
            // name gives string.Empty.
            return !string.IsNullOrEmpty(name) ? name : string.Empty;
        }

        /// <summary>
        /// Loads one performance object with its counters and, when there are counters, its
        /// instances. The display name may be shortened, but the key name stays the objectName
        /// passed in.
        /// </summary>
        public PerformanceObject GetPerformanceObject(InstanceConnection instanceConnection, string objectName)
        {
            SqlServerConnectionInfo sqlServerInfo = GetSqlConnectionInfo(instanceConnection, "msdb");
            PerformanceObject result = new PerformanceObject()
            {
                Name = new PerformanceName { KeyName = objectName, DisplayName = objectName }
            };

            try
            {
                using (ISqlConnection sqlconnection = SqlServerHelper.OpenConnection(sqlServerInfo))
                {
                    if (this.NeedToChangeDisplayName(sqlServerInfo))
                    {
                        result.Name.DisplayName = this.GetNormalizedDisplayName(result.Name.DisplayName);
                    }

                    // Counters are looked up by the key name so that the display-name change does
                    // not affect the query.
                    result.Counters = GetCounters(sqlconnection, result.Name.KeyName);
                    if (result.Counters != null && result.Counters.Count > 0)
                    {
                        // Instances are requested only when a counter exists, using the first
                        // counter's name. With no counters, Instances keeps its default value.
                        result.Instances = GetPerformanceInstances(sqlconnection, objectName, result.Counters[0].Name);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }

            return result;
        }

        #endregion
    }
}
