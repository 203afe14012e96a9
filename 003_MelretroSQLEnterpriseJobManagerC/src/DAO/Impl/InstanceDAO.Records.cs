/*
 * Stores SQL Server instance records in the job manager's own database through the
 * p_AddUpdateInstance and p_GetInstances stored procedures, and reads version, agent, time-zone
 * and schedule data from a remote server. AddInstance and UpdateInstance each open a connection
 * from sqlServerConnectionInfo and collect SqlParameters in a list. They then run the shared
 * add/update procedure and read one value back from its result. GetInstances builds the paging,
 * sorting and filter parameters, then maps the first result set to Instance objects and the second
 * to totals. Every database failure in the public methods is rethrown as a DAOException that keeps
 * the original message and inner exception.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using System.Globalization;
    using System.Linq;

    using Melretro.SQLEnterpriseJobManager.Common;
    using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
    using Melretro.SQLEnterpriseJobManager.Common.Extensions;
    using Melretro.SQLEnterpriseJobManager.Common.Helpers;
    using Melretro.SQLEnterpriseJobManager.Common.Security;
    using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
    using Melretro.SQLEnterpriseJobManager.Core.Domain;
    using Melretro.SQLEnterpriseJobManager.Core.Exceptions;

    using TracerX;

    public partial class InstanceDAO : IInstanceDAO
    {
        #region public methods

        /// <summary>
        /// Checks the platform, inserts the instance with its maintenance settings and optional
        /// remote schedule, and returns the same Instance object with its new Id and Managed set to
        /// true. It returns null when the procedure yields no second result set or that set has no
        /// rows.
        /// </summary>
        public Instance AddInstance(Instance instance)
        {
            Instance toReturn = null;

            // CheckSupportedPlatform runs before the try block, so any exception it throws reaches
            // the caller unwrapped. The version and edition it reports replace whatever the caller
            // had set on the instance.
            string version, edition;
            CheckSupportedPlatform(instance, out version, out edition);
            instance.Version = version;
            instance.Edition = edition;

            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    List<SqlParameter> dbParams = new List<SqlParameter>();

                    // Chooses the parameter overload by size: a size of 0 or less builds the
                    // parameter without a length, which the Int, Bit, Float and DateTime
                    // parameters below rely on. A positive size such as 256 sets an explicit
                    // NVarChar length.
                    Action<string, SqlDbType, int, object> buildAndAdd =
                        (name, paramType, size, value) =>
                        {
                            dbParams.Add(size <= 0 ? SqlServerHelper.NewParameter(name, paramType, value) : SqlServerHelper.NewParameter(name, paramType, size, value));
                        };

                    buildAndAdd("@Name", SqlDbType.NVarChar, 256, instance.Name);
                    buildAndAdd("@Status", SqlDbType.Int, 0, instance.Status);
                    buildAndAdd("@User", SqlDbType.NVarChar, 128, instance.Credentials.Login);
                    buildAndAdd("@Password", SqlDbType.NVarChar, 128, instance.Credentials.Password);
                    buildAndAdd("@Authentication_Type", SqlDbType.Int, 0, instance.Credentials.AuthType);
                    buildAndAdd("@WMIUser", SqlDbType.NVarChar, 128, instance.WmiCredentials.Login);
                    buildAndAdd("@WMIPassword", SqlDbType.NVarChar, 128, instance.WmiCredentials.Password);
                    buildAndAdd("@WMIAuthentication_Type", SqlDbType.Int, 0, instance.WmiCredentials.AuthType);
                    buildAndAdd("@Use_Ole_Wmi", SqlDbType.Bit, 0, instance.UseOleForWmi);
                    buildAndAdd("@Managed", SqlDbType.Bit, 0, true);
                    buildAndAdd("@Version", SqlDbType.NVarChar, 256, version);
                    buildAndAdd("@Edition", SqlDbType.NVarChar, 256, edition);
                    buildAndAdd("@Agent_Status", SqlDbType.Int, 0, instance.AgentStatus);
                    buildAndAdd("@Scheduled_Seconds", SqlDbType.Int, 0, instance.ScheduledSeconds);
                    buildAndAdd("@Owner", SqlDbType.NVarChar, 256, instance.Owner);
                    buildAndAdd("@Location", SqlDbType.NVarChar, 256, instance.Location);
                    buildAndAdd("@Comments", SqlDbType.NVarChar, 256, instance.Comments);
                    buildAndAdd("@Time_Zone_Key", SqlDbType.NVarChar, 256, instance.TimeZoneKey);
                    buildAndAdd("@Grooming_Seconds", SqlDbType.Int, 0, instance.GroomingSeconds);
                    buildAndAdd("@Monitored_Task", SqlDbType.Bit, 0, instance.MonitoredTask);
                    buildAndAdd("@Keep_TaskData", SqlDbType.Bit, 0, instance.PersistTaskData);

                    // Maintenance parameters are sent only when MaintenanceMode is set, so without
                    // it the procedure receives none of the maintenance, alert or schedule
                    // parameters.
                    if (instance.MaintenanceMode != null)
                    {
                        buildAndAdd("@Has_maintenance", SqlDbType.Int, 0, instance.MaintenanceMode.hasMaintenance);
                        buildAndAdd("@Can_disable_nonmaint_jobs", SqlDbType.Bit, 0, instance.MaintenanceMode.canDisableNonMaintJob);
                        buildAndAdd("@Can_stop_maint_jobs", SqlDbType.Bit, 0, instance.MaintenanceMode.canStopMaintJob);
                        buildAndAdd("@MaintMode_Duration", SqlDbType.Float, 0, instance.MaintenanceMode.MaintDuration);

                        // Severity and alert types are sent only when DisableAlert is true;
                        // otherwise those two parameters are left out.
                        if (instance.MaintenanceMode.DisableAlert)
                        {
                            buildAndAdd("@Severity_Type", SqlDbType.Int, 0, instance.MaintenanceMode.SeverityType);
                            buildAndAdd("@Alert_Type", SqlDbType.Int, 0, instance.MaintenanceMode.AlertType);
                        }

                        if (instance.MaintenanceMode.RemoteSchedule != null)
                        {
                            using (var remoteclient = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                            {
                                var remoteSchedule = instance.MaintenanceMode.RemoteSchedule;

                                // Any end date at or beyond the DateTime limits is replaced by
                                // the largest SQL datetime value in UTC, so the stored schedule always has a
                                // concrete end; this changes the caller's schedule object too.
                                if (remoteSchedule.ActiveEndDateTime <= DateTime.MinValue || remoteSchedule.ActiveEndDateTime >= DateTime.MaxValue)
                                {
                                    remoteSchedule.ActiveEndDateTime = DateTime.SpecifyKind(SqlDateTime.MaxValue.Value, DateTimeKind.Utc);
                                }

                                // A schedule id of 0 is passed with the schedule data, and the
                                // procedure receives it together with the remote schedule's
                                // values.
                                buildAndAdd("@instance_schedule_id", SqlDbType.Int, 0, 0);
                                buildAndAdd("@enabled", SqlDbType.Bit, 0, remoteSchedule.Enabled);
                                buildAndAdd("@freq_type", SqlDbType.Int, 0, remoteSchedule.FreqType);
                                buildAndAdd("@freq_interval", SqlDbType.Int, 0, remoteSchedule.FreqInterval);
                                buildAndAdd("@freq_subday_type", SqlDbType.Int, 0, remoteSchedule.FreqSubdayType);
                                buildAndAdd("@freq_subday_interval", SqlDbType.Int, 0, remoteSchedule.FreqSubdayInterval);
                                buildAndAdd("@freq_relative_interval", SqlDbType.Int, 0, remoteSchedule.FreqRelativeInterval);
                                buildAndAdd("@freq_recurrence_factor", SqlDbType.Int, 0, remoteSchedule.FreqRecurrenceFactor);
                                // Both active datetimes are converted to UTC before they are
                                // stored. A clamped end date already has Kind Utc, so
                                // ToUniversalTime leaves its value unchanged.
                                buildAndAdd("@active_start_datetime", SqlDbType.DateTime, 0, remoteSchedule.ActiveStartDateTime.ToUniversalTime());
                                buildAndAdd("@active_end_datetime", SqlDbType.DateTime, 0, remoteSchedule.ActiveEndDateTime.ToUniversalTime());
                                buildAndAdd("@active_start_date", SqlDbType.Int, 0, remoteSchedule.ActiveStartDate);
                                buildAndAdd("@active_start_time", SqlDbType.Int, 0, remoteSchedule.ActiveStartTime);
                                buildAndAdd("@active_end_date", SqlDbType.Int, 0, remoteSchedule.ActiveEndDate);
                                buildAndAdd("@active_end_time", SqlDbType.Int, 0, remoteSchedule.ActiveEndTime);

                                // An unset modification time (DateTime.MinValue) is replaced by
                                // the current UTC time; any other value is passed as it stands.
                                if (remoteSchedule.DateTimeModified == DateTime.MinValue)
                                {
                                    buildAndAdd("@datetime_modified", SqlDbType.DateTime, 0, DateTime.UtcNow);
                                }
                                else
                                {
                                    buildAndAdd("@datetime_modified", SqlDbType.DateTime, 0, remoteSchedule.DateTimeModified);
                                }

                                buildAndAdd("@no_end_date_selected", SqlDbType.Bit, 0, instance.MaintenanceMode.NoEndDateSelected);
                            }
                        }
                    }

                    // The procedure's first result set is skipped with NextResult, and the new
                    // instance_id is taken from the first row of the second set only.
                    using (var sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_AddUpdateInstance", dbParams.ToArray()))
                    {
                        if (sqlReader.NextResult())
                        {
                            while (sqlReader.Read())
                            {
                                // toReturn refers to the caller's own object, so the Id and
                                // Managed changes are visible through the argument too.
                                toReturn = instance;
                                toReturn.Id = sqlReader.ReadColumn<int>("instance_id");
                                toReturn.Managed = true;
                                break; //read only first
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return toReturn;
        }

        /// <summary>
        /// Updates an existing instance by Id through the same procedure. fromRemote picks the
        /// column group: true sends the name, status, job counts, version, edition, agent status,
        /// collection time and time-zone data; false sends only the scheduling and grooming
        /// intervals.
        /// </summary>
        public Instance UpdateInstance(Instance instance, bool fromRemote)
        {
            Instance updatedInstance = null;
            int affectedRows = 0;
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    // The 8 is only an initial capacity; the remote branch adds thirteen
                    // parameters and the list grows as needed.
                    List<SqlParameter> dbParams = new List<SqlParameter>(8);
                    dbParams.Add(SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, instance.Id));
                    if (fromRemote)
                    {
                        dbParams.Add(SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, 256, instance.Name));
                        dbParams.Add(SqlServerHelper.NewParameter("@Status", SqlDbType.Int, instance.Status));
                        dbParams.Add(SqlServerHelper.NewParameter("@Status_Text", SqlDbType.NVarChar, 256, instance.StatusText));
                        dbParams.Add(SqlServerHelper.NewParameter("@Number_Jobs", SqlDbType.Int, instance.NumberJobs));
                        dbParams.Add(SqlServerHelper.NewParameter("@Number_Jobs_Failure", SqlDbType.Int, instance.NumberJobsFailure));
                        dbParams.Add(SqlServerHelper.NewParameter("@Version", SqlDbType.NVarChar, 256, instance.Version));
                        dbParams.Add(SqlServerHelper.NewParameter("@Edition", SqlDbType.NVarChar, 256, instance.Edition));
                        dbParams.Add(SqlServerHelper.NewParameter("@Agent_Status", SqlDbType.Int, instance.AgentStatus));
                        dbParams.Add(SqlServerHelper.NewParameter("@Last_collected_time", SqlDbType.DateTime, instance.LastCollectedTime));
                        dbParams.Add(SqlServerHelper.NewParameter("@Time_difference", SqlDbType.Int, instance.TimeDifference));
                        dbParams.Add(SqlServerHelper.NewParameter("@Time_Zone_Key", SqlDbType.NVarChar, 256, instance.TimeZoneKey));
                    }
                    else
                    {
                        dbParams.Add(SqlServerHelper.NewParameter("@Scheduled_Seconds", SqlDbType.Int, instance.ScheduledSeconds));
                        dbParams.Add(SqlServerHelper.NewParameter("@Grooming_Seconds", SqlDbType.Int, instance.GroomingSeconds));
                    }

                    using (var sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_AddUpdateInstance", dbParams.ToArray()))
                    {
                        // Only the first row's affected_rows is read; when the reader has no rows,
                        // affectedRows stays 0.
                        while (sqlReader.Read())
                        {
                            affectedRows = sqlReader.ReadColumn<int>("affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            // This check runs after the try block, so the "not found" DAOException is thrown as is
            // and not wrapped a second time. An affected_rows of 0, or a missing row, ends in that
            // exception instead of a null return.
            if (affectedRows > 0)
            {
                updatedInstance = instance;
            }
            else
            {
                throw new DAOException("Instance wasn't found");
            }

            return updatedInstance;
        }

        /// <summary>
        /// Reports whether a stored instance exists by asking for its connection record and testing
        /// it against null.
        /// </summary>
        public bool InstanceExist(int id)
        {
            return GetInstanceConnectionById(id) != null;
        }
        #endregion

        #region private methods

        /// <summary>
        /// Reads one page of instances filtered by their managed flag, plus aggregate job counts
        /// and the total row count. If the second result set is missing, TotalCount stays 0 and
        /// Metadata stays empty.
        /// </summary>
        private PaginationWrapper<Instance> GetInstances(bool managed, int? offset, int? limit,
                                                 Sorter sorter, IList<FilterProperty> filterBy)
        {
            PaginationWrapper<Instance> instances = new PaginationWrapper<Instance>(new List<Instance>(5), 0);

            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    List<SqlParameter> dbParams = new List<SqlParameter>(4);
                    // Pagination and sorting parameters come from DaoUtils, and the managed flag
                    // is always sent.
                    DaoUtils.Instance.AddPaginationParameters(dbParams, offset, limit);

                    DaoUtils.Instance.AddSortingParameters(dbParams, sorter);

                    dbParams.Add(SqlServerHelper.NewParameter("@Managed", SqlDbType.Bit, managed));

                    if (filterBy != null)
                    {
                        foreach (FilterProperty fProp in filterBy)
                        {
                            string sqlParam = string.Empty;

                            // The filter property name is lower-cased before matching, so "Owner"
                            // and "OWNER" both map to @Filter_Owner; the client-side name
                            // "instancestatus" maps to @Filter_Status and "instance" to
                            // @Filter_InstanceName.
                            switch (fProp.Property.ToLower())
                            {
                                case "owner":
                                    sqlParam = "@Filter_Owner";
                                    break;
                                case "location":
                                    sqlParam = "@Filter_Location";
                                    break;
                                case "version":
                                    sqlParam = "@Filter_Version";
                                    break;
                                case "edition":
                                    sqlParam = "@Filter_Edition";
                                    break;
                                case "instancestatus":
                                    sqlParam = "@Filter_Status";
                                    break;
                                case "agentstatus":
                                    sqlParam = "@Filter_Agent_Status";
                                    break;
                                case "numberjobs":
                                    sqlParam = "@Filter_Number_Jobs";
                                    break;
                                case "numberjobsfailure":
                                    sqlParam = "@Filter_Number_Jobs_Failure";
                                    break;
                                case "instance":
                                    sqlParam = "@Filter_InstanceName";
                                    break;
                            }

                            // Each filter's values are handed to DaoUtils under the chosen
                            // parameter name. Filters are processed in list order.
                            DaoUtils.Instance.AddFilteringParameters(dbParams, sqlParam, fProp.Values);
                        }
                    }

                    using (var sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetInstances", dbParams.ToArray()))
                    {
                        try
                        {
                            // Metadata is created before any row is read, so an empty result still
                            // returns a non-null map.
                            instances.Metadata = new StringHashMap<string>();

                            while (sqlReader.Read())
                            {
                                // Null owner, location, comments and WMI password columns become
                                // empty strings. Managed is taken from the method argument, not
                                // from a column.
                                Instance myInstance = new Instance
                                {
                                    Id = sqlReader.ReadColumn<int>("instance_id"),
                                    Name = sqlReader.ReadColumn<string>("name"),
                                    Status = sqlReader.ReadColumn<InstanceStatus>("status"),
                                    MonitoredTask = sqlReader.ReadColumn<bool>("monitor_tasks"),
                                    PersistTaskData = sqlReader.ReadColumn<bool>("persist_tasks_data"),
                                    StatusText = sqlReader.ReadColumn<string>("status_text"),
                                    NumberJobs = sqlReader.ReadColumn<int>("number_jobs"),
                                    NumberJobsFailure = sqlReader.ReadColumn<int>("number_jobs_failure"),
                                    Version = sqlReader.ReadColumn<string>("version"),
                                    Edition = sqlReader.ReadColumn<string>("edition"),
                                    AgentStatus = sqlReader.ReadColumn<AgentStatus>("agent_status"),
                                    Owner = (sqlReader.IsDBNull("owner")) ? string.Empty : sqlReader.ReadColumn<string>("owner"),
                                    Location = (sqlReader.IsDBNull("location")) ? string.Empty : sqlReader.ReadColumn<string>("location"),
                                    Comments = (sqlReader.IsDBNull("comments")) ? string.Empty : sqlReader.ReadColumn<string>("comments"),
                                    Managed = managed,
                                    Credentials = new Credentials
                                    {
                                        AuthType = sqlReader.ReadColumn<SqlServerSecurityModel>("authentication_type"),
                                        Password = sqlReader.ReadColumn<string>("password"),
                                        Login = sqlReader.ReadColumn<string>("user_account"),
                                    },
                                    WmiCredentials = new WMICredentials
                                    {
                                        AuthType = sqlReader.ReadColumn<SqlServerSecurityModel>("wmi_authentication_type"),
                                        Password = sqlReader.IsDBNull("wmi_password") ? string.Empty : sqlReader.ReadColumn<string>("wmi_password"),
                                        Login = sqlReader.ReadColumn<string>("wmi_user_account"),
                                    }
                                };

                                instances.Page.Add(myInstance);
                            }

                            // The second result set carries the job totals and the total matching
                            // count, stored as invariant-culture strings; 1234 is stored as "1234"
                            // with no group separator.
                            if (sqlReader.NextResult())
                            {
                                while (sqlReader.Read())
                                {
                                    instances.Metadata.Add("Instances.Jobs", sqlReader.ReadColumn<int>("num_jobs").ToString(CultureInfo.InvariantCulture));
                                    instances.Metadata.Add("Instances.Jobs.Failed", sqlReader.ReadColumn<int>("num_failed_jobs").ToString(CultureInfo.InvariantCulture));
                                    instances.TotalCount = sqlReader.ReadColumn<int>("total");
                                }
                            }
                        }
                        finally
                        {
                            // The reader is closed in finally even if mapping a row throws; the
                            // enclosing using disposes it as well.
                            if (sqlReader != null)
                            {
                                sqlReader.Close();
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }

            return instances;
        }


        /// <summary>
        /// Builds a MaintenanceMode from the current reader row, with an Instance that carries only
        /// its Id alongside the duration and schedule id. The caller must already have advanced the
        /// reader to a row.
        /// </summary>
        private MaintenanceMode GetMaintenanceInstanceFromDataReader(SqlDataReader sqlReader)
        {
            return new MaintenanceMode
            {
                Instance = new Instance
                {
                    Id = sqlReader.ReadColumn<int>("instance_id"),
                },
                MaintDuration = sqlReader.ReadColumn<int>("maintmode_duration"),
                InstanceScheduleId = sqlReader.ReadColumn<int>("instance_schedule_id")
            };
        }

        /// <summary>
        /// Maps the current reader row to the connection details used to reach a monitored server:
        /// SQL and WMI credentials, intervals, the last collected remote job-history id, status,
        /// owner and location. Null passwords become empty strings, and the interval columns are
        /// read as ulong.
        /// </summary>
        private InstanceConnection GetInstanceConnectionFromDataReader(SqlDataReader sqlReader)
        {
            return new InstanceConnection
            {
                Id = sqlReader.ReadColumn<int>("instance_id"),
                Name = sqlReader.ReadColumn<string>("name"),
                UserCredentials = new Credentials
                {
                    Login = sqlReader.ReadColumn<string>("user_account"),
                    Password = sqlReader.IsDBNull("password") ? string.Empty : sqlReader.ReadColumn<string>("password"),
                    AuthType = sqlReader.ReadColumn<SqlServerSecurityModel>("authentication_type"),
                },
                WMIUserCredentials = new WMICredentials
                {
                    Login = sqlReader.ReadColumn<string>("wmi_user_account"),
                    Password = sqlReader.IsDBNull("wmi_password") ? string.Empty : sqlReader.ReadColumn<string>("wmi_password"),
                    AuthType = sqlReader.ReadColumn<SqlServerSecurityModel>("wmi_authentication_type"),
                },
                ScheduledSeconds = sqlReader.ReadColumn<ulong>("scheduled_seconds"),
                LastJobHistoryOriginalId = sqlReader.ReadColumn<int>("last_remote_job_history_id"),
                GroomingSeconds = sqlReader.ReadColumn<ulong>("grooming_seconds"),
                Status = sqlReader.ReadColumn<InstanceStatus>("status"),
                Owner = sqlReader.ReadColumn<string>("owner"),
                Location = sqlReader.ReadColumn<string>("location")
            };
        }

        /// <summary>
        /// Reads the remote server's version, edition, agent state and time-zone data over an open
        /// connection and returns a partial Instance holding only those fields. The sysadmin check
        /// comes first, so a user without that role fails before any version query runs.
        /// </summary>
        private Instance GetRemoteInstance(ISqlConnection sqlConnection, out bool isSupportedVersion)
        {
            if (!this.HaveSysAdminPermission(sqlConnection))
            {
                throw new NoSysAdminRoleException(CoreErrorCode.NoSysAdminPrivilegesForAdd, "'sysadmin' role wasn't defined for user");
            }

            SqlServerVersion remoteSqlServerVersion;

            // A version that cannot be read throws. A version that reads but lacks job monitoring
            // does not throw: it is only reported through isSupportedVersion, and the caller
            // decides what to do.
            if (!SqlServerVersion.TryRead(sqlConnection, out remoteSqlServerVersion))
            {
                throw new NotSupportedVersionException(CoreErrorCode.SqlServerVersionReadFailure, "Failed to read the version of SQL Server");
            }

            isSupportedVersion = SqlServerVersion.IsFeatureSupported(ProductFeature.MonitorJobs, remoteSqlServerVersion);

            var instance = new Instance
            {
                Version = remoteSqlServerVersion.ToString(),
                Edition = remoteSqlServerVersion.Edition,
                AgentStatus = (AgentStatus)SqlServerHelper.GetSqlAgentState(sqlConnection),
            };

            // If the query returns several rows, the last row's values win. If it returns none,
            // TimeDifference and TimeZoneKey keep their default values.
            using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(sqlConnection, SQL_GET_TIMEDIFFERENCE))
            {
                while (reader.Read())
                {
                    instance.TimeDifference = reader.ReadColumn<int>("TimeDifference");
                    instance.TimeZoneKey = reader.ReadColumn<string>("TimeZoneKey");
                }
            }

            return instance;
        }

        /// <summary>
        /// Lists every schedule the remote server returns, each tagged with the local instanceId
        /// given by the caller, with the remote schedule_id kept as RemoteId. It returns an empty
        /// list when there are no rows.
        /// </summary>
        private IList<Schedule> GetRemoteSchedules(ISqlConnection sqlConnection, int instanceId)
        {
            List<Schedule> schedules = new List<Schedule>(5);

            using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(sqlConnection, SQL_GET_SCHEDULES))
            {
                while (reader.Read())
                {
                    // Datetimes are copied as the reader returns them, with no conversion;
                    // AddInstance converts a schedule's active datetimes to UTC only when it
                    // stores them.
                    schedules.Add(new Schedule
                    {
                        InstanceId = instanceId,
                        RemoteId = reader.ReadColumn<int>("schedule_id"),
                        Name = reader.ReadColumn<string>("name"),
                        Enabled = reader.ReadColumn<bool>("enabled"),
                        FreqType = reader.ReadColumn<int>("freq_type"),
                        FreqInterval = reader.ReadColumn<int>("freq_interval"),
                        FreqSubdayType = reader.ReadColumn<int>("freq_subday_type"),
                        FreqSubdayInterval = reader.ReadColumn<int>("freq_subday_interval"),
                        FreqRelativeInterval = reader.ReadColumn<int>("freq_relative_interval"),
                        FreqRecurrenceFactor = reader.ReadColumn<int>("freq_recurrence_factor"),
                        ActiveStartDateTime = reader.ReadColumn<DateTime>("active_start_datetime"),
                        ActiveEndDateTime = reader.ReadColumn<DateTime>("active_end_datetime"),
                        DateTimeModified = reader.ReadColumn<DateTime>("datetime_modified")
                    });
                }
            }

            return schedules;
        }
        #endregion
    }
}
