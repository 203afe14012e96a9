IF OBJECT_ID(N'dbo.p_GetTaskByIdFull') IS NOT NULL DROP PROCEDURE dbo.p_GetTaskByIdFull
GO
CREATE PROCEDURE dbo.p_GetTaskByIdFull
    @task_id int
AS
BEGIN
    SET NOCOUNT ON
    SELECT t.task_id, t.task_name, t.status, t.scheduled, t.enabled, t.server_name, t.next_run, t.last_run, t.task_path, t.last_run_outcome FROM dbo.task t WHERE t.task_id = @task_id
END
GO
IF OBJECT_ID(N'dbo.p_GetTasksByIdFull') IS NOT NULL DROP PROCEDURE dbo.p_GetTasksByIdFull
GO
CREATE PROCEDURE dbo.p_GetTasksByIdFull
    @List_IDs nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON
    SELECT t.task_id, t.task_name, t.status, t.scheduled, t.enabled, t.server_name, t.next_run, t.last_run, t.task_path, t.last_run_outcome FROM dbo.task t
    WHERE CHARINDEX(N',' + CAST(t.task_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') > 0
END
GO
IF OBJECT_ID(N'dbo.p_GetTaskXML') IS NOT NULL DROP PROCEDURE dbo.p_GetTaskXML
GO
CREATE PROCEDURE dbo.p_GetTaskXML
    @taskName nvarchar(256) = NULL,
    @serverName nvarchar(256) = NULL,
    @taskId int
AS
BEGIN
    SET NOCOUNT ON
    SELECT t.xml_data, i.name, t.enabled
    FROM dbo.task t INNER JOIN dbo.instance i ON i.instance_id = t.instance_id
    WHERE t.task_id = @taskId
END
GO
IF OBJECT_ID(N'dbo.p_GetTasks') IS NOT NULL DROP PROCEDURE dbo.p_GetTasks
GO
CREATE PROCEDURE dbo.p_GetTasks
    @Offset int = 0,
    @Limit int = 2147483647,
    @Sort_Field nvarchar(50) = NULL,
    @Sort_Direction int = NULL,
    @Filter_Status nvarchar(max) = NULL,
    @Filter_Task nvarchar(max) = NULL,
    @Filter_Enabled nvarchar(max) = NULL,
    @Filter_Server nvarchar(max) = NULL,
    @Filter_LastRunOutcome nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON

    SELECT t.task_id, t.task_name, t.status, t.scheduled, t.enabled, t.server_name, t.next_run, t.last_run, t.task_path, t.last_run_outcome, s.sort_key
    INTO #tasks
    FROM dbo.task t
        CROSS APPLY (SELECT CASE
            WHEN @Sort_Field IN (N'name', N'taskname') THEN CAST(t.task_name AS sql_variant)
            WHEN @Sort_Field = N'servername' THEN t.server_name
            WHEN @Sort_Field IN (N'status', N'taskstatus') THEN t.status
            WHEN @Sort_Field = N'enabled' THEN t.enabled
            WHEN @Sort_Field = N'scheduled' THEN t.scheduled
            WHEN @Sort_Field IN (N'path', N'taskpath') THEN t.task_path
            WHEN @Sort_Field = N'nextrun' THEN t.next_run
            WHEN @Sort_Field = N'lastrun' THEN t.last_run
            WHEN @Sort_Field IN (N'lastrunoutcome', N'tasklastrunoutcome') THEN t.last_run_outcome
        END AS sort_key) s
    WHERE (@Filter_Status IS NULL OR CHARINDEX(N',' + CAST(t.status AS nvarchar(10)) + N',', N',' + @Filter_Status + N',') > 0)
        AND (@Filter_Enabled IS NULL OR CHARINDEX(N',' + CAST(t.enabled AS nvarchar(1)) + N',', N',' + @Filter_Enabled + N',') > 0)
        AND (@Filter_LastRunOutcome IS NULL OR CHARINDEX(N',' + REPLACE(t.last_run_outcome, N',', NCHAR(9835)) + N',', N',' + @Filter_LastRunOutcome + N',') > 0)
        AND (@Filter_Task IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_Task) n
            WHERE t.task_name LIKE N'%' + REPLACE(n.item, NCHAR(9835), N',') + N'%'))
        AND (@Filter_Server IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_Server) n
            WHERE t.server_name LIKE N'%' + REPLACE(n.item, NCHAR(9835), N',') + N'%'))

    SELECT task_id, task_name, status, scheduled, enabled, server_name, next_run, last_run, task_path, last_run_outcome
    FROM (SELECT *, ROW_NUMBER() OVER (ORDER BY CASE WHEN @Sort_Direction = 2 THEN sort_key END DESC, sort_key, task_id) AS rn
          FROM #tasks) p
    WHERE rn > @Offset AND rn - @Offset <= @Limit
    ORDER BY rn

    SELECT COUNT(CASE WHEN last_run_outcome <> N'0' THEN 1 END) AS failed, COUNT(CASE WHEN status = 3 THEN 1 END) AS running,
        COUNT(CASE WHEN scheduled = 1 THEN 1 END) AS scheduled, COUNT(*) AS total
    FROM #tasks
END
GO
IF OBJECT_ID(N'dbo.p_GetTaskSummary') IS NOT NULL DROP PROCEDURE dbo.p_GetTaskSummary
GO
CREATE PROCEDURE dbo.p_GetTaskSummary
AS
BEGIN
    SET NOCOUNT ON
    SELECT COUNT(CASE WHEN last_run_outcome <> N'0' THEN 1 END) AS failed, COUNT(CASE WHEN status = 3 THEN 1 END) AS running,
        COUNT(CASE WHEN scheduled = 1 THEN 1 END) AS scheduled, COUNT(*) AS total,
        COUNT(CASE WHEN enabled = 0 THEN 1 END) AS disabled_task
    FROM dbo.task
END
GO
IF OBJECT_ID(N'dbo.p_GetTaskProperty') IS NOT NULL DROP PROCEDURE dbo.p_GetTaskProperty
GO
CREATE PROCEDURE dbo.p_GetTaskProperty
    @Field_Name nvarchar(128)
AS
BEGIN
    SET NOCOUNT ON
    SELECT DISTINCT v AS id, v AS value
    FROM (SELECT CASE
            WHEN @Field_Name IN (N'name', N'taskname') THEN t.task_name
            WHEN @Field_Name = N'servername' THEN t.server_name
            WHEN @Field_Name IN (N'status', N'taskstatus') THEN CAST(t.status AS nvarchar(10))
            WHEN @Field_Name IN (N'path', N'taskpath') THEN t.task_path
            WHEN @Field_Name IN (N'lastrunoutcome', N'tasklastrunoutcome') THEN t.last_run_outcome
          END AS v
          FROM dbo.task t) p
    WHERE v IS NOT NULL
END
GO
IF OBJECT_ID(N'dbo.p_GetTasksHistories') IS NOT NULL DROP PROCEDURE dbo.p_GetTasksHistories
GO
CREATE PROCEDURE dbo.p_GetTasksHistories
    @Offset int = NULL,
    @Limit int = NULL,
    @Sort_Field nvarchar(50) = NULL,
    @Sort_Direction int = NULL,
    @Filter_TaskStatus nvarchar(max) = NULL,
    @Filter_ServerName nvarchar(max) = NULL,
    @Filter_TaskName nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON

    -- every row: the caller cuts the page
    SELECT t.task_id, t.task_name, t.status, t.server_name, t.next_run, h.date_time AS last_run, t.last_run_outcome, h.task_level
    FROM dbo.task_history h
        INNER JOIN dbo.task t ON t.task_path = h.task_path AND t.server_name = h.server_name AND t.instance_id = h.instance_id
        CROSS APPLY (SELECT CASE
            WHEN @Sort_Field IN (N'name', N'taskname') THEN CAST(t.task_name AS sql_variant)
            WHEN @Sort_Field = N'servername' THEN t.server_name
            WHEN @Sort_Field IN (N'status', N'taskstatus') THEN t.status
            WHEN @Sort_Field = N'enabled' THEN t.enabled
            WHEN @Sort_Field = N'scheduled' THEN t.scheduled
            WHEN @Sort_Field IN (N'path', N'taskpath') THEN t.task_path
            WHEN @Sort_Field = N'nextrun' THEN t.next_run
            WHEN @Sort_Field = N'lastrun' THEN h.date_time
            WHEN @Sort_Field IN (N'lastrunoutcome', N'tasklastrunoutcome') THEN t.last_run_outcome
            WHEN @Sort_Field IN (N'level', N'tasklevel') THEN h.task_level
        END AS sort_key) s
    WHERE (@Filter_TaskStatus IS NULL OR CHARINDEX(N',' + CAST(t.status AS nvarchar(10)) + N',', N',' + @Filter_TaskStatus + N',') > 0)
        AND (@Filter_TaskName IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_TaskName) n
            WHERE t.task_name LIKE N'%' + REPLACE(n.item, NCHAR(9835), N',') + N'%'))
        AND (@Filter_ServerName IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_ServerName) n
            WHERE t.server_name LIKE N'%' + REPLACE(n.item, NCHAR(9835), N',') + N'%'))
    ORDER BY CASE WHEN @Sort_Direction = 2 THEN s.sort_key END DESC, s.sort_key, h.date_time DESC

    SELECT @@ROWCOUNT AS total_count
