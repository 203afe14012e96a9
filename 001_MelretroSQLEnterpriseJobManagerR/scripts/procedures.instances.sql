IF OBJECT_ID(N'dbo.p_GetInstanceSummary') IS NOT NULL DROP PROCEDURE dbo.p_GetInstanceSummary
GO
CREATE PROCEDURE dbo.p_GetInstanceSummary
AS
SELECT COUNT(*) AS registered,
    ISNULL(SUM(i.number_jobs), 0) AS jobs,
    ISNULL(SUM(CASE WHEN i.[status] = 1 THEN 1 ELSE 0 END), 0) AS up,
    ISNULL(SUM(CASE WHEN i.[status] > 1 THEN 1 ELSE 0 END), 0) AS down,
    (SELECT COUNT(*) FROM dbo.alert a WHERE a.cleared = 0 AND a.dismissed = 0) AS active_alert,
    ISNULL(SUM(CASE WHEN i.agent_status <> 0 THEN 1 ELSE 0 END), 0) AS agent_not_running,
    ISNULL(SUM(i.number_jobs_failure), 0) AS job_failed,
    (SELECT COUNT(*) FROM dbo.job j JOIN dbo.instance ji ON ji.instance_id = j.instance_id WHERE ji.managed = 1 AND j.[enabled] = 0) AS job_disabled,
    ISNULL(SUM(CASE WHEN i.last_collected_time IS NULL THEN 1 ELSE 0 END), 0) AS instance_not_contacted,
    (SELECT COUNT(DISTINCT a.instance_id) FROM dbo.alert a JOIN dbo.alert_rule r ON r.alert_rule_id = a.alert_rule_id
     WHERE a.cleared = 0 AND a.dismissed = 0 AND r.severity_type = 3) AS instance_critical
FROM dbo.instance i
WHERE i.managed = 1
GO
IF OBJECT_ID(N'dbo.p_GetInstanceConnections') IS NOT NULL DROP PROCEDURE dbo.p_GetInstanceConnections
GO
CREATE PROCEDURE dbo.p_GetInstanceConnections
    @Managed bit = 1
AS
SELECT i.instance_id, i.[name], i.user_account, i.[password], i.authentication_type,
    i.wmi_user_account, i.wmi_password, i.wmi_authentication_type, i.scheduled_seconds, i.grooming_seconds,
    i.[status], i.[owner], i.location, i.last_remote_job_history_id
FROM dbo.instance i
WHERE i.managed = @Managed
GO
IF OBJECT_ID(N'dbo.p_GetInstanceConnectionsByID') IS NOT NULL DROP PROCEDURE dbo.p_GetInstanceConnectionsByID
GO
CREATE PROCEDURE dbo.p_GetInstanceConnectionsByID
    @List_IDs nvarchar(max),
    @Managed bit = 1
AS
SELECT i.instance_id, i.[name], i.user_account, i.[password], i.authentication_type,
    i.wmi_user_account, i.wmi_password, i.wmi_authentication_type, i.scheduled_seconds, i.grooming_seconds,
    i.[status], i.[owner], i.location, i.last_remote_job_history_id
