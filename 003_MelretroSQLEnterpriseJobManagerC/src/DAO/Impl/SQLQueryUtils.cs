/*
 * Holds the SQL text that the job manager sends to SQL Server, mostly to msdb and SQL Server
 * Agent, as format strings with numbered {n} placeholders. Callers fill the placeholders and run
 * the text. Read queries cover jobs, steps, schedules, alerts, operators, proxies, performance
 * counters and server details. Command strings attach or detach schedules, delete steps or jobs
 * and add or remove job target servers. Two queries read schedule tables in the connection's
 * current database rather than msdb, and one schedule query is built by joining a base SELECT with
 * one of two filter fragments.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    /// <summary>
    /// Static holder with no state beyond its readonly strings. The proxy query above copies every
    /// proxy into one temp table and the Agent subsystems into another. It then walks the
    /// subsystems with a cursor, skipping TSQL, and runs sp_help_proxy for each subsystem and the
    /// current login. Each batch of inserted rows gets its subsystem stamped right away through the
    /// update on NULL subsystem, because sp_help_proxy returns no subsystem column; without that
    /// step the rows could not be told apart. The final join keeps proxies tied to the subsystem in
    /// {0}, and the temp tables are dropped after the SELECT.
    /// </summary>
    public class SQLQueryUtils
    {
        /// <summary>
        /// Return the values for all SQL Agent proxies that are associated with a particular subsystem. 
        /// PARAM: is the name of the subsystem
        /// </summary>
        public static readonly string GET_RUN_AS_STEP_USER = @"create table #tmp_sp_help_proxy
                                                               (proxy_id int null, 
                                                                name nvarchar(128) null, 
                                                                credential_identity nvarchar(128) null, 
                                                                enabled tinyint null, 
                                                                description nvarchar(1024) null, 
                                                                user_sid varbinary(40) null, 
                                                                credential_id int null, 
                                                                credential_identity_exists int null)

                                                               insert into #tmp_sp_help_proxy
                                                               (proxy_id, name, 
                                                                credential_identity, 
                                                                enabled, 
                                                                description, 
                                                                user_sid, 
                                                                credential_id, 
                                                                credential_identity_exists) exec msdb.dbo.sp_help_proxy
      
                                                               create table #tmp_sp_enum_sqlagent_subsystems
                                                               (subsystem nvarchar(max) null,
                                                                description nvarchar(max) null,
                                                                subsystem_dll nvarchar(max) null, 
                                                                agent_exe nvarchar(max) null, 
                                                                start_entry_point nvarchar(max) null, 
                                                                event_entry_point nvarchar(max) null, 
                                                                stop_entry_point nvarchar(max) null, 
                                                                max_worker_threads int null, 
                                                                subsystem_id int null)

                                                               create table #tmp_sp_help_proxy_subsystem
                                                               (subsystem nvarchar(max) null,
                                                                proxy_id int null, 
                                                                name nvarchar(128) null, 
                                                                credential_identity nvarchar(128) null, 
                                                                enabled tinyint null, 
                                                                description nvarchar(1024) null, 
                                                                user_sid varbinary(40) null, 
                                                                credential_id int null, 
                                                                credential_identity_exists int null)

                                                                insert into #tmp_sp_enum_sqlagent_subsystems
                                                                (subsystem, 
                                                                 description, 
                                                                 subsystem_dll, 
                                                                 agent_exe, 
                                                                 start_entry_point, 
                                                                 event_entry_point, 
                                                                 stop_entry_point, 
                                                                 max_worker_threads, 
                                                                 subsystem_id)exec msdb.dbo.sp_enum_sqlagent_subsystems

                                                                declare @subsystem nvarchar(max)
                                                                declare @login sysname
                                                                set @login = suser_sname()
    
                                                                declare crs insensitive cursor 
                                                                  for ( select subsystem from #tmp_sp_enum_sqlagent_subsystems ) 
                                                                for read only 
                                                                open crs 
                                                                fetch crs into @subsystem
                                                                while @@fetch_status >= 0 
                                                                begin 
                                                                  if 'TSQL' != @subsystem
                                                                  begin
                                                                    insert into #tmp_sp_help_proxy_subsystem(proxy_id, name, credential_identity, enabled, description, user_sid, credential_id, credential_identity_exists) 
                                                                      exec msdb.dbo.sp_help_proxy @subsystem_name = @subsystem, @name = @login
    
                                                                    update #tmp_sp_help_proxy_subsystem set subsystem = @subsystem where subsystem is null
                                                                  end   
                                                                  fetch crs into @subsystem
                                                                end 
                                                                close crs
                                                                deallocate crs
               
                                                                SELECT
                                                                tshp.name AS [name]
                                                                FROM
                                                                #tmp_sp_help_proxy AS tshp
                                                                INNER JOIN #tmp_sp_help_proxy_subsystem AS tsepfs ON tsepfs.proxy_id=tshp.proxy_id
                                                                WHERE
                                                                (tsepfs.subsystem=N'{0}')

                                                                drop table #tmp_sp_help_proxy_subsystem

                                                                drop table #tmp_sp_enum_sqlagent_subsystems

                                                                drop table #tmp_sp_help_proxy";

        /// <summary>
        /// With NOEXEC on, the server parses and compiles the script placed at {0} but runs none of
        /// its statements, so syntax errors come back as errors and no data changes. SET NOEXEC OFF
        /// is still processed, which returns the session to normal execution for later commands on
        /// the same connection.
        /// </summary>
        public static readonly string VALIDATE_SQL_SCRIPT = @"set noexec on
                                                               {0}
                                                               set noexec off";

        /// <summary>
        /// Asks the extended procedure whether the path in {0} exists on the machine that runs SQL
        /// Server, not on the client. The path sits inside single quotes.
        /// </summary>
        public static readonly string XP_FILEEXIST = @"master.dbo.xp_fileexist '{0}'";

        /// <summary>
        /// Lists principals of the current database whose type is U, S, G, C or K: Windows users,
        /// SQL users, Windows groups, and users mapped to a certificate or an asymmetric key. Roles
        /// do not appear, and the result depends on the database the connection is using.
        /// </summary>
        public static readonly string GET_RUN_AS_USER = @"SELECT u.name FROM sys.database_principals AS u WHERE (u.type in ('U', 'S', 'G', 'C', 'K'))";

        /// <summary>
        /// Keeps only the text before the first dot of ProductVersion and casts it to int. For
        /// example, '15.0.2000.5' becomes '15' and then 15, returned in the column mayor_version.
        /// </summary>
        public static readonly string GET_MAYOR_VERSION = @"DECLARE @ver nvarchar(128)
                                                            DECLARE @currentVersion INT
                                                            SET @ver = CAST(serverproperty('ProductVersion') AS nvarchar)
                                                            SET @ver = SUBSTRING(@ver, 1, CHARINDEX('.', @ver) - 1)
                                                            SET @currentVersion = CAST(@ver AS int)
                                                            SELECT @currentVersion as mayor_version";

        /// <summary>
        /// The first of three linked lookups. This one gives the counter object names, the next
        /// gives the counters of one object, and the last gives the instances of one object and
        /// counter. RTRIM strips the padding of the fixed-length name columns, and DISTINCT removes
        /// repeats. All three share the same cntr_type filter, so each list only offers values the
        /// next query can find.
        /// </summary>
        public static readonly string GET_PERFORMANCE_OBJECTS = @"SELECT 
                                                                    distinct(RTRIM(spi.object_name)) as object_name
                                                                  FROM
                                                                    sys.dm_os_performance_counters AS spi
                                                                  WHERE
                                                                    (spi.cntr_type != 1073939712)";

        /// <summary>
        /// {0} is an object name as returned by the object query, already trimmed. The comparison
        /// still matches because trailing spaces are ignored when SQL Server compares strings.
        /// </summary>
        public static readonly string GET_OBJECT_COUNTERS = @"SELECT 
                                                                distinct(RTRIM(spi.counter_name)) as counter_name
                                                              FROM
                                                                sys.dm_os_performance_counters AS spi
                                                              WHERE
                                                                (spi.cntr_type != 1073939712) AND spi.object_name = N'{0}'";

        /// <summary>
        /// {0} is the object name and {1} the counter name, both as returned by the two queries
        /// above. The result can hold an empty instance name for counters that have no instances.
        /// </summary>
        public static readonly string GET_OBJECT_PERFORMANCE_INSTANCES = @"SELECT 
                                                                             distinct(RTRIM(spi.instance_name)) as instance_name
                                                                           FROM
                                                                             sys.dm_os_performance_counters AS spi
                                                                           WHERE
                                                                             (spi.cntr_type != 1073939712) AND spi.object_name = N'{0}' AND spi.counter_name = N'{1}'";

        /// <summary>
        /// Ten placeholders, {0} to {9}, are filled in the same order as the schedule columns and
        /// are placed unquoted, so they must be numbers. The dates and times are the integer forms
        /// stored in sysschedules. The procedure's output parameter is read back as a single row
        /// with one column, Description. The unqualified procedure name only resolves when the
        /// connection's current database is msdb.
        /// </summary>
        public static readonly string GET_SCHEDULE_DESCRIPTION = @"DECLARE @Description NVARCHAR(255)" +
                                                                  "EXEC sp_get_schedule_description " +
                                                                    "@freq_type = {0}," +
                                                                    "@freq_interval = {1}," +
                                                                    "@freq_subday_type= {2}," +
                                                                    "@freq_subday_interval= {3}," +
                                                                    "@freq_relative_interval= {4}," +
                                                                    "@freq_recurrence_factor= {5}," +
                                                                    "@active_start_date = {6}," +
                                                                    "@active_end_date = {7}," +
                                                                    "@active_start_time = {8}," +
                                                                    "@active_end_time = {9}," +
                                                                    "@schedule_description = @Description OUTPUT " +
                                                                  "SELECT @Description AS Description";

        /// <summary>
        /// Links an existing schedule, given by id in {1}, to the job named in {0}. One schedule
        /// can be linked to several jobs this way, and each link adds to the attached_job count in
        /// the schedule query.
        /// </summary>
        public static readonly string SP_ATTACH_SCHEDULE = @"EXEC msdb.dbo.sp_attach_schedule @job_name = N'{0}', @schedule_id = {1}";

        /// <summary>
        /// Looks up the job by name and returns only the JOB aspect, the job's own row, without
        /// steps, schedules or targets. The job name is placed in a plain, non-Unicode literal.
        /// </summary>
        public static readonly string GET_REMOTE_JOB_DATA = @"EXEC msdb.dbo.sp_help_job @job_name = '{0}', @job_aspect = 'JOB'";

        /// <summary>
        /// The LEFT JOIN keeps steps that run without a proxy; for those steps proxy_name comes
        /// back NULL. {0} is the job id text, which SQL Server converts to the uniqueidentifier
        /// job_id. Rows come back in no set order unless the caller sorts them, for example by
        /// step_id.
        /// </summary>
        public static readonly string GET_REMOTE_JOB_STEP = @"SELECT [job_id]
                                                                  ,[step_id]
                                                                  ,[step_name]
                                                                  ,[subsystem]
                                                                  ,[command]
                                                                  ,[flags]
                                                                  ,[additional_parameters]
                                                                  ,[cmdexec_success_code]
                                                                  ,[on_success_action]
                                                                  ,[on_success_step_id]
                                                                  ,[on_fail_action]
                                                                  ,[on_fail_step_id]
                                                                  ,[server]
                                                                  ,[database_name]
                                                                  ,[database_user_name]
                                                                  ,[retry_attempts]
                                                                  ,[retry_interval]
                                                                  ,[os_run_priority]
                                                                  ,[output_file_name]
                                                                  ,[last_run_outcome]
                                                                  ,[last_run_duration]
                                                                  ,[last_run_retries]
                                                                  ,[last_run_date]
                                                                  ,[last_run_time]
                                                                  ,proxies.[name] AS proxy_name
                                                                  ,[step_uid]
                                                              FROM [msdb].[dbo].[sysjobsteps] AS steps
                                                              LEFT JOIN [msdb].[dbo].[sysproxies] AS proxies
                                                              ON proxies.proxy_id = steps.proxy_id
                                                              WHERE steps.job_id = N'{0}'";

        /// <summary>
        /// Same JOB aspect as the name-based lookup above, but it selects the job by id. It calls
        /// sp_help_job without a database prefix, so it relies on msdb being the connection's
        /// current database.
        /// </summary>
        public static readonly string GET_REMOTE_JOB_NOTIFYCONFIGURATION = @"exec sp_help_job @job_id = N'{0}',@job_aspect='JOB'";


        /// <summary>
        /// Base schedule SELECT that ends at the alias s with a trailing space, so a filter
        /// fragment can be appended. The inner query pads both time columns to six digits, for
        /// example 93000 to '093000'. The outer CASE works out hour and minutes by integer math:
        /// 93000/10000 is 9 and (93000%10000)/100 is 30, giving '9:30 AM', while 170000 gives
        /// 17-12, so '5:00 PM'. For weekly schedules the days are taken from the freq_interval
        /// bits: 34 (2+32) gives 'Monday, Friday, ', LEN drops the trailing space (15), minus 1
        /// gives 14, and LEFT returns 'Monday, Friday'.
        /// </summary>
        public static readonly string GET_SCHEDULE_WITH_DESCRIPTION = @"SELECT s.schedule_id,
                                                                    s.schedule_uid,
                                                                    s.[name],
                                                                    s.enabled,
                                                                    s.freq_type,
                                                                    s.freq_interval,
                                                                    s.freq_subday_type,
                                                                    s.freq_subday_interval,
                                                                    s.freq_relative_interval,
                                                                    s.freq_recurrence_factor,
                                                                    s.active_start_date,
                                                                    s.active_start_time,
                                                                    s.active_end_date,
                                                                    s.active_end_time,
                                                                    (SELECT COUNT(schedule_id) FROM [msdb].[dbo].[sysjobschedules]
                                                                     WHERE [msdb].[dbo].[sysjobschedules].schedule_id = s.schedule_id) AS attached_job,
                                                                    s.date_created,
                                                                    CASE
		WHEN s.freq_type = 0x1 THEN 'Once on ' + CONVERT(CHAR (10), CAST(CAST(s.active_start_date AS VARCHAR) AS DATETIME), 102)
		WHEN s.freq_type = 0x4 AND s.freq_interval > 0 THEN
															CASE 
																WHEN s.freq_interval > 1 THEN 'Every ' + CAST (s.freq_interval AS VARCHAR) + ' days'
															ELSE
																	'Every day'
															END
																WHEN s.freq_type = 0x8 THEN
																	CASE
																		WHEN s.freq_recurrence_factor = 1 THEN 'Weekly on '
																		WHEN s.freq_recurrence_factor > 1 THEN 'Every ' + CAST (s.freq_recurrence_factor AS VARCHAR) + ' weeks on '
																	END
																	+ LEFT(
						 CASE WHEN s.freq_interval &  1 =  1 THEN 'Sunday, '    ELSE '' END
					   + CASE WHEN s.freq_interval &  2 =  2 THEN 'Monday, '    ELSE '' END
					   + CASE WHEN s.freq_interval &  4 =  4 THEN 'Tuesday, '   ELSE '' END
					   + CASE WHEN s.freq_interval &  8 =  8 THEN 'Wednesday, ' ELSE '' END
					   + CASE WHEN s.freq_interval & 16 = 16 THEN 'Thursday, '  ELSE '' END
					   + CASE WHEN s.freq_interval & 32 = 32 THEN 'Friday, '    ELSE '' END
					   + CASE WHEN s.freq_interval & 64 = 64 THEN 'Saturday, '  ELSE '' END
					 , LEN(
								CASE WHEN s.freq_interval &  1 =  1 THEN 'Sunday, '    ELSE '' END
							  + CASE WHEN s.freq_interval &  2 =  2 THEN 'Monday, '    ELSE '' END
							  + CASE WHEN s.freq_interval &  4 =  4 THEN 'Tuesday, '   ELSE '' END
							  + CASE WHEN s.freq_interval &  8 =  8 THEN 'Wednesday, ' ELSE '' END
							  + CASE WHEN s.freq_interval & 16 = 16 THEN 'Thursday, '  ELSE '' END
							  + CASE WHEN s.freq_interval & 32 = 32 THEN 'Friday, '    ELSE '' END
							  + CASE WHEN s.freq_interval & 64 = 64 THEN 'Saturday, '  ELSE '' END
						   )  - 1  -- LEN() ignores trailing spaces
				   )
	   WHEN s.freq_type = 0x10 -- monthly
		   THEN
			   CASE
				   WHEN s.freq_recurrence_factor = 1 THEN 'Monthly on the '
				   WHEN s.freq_recurrence_factor > 1 THEN 'Every ' + CAST(s.freq_recurrence_factor AS VARCHAR) + ' months on the '
			   END
			 + CAST(s.freq_interval AS VARCHAR )
			 + CASE
				   WHEN s.freq_interval IN ( 1, 21, 31 ) THEN 'st'
				   WHEN s.freq_interval IN ( 2, 22     ) THEN 'nd'
				   WHEN s.freq_interval IN ( 3, 23     ) THEN 'rd'
				   ELSE 'th'
			   END
	   WHEN s.freq_type = 0x20 -- monthly relative
		   THEN
			   CASE
				   WHEN s.freq_recurrence_factor = 1 THEN 'Monthly on the '
				   WHEN s.freq_recurrence_factor > 1 THEN 'Every ' + CAST(s.freq_recurrence_factor AS VARCHAR) + ' months on the '
			   END
			 + CASE s.freq_relative_interval
				   WHEN 0x01 THEN 'first '
				   WHEN 0x02 THEN 'second '
				   WHEN 0x04 THEN 'third '
				   WHEN 0x08 THEN 'fourth '
				   WHEN 0x10 THEN 'last '
			   END
			 + CASE s.freq_interval
				   WHEN  1 THEN 'Sunday'
				   WHEN  2 THEN 'Monday'
				   WHEN  3 THEN 'Tuesday'
				   WHEN  4 THEN 'Wednesday'
				   WHEN  5 THEN 'Thursday'
				   WHEN  6 THEN 'Friday'
				   WHEN  7 THEN 'Saturday'
				   WHEN  8 THEN 'day'
				   WHEN  9 THEN 'week day'
				   WHEN 10 THEN 'weekend day'
			   END
	   WHEN s.freq_type = 0x40 THEN 'Automatically starts when SQLServerAgent starts.'
	   WHEN s.freq_type = 0x80 THEN 'Starts whenever the CPUs become idle'
	   ELSE ''
   END
+ CASE
	   WHEN s.freq_subday_type = 0x1 OR s.freq_type = 0x1 THEN ' at '
						+ Case  -- Depends on time being integer to drop right-side digits
								when(s.active_start_time % 1000000)/10000 = 0 then '12' + ':' +Replicate('0',2 - len(convert(char(2),(s.active_start_time % 10000)/100))) + convert(char(2),(s.active_start_time % 10000)/100) + ' AM'
								when (s.active_start_time % 1000000)/10000< 10 then convert(char(1),(s.active_start_time % 1000000)/10000) + ':' +Replicate('0',2 - len(convert(char(2),(s.active_start_time % 10000)/100))) + convert(char(2),(s.active_start_time % 10000)/100) + ' AM'
								when (s.active_start_time % 1000000)/10000 < 12 then convert(char(2),(s.active_start_time % 1000000)/10000) + ':' + Replicate('0',2 - len(convert(char(2),(s.active_start_time % 10000)/100))) + convert(char(2),(s.active_start_time % 10000)/100) + ' AM'
								when (s.active_start_time % 1000000)/10000< 22 then convert(char(1),((s.active_start_time % 1000000)/10000) - 12) + ':' +Replicate('0',2 - len(convert(char(2),(s.active_start_time % 10000)/100))) + convert(char(2),(s.active_start_time % 10000)/100) + ' PM'
								else convert(char(2),((s.active_start_time % 1000000)/10000) - 12) + ':'  +Replicate('0',2 - len(convert(char(2),(s.active_start_time % 10000)/100))) + convert(char(2),(s.active_start_time % 10000)/100) + ' PM'
							end
	   WHEN s.freq_subday_type IN ( 0x2, 0x4, 0x8 )
		   THEN ' every ' + CAST(s.freq_subday_interval AS VARCHAR )
			 + CASE s.freq_subday_type
				   WHEN 0x2 THEN ' second'
				   WHEN 0x4 THEN ' minute'
				   WHEN 0x8 THEN ' hour'
			   END
			 + CASE
				   WHEN s.freq_subday_interval > 1 THEN 's'
								   ELSE '' -- Added default 3/21/08; Sam Placeholder
			   END
	   ELSE ''
   END
+ CASE
	   WHEN s.freq_subday_type IN ( 0x2, 0x4, 0x8 ) THEN ' between '
						+ Case  -- Depends on time being integer to drop right-side digits
								when(s.active_start_time % 1000000)/10000 = 0 then 
															  '12'
															+ ':'  
															+Replicate('0',2 - len(convert(char(2),(s.active_start_time % 10000)/100)))
															+ rtrim(convert(char(2),(s.active_start_time % 10000)/100))
															+ ' AM'
								when (s.active_start_time % 1000000)/10000< 10 then
															convert(char(1),(s.active_start_time % 1000000)/10000) 
															+ ':'  
															+Replicate('0',2 - len(convert(char(2),(s.active_start_time % 10000)/100))) 
															+ rtrim(convert(char(2),(s.active_start_time % 10000)/100))
															+ ' AM'
								when (s.active_start_time % 1000000)/10000 < 12 then
															convert(char(2),(s.active_start_time % 1000000)/10000) 
															+ ':'  
															+Replicate('0',2 - len(convert(char(2),(s.active_start_time % 10000)/100))) 
															+ rtrim(convert(char(2),(s.active_start_time % 10000)/100)) 
															+ ' AM'
								when (s.active_start_time % 1000000)/10000< 22 then
															convert(char(1),((s.active_start_time % 1000000)/10000) - 12) 
															+ ':'  
															+Replicate('0',2 - len(convert(char(2),(s.active_start_time % 10000)/100))) 
															+ rtrim(convert(char(2),(s.active_start_time % 10000)/100)) 
															+ ' PM'
								else        convert(char(2),((s.active_start_time % 1000000)/10000) - 12)
															+ ':'  
															+Replicate('0',2 - len(convert(char(2),(s.active_start_time % 10000)/100))) 
															+ rtrim(convert(char(2),(s.active_start_time % 10000)/100))
															+ ' PM'
						end
			 + ' and '
						+ Case  -- Depends on time being integer to drop right-side digits
								when(s.active_end_time % 1000000)/10000 = 0 then 
															'12'
															+ ':'  
															+Replicate('0',2 - len(convert(char(2),(s.active_end_time % 10000)/100)))
															+ rtrim(convert(char(2),(s.active_end_time % 10000)/100))
															+ ' AM'
								when (s.active_end_time % 1000000)/10000< 10 then
															convert(char(1),(s.active_end_time % 1000000)/10000) 
															+ ':'  
															+Replicate('0',2 - len(convert(char(2),(s.active_end_time % 10000)/100))) 
															+ rtrim(convert(char(2),(s.active_end_time % 10000)/100))
															+ ' AM'
								when (s.active_end_time % 1000000)/10000 < 12 then
															convert(char(2),(s.active_end_time % 1000000)/10000) 
															+ ':'  
															+Replicate('0',2 - len(convert(char(2),(s.active_end_time % 10000)/100))) 
															+ rtrim(convert(char(2),(s.active_end_time % 10000)/100))
															+ ' AM'
								when (s.active_end_time % 1000000)/10000< 22 then
															convert(char(1),((s.active_end_time % 1000000)/10000) - 12)
															+ ':'  
															+Replicate('0',2 - len(convert(char(2),(s.active_end_time % 10000)/100))) 
															+ rtrim(convert(char(2),(s.active_end_time % 10000)/100)) 
															+ ' PM'
								else        convert(char(2),((s.active_end_time % 1000000)/10000) - 12)
															+ ':'  
															+Replicate('0',2 - len(convert(char(2),(s.active_end_time % 10000)/100))) 
															+ rtrim(convert(char(2),(s.active_end_time % 10000)/100)) 
															+ ' PM'
						end
	   ELSE ''
   END
                                                                    AS schedule
                                                                    FROM (SELECT schedule_id,
                                                                    schedule_uid,
                                                                    originating_server_id,
                                                                    [name],
                                                                    owner_sid,
                                                                    enabled,
                                                                    freq_type,
                                                                    freq_interval,
                                                                    freq_subday_type,
                                                                    freq_subday_interval,
                                                                    freq_relative_interval,
                                                                    freq_recurrence_factor,
                                                                    active_start_date,
                                                                    active_end_date,
                                                                    REPLICATE ('0', 6 - len (cast (active_start_time AS VARCHAR)))
                                                                    + cast (active_start_time AS VARCHAR)
                                                                    AS active_start_time,
                                                                    REPLICATE ('0', 6 - len (cast (active_end_time AS VARCHAR)))
                                                                    + cast (active_end_time AS VARCHAR)
                                                                    AS active_end_time,
                                                                    date_created,
                                                                    date_modified,
                                                                    version_number
                                                                    FROM msdb.dbo.sysschedules) AS s ";

        /// <summary>
        /// Appended to the base schedule query to keep only schedules linked to the job whose id is
        /// in {0}. The leading space keeps it apart from the alias s.
        /// </summary>
        public static readonly string FILTER_BY_JOBID = @" INNER JOIN msdb.dbo.sysjobschedules AS sj
                                                          ON s.schedule_id = sj.schedule_id
                                                          WHERE sj.job_id = N'{0}'";

        /// <summary>
        /// The other filter for the base schedule query, used to select one schedule by its numeric
        /// id, which is placed unquoted. Each fragment brings its own WHERE, so only one of them
        /// can follow the base query at a time.
        /// </summary>
        public static readonly string FILTER_BY_SCHEDULEID = @" WHERE s.schedule_id = {0}";

        /// <summary>
        /// Static initializers run in the order the fields are written. Both parts are declared
        /// above, so the text is complete. If this line were moved above either of them, that part
        /// would still be null, and concatenating null yields an empty string, so the text would be
        /// silently cut short.
        /// </summary>
        public static readonly string GET_REMOTE_JOB_SCHEDULE = GET_SCHEDULE_WITH_DESCRIPTION + FILTER_BY_JOBID;

        /// <summary>
        /// Returns the schedule id when the schedule in {0} is linked to the job named in {1}; an
        /// empty result means there is no such link. The id is unquoted and must be numeric, while
        /// the name is a Unicode literal.
        /// </summary>
        public static readonly string VERIFIED_IF_SCHEDULE_IS_ATTACHED_TO_JOB = @"SELECT ss.schedule_id
                                                                                 FROM [msdb].[dbo].[sysjobschedules] ss
                                                                                 INNER JOIN [msdb].[dbo].[sysjobs] sj
                                                                                 ON ss.job_id = sj.job_id
                                                                                 WHERE ss.schedule_id = {0} AND sj.name = N'{1}'";

        /// <summary>
        /// Lists alerts whose job_id is the job id in {0}, that is, the alerts set to start this
        /// job when they fire. A job with no such alerts gives an empty result.
        /// </summary>
        public static readonly string GET_REMOTE_JOB_ALERT = @"SELECT 
                                                                a.id,
                                                                a.name, 
                                                                a.event_id, 
                                                                a.message_id, 
                                                                a.severity, 
                                                                a.enabled, 
                                                                a.delay_between_responses, 
                                                                a.notification_message,
                                                                a.include_event_description,
                                                                a.database_name,
                                                                a.event_description_keyword,
                                                                a.performance_condition
                                                               FROM 
                                                                [msdb].[dbo].sysalerts as a
                                                               WHERE 
                                                                 a.job_id = N'{0}'";

        /// <summary>
        /// Returns every operator with its contact addresses, pager hours and last notification
        /// times. There is no filter, so callers get the full list and pick from it.
        /// </summary>
        public static readonly string GET_NOTIFY_OPERATORS = @"SELECT 
                                                                   [id]
                                                                  ,[name]
                                                                  ,[enabled]
                                                                  ,[email_address]
                                                                  ,[last_email_date]
                                                                  ,[last_email_time]
                                                                  ,[pager_address]
                                                                  ,[last_pager_date]
                                                                  ,[last_pager_time]
                                                                  ,[weekday_pager_start_time]
                                                                  ,[weekday_pager_end_time]
                                                                  ,[saturday_pager_start_time]
                                                                  ,[saturday_pager_end_time]
                                                                  ,[sunday_pager_start_time]
                                                                  ,[sunday_pager_end_time]
                                                                  ,[pager_days]
                                                                  ,[netsend_address]
                                                                  ,[last_netsend_date]
                                                                  ,[last_netsend_time]
                                                                  ,[category_id]
                                                              FROM [msdb].[dbo].[sysoperators]";

        public static readonly string SP_DETACH_SCHEDULE = @"EXEC msdb.dbo.sp_detach_schedule @job_name = N'{0}', 
                                                                                              @schedule_id = {1},
                                                                                              @delete_unused_schedule = 1";

        /// <summary>
        /// Deletes the step numbered {1} from the job named in {0}. The step number is placed
        /// unquoted.
        /// </summary>
        public static readonly string SP_DELETE_JOB_STEP = @"EXEC msdb.dbo.sp_delete_jobstep @job_name = N'{0}',
                                                                                             @step_id = {1}";

        /// <summary>
        /// Uses the TARGETS aspect, so only the servers this job is assigned to are returned, not
        /// the job's own details.
        /// </summary>
        public static readonly string SP_HELP_JOB_TARGET = @"EXEC msdb.dbo.sp_help_job @job_aspect = 'TARGETS', @job_name = N'{0}'";

        /// <summary>
        /// Takes no parameters and lists the target servers known to this server.
        /// </summary>
        public static readonly string SP_HELP_TARGETSERVER = @"EXEC msdb.dbo.sp_help_targetserver";

        /// <summary>
        /// The placeholder order here is server name {0}, then job name {1}. This is the reverse of
        /// the delete command below, so callers must pass arguments in this order.
        /// </summary>
        public static readonly string SP_ADD_JOBSERVER = @"EXEC msdb.dbo.sp_add_jobserver @server_name = N'{0}', @job_name = N'{1}'";

        /// <summary>
        /// Returns the server name as one column, local_server. For a named instance, this value
        /// includes the instance name after a backslash.
        /// </summary>
        public static readonly string GET_LOCAL_SERVERNAME = @"select SERVERPROPERTY(N'servername') AS local_server";

        /// <summary>
        /// Here the job name is {0} and the server name is {1}, the opposite of the add command
        /// above.
        /// </summary>
        public static readonly string SP_DELETE_JOBSERVER = @"EXEC msdb.dbo.sp_delete_jobserver @job_name = N'{0}', @server_name = N'{1}'";

        /// <summary>
        /// Looks up a job category by the name in {0}, restricted to the JOB class. The unqualified
        /// procedure needs msdb as the current database.
        /// </summary>
        public static readonly string GET_CATEGORY_INFO = @"EXEC sp_help_category @class = 'JOB', @name = N'{0}'";

        /// <summary>
        /// Returns one row per notification set on the alert whose numeric id is in {0}, with the
        /// operator name and how that operator is notified. The LEFT JOIN keeps a notification even
        /// when its operator row is missing; the name then comes back NULL.
        /// </summary>
        public static readonly string GET_OPERATOR_BY_ALERT_ID = @"SELECT operators.[name]
                                                                         ,[notification_method]
                                                                   FROM [msdb].[dbo].[sysnotifications] AS notifications
                                                                   LEFT JOIN [msdb].[dbo].[sysoperators] AS operators
                                                                   ON notifications.operator_id = operators.id
                                                                   WHERE notifications.alert_id = {0}";

        /// <summary>
        /// Reads the application's own schedule tables in the connection's current database, not
        /// msdb. {0} is a date-time text that the server converts for comparison, and the
        /// comparison is strict, so a run at exactly that moment is skipped. {1} is the remote
        /// schedule id. TOP 1 with ascending order returns the earliest later run, or no row when
        /// none exists.
        /// </summary>
        public static readonly string GET_NEXT_RUN_FOR_REMOTE_SCHEDULE = @"SELECT TOP 1 [run_datetime]
                                                                          FROM [dbo].[schedule_event] AS se
                                                                          INNER JOIN [dbo].[schedule] AS sch
                                                                          ON se.schedule_id = sch.schedule_id
                                                                          WHERE se.run_datetime > N'{0}' AND sch.original_schedule_id = {1}
                                                                          ORDER BY se.run_datetime ASC";

        /// <summary>
        /// Deletes the job named in {0} through sp_delete_job.
        /// </summary>
        public static readonly string DELETE_JOB_BY_NAME = @"EXEC msdb.dbo.sp_delete_job @job_name = N'{0}'";

        /// <summary>
        /// Maps a schedule id from a remote instance to the local schedule_id in the current
        /// database's schedule table. {0} is the instance id and {1} the remote schedule id, both
        /// numeric and unquoted; no row means the pair has not been stored.
        /// </summary>
        public static readonly string GET_REPOSITORYID_BY_REMOTEID = @"SELECT [schedule_id]
                                                        FROM [dbo].[schedule] AS schedule
                                                        WHERE schedule.instance_id = {0} AND schedule.original_schedule_id = {1}";

    }
}