END
GO
IF OBJECT_ID(N'dbo.p_GetTaskHistoryProperty') IS NOT NULL DROP PROCEDURE dbo.p_GetTaskHistoryProperty
GO
CREATE PROCEDURE dbo.p_GetTaskHistoryProperty
    @Field_Name nvarchar(128)
AS
BEGIN
    SET NOCOUNT ON
    SELECT DISTINCT v AS id, v AS value
    FROM (SELECT CASE
            WHEN @Field_Name IN (N'name', N'taskname') THEN t.task_name
            WHEN @Field_Name = N'servername' THEN t.server_name
            WHEN @Field_Name IN (N'status', N'taskstatus') THEN CAST(t.status AS nvarchar(10))
            WHEN @Field_Name IN (N'level', N'tasklevel') THEN h.task_level
          END AS v
          FROM dbo.task_history h
        INNER JOIN dbo.task t ON t.task_path = h.task_path AND t.server_name = h.server_name AND t.instance_id = h.instance_id) p
    WHERE v IS NOT NULL
END
GO
IF OBJECT_ID(N'dbo.p_GetTaskScheduleProperty') IS NOT NULL DROP PROCEDURE dbo.p_GetTaskScheduleProperty
GO
CREATE PROCEDURE dbo.p_GetTaskScheduleProperty
    @Field_Name nvarchar(128)