FROM dbo.instance i
WHERE i.managed = @Managed AND CHARINDEX(N',' + CAST(i.instance_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') > 0
GO
IF OBJECT_ID(N'dbo.p_GetLastRemoteJobHistoryId') IS NOT NULL DROP PROCEDURE dbo.p_GetLastRemoteJobHistoryId
GO
CREATE PROCEDURE dbo.p_GetLastRemoteJobHistoryId
    @Instance_ID int
AS
SELECT last_remote_job_history_id FROM dbo.instance WHERE instance_id = @Instance_ID
GO
IF OBJECT_ID(N'dbo.p_GetMaintInstanceConnections') IS NOT NULL DROP PROCEDURE dbo.p_GetMaintInstanceConnections
GO
CREATE PROCEDURE dbo.p_GetMaintInstanceConnections
AS
SELECT i.instance_id, i.maintmode_duration, s.instance_schedule_id
FROM dbo.instance i JOIN dbo.schedule_maintenance s ON s.instance_id = i.instance_id
WHERE i.managed = 1 AND i.has_maintenance = 1
GO
IF OBJECT_ID(N'dbo.p_GetMaintRunDateTime') IS NOT NULL DROP PROCEDURE dbo.p_GetMaintRunDateTime
GO
-- the instance whose maintenance window (a run of its schedule, lasting maintmode_duration hours) holds @CurrentTime
CREATE PROCEDURE dbo.p_GetMaintRunDateTime
    @Instance_Schedule_Id int,
    @CurrentTime datetime2
AS
SELECT i.instance_id
FROM dbo.schedule_maintenance s JOIN dbo.instance i ON i.instance_id = s.instance_id
WHERE s.instance_schedule_id = @Instance_Schedule_Id AND i.has_maintenance = 1 AND i.in_maintenance = 0
  AND EXISTS (SELECT 1 FROM dbo.f_GenerateScheduledDateTime(DATEADD(minute, -CAST(i.maintmode_duration * 60 AS int), @CurrentTime), @CurrentTime, NULL,
        s.[enabled], s.freq_type, s.freq_interval, s.freq_subday_type, s.freq_subday_interval, s.freq_relative_interval,
        s.freq_recurrence_factor, s.active_start_datetime, s.active_end_datetime) r
      WHERE DATEADD(minute, CAST(i.maintmode_duration * 60 AS int), r.next_run) > @CurrentTime)
GO
IF OBJECT_ID(N'dbo.p_GetMaintStopDateTime') IS NOT NULL DROP PROCEDURE dbo.p_GetMaintStopDateTime
GO
CREATE PROCEDURE dbo.p_GetMaintStopDateTime
    @InstanceId int,
    @CurrentTime datetime2
AS
SELECT i.instance_id
FROM dbo.instance i
WHERE i.instance_id = @InstanceId AND i.in_maintenance = 1
  AND DATEADD(minute, CAST(i.maintmode_duration * 60 AS int), i.maintmode_start_date) <= @CurrentTime
GO
IF OBJECT_ID(N'dbo.p_GetMaintenanceSchedules') IS NOT NULL DROP PROCEDURE dbo.p_GetMaintenanceSchedules
GO
CREATE PROCEDURE dbo.p_GetMaintenanceSchedules
    @instance_Name nvarchar(256),
    @start_Time datetime2,
    @end_Time datetime2
AS
SELECT r.next_run AS run_datetime, DATEADD(minute, CAST(i.maintmode_duration * 60 AS int), r.next_run) AS end_date_time,
    i.instance_id, i.[name]
FROM dbo.instance i JOIN dbo.schedule_maintenance s ON s.instance_id = i.instance_id
CROSS APPLY dbo.f_GenerateScheduledDateTime(@start_Time, @end_Time, NULL, s.[enabled], s.freq_type, s.freq_interval,
    s.freq_subday_type, s.freq_subday_interval, s.freq_relative_interval, s.freq_recurrence_factor,
    s.active_start_datetime, s.active_end_datetime) r
WHERE i.[name] = @instance_Name AND i.has_maintenance = 1
ORDER BY r.next_run
GO
IF OBJECT_ID(N'dbo.p_AddInstanceScheduleHistory') IS NOT NULL DROP PROCEDURE dbo.p_AddInstanceScheduleHistory
GO
CREATE PROCEDURE dbo.p_AddInstanceScheduleHistory
    @Instance_ID int,
    @Message nvarchar(4000),
    @Start_Datetime datetime2,
    @End_Datetime datetime2
AS
INSERT INTO dbo.instance_schedule_history (instance_id, [message], start_datetime, end_datetime)
VALUES (@Instance_ID, @Message, @Start_Datetime, @End_Datetime)
GO
IF OBJECT_ID(N'dbo.p_DeleteTaggedTasks') IS NOT NULL DROP PROCEDURE dbo.p_DeleteTaggedTasks
GO
-- the tasks of instances that neither monitor tasks nor keep their data
CREATE PROCEDURE dbo.p_DeleteTaggedTasks
AS
DELETE t FROM dbo.task t JOIN dbo.instance i ON i.instance_id = t.instance_id
WHERE i.monitor_tasks = 0 AND i.persist_tasks_data = 0
GO
IF OBJECT_ID(N'dbo.p_AddUpdateInstance') IS NOT NULL DROP PROCEDURE dbo.p_AddUpdateInstance
GO
-- adds an instance when @Instance_ID is NULL (affected_rows, then instance_id), else updates the values given (affected_rows)
CREATE PROCEDURE dbo.p_AddUpdateInstance
    @Instance_ID int = NULL, @Name nvarchar(256) = NULL, @Status int = NULL, @Status_Text nvarchar(256) = NULL,
    @Number_Jobs int = NULL, @Number_Jobs_Failure int = NULL, @Version nvarchar(256) = NULL, @Edition nvarchar(256) = NULL,
    @Agent_Status int = NULL, @Last_collected_time datetime2 = NULL, @Time_difference int = NULL, @Time_Zone_Key nvarchar(256) = NULL,
    @Scheduled_Seconds int = NULL, @Grooming_Seconds int = NULL, @User nvarchar(128) = NULL, @Password nvarchar(128) = NULL,
    @Authentication_Type int = NULL, @WMIUser nvarchar(128) = NULL, @WMIPassword nvarchar(128) = NULL, @WMIAuthentication_Type int = NULL,
    @Use_Ole_Wmi bit = NULL, @Managed bit = NULL, @Owner nvarchar(256) = NULL, @Location nvarchar(256) = NULL, @Comments nvarchar(256) = NULL,
    @Monitored_Task bit = NULL, @Keep_TaskData bit = NULL, @Has_maintenance int = NULL, @Can_disable_nonmaint_jobs bit = NULL,
    @Can_stop_maint_jobs bit = NULL, @MaintMode_Duration float = NULL, @Severity_Type int = NULL, @Alert_Type int = NULL,
    @instance_schedule_id int = NULL, @enabled bit = NULL, @freq_type int = NULL, @freq_interval int = NULL, @freq_subday_type int = NULL,
    @freq_subday_interval int = NULL, @freq_relative_interval int = NULL, @freq_recurrence_factor int = NULL,
    @active_start_datetime datetime2 = NULL, @active_end_datetime datetime2 = NULL, @active_start_date int = NULL, @active_start_time int = NULL,
    @active_end_date int = NULL, @active_end_time int = NULL, @datetime_modified datetime2 = NULL, @no_end_date_selected bit = NULL
AS
SET NOCOUNT ON
DECLARE @rows int, @new bit = CASE WHEN @Instance_ID IS NULL THEN 1 ELSE 0 END
IF @new = 1
BEGIN
    INSERT INTO dbo.instance ([name], managed, [status], [version], edition, agent_status, time_zone_key, scheduled_seconds, grooming_seconds,
        user_account, [password], authentication_type, wmi_user_account, wmi_password, wmi_authentication_type, use_ole_for_wmi,
        [owner], location, comments, monitor_tasks, persist_tasks_data, has_maintenance, can_disable_nonmaint_jobs, can_stop_maint_jobs,
        maintmode_duration, maintmode_severity_type, maintmode_alert_type)
    VALUES (@Name, ISNULL(@Managed, 1), ISNULL(@Status, 0), @Version, @Edition, ISNULL(@Agent_Status, 0), @Time_Zone_Key,
        ISNULL(@Scheduled_Seconds, 0), ISNULL(@Grooming_Seconds, 0), @User, @Password, ISNULL(@Authentication_Type, 0), @WMIUser,
        @WMIPassword, ISNULL(@WMIAuthentication_Type, 0), ISNULL(@Use_Ole_Wmi, 0), @Owner, @Location, @Comments, ISNULL(@Monitored_Task, 0),
        ISNULL(@Keep_TaskData, 0), ISNULL(@Has_maintenance, 0), ISNULL(@Can_disable_nonmaint_jobs, 0), ISNULL(@Can_stop_maint_jobs, 0),
        ISNULL(@MaintMode_Duration, 0), @Severity_Type, @Alert_Type)
    SELECT @rows = @@ROWCOUNT, @Instance_ID = SCOPE_IDENTITY()
END
ELSE
BEGIN
    UPDATE dbo.instance SET
        [name] = ISNULL(@Name, [name]), managed = ISNULL(@Managed, managed), [status] = ISNULL(@Status, [status]),
        status_text = ISNULL(@Status_Text, status_text), number_jobs = ISNULL(@Number_Jobs, number_jobs),
        number_jobs_failure = ISNULL(@Number_Jobs_Failure, number_jobs_failure), [version] = ISNULL(@Version, [version]),
        edition = ISNULL(@Edition, edition), agent_status = ISNULL(@Agent_Status, agent_status),
        last_collected_time = ISNULL(@Last_collected_time, last_collected_time), time_difference = ISNULL(@Time_difference, time_difference),
        time_zone_key = ISNULL(@Time_Zone_Key, time_zone_key), scheduled_seconds = ISNULL(@Scheduled_Seconds, scheduled_seconds),
        grooming_seconds = ISNULL(@Grooming_Seconds, grooming_seconds), user_account = ISNULL(@User, user_account),
        [password] = ISNULL(@Password, [password]), authentication_type = ISNULL(@Authentication_Type, authentication_type),
        wmi_user_account = ISNULL(@WMIUser, wmi_user_account), wmi_password = ISNULL(@WMIPassword, wmi_password),
        wmi_authentication_type = ISNULL(@WMIAuthentication_Type, wmi_authentication_type), use_ole_for_wmi = ISNULL(@Use_Ole_Wmi, use_ole_for_wmi),
        [owner] = ISNULL(@Owner, [owner]), location = ISNULL(@Location, location), comments = ISNULL(@Comments, comments),
        monitor_tasks = ISNULL(@Monitored_Task, monitor_tasks), persist_tasks_data = ISNULL(@Keep_TaskData, persist_tasks_data),
        has_maintenance = ISNULL(@Has_maintenance, has_maintenance),
        can_disable_nonmaint_jobs = ISNULL(@Can_disable_nonmaint_jobs, can_disable_nonmaint_jobs),
        can_stop_maint_jobs = ISNULL(@Can_stop_maint_jobs, can_stop_maint_jobs), maintmode_duration = ISNULL(@MaintMode_Duration, maintmode_duration),
        maintmode_severity_type = CASE WHEN @Has_maintenance IS NULL THEN maintmode_severity_type ELSE @Severity_Type END,
        maintmode_alert_type = CASE WHEN @Has_maintenance IS NULL THEN maintmode_alert_type ELSE @Alert_Type END
    WHERE instance_id = @Instance_ID
    SET @rows = @@ROWCOUNT
END
IF @freq_type IS NOT NULL AND @rows > 0
BEGIN
    UPDATE dbo.schedule_maintenance SET [enabled] = ISNULL(@enabled, 1), freq_type = @freq_type, freq_interval = ISNULL(@freq_interval, 0),
        freq_subday_type = ISNULL(@freq_subday_type, 0), freq_subday_interval = ISNULL(@freq_subday_interval, 0),
        freq_relative_interval = ISNULL(@freq_relative_interval, 0), freq_recurrence_factor = ISNULL(@freq_recurrence_factor, 0),
        active_start_datetime = @active_start_datetime, active_end_datetime = @active_end_datetime,
        active_start_date = ISNULL(@active_start_date, 0), active_start_time = ISNULL(@active_start_time, 0),
        active_end_date = ISNULL(@active_end_date, 0), active_end_time = ISNULL(@active_end_time, 0),
        datetime_modified = @datetime_modified, no_endate_selected = ISNULL(@no_end_date_selected, 0)
    WHERE instance_id = @Instance_ID
    IF @@ROWCOUNT = 0
        INSERT INTO dbo.schedule_maintenance (instance_id, [name], [enabled], freq_type, freq_interval, freq_subday_type, freq_subday_interval,
            freq_relative_interval, freq_recurrence_factor, active_start_datetime, active_end_datetime, active_start_date, active_start_time,
            active_end_date, active_end_time, datetime_modified, no_endate_selected)
        SELECT @Instance_ID, [name], ISNULL(@enabled, 1), @freq_type, ISNULL(@freq_interval, 0), ISNULL(@freq_subday_type, 0),
            ISNULL(@freq_subday_interval, 0), ISNULL(@freq_relative_interval, 0), ISNULL(@freq_recurrence_factor, 0), @active_start_datetime,
            @active_end_datetime, ISNULL(@active_start_date, 0), ISNULL(@active_start_time, 0), ISNULL(@active_end_date, 0),
            ISNULL(@active_end_time, 0), @datetime_modified, ISNULL(@no_end_date_selected, 0)
        FROM dbo.instance WHERE instance_id = @Instance_ID
END
SELECT @rows AS affected_rows
IF @new = 1 SELECT @Instance_ID AS instance_id
GO
IF OBJECT_ID(N'dbo.p_GetInstances') IS NOT NULL DROP PROCEDURE dbo.p_GetInstances
GO
-- one page of instances (filters are comma-separated keys; the name matches a part, the job counts a range min|max), then num_jobs, num_failed_jobs and total of the filtered set
CREATE PROCEDURE dbo.p_GetInstances
    @Managed bit = 1, @Offset int = NULL, @Limit int = NULL, @Sort_Field nvarchar(50) = NULL, @Sort_Direction int = NULL,
    @Filter_Owner nvarchar(max) = NULL, @Filter_Location nvarchar(max) = NULL, @Filter_Version nvarchar(max) = NULL,
    @Filter_Edition nvarchar(max) = NULL, @Filter_Status nvarchar(max) = NULL, @Filter_Agent_Status nvarchar(max) = NULL,
    @Filter_Number_Jobs nvarchar(max) = NULL, @Filter_Number_Jobs_Failure nvarchar(max) = NULL, @Filter_InstanceName nvarchar(max) = NULL
AS
SET NOCOUNT ON
SELECT i.*, CASE @Sort_Field WHEN N'name' THEN CAST(i.[name] AS sql_variant) WHEN N'instance' THEN i.[name]
        WHEN N'status' THEN i.[status] WHEN N'instancestatus' THEN i.[status] WHEN N'statustext' THEN i.status_text
        WHEN N'numberjobs' THEN i.number_jobs WHEN N'numberjobsfailure' THEN i.number_jobs_failure WHEN N'version' THEN i.[version]
        WHEN N'edition' THEN i.edition WHEN N'agentstatus' THEN i.agent_status WHEN N'owner' THEN i.[owner]
        WHEN N'location' THEN i.location WHEN N'comments' THEN i.comments END AS sort_value
INTO #instances
FROM dbo.instance i
WHERE i.managed = @Managed
  AND (NULLIF(@Filter_Owner, N'') IS NULL OR CHARINDEX(N',' + i.[owner] + N',', N',' + @Filter_Owner + N',') > 0)
  AND (NULLIF(@Filter_Location, N'') IS NULL OR CHARINDEX(N',' + i.location + N',', N',' + @Filter_Location + N',') > 0)
  AND (NULLIF(@Filter_Version, N'') IS NULL OR CHARINDEX(N',' + i.[version] + N',', N',' + @Filter_Version + N',') > 0)
  AND (NULLIF(@Filter_Edition, N'') IS NULL OR CHARINDEX(N',' + i.edition + N',', N',' + @Filter_Edition + N',') > 0)
  AND (NULLIF(@Filter_Status, N'') IS NULL OR CHARINDEX(N',' + CAST(i.[status] AS nvarchar(12)) + N',', N',' + @Filter_Status + N',') > 0)
  AND (NULLIF(@Filter_Agent_Status, N'') IS NULL OR CHARINDEX(N',' + CAST(i.agent_status AS nvarchar(12)) + N',', N',' + @Filter_Agent_Status + N',') > 0)
  AND (NULLIF(@Filter_Number_Jobs, N'') IS NULL OR EXISTS (SELECT 1 FROM dbo.f_RangeBounds(@Filter_Number_Jobs) r
      WHERE i.number_jobs BETWEEN r.low AND r.high))
  AND (NULLIF(@Filter_Number_Jobs_Failure, N'') IS NULL OR EXISTS (SELECT 1 FROM dbo.f_RangeBounds(@Filter_Number_Jobs_Failure) r
      WHERE i.number_jobs_failure BETWEEN r.low AND r.high))
  AND (NULLIF(@Filter_InstanceName, N'') IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_InstanceName) n WHERE CHARINDEX(REPLACE(n.item, N'♫', N','), i.[name]) > 0))
