using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Management;
using System.Text;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Services.Collectors;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class InstanceDAO : IInstanceDAO
    {
        public bool ChangeSQLServerAgentStatus(int id, bool start)
        {
            var result = false;
            var instance = GetInstanceConnectionById(id);

            if (instance != null)
            {
                Exception stopException;
                result = start
                    ? SqlServerHelper.StartSqlAgent(GetConnectionInfo(instance, "master"), out stopException)
                    : SqlServerHelper.StopSqlAgent(GetConnectionInfo(instance, "master"), out stopException);

                if (!result && stopException != null)
                    throw new DAOException(stopException.Message, stopException.InnerException);
            }

            return result;
        }

        private SqlServerConnectionInfo GetConnectionInfo(InstanceConnection instanceConnection, string database)
        {
            return new SqlServerConnectionInfo(instanceConnection.Name, database, instanceConnection.UserCredentials.AuthType, instanceConnection.UserCredentials.Login,
                EncryptionHelper.DecodePassword(instanceConnection.UserCredentials.Password));
        }

        private void CheckSupportedPlatform(Instance instance, out string version, out string edition)
        {
            version = string.Empty;
            edition = string.Empty;
            try
            {
                var instanceConnection = new InstanceConnection
                {
                    Name = instance.Name,
                    UserCredentials = new Credentials {AuthType = instance.Credentials.AuthType, Login = instance.Credentials.Login, Password = instance.Credentials.Password},
                    WMIUserCredentials = new WMICredentials
                    {
                        AuthType = instance.WmiCredentials == null ? SqlServerSecurityModel.Integrated : instance.WmiCredentials.AuthType,
                        Login = instance.WmiCredentials == null ? null : instance.WmiCredentials.Login,
                        Password = instance.WmiCredentials == null ? null : instance.WmiCredentials.Password,
                    },
                };

                using (var connection = SqlServerHelper.OpenConnection(GetConnectionInfo(instanceConnection, "master"), false))
                {
                    using (var reader = SqlServerHelper.ExecuteQueryR(connection, SQL_CHECK_PLATFORM_SUPPORT))
                    {
                        while (reader.Read())
                        {
                            var supported = reader.ReadColumn<int>("supported");
                            if (supported != 1)
                            {
                                throw new DAOException("SQL Enterprise Job Manager does not support monitoring this SQL Server version");
                            }
                            break;
                        }
                    }

                    SqlServerVersion sqlServerVersion;
                    if (SqlServerVersion.TryRead(connection, out sqlServerVersion))
                    {
                        version = sqlServerVersion.ToString();
                        edition = sqlServerVersion.Edition;
                    }
                }
            }
            catch (DAOException)
            {
                // An unsupported version is refused, so AddInstance writes nothing.
                throw;
            }
            catch (Exception ex)
            {
                logger.Debug("Exception when try to check if the instance {0} is in a supported platform, exception: {1}", instance.Name, ex.Message);
                version = "";
                edition = "";
            }
        }

        public bool UpdateInstance(Instance instance)
        {
            var result = false;
            var affectedRows = 0;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var dbParams = new List<SqlParameter>();
                    Action<string, SqlDbType, int, object> addParam = (name, paramType, size, value) =>
                        dbParams.Add(size > 0
                            ? SqlServerHelper.NewParameter(name, paramType, size, value)
                            : SqlServerHelper.NewParameter(name, paramType, value));
                    if (instance.WmiCredentials == null)
                    {
                        instance.WmiCredentials = new WMICredentials { AuthType = default(SqlServerSecurityModel), Login = "", Password = ""};
                    }
                    addParam("@Instance_ID", SqlDbType.Int, 0, instance.Id);
                    addParam("@User", SqlDbType.NVarChar, 128, instance.Credentials.Login);
                    addParam("@Password", SqlDbType.NVarChar, 128,instance.Credentials.Password);
                    addParam("@Authentication_Type", SqlDbType.Int, 0, instance.Credentials.AuthType);
                    addParam("@WMIUser", SqlDbType.NVarChar, 128, instance.WmiCredentials.Login);
                    addParam("@WMIPassword", SqlDbType.NVarChar, 128, instance.WmiCredentials.Password);
                    addParam("@WMIAuthentication_Type", SqlDbType.Int, 0, instance.WmiCredentials.AuthType);
                    addParam("@Use_Ole_Wmi", SqlDbType.Bit, 0, instance.UseOleForWmi);
                    addParam("@Scheduled_Seconds", SqlDbType.Int, 0, instance.ScheduledSeconds);
                    addParam("@Owner", SqlDbType.NVarChar, 256, instance.Owner);
                    addParam("@Location", SqlDbType.NVarChar, 256, instance.Location);
                    addParam("@Comments", SqlDbType.NVarChar, 256, instance.Comments);
                    addParam("@Time_Zone_Key", SqlDbType.NVarChar, 256, instance.TimeZoneKey);
                    addParam("@Grooming_Seconds", SqlDbType.Int, 0, instance.GroomingSeconds);
                    addParam("@Monitored_Task", SqlDbType.Bit, 0, instance.MonitoredTask);
                    addParam("@Keep_TaskData", SqlDbType.Bit, 0, instance.PersistTaskData);
                    if (instance.MaintenanceMode != null)
                    {
                        addParam("@Has_maintenance", SqlDbType.Int, 0, instance.MaintenanceMode.hasMaintenance);
                        addParam("@Can_disable_nonmaint_jobs", SqlDbType.Bit, 0, instance.MaintenanceMode.canDisableNonMaintJob);
                        addParam("@Can_stop_maint_jobs", SqlDbType.Bit, 0, instance.MaintenanceMode.canStopMaintJob);
                        addParam("@MaintMode_Duration", SqlDbType.Float, 0, instance.MaintenanceMode.MaintDuration);
                        if (instance.MaintenanceMode.DisableAlert)
                        {
                            addParam("@Severity_Type", SqlDbType.Int, 0, instance.MaintenanceMode.SeverityType);
                            addParam("@Alert_Type", SqlDbType.Int, 0, instance.MaintenanceMode.AlertType);
                        }
                        if (instance.MaintenanceMode.RemoteSchedule != null)
                        {
                            SqlServerHelper.OpenConnection(sqlServerConnectionInfo).Dispose();
                            var ics = instance.MaintenanceMode.RemoteSchedule;
                            if (ics.ActiveEndDateTime <= DateTime.MinValue || ics.ActiveEndDateTime >= DateTime.MaxValue)
                                ics.ActiveEndDateTime = DateTime.SpecifyKind(SqlDateTime.MaxValue.Value, DateTimeKind.Utc);
                            addParam("@instance_schedule_id", SqlDbType.Int, 0, ics.RemoteId);
                            addParam("@enabled", SqlDbType.Bit, 0, ics.Enabled);
                            addParam("@freq_type", SqlDbType.Int, 0, ics.FreqType);
                            addParam("@freq_interval", SqlDbType.Int, 0, ics.FreqInterval);
                            addParam("@freq_subday_type", SqlDbType.Int, 0, ics.FreqSubdayType);
                            addParam("@freq_subday_interval", SqlDbType.Int, 0, ics.FreqSubdayInterval);
                            addParam("@freq_relative_interval", SqlDbType.Int, 0, ics.FreqRelativeInterval);
                            addParam("@freq_recurrence_factor", SqlDbType.Int, 0, ics.FreqRecurrenceFactor);
                            addParam("@active_start_datetime", SqlDbType.DateTime, 0, ics.ActiveStartDateTime.ToUniversalTime());
                            addParam("@active_end_datetime", SqlDbType.DateTime, 0, ics.ActiveEndDateTime.ToUniversalTime());
                            addParam("@active_start_date", SqlDbType.Int, 0, ics.ActiveStartDate);
                            addParam("@active_start_time", SqlDbType.Int, 0, ics.ActiveStartTime);
                            addParam("@active_end_date", SqlDbType.Int, 0, ics.ActiveEndDate);
                            addParam("@active_end_time", SqlDbType.Int, 0, ics.ActiveEndTime);
                            if (ics.DateTimeModified == DateTime.MinValue)
                                addParam("@datetime_modified", SqlDbType.DateTime, 0, DateTime.UtcNow);
                            else
                                addParam("@datetime_modified", SqlDbType.DateTime, 0, ics.DateTimeModified);
                            addParam("@no_end_date_selected", SqlDbType.Bit, 0, instance.MaintenanceMode.NoEndDateSelected);
                        }
                    }
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddUpdateInstance", dbParams.ToArray()))
                    {
                        while (reader.Read())
                        {
                            affectedRows = reader.ReadColumn<int>("affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }

            if (affectedRows > 0)
                result = true;
            else
                throw new DAOException("Instance wasn't found");

            if (!instance.PersistTaskData)
            {
                var taskdao = new TaskDAO(sqlServerConnectionInfo);
                taskdao.DeleteTasksfromInstance(instance.Id);
            }

            return result;
        }

        public int DeleteCategoriesThatAreNotIn(int instanceId, IList<Category> categories)
        {
            var result = 0;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    if (categories != null)
                    {
                        var ids = new StringBuilder();
                        foreach (var category in categories)
                        {
                            ids.AppendFormat("{0}{1}", ids.Length > 0 ? "," : string.Empty, category.Id);
                        }
                        var dbParams = new[] { SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, instanceId), SqlServerHelper.NewParameter("@List_IDs", SqlDbType.NVarChar, ids.ToString()) };
                        using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_DeleteCategoriesNotIn", dbParams))
                        {
                            while (reader.Read())
                            {
                                result = reader.ReadColumn<int>("affected_rows");
                                break;
                            }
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

        public int DeleteSchedulesThatAreNotIn(int instanceId, IList<Schedule> schedules)
        {
            var result = 0;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    if (schedules != null)
                    {
                        var ids = new StringBuilder();
                        foreach (var schedule in schedules)
                        {
                            ids.AppendFormat("{0}{1}", ids.Length > 0 ? "," : string.Empty, schedule.Id);
                        }
                        var dbParams = new[] { SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, instanceId), SqlServerHelper.NewParameter("@List_IDs", SqlDbType.NVarChar, ids.ToString()) };
                        using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_DeleteSchedulesNotIn", scheduleTimeOut, dbParams))
                        {
                            while (reader.Read())
                            {
                                result = reader.ReadColumn<int>("affected_rows");
                                break;
                            }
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

        int GetLastJobHistoryOriginalId(int instanceId)
        {
            var result = 0;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var dbParams = new[] { SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, instanceId) };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetLastRemoteJobHistoryId", dbParams))
                    {
                        while (reader.Read())
                        {
                            result = reader.ReadColumn<int>("last_remote_job_history_id");
                            break;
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

        public void VerifyWmiConnection(InstanceConnection instance)
        {
            if (instance == null)
                return;

            if (string.IsNullOrEmpty(instance.Name))
                return;

            using (logger.DebugCall(string.Format("VerifyWmiConnection({0})", instance.Name)))
            {
                using (ISqlConnection connection = instance.OpenConnection(false))
                {

                    if (instance.UseOleForWmi == true)
                    {
                        if (!SqlServerHelper.IsOleEnabled(connection))
                        {
                            throw new ApplicationException(string.Format("To use OLE for WMI collection, the 'Ole Automation Procedures' configuration option must be enabled for {0}.", instance.Name));
                        }

                        if (!SqlServerHelper.IsSysAdmin(connection))
                        {
                            throw new ApplicationException(string.Format("To use OLE for WMI collection, a 'sysadmin' account is required for {0}.", instance.Name));
                        }

                        if (instance.WmiCredentials != null && instance.WmiCredentials.WmiAuthToken != null)
                        {
                            if (!string.IsNullOrEmpty(instance.WmiCredentials.Login) || !string.IsNullOrEmpty(instance.WmiCredentials.Password))
                            {
                                throw new ApplicationException(string.Format("WMI credentials will not be used for OLE automated WMI collection for {0}.", instance.Name));
                            }
                        }

                        return;
                    }

                    try
                    {
                        var connectionInfo = instance.GetConnectionInfoObject();
                        CollectorState collectorState = new CollectorState(connectionInfo, connection, instance.UseOleForWmi == true ? null :
                            new WmiHelper() { Authentication = instance.WmiCredentials.WmiAuthToken == null ? instance.WmiCredentials.CreateAuthToken() : instance.WmiCredentials.WmiAuthToken });
                        ManagementScope wmiScope = collectorState.GetWmiScope();
                        ObjectQuery query = new ObjectQuery("select Name from Win32_ComputerSystem");
                        EnumerationOptions options = new EnumerationOptions();
                        using (var searcher = new ManagementObjectSearcher(wmiScope, query, options))
                        {
                            if (searcher.ForEachAndDispose(null) <= 0)
                            {
                                logger.DebugFormat("Failed to read Win32_ComputerSystem for {0}", instance.Name);
                                throw new ApplicationException(string.Format("An error occurred when validating Windows Management Instrumentation (WMI) connection for instance {0}", instance.Name));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log(logger, "VerifyWmiConnection Exception!", ex);
                        throw new ApplicationException(string.Format("The following error occurred when validating Windows Management Instrumentation (WMI) connection for instance {0}: {1}", instance.Name, ex.Message), ex);
                    }
                }
            }
        }

        public void VerifyInstanceConnection(InstanceConnection instance)
        {
            if (instance == null)
                return;

            if (string.IsNullOrEmpty(instance.Name))
                return;

            string hostName;
            using (logger.DebugCall(string.Format("Verify Instance Connection {0}", instance.Name)))
            {
                var instanceName = SqlServerHelper.NormalizeSqlServerInstanceName(instance.Name, false);
                hostName = SqlServerHelper.GetHostName(instanceName);

                try
                {
                    // Ping the host first; a failed ping is only logged.
                    if (!SqlServerHelper.IsNonTcpProtocol(hostName))
                        PingHost(hostName);
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(logger, String.Format("Failed ping of host {0} ", hostName), ex);
                }

                try
                {
                    using (ISqlConnection connection = instance.OpenConnection(false))
                    {
                        if (connection.GetState() != ConnectionState.Open)
                        {
                            throw new CoreException(CoreErrorCode.SqlServerConnectionFailure, string.Format("Failed the connection to SQL Server {0}", instance.Name));
                        }
                    }
                }
                catch (ErrorCodeException ex)
                {
                    throw new CoreException(CoreErrorCode.SqlServerConnectionFailure, String.Format("The following error occurred while connecting to SQL instance {0}: {1}", instance.Name, ex.Message), ex);
                }
                catch (SqlException ex)
                {
                    logger.ErrorFormat("SQL Error: Instance {0} Error number {1}", instance.Name, ex.Number);
                    if (SqlServerHelper.IsServerNotAvailableException(ex))
                    {
                        throw new CoreException(CoreErrorCode.SqlServerConnectionFailure, String.Format("Failed connecting to SQL instance {0}. The instance name is not correct or server is not reachable.", instance.Name), ex);
                    }
                    else if (SqlServerHelper.IsAuthException(ex))
                    {
                        throw new CoreException(CoreErrorCode.SqlServerAuthFailure, String.Format("Authentication failed while connecting to SQL instance {0}: {1}", instance.Name, ex.Message), ex);
                    }
                    else if (SqlServerHelper.IsTimeoutException(ex))
                    {
                        throw new CoreException(CoreErrorCode.SqlServerConnectionFailure, String.Format("Time out exception while connecting to SQL instance {0}: {1}", instance.Name, ex.Message), ex);
                    }
                    else
                    {
                        ExceptionLogger.Log(logger, String.Format("The following SQL exception occurred while connecting to {0} ", instance.Name), ex);
                        throw new CoreException(CoreErrorCode.SqlServerConnectionFailure, String.Format("The following SQL exception occurred while connecting to SQL instance {0}: {1}", instance.Name, ex.Message), ex);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(logger, String.Format("The following error occurred while connecting to {0} ", instance.Name), ex);
                    throw new CoreException(CoreErrorCode.SqlServerConnectionFailure, String.Format("The following error occurred while connecting to SQL instance {0}: {1}", instance.Name, ex.Message), ex);
                }
            }
        }

        public IList<string> GetDbList(InstanceConnection instanceConnection)
        {
            IList<string> lDbList = new List<string>();
            SqlServerConnectionInfo sInfo = GetConnectionInfo(instanceConnection, "msdb");
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sInfo))
                {
                    using (var reader = SqlServerHelper.ExecuteQueryR(connection, GET_LIST_DATA_BASE))
                    {
                        while (reader.Read())
                        {
                            lDbList.Add(reader.ReadColumn<string>("name"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return lDbList;
        }

        /// <summary>
        /// Databases of the instance that the connection's login can also access (HAS_DBACCESS).
        /// </summary>
        public IList<string> GetIntersectedDbList(InstanceConnection instanceConnection)
        {
            IList<string> lDbList = new List<string>();
            SqlServerConnectionInfo sInfo = GetConnectionInfo(instanceConnection, "msdb");
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sInfo))
                {
                    using (var reader = SqlServerHelper.ExecuteQueryR(connection, GET_LIST_ACCESSIBLE_DATA_BASE))
                    {
                        while (reader.Read())
                        {
                            lDbList.Add(reader.ReadColumn<string>("name"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return lDbList;
        }

        public Response ParseSqlScript(InstanceConnection instanceConnection, string sqlScript)
        {
            SqlServerConnectionInfo sInfo = GetConnectionInfo(instanceConnection, "msdb");
            Response response = new Response();
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sInfo))
                {
                    string query = string.Format(SQLQueryUtils.VALIDATE_SQL_SCRIPT, sqlScript);
                    SqlServerHelper.ExecuteQueryR(connection, query);
                    response.Success = true;
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return response;
        }

        public PathSummary ValidatedPath(InstanceConnection instanceConnection, string path)
        {
            SqlServerConnectionInfo sInfo = GetConnectionInfo(instanceConnection, "master");
            PathSummary pathSummary = new PathSummary();
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sInfo))
                {
                    string safePath = path == null ? null : path.Replace("'", "''");
                    string query = string.Format(SQLQueryUtils.XP_FILEEXIST, safePath);
                    using (var reader = SqlServerHelper.ExecuteQueryR(connection, query))
                    {
                        while (reader.Read())
                        {
                            pathSummary.FileExist = reader.ReadColumn<bool>("File Exists");
                            pathSummary.FileIsDirectory = reader.ReadColumn<bool>("File is a Directory");
                            pathSummary.ParentDirectoryExist = reader.ReadColumn<bool>("Parent Directory Exists");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return pathSummary;
        }
    }
}