AS
BEGIN
    SET NOCOUNT ON
    SELECT DISTINCT v AS id, v AS value
    FROM (SELECT CASE
            WHEN @Field_Name = N'taskname' THEN t.task_name
            WHEN @Field_Name = N'servername' THEN t.server_name
            WHEN @Field_Name = N'status' THEN CAST(t.status AS nvarchar(10))
            WHEN @Field_Name = N'instancename' THEN i.name
          END AS v
          FROM dbo.task t INNER JOIN dbo.instance i ON i.instance_id = t.instance_id) p
    WHERE v IS NOT NULL
END
GO
IF OBJECT_ID(N'dbo.p_GetPastTaskSchedules') IS NOT NULL DROP PROCEDURE dbo.p_GetPastTaskSchedules
GO
CREATE PROCEDURE dbo.p_GetPastTaskSchedules
    @Start_Time datetime2,
    @Instance_Name nvarchar(256),
    @End_Time datetime2
AS
BEGIN
    SET NOCOUNT ON
    SELECT h.task_level, h.server_name, h.date_time, t.task_name
    FROM dbo.task_history h
        INNER JOIN dbo.task t ON t.task_path = h.task_path AND t.server_name = h.server_name AND t.instance_id = h.instance_id
        INNER JOIN dbo.instance i ON i.instance_id = h.instance_id
    WHERE i.name = @Instance_Name AND h.date_time BETWEEN @Start_Time AND @End_Time
    ORDER BY h.date_time