SELECT p.* FROM (
    SELECT i.*, ROW_NUMBER() OVER (ORDER BY CASE WHEN @Sort_Direction = 2 THEN NULL ELSE i.sort_value END ASC,
        CASE WHEN @Sort_Direction = 2 THEN i.sort_value END DESC, i.instance_id) AS row_num
    FROM #instances i) p
WHERE @Offset IS NULL OR @Limit IS NULL OR @Offset < 0 OR @Limit < 0 OR (p.row_num > @Offset AND p.row_num <= @Offset + @Limit)
ORDER BY p.row_num
SELECT ISNULL(SUM(number_jobs), 0) AS num_jobs, ISNULL(SUM(number_jobs_failure), 0) AS num_failed_jobs, COUNT(*) AS total FROM #instances
GO
IF OBJECT_ID(N'dbo.p_GetInstanceProperty') IS NOT NULL DROP PROCEDURE dbo.p_GetInstanceProperty
GO
-- the distinct values of an instance property among managed instances (lowest and highest for job counts)
CREATE PROCEDURE dbo.p_GetInstanceProperty
    @Field_Name nvarchar(128)
AS
DECLARE @f nvarchar(128) = LOWER(@Field_Name)
IF @f IN (N'numberjobs', N'numberjobsfailure')
    SELECT CAST(v AS nvarchar(12)) AS id, CAST(v AS nvarchar(12)) AS value
    FROM (SELECT MIN(CASE WHEN @f = N'numberjobs' THEN number_jobs ELSE number_jobs_failure END) AS lo,
                 MAX(CASE WHEN @f = N'numberjobs' THEN number_jobs ELSE number_jobs_failure END) AS hi
          FROM dbo.instance WHERE managed = 1) m
    CROSS APPLY (SELECT m.lo AS v UNION ALL SELECT m.hi) x
    WHERE v IS NOT NULL
ELSE
    SELECT DISTINCT v AS id, v AS value
    FROM (SELECT CASE @f WHEN N'owner' THEN [owner] WHEN N'location' THEN location WHEN N'version' THEN [version]
            WHEN N'edition' THEN edition WHEN N'name' THEN [name] WHEN N'instance' THEN [name] WHEN N'comments' THEN comments
            WHEN N'status' THEN CAST([status] AS nvarchar(12)) WHEN N'instancestatus' THEN CAST([status] AS nvarchar(12))
            WHEN N'agentstatus' THEN CAST(agent_status AS nvarchar(12)) END AS v
          FROM dbo.instance WHERE managed = 1) x
    WHERE v IS NOT NULL
GO
IF OBJECT_ID(N'dbo.p_UpdateInstanceStatus') IS NOT NULL DROP PROCEDURE dbo.p_UpdateInstanceStatus
GO
CREATE PROCEDURE dbo.p_UpdateInstanceStatus
    @Instance_ID int,
    @Status int
AS
UPDATE dbo.instance SET [status] = @Status WHERE instance_id = @Instance_ID
GO
IF OBJECT_ID(N'dbo.p_GetInstanceById') IS NOT NULL DROP PROCEDURE dbo.p_GetInstanceById
GO
CREATE PROCEDURE dbo.p_GetInstanceById
    @Instance_Id int,
    @Managed bit = 1
AS
SELECT i.*, s.instance_schedule_id, s.[enabled], s.freq_type, s.freq_interval, s.freq_subday_type, s.freq_subday_interval,
    s.freq_relative_interval, s.freq_recurrence_factor, s.active_start_datetime, s.active_end_datetime, s.active_start_date,
    s.active_start_time, s.active_end_date, s.active_end_time, s.no_endate_selected
FROM dbo.instance i LEFT JOIN dbo.schedule_maintenance s ON s.instance_id = i.instance_id
WHERE i.instance_id = @Instance_Id AND i.managed = @Managed
GO
IF OBJECT_ID(N'dbo.p_GetInstanceByName') IS NOT NULL DROP PROCEDURE dbo.p_GetInstanceByName
GO
CREATE PROCEDURE dbo.p_GetInstanceByName
    @Instance_Name nvarchar(256),
    @Managed bit = 1
AS
SELECT i.* FROM dbo.instance i WHERE i.[name] = @Instance_Name AND i.managed = @Managed
GO
IF OBJECT_ID(N'dbo.p_GetInstanceWmiDetails') IS NOT NULL DROP PROCEDURE dbo.p_GetInstanceWmiDetails
GO
CREATE PROCEDURE dbo.p_GetInstanceWmiDetails
    @instanceName nvarchar(256)
AS
SELECT i.[name], i.wmi_user_account, i.wmi_password, i.wmi_authentication_type, i.time_difference, i.monitor_tasks
FROM dbo.instance i WHERE i.[name] = @instanceName AND i.managed = 1
GO
IF OBJECT_ID(N'dbo.p_CountManagedInstances') IS NOT NULL DROP PROCEDURE dbo.p_CountManagedInstances
GO
CREATE PROCEDURE dbo.p_CountManagedInstances
AS
SELECT COUNT(*) AS instance_count FROM dbo.instance WHERE managed = 1
GO
IF OBJECT_ID(N'dbo.p_UnManageInstances') IS NOT NULL DROP PROCEDURE dbo.p_UnManageInstances
GO
CREATE PROCEDURE dbo.p_UnManageInstances
    @List_IDs nvarchar(max)
AS
SET NOCOUNT ON
UPDATE dbo.instance SET managed = 0
WHERE CHARINDEX(N',' + CAST(instance_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') > 0
SELECT @@ROWCOUNT AS affected_rows
GO
IF OBJECT_ID(N'dbo.p_DeleteTasksOfInstance') IS NOT NULL DROP PROCEDURE dbo.p_DeleteTasksOfInstance
GO
CREATE PROCEDURE dbo.p_DeleteTasksOfInstance
    @Instance_ID int
AS
DELETE FROM dbo.task_history WHERE instance_id = @Instance_ID
DELETE FROM dbo.task WHERE instance_id = @Instance_ID
GO
IF OBJECT_ID(N'dbo.p_DeleteInstance') IS NOT NULL DROP PROCEDURE dbo.p_DeleteInstance
GO
-- the instance with the rows of its jobs, schedules, categories, alerts, maintenance and tags; its job chains lose the instance
CREATE PROCEDURE dbo.p_DeleteInstance
    @Instance_ID int
AS
SET NOCOUNT ON
DELETE FROM dbo.alert WHERE instance_id = @Instance_ID
DELETE FROM dbo.job_step_history WHERE instance_id = @Instance_ID
DELETE FROM dbo.job_history WHERE instance_id = @Instance_ID
DELETE FROM dbo.job_step WHERE job_id IN (SELECT job_id FROM dbo.job WHERE instance_id = @Instance_ID)
    AND job_id NOT IN (SELECT job_id FROM dbo.job WHERE instance_id <> @Instance_ID)
DELETE FROM dbo.job_schedule WHERE instance_id = @Instance_ID
DELETE FROM dbo.schedule_event WHERE schedule_id IN (SELECT schedule_id FROM dbo.schedule WHERE instance_id = @Instance_ID)
DELETE FROM dbo.schedule_range WHERE schedule_id IN (SELECT schedule_id FROM dbo.schedule WHERE instance_id = @Instance_ID)
DELETE FROM dbo.schedule WHERE instance_id = @Instance_ID
DELETE FROM dbo.job WHERE instance_id = @Instance_ID
DELETE FROM dbo.category WHERE instance_id = @Instance_ID
DELETE FROM dbo.schedule_maintenance WHERE instance_id = @Instance_ID
DELETE FROM dbo.instance_schedule_history WHERE instance_id = @Instance_ID
DELETE FROM dbo.instance_tag WHERE instance_id = @Instance_ID
UPDATE dbo.job_chains SET instance_id = NULL WHERE instance_id = @Instance_ID
DELETE FROM dbo.instance WHERE instance_id = @Instance_ID
SELECT @@ROWCOUNT AS affected_rows
GO
IF OBJECT_ID(N'dbo.p_AddUpdateSchedule') IS NOT NULL DROP PROCEDURE dbo.p_AddUpdateSchedule
GO
-- adds a schedule when @Schedule_ID is NULL (schedule_id), else updates it (affected_rows)
CREATE PROCEDURE dbo.p_AddUpdateSchedule
    @Schedule_ID int = NULL, @Instance_ID int = NULL, @Original_Schedule_ID int = NULL, @Name nvarchar(128) = NULL, @Enabled bit = 1,
    @Freq_Type int = 0, @Freq_Interval int = 0, @Freq_Subday_Type int = 0, @Freq_Subday_Interval int = 0, @Freq_Relative_Interval int = 0,
    @Freq_Recurrence_Factor int = 0, @Active_Start_Datetime datetime2 = NULL, @Active_End_Datetime datetime2 = NULL,
    @Datetime_Modified datetime2 = NULL
AS
SET NOCOUNT ON
IF @Schedule_ID IS NULL
BEGIN
    INSERT INTO dbo.schedule (instance_id, original_schedule_id, [name], [enabled], freq_type, freq_interval, freq_subday_type,
        freq_subday_interval, freq_relative_interval, freq_recurrence_factor, active_start_datetime, active_end_datetime, datetime_modified)
    VALUES (@Instance_ID, @Original_Schedule_ID, @Name, @Enabled, @Freq_Type, @Freq_Interval, @Freq_Subday_Type, @Freq_Subday_Interval,
        @Freq_Relative_Interval, @Freq_Recurrence_Factor, @Active_Start_Datetime, @Active_End_Datetime, @Datetime_Modified)
    SELECT CAST(SCOPE_IDENTITY() AS int) AS schedule_id
END
ELSE
BEGIN
    UPDATE dbo.schedule SET [name] = @Name, [enabled] = @Enabled, freq_type = @Freq_Type, freq_interval = @Freq_Interval,
        freq_subday_type = @Freq_Subday_Type, freq_subday_interval = @Freq_Subday_Interval, freq_relative_interval = @Freq_Relative_Interval,
        freq_recurrence_factor = @Freq_Recurrence_Factor, active_start_datetime = @Active_Start_Datetime,
        active_end_datetime = @Active_End_Datetime, datetime_modified = @Datetime_Modified
    WHERE schedule_id = @Schedule_ID
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_GetScheduleIdByOriginalId') IS NOT NULL DROP PROCEDURE dbo.p_GetScheduleIdByOriginalId
GO
CREATE PROCEDURE dbo.p_GetScheduleIdByOriginalId
    @Instance_ID int,
    @Original_Schedule_ID int
AS
SELECT schedule_id FROM dbo.schedule WHERE instance_id = @Instance_ID AND original_schedule_id = @Original_Schedule_ID
GO
IF OBJECT_ID(N'dbo.p_GetAllSchedules') IS NOT NULL DROP PROCEDURE dbo.p_GetAllSchedules
GO
CREATE PROCEDURE dbo.p_GetAllSchedules
AS
SELECT schedule_id, instance_id, [name], [enabled], freq_type, freq_interval, freq_subday_type, freq_subday_interval,
    freq_relative_interval, freq_recurrence_factor, active_start_datetime, active_end_datetime
FROM dbo.schedule
GO
IF OBJECT_ID(N'dbo.p_DeleteSchedulesNotIn') IS NOT NULL DROP PROCEDURE dbo.p_DeleteSchedulesNotIn
GO
-- the schedules of the instance whose ids are not in the comma-separated list, with their links and generated runs
CREATE PROCEDURE dbo.p_DeleteSchedulesNotIn
    @Instance_ID int,
    @List_IDs nvarchar(max)
AS
SET NOCOUNT ON
SELECT schedule_id INTO #gone FROM dbo.schedule
WHERE instance_id = @Instance_ID AND CHARINDEX(N',' + CAST(schedule_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') = 0
DELETE FROM dbo.job_schedule WHERE schedule_id IN (SELECT schedule_id FROM #gone)
DELETE FROM dbo.schedule_event WHERE schedule_id IN (SELECT schedule_id FROM #gone)
DELETE FROM dbo.schedule_range WHERE schedule_id IN (SELECT schedule_id FROM #gone)
DELETE FROM dbo.schedule WHERE schedule_id IN (SELECT schedule_id FROM #gone)
SELECT @@ROWCOUNT AS affected_rows
GO
IF OBJECT_ID(N'dbo.p_GetScheduleDescription') IS NOT NULL DROP PROCEDURE dbo.p_GetScheduleDescription
GO
-- a sentence for a SQL Agent schedule, as SQL Server Management Studio words it
CREATE PROCEDURE dbo.p_GetScheduleDescription
    @Freq_type int, @Freq_interval int, @Freq_recurrence_factor int, @Freq_relative_interval int, @Freq_subday_type int,
    @Freq_subday_interval nvarchar(12), @Active_start_time int, @Active_end_time int, @Active_start_date nvarchar(12)
AS
DECLARE @start nvarchar(8) = STUFF(STUFF(RIGHT(N'00000' + CAST(@Active_start_time AS nvarchar(6)), 6), 5, 0, N':'), 3, 0, N':'),
        @end nvarchar(8) = STUFF(STUFF(RIGHT(N'00000' + CAST(@Active_end_time AS nvarchar(6)), 6), 5, 0, N':'), 3, 0, N':'),
        @days nvarchar(200) = N'', @text nvarchar(1000)
IF @Freq_type = 8
    SELECT @days = @days + CASE WHEN @Freq_interval & v = v THEN n + N', ' ELSE N'' END
    FROM (SELECT 1 AS v, N'Sunday' AS n UNION ALL SELECT 2, N'Monday' UNION ALL SELECT 4, N'Tuesday' UNION ALL SELECT 8, N'Wednesday'
          UNION ALL SELECT 16, N'Thursday' UNION ALL SELECT 32, N'Friday' UNION ALL SELECT 64, N'Saturday') d
SET @text = CASE @Freq_type
    WHEN 1 THEN N'Occurs on ' + STUFF(STUFF(@Active_start_date, 7, 0, N'-'), 5, 0, N'-') + N' at ' + @start
    WHEN 4 THEN N'Occurs every ' + CAST(@Freq_interval AS nvarchar(12)) + N' day(s)'
    WHEN 8 THEN N'Occurs every ' + CAST(@Freq_recurrence_factor AS nvarchar(12)) + N' week(s) on '
        + CASE WHEN LEN(@days) > 0 THEN LEFT(@days, LEN(@days) - 1) ELSE N'' END
    WHEN 16 THEN N'Occurs every ' + CAST(@Freq_recurrence_factor AS nvarchar(12)) + N' month(s) on day ' + CAST(@Freq_interval AS nvarchar(12))
    WHEN 32 THEN N'Occurs every ' + CAST(@Freq_recurrence_factor AS nvarchar(12)) + N' month(s) on the '
        + CASE @Freq_relative_interval WHEN 1 THEN N'first' WHEN 2 THEN N'second' WHEN 4 THEN N'third' WHEN 8 THEN N'fourth' ELSE N'last' END + N' '
        + CASE @Freq_interval WHEN 1 THEN N'Sunday' WHEN 2 THEN N'Monday' WHEN 3 THEN N'Tuesday' WHEN 4 THEN N'Wednesday' WHEN 5 THEN N'Thursday'
            WHEN 6 THEN N'Friday' WHEN 7 THEN N'Saturday' WHEN 8 THEN N'day' WHEN 9 THEN N'weekday' ELSE N'weekend day' END
    WHEN 64 THEN N'Start automatically when SQL Server Agent starts'
    WHEN 128 THEN N'Start whenever the CPUs become idle'
    ELSE N'' END
IF @Freq_type IN (4, 8, 16, 32)
    SET @text = @text + CASE @Freq_subday_type
        WHEN 1 THEN N' at ' + @start
        WHEN 2 THEN N' every ' + @Freq_subday_interval + N' second(s) between ' + @start + N' and ' + @end
        WHEN 4 THEN N' every ' + @Freq_subday_interval + N' minute(s) between ' + @start + N' and ' + @end
        WHEN 8 THEN N' every ' + @Freq_subday_interval + N' hour(s) between ' + @start + N' and ' + @end
        ELSE N'' END
        + N'. Schedule will be used starting on ' + STUFF(STUFF(@Active_start_date, 7, 0, N'-'), 5, 0, N'-') + N'.'
SELECT @text AS [Description]
GO
IF OBJECT_ID(N'dbo.p_GetCategoryIdByOriginalId') IS NOT NULL DROP PROCEDURE dbo.p_GetCategoryIdByOriginalId
GO
CREATE PROCEDURE dbo.p_GetCategoryIdByOriginalId
    @Instance_ID int,
    @Original_Category_ID int
AS
SELECT category_id FROM dbo.category WHERE instance_id = @Instance_ID AND original_category_id = @Original_Category_ID
GO
IF OBJECT_ID(N'dbo.p_AddUpdateCategory') IS NOT NULL DROP PROCEDURE dbo.p_AddUpdateCategory
GO
-- adds a category when @Category_ID is NULL (category_id), else renames it (affected_rows)
CREATE PROCEDURE dbo.p_AddUpdateCategory
    @Category_ID int = NULL,
    @Instance_ID int = NULL,
    @Original_Category_ID int = NULL,
    @Name nvarchar(128)
AS
SET NOCOUNT ON
IF @Category_ID IS NULL
BEGIN
    INSERT INTO dbo.category (instance_id, original_category_id, [name]) VALUES (@Instance_ID, @Original_Category_ID, @Name)
    SELECT CAST(SCOPE_IDENTITY() AS int) AS category_id
END
ELSE
BEGIN
    UPDATE dbo.category SET [name] = @Name WHERE category_id = @Category_ID
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_DeleteCategoriesNotIn') IS NOT NULL DROP PROCEDURE dbo.p_DeleteCategoriesNotIn
GO
CREATE PROCEDURE dbo.p_DeleteCategoriesNotIn
    @Instance_ID int,
    @List_IDs nvarchar(max)
AS
SET NOCOUNT ON
DELETE FROM dbo.category
WHERE instance_id = @Instance_ID AND CHARINDEX(N',' + CAST(category_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') = 0
SELECT @@ROWCOUNT AS affected_rows
GO
IF OBJECT_ID(N'dbo.p_AddUpdateTask') IS NOT NULL DROP PROCEDURE dbo.p_AddUpdateTask
GO
-- adds a task when @NewTask is 1, else updates task @TaskId; returns task_id
CREATE PROCEDURE dbo.p_AddUpdateTask
    @NewTask bit, @TaskId int, @Instance_ID int, @TaskName nvarchar(256), @ServerName nvarchar(256), @XmlData xml,
    @TaskPath nvarchar(256), @Status int, @Scheduled bit, @Enabled bit, @Next_Run datetime2, @Last_Run datetime2, @Last_Run_Outcome int
AS
SET NOCOUNT ON
IF @NewTask = 1
BEGIN
    INSERT INTO dbo.task (instance_id, task_name, server_name, task_path, xml_data, [enabled], [status], scheduled, next_run, last_run, last_run_outcome)
    VALUES (@Instance_ID, @TaskName, @ServerName, @TaskPath, @XmlData, @Enabled, @Status, @Scheduled, @Next_Run, @Last_Run, @Last_Run_Outcome)
    SET @TaskId = SCOPE_IDENTITY()
END
ELSE
    UPDATE dbo.task SET instance_id = @Instance_ID, task_name = @TaskName, server_name = @ServerName, task_path = @TaskPath,
        xml_data = @XmlData, [enabled] = @Enabled, [status] = @Status, scheduled = @Scheduled, next_run = @Next_Run,
        last_run = @Last_Run, last_run_outcome = @Last_Run_Outcome
    WHERE task_id = @TaskId
SELECT @TaskId AS task_id
GO
