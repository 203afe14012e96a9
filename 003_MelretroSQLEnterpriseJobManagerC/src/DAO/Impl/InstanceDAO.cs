using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using System.Data;
using System.Management;
using TracerX;
using Microsoft.Win32.TaskScheduler;
using System.Linq;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class InstanceDAO : IInstanceDAO
    {
        #region Constants
        private const string GET_ORIGINAL_SCHEDULE_ID = "SELECT [original_schedule_id] " +
                                                        "FROM [dbo].[schedule] " +
                                                        "WHERE [schedule_id]=N'{0}'";

        private const string SQL_CHECK_EXPRESS_EDITION =
			"SELECT\n" +
			"\t\t\t\t1 AS result\n" +
			"\t\t\tWHERE\n" +
			"\t\t\t\tLOWER(CAST(SERVERPROPERTY('edition') AS NVARCHAR)) LIKE LOWER('express edition%')";

		private const string SQL_GROOMING_DATA =
			"IF EXISTS (SELECT 1 AS express_edition WHERE LOWER(CAST(SERVERPROPERTY('edition') AS NVARCHAR)) LIKE LOWER('express edition%'))\n" +
			"\t\t\tBEGIN\n" +
			"\t\t\t\tDELETE FROM [job_history]\n" +
			"\t\t\t\tWHERE [job_history].[history_id] IN\n" +
			"\t\t\t\t(\n" +
			"\t\t\t\t\tSELECT\n" +
			"\t\t\t\t\t\tj_h.[history_id]\n" +
			"\t\t\t\t\tFROM\n" +
			"\t\t\t\t\t\t[job] j\n" +
			"\t\t\t\t\t\t\tINNER JOIN [instance] i ON j.[instance_id] = i.[instance_id]\n" +
			"\t\t\t\t\t\t\tINNER JOIN [job_history] j_h ON j.[job_id] = j_h.[job_id]\n" +
			"\t\t\t\t\t\t\t\tAND j_h.[run_datetime] < DATEADD(ss, i.[grooming_seconds] * -1, GETUTCDATE())\n" +
			"\t\t\t\t)\n\n"+
            "                DELETE FROM  [logRecords]  where [eventTime] <=  DATEADD(day,-90,GETDATE()) and [eventTime] <= getdate()\n\n"+
			"\t\t\t\tDELETE FROM [job_step_history]\n" +
			"\t\t\t\tWHERE [job_step_history].[step_history_id] IN\n" +
			"\t\t\t\t(\n" +
			"\t\t\t\t\tSELECT\n" +
			"\t\t\t\t\t\tj_h.[step_history_id]\n" +
			"\t\t\t\t\tFROM\n" +
			"\t\t\t\t\t\t[job] j\n" +
			"\t\t\t\t\t\t\tINNER JOIN [instance] i ON j.[instance_id] = i.[instance_id]\n" +
			"\t\t\t\t\t\t\tINNER JOIN [job_step_history] j_h ON j.[job_id] = j_h.[job_id]\n" +
			"\t\t\t\t\t\t\t\tAND j_h.[run_datetime] < DATEADD(ss, i.[grooming_seconds] * -1, GETUTCDATE())\n" +
			"\t\t\t\t)\n\n" +
			"\t\t\t\tDECLARE @Keep_Data_Max_Date DATETIME = DATEADD(mm, 2, GETUTCDATE())\n\n" +
			"\t\t\t\tDELETE FROM [schedule_range]\n" +
			"\t\t\t\tWHERE [schedule_range].[schedule_range_id] IN\n" +
			"\t\t\t\t(\n" +
			"\t\t\t\t\tSELECT\n" +
			"\t\t\t\t\t\ts_r.[schedule_range_id]\n" +
			"\t\t\t\t\tFROM\n" +
			"\t\t\t\t\t\t[schedule] s\n" +
			"\t\t\t\t\t\t\tINNER JOIN [instance] i ON s.[instance_id] = i.[instance_id]\n" +
			"\t\t\t\t\t\t\tINNER JOIN [schedule_range] s_r ON s_r.[schedule_id] = s.[schedule_id]\n" +
			"\t\t\t\t\tWHERE s_r.[end_datetime] < i.[last_collected_time] \n" +
			"\t\t\t\t\t\t  OR s.[enabled] = 0\n" +
			"\t\t\t\t\t\t  OR s_r.[start_datetime] > @Keep_Data_Max_Date\n" +
			"\t\t\t\t)\n\n" +
			"\t\t\t\tDELETE FROM [task_history]\n" +
			"\t\t\t\tWHERE [task_history].[history_id] IN\n" +
			"\t\t\t\t(\n" +
			"\t\t\t\t\tSELECT\n" +
			"\t\t\t\t\t\tt_h.[history_id]\n" +
			"\t\t\t\t\tFROM\n" +
			"\t\t\t\t\t\t[task] t\n" +
			"\t\t\t\t\t\t\tINNER JOIN [instance] i ON t.[instance_id] = i.[instance_id]\n" +
			"\t\t\t\t\t\t\tINNER JOIN [task_history] t_h \n" +
			"\t\t\t\t\t\t\t\tON t.[task_path] = t_h.[task_path] \n" +
			"\t\t\t\t\t\t\t\tAND t.[server_name] = t_h.[server_name]\n" +
			"\t\t\t\t\t\t\t\tAND t_h.[date_time] < DATEADD(ss, i.[grooming_seconds] * -1, GETUTCDATE())\n" +
			"\t\t\t\t)\n" +
			"\t\t\t\t\n" +
			"\t\t\t\tDELETE FROM [jobchain_history]\n" +
			"\t\t\t\tWHERE [jobchain_history].[jobchain_history_id] IN\n" +
			"\t\t\t\t(\n" +
			"\t\t\t\t\tSELECT\n" +
			"\t\t\t\t\t\tj_h.[jobchain_history_id]\n" +
			"\t\t\t\t\tFROM\n" +
			"\t\t\t\t\t\t[job_chains] jc\n" +
			"\t\t\t\t\t\t\tINNER JOIN [instance] i ON jc.[instance_id] = i.[instance_id]\n" +
			"\t\t\t\t\t\t\tINNER JOIN [jobchain_history] j_h ON jc.[jobchain_id] = j_h.[jobchain_id]\n" +
			"\t\t\t\t\t\t\t\tAND j_h.[run_datetime] < DATEADD(ss, i.[grooming_seconds] * -1, GETUTCDATE())\n" +
			"\t\t\t\t)\n\n" +
			"\t\t\tEND";

		private const string SQL_CHECK_PLATFORM_SUPPORT =
			"SELECT\n" +
			"\t\t\t\tCASE\n" +
			"\t\t\t\t\tWHEN (((@@MICROSOFTVERSION / POWER(2, 24)) * 100) + ((@@MICROSOFTVERSION / POWER(2, 16)) & 0xFF)) >= 900 THEN 1\t\t/* SQL 2005 or higher */\n" +
			"\t\t\t\t\tELSE 0\n" +
			"\t\t\t\tEND AS supported";

		private const string SQL_GET_SCHEDULES =
			"DECLARE @Time_Offset INT;\n\n" +
			"\t\t\tSET @Time_Offset = DATEDIFF(mi, GETDATE(), GETUTCDATE())\n\n" +
			"\t\t\tSELECT\n" +
			"\t\t\t\tss.[schedule_id],\n" +
			"\t\t\t\tss.[name],\n" +
			"\t\t\t\tss.[enabled],\n" +
			"\t\t\t\tss.[freq_type],\n" +
			"\t\t\t\tss.[freq_interval],\n" +
			"\t\t\t\tss.[freq_subday_type],\n" +
			"\t\t\t\tss.[freq_subday_interval],\n" +
			"\t\t\t\tss.[freq_relative_interval],\n" +
			"\t\t\t\tss.[freq_recurrence_factor],\n" +
			"\t\t\t\tCASE -- Convert to UTC\n" +
			"\t\t\t\t\tWHEN ss.[active_start_date] = 99991231\n" +
			"\t\t\t\t\t\tTHEN DATEADD(mi, @Time_Offset, [msdb].[dbo].agent_datetime(99991230, ss.[active_start_time]))\n" +
			"\t\t\t\t\t\tELSE DATEADD(mi, @Time_Offset, [msdb].[dbo].agent_datetime(ss.[active_start_date], ss.[active_start_time]))\n" +
			"\t\t\t\tEND AS active_start_datetime,\n" +
			"\t\t\t\tCASE -- Convert to UTC\n" +
			"\t\t\t\t\tWHEN ss.[active_end_date] = 99991231\n" +
			"\t\t\t\t\t\tTHEN DATEADD(mi, @Time_Offset, [msdb].[dbo].agent_datetime(99991230, ss.[active_end_time]))\n" +
			"\t\t\t\t\t\tELSE DATEADD(mi, @Time_Offset, [msdb].[dbo].agent_datetime(ss.[active_end_date], ss.[active_end_time]))\n" +
			"\t\t\t\tEND AS active_end_datetime,\n" +
			"\t\t\t\tDATEADD(mi, @Time_Offset, [date_modified]) AS datetime_modified\n" +
			"\t\t\tFROM\n" +
			"\t\t\t\tmsdb.[dbo].[sysschedules] ss";

		private const string SQL_GET_JOBS =
			"SELECT \n" +
			"\t\t\t\tsj.[job_id],\n" +
			"\t\t\t\tsj.[name],\n" +
			"\t\t\t\tsj.[enabled],\n" +
			"\t\t\t\tsj.[category_id],\n" +
			"\t\t\t\tsc.[name] AS category_name,\n" +
			"\t\t\t\tsj.[description],\n" +
			"\t\t\t\tsj.[start_step_id],\n" +
			"\t\t\t\tsj.[delete_level],\n" +
			"\t\t\t\tsj.[notify_level_eventlog],\n" +
			"\t\t\t\tsj.[notify_level_email],\n" +
			"\t\t\t\tsj.[notify_level_netsend],\n" +
			"\t\t\t\tsj.[notify_level_page],\n" +
			"\t\t\t\tCOALESCE(so1.[name], N'') AS notify_email_operator_name,\n" +
			"\t\t\t\tCOALESCE(so2.[name], N'') AS notify_netsend_operator_name,\n" +
			"\t\t\t\tCOALESCE(so3.[name], N'') AS notify_page_operator_name,\n" +
			"\t\t\t\tsj.[owner_sid]\n" +
			"\t\t\tFROM\n" +
			"\t\t\t\tmsdb.[dbo].[sysjobs] sj INNER JOIN msdb.[dbo].[syscategories] sc ON sj.[category_id] = sc.[category_id]\n" +
			"\t\t\t\t\tLEFT JOIN msdb.[dbo].[sysoperators] so1 ON sj.[notify_email_operator_id] = so1.[id]\n" +
			"\t\t\t\t\tLEFT JOIN msdb.[dbo].[sysoperators] so2 ON sj.[notify_netsend_operator_id] = so2.[id]\n" +
			"\t\t\t\t\tLEFT JOIN msdb.[dbo].[sysoperators] so3 ON sj.[notify_page_operator_id] = so3.[id]";

		private const string SQL_GET_JOB_STEP =
			"SELECT\n" +
			"\t\t\t\tsjs.[step_id],\n" +
			"\t\t\t\tsjs.[step_name]\n" +
			"\t\t\tFROM\n" +
			"\t\t\t\tmsdb.[dbo].[sysjobsteps] sjs\n" +
			"\t\t\tWHERE\n" +
			"\t\t\t\tsjs.[job_id] = N'{0}'\n" +
			"\t\t\tORDER BY\n" +
			"\t\t\t\tsjs.[step_id]";

		private const string SQL_GET_JOB_HISTORY =
			"DECLARE @Time_Offset INT;\n\n" +
			"\t\t\tSET @Time_Offset = DATEDIFF(mi, GETDATE(), GETUTCDATE())\n\n" +
			"\t\t\tSELECT\n" +
			"\t\t\t\tsjh.[instance_id],\n" +
			"\t\t\t\tsjh.[job_id],\n" +
			"\t\t\t\tsjh.[step_id],\n" +
			"\t\t\t\tsjh.[step_name],\n" +
			"\t\t\t\tsjh.[message],\n" +
			"\t\t\t\tsjh.[run_status],\n" +
			"\t\t\t\tCASE -- Convert to UTC\n" +
			"\t\t\t\t\tWHEN sjh.[run_date] = 99991231\n" +
			"\t\t\t\t\t\tTHEN DATEADD(mi, @Time_Offset, [msdb].[dbo].agent_datetime(99991230, sjh.[run_time]))\n" +
			"\t\t\t\t\t\tELSE DATEADD(mi, @Time_Offset, [msdb].[dbo].agent_datetime(sjh.[run_date], sjh.[run_time]))\n" +
			"\t\t\t\tEND AS run_datetime,\n" +
			"\t\t\t\t((sjh.[run_duration] / 10000) * 3600) + (((sjh.[run_duration] % 10000) / 100) * 60) + ((sjh.[run_duration] % 10000) % 100) AS run_duration\n" +
			"\t\t\tFROM\n" +
			"\t\t\t\tmsdb.[dbo].[sysjobhistory] sjh\n" +
			"\t\t\tWHERE\n" +
			"\t\t\t\tsjh.[instance_id] > {0}";

		private const string SQL_GET_JOB_START_DATES =
			"DECLARE @Time_Offset INT;\n\n" +
			"\t\t\t  SET @Time_Offset = DATEDIFF(mi, GETDATE(), GETUTCDATE())\n" +
			"\t\t\t  SELECT\n" +
			"\t\t\t\ta.job_id,\n" +
			"\t\t\t\tDATEADD(mi, @Time_Offset, a.start_execution_date) AS start_execution_date\n"+ 
			"\t\t\t  FROM \n"+
			"\t\t\t\tsysjobactivity AS a\n" +
			"\t\t\t  WHERE \n"+
			"\t\t\t\ta.start_execution_date IS NOT NULL\n" +
			"\t\t\t  AND a.session_id in \n" +
			"\t\t\t\t(\n" +
			"\t\t\t\t\tSELECT MAX(session_id)\n" +
			"\t\t\t\t\tFROM sysjobactivity as f\n" +
			"\t\t\t\t\tWHERE f.job_id = a.job_id\n" +
			"\t\t\t\t)";

		private const string SQL_GET_JOB_SCHEDULE =
			"DECLARE @Time_Offset INT;\n\n" +
			"\t\t\tSET @Time_Offset = DATEDIFF(mi, GETDATE(), GETUTCDATE())\n\n" +
			"\t\t\tSELECT\n" +
			"\t\t\t\tsjs.[schedule_id],\n" +
			"\t\t\t\tCASE\n" +
			"\t\t\t\t\tWHEN sjs.[next_run_date] = 0 AND sjs.[next_run_time] = 0 THEN NULL\n" +
			"\t\t\t\t\tELSE\n" +
			"\t\t\t\t\t\tCASE -- Convert to UTC\n" +
			"\t\t\t\t\t\t\tWHEN sjs.[next_run_date] = 99991231\n" +
			"\t\t\t\t\t\t\t\tTHEN DATEADD(mi, @Time_Offset, [msdb].[dbo].agent_datetime(99991230, sjs.[next_run_time]))\n" +
			"\t\t\t\t\t\t\t\tELSE DATEADD(mi, @Time_Offset, [msdb].[dbo].agent_datetime(sjs.[next_run_date], sjs.[next_run_time]))\n" +
			"\t\t\t\t\t\tEND\n" +
			"\t\t\t\tEND AS next_run\n" +
			"\t\t\tFROM\n" +
			"\t\t\t\tmsdb.[dbo].[sysjobschedules] sjs\n" +
			"\t\t\tWHERE\n" +
			"\t\t\t\tsjs.[job_id] = N'{0}'";

		private const string SQL_GET_CATEGORIES =
			"SELECT\n" +
			"\t\t\t\tsc.[category_id],\n" +
			"\t\t\t\tsc.[name]\n" +
			"\t\t\tFROM\n" +
			"\t\t\t\tmsdb.dbo.[syscategories] sc\n" +
			"\t\t\tWHERE sc.[category_type] = 1 OR sc.[category_type] = 2";

		private const string SQL_GET_HELPJOBS = "exec [msdb].dbo.sp_help_job";

		/// <summary>
		/// Get the time difference between the instance and UTC (Universal Time)
		/// </summary>
		private const string SQL_GET_TIMEDIFFERENCE =
			"DECLARE @Time_Offset INT;\n" +
			"\t\t\tSET @Time_Offset = DATEDIFF(mi, GETDATE(), GETUTCDATE())\n" +
			"\t\t\tDECLARE @TimeZone NVARCHAR(255)\n" +
			"\t\t\tEXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'SYSTEM\\CurrentControlSet\\Control\\TimeZoneInformation', N'TimeZoneKeyName', @TimeZone OUTPUT\n" +
			"\t\t\tIF @TimeZone IS NULL\n" +
			"\t\t\tBEGIN\n" +
			"\t\t\t\tEXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'SYSTEM\\CurrentControlSet\\Control\\TimeZoneInformation',\tN'StandardName', @TimeZone OUTPUT\n" +
			"\t\t\tEND\n" +
			"\t\t\tSELECT @Time_Offset AS TimeDifference, @TimeZone as TimeZoneKey";

		/// <summary>
		/// Get the time difference between the instance and UTC (Universal Time)
		/// </summary>
		private const string SQL_GET_TIMEDIFFERENCE_MINUTES =
			"DECLARE @Time_Offset INT;\n" +
			"\t\t\tSET @Time_Offset = DATEDIFF(MINUTE, GETDATE(), GETUTCDATE())\n" +
			"\t\t\tSELECT @Time_Offset AS TimeDifference";

        private const string SQL_GET_UTCDATE = "SELECT GETUTCDATE() as utcdate";

        private const string GET_LIST_DATA_BASE =  "SELECT\n" +
                                                        "\t\t\t\t\t\t\t\t\t\t\t\t\tdtb.name AS [name]\n" +
                                                    "\t\t\t\t\t\t\t\t\t\t\t\t\tFROM\n" +
                                                        "\t\t\t\t\t\t\t\t\t\t\t\t\tmaster.sys.databases AS dtb\n" +
                                                    "\t\t\t\t\t\t\t\t\t\t\t\t\tORDER BY\n" +
                                                    "\t\t\t\t\t\t\t\t\t\t\t\t\t[name] ASC";        

        private const string GET_LIST_ACCESSIBLE_DATA_BASE = "SELECT dtb.name AS [name] FROM master.sys.databases AS dtb " +
                                                             "WHERE HAS_DBACCESS(dtb.name) = 1 ORDER BY [name] ASC";

        #endregion

         #region Fields

        private readonly int scheduleTimeOut = 60;
        private readonly string CHECK_INSTANCE_FOR_JOBCHAIN = "SELECT jc.jobchain_id \n" +
                                                              "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tFROM [dbo].[job_chains] as jc                                                            \n" +
                                                              "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tWHERE jc.instance_id = N'{0}'";

        private static DataContractSerializer setAppInstanceRequestsSerializer;

        private SqlServerConnectionInfo sqlServerConnectionInfo;
        private string accountDomain;
        private string password;
        private int authType;
        private string targetServer;
        private string userName;
        private string instanceName;

        #endregion

        private List<TaskHistory> taskHistories = new List<TaskHistory>();
        #region Constructor


        public InstanceDAO(SqlServerConnectionInfo sqlServerConnectionInfo)
        {
            this.sqlServerConnectionInfo = sqlServerConnectionInfo;
        }

        #endregion

        #region Implementation of IInstanceDAO

        public IList<Instance> GetManagedInstances()
        {
            return this.GetInstances(true, null, null, null, null).Page;
        }

        public InstanceSummary GetSummary()
        {
            var result = new InstanceSummary();

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,"p_GetInstanceSummary"))
                    {
                        while (reader.Read())
                        {
                            result = new InstanceSummary
                            {
                                Registered = reader.ReadColumn<int>("registered"),
                                Jobs = reader.ReadColumn<int>("jobs"),
                                Up = reader.ReadColumn<int>("up"),
                                Down = reader.ReadColumn<int>("down"),
                                ActiveAlert = reader.ReadColumn<int>("active_alert"),
                                AgentNotRunning = reader.ReadColumn<int>("agent_not_running"),
                                FailedJobs = reader.ReadColumn<int>("job_failed"),
                                DisabledJobs = reader.ReadColumn<int>("job_disabled"),
                                InstanceNotContacted = reader.ReadColumn<int>("instance_not_contacted"),
                                InstanceCritical = reader.ReadColumn<int>("instance_critical"),
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return result;
        }

        public IList<InstanceConnection> GetAllInstanceConnections()
        {
            List<InstanceConnection> result = new List<InstanceConnection>(5);

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new[]
                    {
                        SqlServerHelper.NewParameter("@Managed",SqlDbType.Bit,true),                       
                    };

                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetInstanceConnections", parameters))
                    {
                        while (reader.Read())
                        {
                              result.Add(GetInstanceConnectionFromDataReader(reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return result;
        }

        public void StartStopMaintModeInstances()
        {
            JobDAO _iJobDAO = new JobDAO(sqlServerConnectionInfo);
            DateTime _utcNow = DateTime.UtcNow;
            DateTime dt = _utcNow.AddHours(-24);
            DateTime FromDate = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0, 0).ToUniversalTime();
            DateTime dt1 = _utcNow.AddHours(12);
            DateTime ToDate = new DateTime(dt1.Year, dt1.Month, dt1.Day, 23, 59, 59, 999).ToUniversalTime();
            _iJobDAO.GetInstanceSchedulesByRange(FromDate, ToDate,100, 4, null);

            List<MaintenanceMode> result = new List<MaintenanceMode>(5);

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetMaintInstanceConnections"))
                    {
                        while (reader.Read())
                        {
                            result.Add(GetMaintenanceInstanceFromDataReader(reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            InitMaintModeStart(result);
            InitMaintModeStop(result);
        }

        private void InitMaintModeStart(IList<MaintenanceMode> result)
        {
            DateTime _utcNow = DateTime.UtcNow;
            List<int> ListSchedule = new List<int>();
            try
            {
                foreach (MaintenanceMode lstMaintMode in result)
                {
                    using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        var Param = new[]{
                                   SqlServerHelper.NewParameter("@Instance_Schedule_Id",SqlDbType.Int,lstMaintMode.InstanceScheduleId),
                                   SqlServerHelper.NewParameter("@CurrentTime",SqlDbType.DateTime,_utcNow)
                                  };
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetMaintRunDateTime", Param))
                        {
                            while (reader.Read())
                            {
                                ListSchedule.Add(reader.ReadColumn<int>("instance_id"));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error in determining the instance maint schedule id :",ex);

            }
            try
            {
                foreach (int instanceId in ListSchedule)
                {
                    ThreadStart ts = delegate
                    {
                        try
                        {
                            StartMaintenanceMode(instanceId);
                        }
                        catch (Exception e)
                        {
                            logger.Error("Exception occured while starting Maintenance mode: {0}", e.Message);
                        }
                    };
                    Thread thread = new Thread(ts);
                    thread.Name = "Starting Maintenance mode for Instance ID - " + instanceId;
                    thread.Start();
                }
            }            
            catch (Exception ex)
            {
                logger.Error("Exception occured while starting Maintenance mode:", ex.Message);
            }
        }
        #endregion

        #region Constants
        private const string GET_NEXT_RUN_SCHEDULE_TIME = "SELECT TOP 1 * \n" +
                                                            "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tFROM [dbo].f_GenerateScheduledDateTime\n" +
                                                            "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t(N'{0}',\n" +
                                                            "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t N'{1}',\n" +
                                                            "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t N'{2}',\n" +
                                                            "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t {3},\n" +
                                                            "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t {4},\n" +
                                                            "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t {5},\n" +
                                                            "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t {6},\n" +
                                                            "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t {7},\n" +
                                                            "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t {8},\n" +
                                                            "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t {9},\n" +
                                                            "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t N'{10}',\n" +
                                                            "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t N'{11}')";

        private const string GET_NON_MAINT_JOBS_TO_DISABLE = "select * from dbo.job j " +
                                                               "where j.[enabled] = {0} " +
                                                               "and j.[has_maintmode] = {1} " +
                                                               "and j.[disabled_by] = {2} " +
                                                               "AND j.[instance_id] = {3}";

        private const string START_MAINT_MODE = "select * from dbo.[instance] i where i.[maintmode_start_date] <= N'{0}' " +
                                                "AND i.[in_maintenance] = {1} " +
                                                "and i.[instance_id] = {2}";

        private const string MARK_INSTANCE_MAINT_MODE = "UPDATE [dbo].[instance]" +
                                                        " SET [maintmode_start_date] = N'{0}'," +
                                                        " [in_maintenance] = {1}" +
                                                        " where [instance_id] = {2}";

        private const string MAINT_MODE_RUNNING_JOBS = "select * from [dbo].[job] j " +
                                                        "WHERE j.[has_maintmode] = {0} " +
                                                        "AND j.[status] = {1} " +
                                                        "AND j.[instance_id] = {2}";

        private const string UPDATE_INSTANCE_DATETIME = "UPDATE [dbo].[schedule_maintenance] SET [active_start_datetime] = N'{0}', " +
                                                        "[active_end_datetime] = N'{1}', " +
                                                        "[datetime_modified] = N'{3}' " +
                                                        "where [instance_id] = {2}";

        private const string GET_MAINT_START_DATETIME = "select * from dbo.[instance] i where i.[instance_id] = {0}";

        #endregion
    }
}