END
GO
IF OBJECT_ID(N'dbo.p_GetTaskSchedules') IS NOT NULL DROP PROCEDURE dbo.p_GetTaskSchedules
GO
CREATE PROCEDURE dbo.p_GetTaskSchedules
AS
BEGIN
    SET NOCOUNT ON
    -- one row per trigger in the stored XML (a task definition or a serialized WindowsTask)
    SELECT t.task_id, ROW_NUMBER() OVER (PARTITION BY t.task_id ORDER BY t.task_id) AS trigger_id
    FROM dbo.task t
        CROSS APPLY t.xml_data.nodes('/*/*[local-name() = "Triggers" or local-name() = "taskTriggers"]/*') x(n)
END
GO
IF OBJECT_ID(N'dbo.p_GetTasksInstance') IS NOT NULL DROP PROCEDURE dbo.p_GetTasksInstance
GO
CREATE PROCEDURE dbo.p_GetTasksInstance
    @taskId nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON
    SELECT i.name FROM dbo.task t INNER JOIN dbo.instance i ON i.instance_id = t.instance_id WHERE t.task_id = @taskId
END
GO
IF OBJECT_ID(N'dbo.p_UpdateTaskStatus') IS NOT NULL DROP PROCEDURE dbo.p_UpdateTaskStatus
GO
CREATE PROCEDURE dbo.p_UpdateTaskStatus
    @TaskId int,
    @Status int,
    @Enabled bit
AS
BEGIN
    SET NOCOUNT ON
    UPDATE dbo.task SET status = @Status, enabled = @Enabled WHERE task_id = @TaskId
