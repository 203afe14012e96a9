/*
 * Data-access methods read and write task, application-instance, maintenance-window and login
 * records in the SQL Server database reached through the sqlServerConnectionInfo field. Each
 * public method opens its own connection and either calls a stored procedure through
 * SqlServerHelper or runs a formatted SQL template. Some methods wrap failures in DAOException,
 * while others log and rethrow the original exception. SetLoginParameters uses no return value and
 * instead fills instance fields (accountDomain, password, authType, instanceName, targetServer,
 * userName) from the database, with configured fallbacks.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Management;
    using System.Text;
    using System.Runtime.Serialization;
    using System.Xml;
    using TracerX;
    using Common.Extensions;
    using Common.Helpers;
    using Common.SqlServer;
    using Common;
    using Core.Extensions;
    using Core.Domain;
    using Core.Exceptions;
    using Core.Facade;
    using Microsoft.Win32.TaskScheduler;

    public partial class InstanceDAO : IInstanceDAO
    {
        private static readonly Logger logger = Logger.GetLogger(typeof(InstanceDAO));

        /// <summary>
        /// Inserts or updates a task row through p_AddUpdateTask and returns the task_id the
        /// procedure reports, or 0 if it returns no rows. A non-zero orignalTaskId marks an update
        /// of that id, and zero marks a new task keyed by task.id. Null nextRun or lastRun values
        /// throw when .Value is read, and that failure is wrapped in DAOException like any other.
        /// </summary>
        public int AddUpdateTask(WindowsTask task, int orignalTaskId, string xml)
        {
            int taskId = 0;
            int primarytaskId = 0;
            bool isNew = true;

            try
            {
                DateTime currentTime = DateTime.Now;
                isNew = true;
                if (orignalTaskId != 0)
                {
                    primarytaskId = orignalTaskId;
                    isNew = false;
                }
                else
                {
                    primarytaskId = task.id;
                    isNew = true;
                }

                List<SqlParameter> dbParams = new List<SqlParameter>();
                // Uses the sized NewParameter overload only when size is positive, so string
                // columns get a length and other types do not.
                Action<string, SqlDbType, int, object> addParam = (name, paramType, size, value) =>
                    dbParams.Add(size > 0
                        ? SqlServerHelper.NewParameter(name, paramType, size, value)
                        : SqlServerHelper.NewParameter(name, paramType, value));

                // SqlDbType.DateTime accepts only 1753-01-01 through 9999-12-31, so both run times
                // are clamped into that range before they become parameters.
                DateTime sqlBeginning = new DateTime(1753, 1, 1);
                DateTime sqlEnd = new DateTime(9999, 12, 31);
                DateTime nextRun = task.nextRun.Value;
                DateTime lastRun = task.lastRun.Value;
                if (nextRun < sqlBeginning)
                    nextRun = sqlBeginning;
                if (nextRun > sqlEnd)
                    nextRun = sqlEnd;
                if (lastRun < sqlBeginning)
                    lastRun = sqlBeginning;
                if (lastRun > sqlEnd)
                    lastRun = sqlEnd;

                var conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
                using (conn)
                {
                    dbParams.Clear();
                    addParam("@NewTask", SqlDbType.Bit, 0, isNew);
                    addParam("@TaskId", SqlDbType.Int, 0, primarytaskId);
                    addParam("@Instance_ID", SqlDbType.Int, 0, task.instanceId);
                    addParam("@TaskName", SqlDbType.NVarChar, 256, task.name);
                    addParam("@ServerName", SqlDbType.NVarChar, 256, task.serverName);
                    addParam("@XmlData", SqlDbType.Xml, 0, task.ToXmlString());
                    addParam("@TaskPath", SqlDbType.NVarChar, 256, task.path);
                    addParam("@Status", SqlDbType.Int, 0, task.status);
                    addParam("@Scheduled", SqlDbType.Bit, 0, task.scheduled);
                    addParam("@Enabled", SqlDbType.Bit, 0, task.enabled);
                    if (nextRun != DateTime.Parse("1/1/1753 12:00:00 AM"))
                    {
                        addParam("@Next_Run", SqlDbType.DateTime, 0, nextRun);
                    }
                    else
                    {
                        addParam("@Next_Run", SqlDbType.DateTime, 0, DateTime.Parse("1/1/1753 12:00:00 AM"));
                    }
                    if (lastRun != DateTime.Parse("1/1/1753 12:00:00 AM"))
                    {
                        addParam("@Last_Run", SqlDbType.DateTime, 0, lastRun);
                    }
                    else
                    {
                        addParam("@Last_Run", SqlDbType.DateTime, 0, DateTime.Parse("1/1/1753 12:00:00 AM"));
                    }
                    addParam("@Last_Run_Outcome", SqlDbType.Int, 0, task.lastRunOutcome);

                    // If several rows come back, the last task_id read wins.
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_AddUpdateTask", dbParams.ToArray()))
                    {
                        while (reader.Read())
                        {
                            taskId = reader.ReadColumn<int>("task_id");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return taskId;
        }

        /// <summary>
        /// Serializes the requests to XML with DataContractSerializer and sends them with the
        /// application id to dbo.p_SetApplicationInstances. Each returned row becomes an
        /// ApplicationInstance. A null or empty request set returns an empty collection without
        /// calling the procedure. Errors are logged with the appId and rethrown unchanged.
        /// </summary>
        public ApplicationInstances SetApplicationInstances(int aid, SetApplicationInstanceRequests applicationInstanceRequests)
        {
            using (logger.InfoCall("SetApplicationInstances"))
            try
            {
                using (var conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var instanceCollection = new ApplicationInstances();

                    if (applicationInstanceRequests == null || applicationInstanceRequests.Count == 0)
                        return instanceCollection;

                    // The serializer is created on first use and kept in a field, so later calls
                    // reuse it.
                    if (setAppInstanceRequestsSerializer == null)
                        setAppInstanceRequestsSerializer = new DataContractSerializer(typeof(SetApplicationInstanceRequests));
                    
                    var settings = new StringBuilder();
                    using (var writer = XmlWriter.Create(settings)) 
                       setAppInstanceRequestsSerializer.WriteObject(writer, applicationInstanceRequests);

                    var xmlData = SqlServerHelper.NewParameter("@SetXML", SqlDbType.NVarChar, settings.ToString());
                    var appIDParam = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, aid);
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "dbo.p_SetApplicationInstances", appIDParam, xmlData))
                    {
                        while (reader.Read())
                        {
                            // Column ordinal 1 of each row holds the instance id. A row with a
                            // null AppID yields null, and that null is still added to the
                            // collection.
                            var instanceId = reader.GetInt32(1);
                            var instance = CreateApplicationInstance(instanceId, reader);
                            instanceCollection.Add(instance);
                        }
                    }
                    return instanceCollection;
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error setting application instances appId={0}: {1}", aid, ex);
                throw;
            }
        }

        /// <summary>
        /// Builds an ApplicationInstance from the current reader row, or returns null when AppID is
        /// DBNull. IsManaged and IsIgnored are read without a null check. UtcRegistered keeps its
        /// default when the column is null.
        /// </summary>
        private static ApplicationInstance CreateApplicationInstance(int instanceId, SqlDataReader reader)
        {
            // No application was returned (no error but shouldn't really happen)
            var applicationIdOrd = reader.GetOrdinal("AppID");
            if (reader.IsDBNull(applicationIdOrd))
                return null;
                
            var instance = new ApplicationInstance();
            instance.InstanceId = instanceId;
            instance.ApplicationId = reader.GetInt32(applicationIdOrd);

            var ord = reader.GetOrdinal("IsManaged");
            instance.IsManaged = reader.GetBoolean(ord);

            ord = reader.GetOrdinal("IsIgnored");
            instance.IsIgnored = reader.GetBoolean(ord);

            ord = reader.GetOrdinal("UTCRegistered");
            if (!reader.IsDBNull(ord))
                instance.UtcRegistered = reader.GetDateTime(ord);

            return instance;
        }

        /// <summary>
        /// Turns SQL Agent style integers into a DateTime: an eight-digit yyyyMMdd date is
        /// formatted with "#####-##-##" into yyyy-MM-dd, and an HHmmss time is formatted with
        /// colons. For example, time 143000 becomes "14:30:00", and 0 becomes "00:00:00".
        /// </summary>
        private DateTime ConvertToDateTime(int date, int time)
        {
            // The largest date is moved back two days, which leaves room for the positive minute
            // offset that UpdateDateTimeForMM adds without passing DateTime.MaxValue.
            if (date == 99991231)
            {
                date = 99991229;
            }
            // A five-digit time such as 93000 formats as "9:30:00", which parses as is.
            string str = time == 0 ? "00:00:00" : time.ToString("##:##:##");
            // A time of four or fewer digits such as 3000 (00:30:00) formats as "30:00" with no
            // hour part, so it is padded to six digits to give "00:30:00".
            if (time.ToString().Length <= 4)
            {
                str = time.ToString("00:00:00");
            }
            return DateTime.Parse(string.Format("{0} {1}", date.ToString("#####-##-##"), str));
        }

        /// <summary>
        /// Converts the remote maintenance schedule's start and end integers to DateTime values,
        /// shifts both by instanceOffset minutes and writes them, with the current UTC time,
        /// through the UPDATE_INSTANCE_DATETIME template. The computed values are also stored back
        /// on newInstance's schedule object, so the caller sees them.
        /// </summary>
        public void UpdateDateTimeForMM(int instanceOffset, Instance newInstance)
        {
            // The connection is opened before the try block, so a failure to connect propagates
            // without being wrapped, and the finally block disposes it on every later path.
            var conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
            try
            {           
                var maintenanceRule = newInstance.MaintenanceMode.RemoteSchedule;
                maintenanceRule.ActiveEndDateTime = ConvertToDateTime(maintenanceRule.ActiveEndDate, maintenanceRule.ActiveEndTime);
                maintenanceRule.ActiveStartDateTime = ConvertToDateTime(maintenanceRule.ActiveStartDate, maintenanceRule.ActiveStartTime);
                //adding Schedule Offset to ActiveEndDateTime & ActiveStartDateTime
                maintenanceRule.ActiveEndDateTime = maintenanceRule.ActiveEndDateTime.AddMinutes((double)instanceOffset);
                maintenanceRule.ActiveStartDateTime = maintenanceRule.ActiveStartDateTime.AddMinutes((double)instanceOffset);

                // Each timestamp is formatted with literal T and Z characters around the custom
                // pattern, and the values are substituted directly into the SQL text.
                string sqlCmd = string.Format(UPDATE_INSTANCE_DATETIME,
                    maintenanceRule.ActiveStartDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    maintenanceRule.ActiveEndDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    newInstance.Id,
                    DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));

                using (var dataReader = SqlServerHelper.ExecuteQueryR(conn, sqlCmd))
                {
                    // The reader is drained to completion so that the whole batch runs before the
                    // connection is disposed.
                    while (dataReader.Read()) { }
                }
            }
            catch (Exception ex)
            {
                // The DAOException carries the caught exception's message and that exception's own
                // InnerException.
                throw new DAOException(ex.Message, ex.InnerException);
            }
            finally
            {
                if (conn != null)
                    conn.Dispose();
            }
        }

        /// <summary>
        /// Returns true when the CHECK_INSTANCE_FOR_JOBCHAIN query yields at least one row for the
        /// instance id, and false when it yields none.
        /// </summary>
        public bool CheckJobChainBeforeDeleting(int instanceID)
        {
            string sqlCmd = string.Empty;
            bool result = false;
            try
            {
                using (var conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    sqlCmd = string.Format(CHECK_INSTANCE_FOR_JOBCHAIN, instanceID);
                    using (var dataReader = SqlServerHelper.ExecuteQueryR(conn, sqlCmd))
                    {
                        result = dataReader.HasRows ? true : false;
                    }
                }

            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return result;
        }

        /// <summary>
        /// Reads the server version into ssv and reports whether it supports SQL Server Agent job
        /// management. The TryRead result itself is not checked; the feature test alone decides the
        /// answer.
        /// </summary>
        public bool IsSupportedVersion(ISqlConnection conn, out SqlServerVersion ssv)
        {
            SqlServerVersion.TryRead(conn, out ssv);
            if (SqlServerVersion.IsFeatureSupported(ProductFeature.SqlServerAgentJobManagement, ssv))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Queries p_GetMaintenanceSchedules with the instance name and the first start/end pair
        /// from the argument, which therefore needs at least one maintModeTime entry. It returns a
        /// new object holding every window the procedure returns.
        /// </summary>
        public InstanceMaintMode GetInstanceMaintModeTime(InstanceMaintMode maintmodeduration)
        {
            InstanceMaintMode instancemaintmode = new InstanceMaintMode();
            int count = 0;

            try
            {

                List<SqlParameter> dbParams = new List<SqlParameter>();
                Action<string, SqlDbType, int, object> addParam = (name, paramType, size, value) =>
                    dbParams.Add(size > 0
                        ? SqlServerHelper.NewParameter(name, paramType, size, value)
                        : SqlServerHelper.NewParameter(name, paramType, value));

                var conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
                using (conn)
                {
                    addParam("@instance_Name", SqlDbType.NVarChar, 256, maintmodeduration.instanceName);
                    addParam("@start_Time", SqlDbType.DateTime, 0, maintmodeduration.maintModeTime[count].MaintStartTime);
                    addParam("@end_Time", SqlDbType.DateTime, 0, maintmodeduration.maintModeTime[count].MaintEndTime);
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_GetMaintenanceSchedules", dbParams.ToArray()))
                    {
                        while (reader.Read())
                        {
                            // Each row appends a window, while instanceID and instanceName are
                            // overwritten on each row, so they come from the last row. With no
                            // rows, both keep their defaults.
                            instancemaintmode.maintModeTime.Add(new MaintModeTime(reader.ReadColumn<DateTime>("run_datetime"),
                                reader.ReadColumn<DateTime>("end_date_time")));
                            instancemaintmode.instanceID = reader.ReadColumn<int>("instance_id");
                            instancemaintmode.instanceName = reader.ReadColumn<string>("name");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }

            return instancemaintmode;
        }


        /// <summary>
        /// Loads the instance's WMI login details from p_GetInstanceWmiDetails into fields. Later
        /// rows overwrite earlier ones, and null account or password columns become empty strings.
        /// </summary>
        public void SetLoginParameters(string instanceName)
        {
            try
            {
                using (var conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] parameters =
                    {
                      SqlServerHelper.NewParameter("@instanceName", SqlDbType.NVarChar, instanceName)
                    };

                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_GetInstanceWmiDetails", parameters))
                    {
                        while (reader.Read())
                        {
                            // The fields are assigned directly, so state from an earlier call
                            // stays in place when the procedure returns no rows.
                            accountDomain = reader.IsDBNull("wmi_user_account") ? string.Empty : reader.ReadColumn<string>("wmi_user_account");
                            password = reader.IsDBNull("wmi_password") ? string.Empty : reader.ReadColumn<string>("wmi_password");
                            authType = reader.ReadColumn<int>("wmi_authentication_type");
                            this.instanceName = reader.ReadColumn<string>("name");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Exception occured while getting authentication data. Exception is: {0}", ex.Message);
                throw;
            }

            finally
            {
                // The finally block runs even when the query fails, before the exception
                // propagates. The server name is the part before the first backslash, so
                // "HOST\INST" gives "HOST", and a name without one is used whole.
                targetServer = (this.instanceName != null && this.instanceName.Contains(@"\")) ? this.instanceName.Split(new char[] { '\\' })[0] : this.instanceName;

                if (String.IsNullOrEmpty(accountDomain))
                {
                    accountDomain = ConfigurationFacade.Instance.ServiceAdminUser;
                }
                // A stored password is decoded, and an empty one falls back to the configured
                // service admin password, as an empty account falls back to the configured service
                // admin user.
                password = (string.IsNullOrEmpty(password)) ? ConfigurationFacade.Instance.ServiceAdminPassword : EncryptionHelper.DecodePassword(password);
                userName = accountDomain.Substring(accountDomain.IndexOf('\\') + 1);
            }
        }
    }
}