END
GO
IF OBJECT_ID(N'dbo.p_DeleteTask') IS NOT NULL DROP PROCEDURE dbo.p_DeleteTask
GO
CREATE PROCEDURE dbo.p_DeleteTask
    @List_IDs nvarchar(max) = NULL,
    @List_Names nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    DELETE FROM dbo.task
    WHERE CHARINDEX(N',' + CAST(task_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') > 0
        OR CHARINDEX(N',' + task_name + N',', N',' + @List_Names + N',') > 0
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_GetTaskIDByName') IS NOT NULL DROP PROCEDURE dbo.p_GetTaskIDByName
GO
CREATE PROCEDURE dbo.p_GetTaskIDByName
    @TaskName nvarchar(256),
    @TaskPath nvarchar(3500),
    @ServerName nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON
    SELECT task_id FROM dbo.task WHERE task_name = @TaskName AND task_path = @TaskPath AND server_name = @ServerName
END
GO
IF OBJECT_ID(N'dbo.p_AddTaskXml') IS NOT NULL DROP PROCEDURE dbo.p_AddTaskXml
GO
CREATE PROCEDURE dbo.p_AddTaskXml
    @CreateOrUpdate bit,
    @TaskId int,
    @InstanceId int,
    @TaskName nvarchar(256),
    @ServerName nvarchar(256),
    @xmldata xml,
    @Path nvarchar(3500),
    @Enabled bit,
    @Status int,
    @Scheduled bit
AS
BEGIN
    SET NOCOUNT ON
    IF @CreateOrUpdate = 1
    BEGIN
        UPDATE dbo.task
        SET instance_id = @InstanceId, task_name = @TaskName, server_name = @ServerName, xml_data = @xmldata,
            task_path = @Path, enabled = @Enabled, status = @Status, scheduled = @Scheduled
        WHERE task_id = @TaskId
        SELECT @TaskId AS task_id
    END
    ELSE
    BEGIN
        INSERT INTO dbo.task (instance_id, task_name, server_name, xml_data, task_path, enabled, status, scheduled)
        VALUES (@InstanceId, @TaskName, @ServerName, @xmldata, @Path, @Enabled, @Status, @Scheduled)
        SELECT CAST(SCOPE_IDENTITY() AS int) AS task_id
    END
END
GO
IF OBJECT_ID(N'dbo.p_GetServerNameforTasks') IS NOT NULL DROP PROCEDURE dbo.p_GetServerNameforTasks
GO
CREATE PROCEDURE dbo.p_GetServerNameforTasks
    @TaskName nvarchar(256),
    @TaskPath nvarchar(3500),
    @InstanceName nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON
    SELECT t.server_name
    FROM dbo.task t INNER JOIN dbo.instance i ON i.instance_id = t.instance_id
    WHERE i.name = @InstanceName AND t.task_name = @TaskName AND t.task_path = @TaskPath
END
GO
IF OBJECT_ID(N'dbo.p_CheckMonitoredTaskStatus') IS NOT NULL DROP PROCEDURE dbo.p_CheckMonitoredTaskStatus
GO
CREATE PROCEDURE dbo.p_CheckMonitoredTaskStatus
    @instance_name nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON
    SELECT instance_id FROM dbo.instance WHERE name = @instance_name AND monitor_tasks = 1
END
GO
IF OBJECT_ID(N'dbo.p_GetInstanceAvailability') IS NOT NULL DROP PROCEDURE dbo.p_GetInstanceAvailability
GO
CREATE PROCEDURE dbo.p_GetInstanceAvailability
AS
BEGIN
    SET NOCOUNT ON
    -- the managed instances that are online (InstanceStatus.Online)
    SELECT name FROM dbo.instance WHERE status = 1 AND managed = 1
END
GO
IF OBJECT_ID(N'dbo.p_CheckTaskHistoryEntries') IS NOT NULL DROP PROCEDURE dbo.p_CheckTaskHistoryEntries
GO
CREATE PROCEDURE dbo.p_CheckTaskHistoryEntries
    @task_path nvarchar(3500),
    @datetime datetime2,
    @event_id int,
    @server_name nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON
    -- the caller reads the count from the second result set
    SELECT history_id FROM dbo.task_history
    WHERE task_path = @task_path AND date_time = @datetime AND event_id = @event_id AND server_name = @server_name
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_AddUpdateTaskHistories') IS NOT NULL DROP PROCEDURE dbo.p_AddUpdateTaskHistories
GO
CREATE PROCEDURE dbo.p_AddUpdateTaskHistories
    @NewHistory bit,
    @HistoryId int = NULL,
    @InstanceId int,
    @DateTime datetime2,
    @TaskLevel nvarchar(50) = NULL,
    @TaskPath nvarchar(3500),
    @EventId int = NULL,
    @TaskCategory nvarchar(256) = NULL,
    @OperationalCode nvarchar(256) = NULL,
    @CorrelationId nvarchar(256) = NULL,
    @Computer nvarchar(256) = NULL,
    @Server_name nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON
    IF @NewHistory = 1
        INSERT INTO dbo.task_history (instance_id, server_name, task_path, date_time, event_id, task_level, task_category,
            operational_code, correlation_id, computer)
        VALUES (@InstanceId, @Server_name, @TaskPath, @DateTime, @EventId, @TaskLevel, @TaskCategory, @OperationalCode,
            @CorrelationId, @Computer)
    ELSE
        UPDATE dbo.task_history
        SET instance_id = @InstanceId, server_name = @Server_name, task_path = @TaskPath, date_time = @DateTime,
            event_id = @EventId, task_level = @TaskLevel, task_category = @TaskCategory,
            operational_code = @OperationalCode, correlation_id = @CorrelationId, computer = @Computer
        WHERE history_id = @HistoryId
END
GO
IF OBJECT_ID(N'dbo.p_GetTaskHistoryById') IS NOT NULL DROP PROCEDURE dbo.p_GetTaskHistoryById
GO
CREATE PROCEDURE dbo.p_GetTaskHistoryById
    @Task_History_Id int
AS
BEGIN
    SET NOCOUNT ON
    SELECT history_id, server_name, event_id, task_category, task_level, operational_code, date_time
    FROM dbo.task_history WHERE history_id = @Task_History_Id
END
GO
IF OBJECT_ID(N'dbo.p_DeleteUnMonitoredTaskData') IS NOT NULL DROP PROCEDURE dbo.p_DeleteUnMonitoredTaskData
GO
CREATE PROCEDURE dbo.p_DeleteUnMonitoredTaskData
    @instance_ID int
AS
BEGIN
    SET NOCOUNT ON
    DELETE FROM dbo.task_history WHERE instance_id = @instance_ID
    DELETE FROM dbo.task WHERE instance_id = @instance_ID
END
GO
IF OBJECT_ID(N'dbo.p_GetCurrentAuthor') IS NOT NULL DROP PROCEDURE dbo.p_GetCurrentAuthor
GO
CREATE PROCEDURE dbo.p_GetCurrentAuthor
    @instance_Name nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON
    SELECT wmi_user_account, user_account FROM dbo.instance WHERE name = @instance_Name
END
GO
