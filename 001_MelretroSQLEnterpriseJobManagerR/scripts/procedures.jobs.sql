IF OBJECT_ID(N'dbo.p_AddUpdateJob') IS NOT NULL DROP PROCEDURE dbo.p_AddUpdateJob
GO
CREATE PROCEDURE dbo.p_AddUpdateJob
    @IsNew int,
    @Job_ID int,
    @Instance_ID int = NULL,
    @Category_ID int = NULL,
    @Original_Job_ID uniqueidentifier = NULL,
    @Name nvarchar(256),
    @Status int,
    @Scheduled bit,
    @Enabled bit,
    @UpdatedByUserID int = NULL,
    @UpdatedByUserName nvarchar(256) = NULL,
    @HasMaintenanceMode int = 0,
    @DisabledBy int = 0,
    @Next_Run datetime2 = NULL,
    @Last_Run datetime2 = NULL,
    @Last_Run_Duration bigint = NULL,
    @Last_Run_Outcome int = NULL,
    @Start_Datetime datetime2 = NULL,
    @Owner nvarchar(256) = NULL
AS
BEGIN
    SET NOCOUNT ON
    IF @IsNew = 1
    BEGIN
        INSERT INTO dbo.job (job_id, instance_id, category_id, original_job_id, name, status, scheduled, enabled, next_run, last_run,
            last_run_duration, last_run_outcome, start_datetime, owner, updatedbyuser_id, updatedbyuser_name, has_maintmode, disabled_by)
        VALUES (@Job_ID, @Instance_ID, @Category_ID, @Original_Job_ID, @Name, @Status, @Scheduled, @Enabled, @Next_Run, @Last_Run,
            @Last_Run_Duration, @Last_Run_Outcome, @Start_Datetime, @Owner, @UpdatedByUserID, @UpdatedByUserName, @HasMaintenanceMode, @DisabledBy)
        SELECT @Job_ID AS job_id
        RETURN
    END
    UPDATE dbo.job
    SET category_id = @Category_ID, name = @Name, status = @Status, scheduled = @Scheduled, enabled = @Enabled,
        updatedbyuser_id = @UpdatedByUserID, updatedbyuser_name = @UpdatedByUserName, has_maintmode = @HasMaintenanceMode,
        disabled_by = @DisabledBy, next_run = ISNULL(@Next_Run, next_run), last_run = ISNULL(@Last_Run, last_run),
        last_run_duration = ISNULL(@Last_Run_Duration, last_run_duration), last_run_outcome = ISNULL(@Last_Run_Outcome, last_run_outcome),
        start_datetime = ISNULL(@Start_Datetime, start_datetime), owner = ISNULL(@Owner, owner)
    WHERE job_id = @Job_ID
    SELECT @@ROWCOUNT AS affected_rows
    SELECT TOP 1 last_run_duration FROM dbo.job WHERE job_id = @Job_ID
END
GO
IF OBJECT_ID(N'dbo.p_AddUpdateJobStep') IS NOT NULL DROP PROCEDURE dbo.p_AddUpdateJobStep
GO
CREATE PROCEDURE dbo.p_AddUpdateJobStep
    @Step_ID int = NULL,
    @Job_ID int = NULL,
    @Original_Step_ID int = NULL,
    @Name nvarchar(128)
AS
BEGIN
    SET NOCOUNT ON
    IF @Step_ID IS NULL
    BEGIN
        INSERT INTO dbo.job_step (job_id, original_step_id, name) VALUES (@Job_ID, @Original_Step_ID, @Name)
        SELECT CAST(SCOPE_IDENTITY() AS int) AS step_id
        RETURN
    END
    UPDATE dbo.job_step SET name = @Name WHERE step_id = @Step_ID
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_AddJobSchedule') IS NOT NULL DROP PROCEDURE dbo.p_AddJobSchedule
GO
CREATE PROCEDURE dbo.p_AddJobSchedule
    @Job_Id int,
    @Schedule_Id int,
    @Instance_Id int
AS
BEGIN
    SET NOCOUNT ON
    IF NOT EXISTS (SELECT 1 FROM dbo.job_schedule WHERE job_id = @Job_Id AND schedule_id = @Schedule_Id AND instance_id = @Instance_Id)
        INSERT INTO dbo.job_schedule (job_id, schedule_id, instance_id) VALUES (@Job_Id, @Schedule_Id, @Instance_Id)
    SELECT COUNT(*) AS affected_rows FROM dbo.job_schedule
    WHERE job_id = @Job_Id AND schedule_id = @Schedule_Id AND instance_id = @Instance_Id
END
GO
IF OBJECT_ID(N'dbo.p_AddJobHistory') IS NOT NULL DROP PROCEDURE dbo.p_AddJobHistory
GO
-- @Step_ID is the step's id on the instance; 0 is the outcome of the whole job
CREATE PROCEDURE dbo.p_AddJobHistory
    @Job_ID int,
    @Step_ID int,
    @Step_Name nvarchar(128) = NULL,
    @Message nvarchar(4000) = NULL,
    @Run_Status int,
    @Run_Datetime datetime2,
    @Run_Duration int,
    @Instance_ID int,
    @Last_Remote_Job_History_ID int,
    @CPUCycles decimal(18, 0) = NULL
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @id int
    IF @Step_ID = 0
    BEGIN
        INSERT INTO dbo.job_history (job_id, instance_id, message, run_status, run_datetime, run_duration, cpu_cycles, original_history_id)
        VALUES (@Job_ID, @Instance_ID, @Message, @Run_Status, @Run_Datetime, @Run_Duration, @CPUCycles, @Last_Remote_Job_History_ID)
        SET @id = SCOPE_IDENTITY()
    END
    ELSE
    BEGIN
        INSERT INTO dbo.job_step_history (job_id, instance_id, step_id, original_step_id, step_name, message, run_status, run_datetime,
            run_duration, cpu_cycles, original_history_id)
        SELECT @Job_ID, @Instance_ID, (SELECT TOP 1 step_id FROM dbo.job_step WHERE job_id = @Job_ID AND original_step_id = @Step_ID),
            @Step_ID, @Step_Name, @Message, @Run_Status, @Run_Datetime, @Run_Duration, @CPUCycles, @Last_Remote_Job_History_ID
        SET @id = SCOPE_IDENTITY()
    END
    UPDATE dbo.instance SET last_remote_job_history_id = @Last_Remote_Job_History_ID
    WHERE instance_id = @Instance_ID AND last_remote_job_history_id < @Last_Remote_Job_History_ID
    SELECT @id AS history_id
END
GO
IF OBJECT_ID(N'dbo.p_GetJobIdByOriginalId') IS NOT NULL DROP PROCEDURE dbo.p_GetJobIdByOriginalId
GO
CREATE PROCEDURE dbo.p_GetJobIdByOriginalId
    @Instance_ID int,
    @Original_Job_ID uniqueidentifier
AS
BEGIN
    SET NOCOUNT ON
    SELECT job_id FROM dbo.job WHERE instance_id = @Instance_ID AND original_job_id = @Original_Job_ID
END
GO
IF OBJECT_ID(N'dbo.p_GetJobStepIdByOriginalId') IS NOT NULL DROP PROCEDURE dbo.p_GetJobStepIdByOriginalId
GO
CREATE PROCEDURE dbo.p_GetJobStepIdByOriginalId
    @Job_ID int,
    @Original_Job_Step_ID int
AS
BEGIN
    SET NOCOUNT ON
    SELECT step_id FROM dbo.job_step WHERE job_id = @Job_ID AND original_step_id = @Original_Job_Step_ID
END
GO
IF OBJECT_ID(N'dbo.p_JobScheduleExist') IS NOT NULL DROP PROCEDURE dbo.p_JobScheduleExist
GO
CREATE PROCEDURE dbo.p_JobScheduleExist
    @Job_ID int,
    @Schedule_ID int,
    @Instance_ID int
AS
BEGIN
    SET NOCOUNT ON
    SELECT job_id, schedule_id FROM dbo.job_schedule
    WHERE job_id = @Job_ID AND schedule_id = @Schedule_ID AND instance_id = @Instance_ID
END
GO
IF OBJECT_ID(N'dbo.p_DeleteJob') IS NOT NULL DROP PROCEDURE dbo.p_DeleteJob
GO
-- deletes the jobs of the instance given by id or by name, with their steps, schedules, history and overlaps
CREATE PROCEDURE dbo.p_DeleteJob
    @Instance_ID int,
    @List_IDs nvarchar(max) = NULL,
    @List_Names nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @ids TABLE (job_id int PRIMARY KEY)
    INSERT INTO @ids SELECT job_id FROM dbo.job
    WHERE instance_id = @Instance_ID
        AND (CHARINDEX(N',' + CAST(job_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') > 0
            OR CHARINDEX(N',' + name + N',', N',' + @List_Names + N',') > 0)
    DELETE h FROM dbo.job_history h INNER JOIN @ids d ON d.job_id = h.job_id WHERE h.instance_id = @Instance_ID
    DELETE h FROM dbo.job_step_history h INNER JOIN @ids d ON d.job_id = h.job_id WHERE h.instance_id = @Instance_ID
    DELETE s FROM dbo.job_schedule s INNER JOIN @ids d ON d.job_id = s.job_id WHERE s.instance_id = @Instance_ID
    DELETE o FROM dbo.job_overlap o INNER JOIN @ids d ON d.job_id = o.targetjob_id WHERE o.instance_id = @Instance_ID
    DELETE s FROM dbo.job_step s INNER JOIN @ids d ON d.job_id = s.job_id
    WHERE NOT EXISTS (SELECT 1 FROM dbo.job m WHERE m.job_id = s.job_id AND m.instance_id <> @Instance_ID)
    DELETE j FROM dbo.job j INNER JOIN @ids d ON d.job_id = j.job_id WHERE j.instance_id = @Instance_ID
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_DeleteJobsNotIn') IS NOT NULL DROP PROCEDURE dbo.p_DeleteJobsNotIn
GO
CREATE PROCEDURE dbo.p_DeleteJobsNotIn
    @Instance_ID int,
    @List_IDs nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @ids nvarchar(max)
    SET @ids = STUFF((SELECT N',' + CAST(job_id AS nvarchar(12)) FROM dbo.job
        WHERE instance_id = @Instance_ID AND CHARINDEX(N',' + CAST(job_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') = 0
        FOR XML PATH('')), 1, 1, N'')
    IF @ids IS NULL
        SELECT 0 AS affected_rows
    ELSE
        EXEC dbo.p_DeleteJob @Instance_ID = @Instance_ID, @List_IDs = @ids
END
GO
IF OBJECT_ID(N'dbo.p_DeleteAllJobRelatedData') IS NOT NULL DROP PROCEDURE dbo.p_DeleteAllJobRelatedData
GO
CREATE PROCEDURE dbo.p_DeleteAllJobRelatedData
    @Instance_Id int,
    @Job_Id int
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @ids nvarchar(12)
    SET @ids = CAST(@Job_Id AS nvarchar(12))
    EXEC dbo.p_DeleteJob @Instance_ID = @Instance_Id, @List_IDs = @ids
END
GO
IF OBJECT_ID(N'dbo.p_UpdateNewJobIdOnEditMultiJob') IS NOT NULL DROP PROCEDURE dbo.p_UpdateNewJobIdOnEditMultiJob
GO
-- the job was created again on the instance under @New_Job_Id: what still names @Old_Job_Id there now names the new id
CREATE PROCEDURE dbo.p_UpdateNewJobIdOnEditMultiJob
    @Instance_Id int,
    @New_Job_Id int,
    @Old_Job_Id int
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @rows int
    UPDATE dbo.job_history SET job_id = @New_Job_Id WHERE job_id = @Old_Job_Id AND instance_id = @Instance_Id
    SET @rows = @@ROWCOUNT
    UPDATE dbo.job_step_history SET job_id = @New_Job_Id WHERE job_id = @Old_Job_Id AND instance_id = @Instance_Id
    SET @rows = @rows + @@ROWCOUNT
    UPDATE dbo.jobchain_relationship SET successorjob_id = @New_Job_Id WHERE successorjob_id = @Old_Job_Id
    SET @rows = @rows + @@ROWCOUNT
    UPDATE dbo.jobchain_relationship SET predecessorjob_id = @New_Job_Id WHERE predecessorjob_id = @Old_Job_Id
    SET @rows = @rows + @@ROWCOUNT
    UPDATE dbo.jobchain_relationship SET rootjob_id = @New_Job_Id WHERE rootjob_id = @Old_Job_Id
    SET @rows = @rows + @@ROWCOUNT
    UPDATE dbo.job_chains SET rootjob_id = @New_Job_Id WHERE rootjob_id = @Old_Job_Id
    SELECT @rows + @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_GetJobStepByJobId') IS NOT NULL DROP PROCEDURE dbo.p_GetJobStepByJobId
GO
CREATE PROCEDURE dbo.p_GetJobStepByJobId
    @Job_ID int
AS
BEGIN
    SET NOCOUNT ON
    SELECT step_id, name, original_step_id FROM dbo.job_step WHERE job_id = @Job_ID ORDER BY original_step_id
END
GO
IF OBJECT_ID(N'dbo.p_DeleteJobStepsNotIn') IS NOT NULL DROP PROCEDURE dbo.p_DeleteJobStepsNotIn
GO
CREATE PROCEDURE dbo.p_DeleteJobStepsNotIn
    @Job_ID int,
    @List_IDs nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON
    DELETE FROM dbo.job_step
    WHERE job_id = @Job_ID AND CHARINDEX(N',' + CAST(step_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') = 0
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_DeleteJobSchedulesNotIn') IS NOT NULL DROP PROCEDURE dbo.p_DeleteJobSchedulesNotIn
GO
-- @List_Pair_IDs: "job_id,schedule_id,instance_id" items joined by "-"
CREATE PROCEDURE dbo.p_DeleteJobSchedulesNotIn
    @Job_ID int,
    @Instance_ID int,
    @List_Pair_IDs nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    DELETE FROM dbo.job_schedule
    WHERE job_id = @Job_ID AND instance_id = @Instance_ID
        AND CHARINDEX(N'-' + CAST(job_id AS nvarchar(12)) + N',' + CAST(schedule_id AS nvarchar(12)) + N',' + CAST(instance_id AS nvarchar(12)) + N'-',
            N'-' + ISNULL(@List_Pair_IDs, N'') + N'-') = 0
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_GetJobSchedules') IS NOT NULL DROP PROCEDURE dbo.p_GetJobSchedules
GO
CREATE PROCEDURE dbo.p_GetJobSchedules
AS
BEGIN
    SET NOCOUNT ON
    SELECT job_id, schedule_id FROM dbo.job_schedule
END
GO
IF OBJECT_ID(N'dbo.p_GetOriginalJobId') IS NOT NULL DROP PROCEDURE dbo.p_GetOriginalJobId
GO
CREATE PROCEDURE dbo.p_GetOriginalJobId
    @List_IDs nvarchar(max),
    @InstanceId nvarchar(12)
AS
BEGIN
    SET NOCOUNT ON
    SELECT original_job_id FROM dbo.job
    WHERE instance_id = @InstanceId AND original_job_id IS NOT NULL
        AND CHARINDEX(N',' + CAST(job_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') > 0
END
GO
IF OBJECT_ID(N'dbo.p_GetJobsUniqueIdentifier') IS NOT NULL DROP PROCEDURE dbo.p_GetJobsUniqueIdentifier
GO
CREATE PROCEDURE dbo.p_GetJobsUniqueIdentifier
    @List_IDs nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON
    SELECT original_job_id FROM dbo.job
    WHERE original_job_id IS NOT NULL AND CHARINDEX(N',' + CAST(job_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') > 0
END
GO
IF OBJECT_ID(N'dbo.p_GetJobsByName') IS NOT NULL DROP PROCEDURE dbo.p_GetJobsByName
GO
-- schedules: "schedule_id,next run|..." for the schedules with a run still to come
CREATE PROCEDURE dbo.p_GetJobsByName
    @Name varchar(256)
AS
BEGIN
    SET NOCOUNT ON
    SELECT j.job_id, j.name, j.instance_id, i.name AS instance_name,
        ISNULL(STUFF((SELECT N'|' + CAST(js.schedule_id AS nvarchar(12)) + N',' + CONVERT(nvarchar(19),
                (SELECT MIN(se.run_datetime) FROM dbo.schedule_event se
                 WHERE se.schedule_id = js.schedule_id AND se.run_datetime > DATEADD(minute, -i.time_difference, GETUTCDATE())), 120)
            FROM dbo.job_schedule js WHERE js.job_id = j.job_id AND js.instance_id = j.instance_id
            FOR XML PATH('')), 1, 1, N''), N'') AS schedules
    FROM dbo.job j INNER JOIN dbo.instance i ON i.instance_id = j.instance_id
    WHERE j.name = @Name
END
GO
IF OBJECT_ID(N'dbo.p_GetJobById') IS NOT NULL DROP PROCEDURE dbo.p_GetJobById
GO
CREATE PROCEDURE dbo.p_GetJobById
    @Id int,
    @Instance_ID int
AS
BEGIN
    SET NOCOUNT ON
    SELECT j.job_id, j.name, j.instance_id, i.name AS instance_name,
        ISNULL(STUFF((SELECT N'|' + CAST(js.schedule_id AS nvarchar(12)) + N',' + CONVERT(nvarchar(19),
                (SELECT MIN(se.run_datetime) FROM dbo.schedule_event se
                 WHERE se.schedule_id = js.schedule_id AND se.run_datetime > DATEADD(minute, -i.time_difference, GETUTCDATE())), 120)
            FROM dbo.job_schedule js WHERE js.job_id = j.job_id AND js.instance_id = j.instance_id
            FOR XML PATH('')), 1, 1, N''), N'') AS schedules
    FROM dbo.job j INNER JOIN dbo.instance i ON i.instance_id = j.instance_id
    WHERE j.job_id = @Id AND j.instance_id = @Instance_ID
END
GO
IF OBJECT_ID(N'dbo.p_GetJobByIdFull') IS NOT NULL DROP PROCEDURE dbo.p_GetJobByIdFull
GO
CREATE PROCEDURE dbo.p_GetJobByIdFull
    @Job_ID int,
    @Instance_ID int
AS
BEGIN
    SET NOCOUNT ON
    SELECT * FROM dbo.f_GetJobsFull() WHERE job_id = @Job_ID AND instance_id = @Instance_ID
END
GO
IF OBJECT_ID(N'dbo.p_GetJobsByIdFull') IS NOT NULL DROP PROCEDURE dbo.p_GetJobsByIdFull
GO
CREATE PROCEDURE dbo.p_GetJobsByIdFull
    @List_IDs nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON
    SELECT * FROM dbo.f_GetJobsFull() WHERE CHARINDEX(N',' + CAST(job_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') > 0
END
GO
IF OBJECT_ID(N'dbo.p_GetJobByNameAndInstanceId') IS NOT NULL DROP PROCEDURE dbo.p_GetJobByNameAndInstanceId
GO
CREATE PROCEDURE dbo.p_GetJobByNameAndInstanceId
    @Instance_Id int,
    @Job_Name varchar(256)
AS
BEGIN
    SET NOCOUNT ON
    SELECT * FROM dbo.f_GetJobsFull() WHERE instance_id = @Instance_Id AND name = @Job_Name
END
GO
IF OBJECT_ID(N'dbo.p_GetJobs') IS NOT NULL DROP PROCEDURE dbo.p_GetJobs
GO
-- a page of the jobs (one row for a multi-instance job), then the counts of all the filtered jobs; "♫" in a filter is a comma
CREATE PROCEDURE dbo.p_GetJobs
    @Offset int = NULL,
    @Limit int = NULL,
    @Sort_Field nvarchar(50) = NULL,
    @Sort_Direction int = NULL,
    @Filter_Status nvarchar(max) = NULL,
    @Filter_Name nvarchar(max) = NULL,
    @Filter_Enabled nvarchar(max) = NULL,
    @Filter_Category nvarchar(max) = NULL,
    @Filter_Instance nvarchar(max) = NULL,
    @Filter_UserName nvarchar(max) = NULL,
    @Filter_JobchainName nvarchar(max) = NULL,
    @Filter_LastRunOutcome nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT f.*, CASE REPLACE(LOWER(@Sort_Field), N'jobrundetails.', N'')
            WHEN N'instance' THEN CAST(f.instance_name AS sql_variant)
            WHEN N'status' THEN CAST(f.status AS sql_variant)
            WHEN N'enabled' THEN CAST(f.enabled AS sql_variant)
            WHEN N'scheduled' THEN CAST(f.scheduled AS sql_variant)
            WHEN N'category' THEN CAST(f.category AS sql_variant)
            WHEN N'nextrun' THEN CAST(f.next_run AS sql_variant)
            WHEN N'lastrun' THEN CAST(f.last_run AS sql_variant)
            WHEN N'lastrunduration' THEN CAST(f.last_run_duration AS sql_variant)
            WHEN N'lastrunoutcome' THEN CAST(f.last_run_outcome AS sql_variant)
            ELSE CAST(f.name AS sql_variant) END AS sort_key
    INTO #jobs
    FROM dbo.f_GetJobsFull() f
    WHERE NOT EXISTS (SELECT 1 FROM dbo.job m WHERE m.job_id = f.job_id AND m.instance_id < f.instance_id)
        AND (@Filter_Status IS NULL OR CHARINDEX(N',' + CAST(f.status AS nvarchar(12)) + N',', N',' + @Filter_Status + N',') > 0)
        AND (@Filter_Enabled IS NULL OR CHARINDEX(N',' + CAST(CAST(f.enabled AS int) AS nvarchar(1)) + N',', N',' + @Filter_Enabled + N',') > 0)
        AND (@Filter_LastRunOutcome IS NULL OR CHARINDEX(N',' + CAST(f.last_run_outcome AS nvarchar(12)) + N',', N',' + @Filter_LastRunOutcome + N',') > 0)
        AND (@Filter_Category IS NULL OR CHARINDEX(N',' + REPLACE(f.category, N',', N'♫') + N',', N',' + @Filter_Category + N',') > 0)
        AND (@Filter_Name IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_Name) n WHERE CHARINDEX(REPLACE(n.item, N'♫', N','), f.name) > 0))
        AND (@Filter_Instance IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_Instance) n WHERE CHARINDEX(REPLACE(n.item, N'♫', N','), f.instance_name) > 0))
        AND (@Filter_UserName IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_UserName) n WHERE CHARINDEX(REPLACE(n.item, N'♫', N','), f.updatedbyuser_name) > 0))
        AND (@Filter_JobchainName IS NULL OR EXISTS (SELECT 1 FROM dbo.jobchain_relationship r
            INNER JOIN dbo.job_chains c ON c.jobchain_id = r.jobchain_id
            CROSS APPLY dbo.f_SplitList(@Filter_JobchainName) n
            WHERE f.job_id IN (r.successorjob_id, r.predecessorjob_id, r.rootjob_id)
                AND CHARINDEX(REPLACE(n.item, N'♫', N','), c.jobchain_name) > 0))
    SELECT job_id, name, instance_id, instance_name, status, scheduled, enabled, next_run, last_run, last_run_duration, last_run_outcome,
        has_maintmode, category_id, category, owner, updatedbyuser_id, updatedbyuser_name, disabled_by
    FROM (SELECT *, ROW_NUMBER() OVER (ORDER BY CASE WHEN @Sort_Direction = 2 THEN NULL ELSE sort_key END,
            CASE WHEN @Sort_Direction = 2 THEN sort_key END DESC, job_id) AS rn FROM #jobs) p
    WHERE rn > ISNULL(@Offset, 0) AND (@Limit IS NULL OR rn <= ISNULL(@Offset, 0) + @Limit)
    ORDER BY rn
    SELECT ISNULL(SUM(CASE WHEN last_run_outcome = 0 THEN 1 ELSE 0 END), 0) AS failed,
        ISNULL(SUM(CASE WHEN status = 1 THEN 1 ELSE 0 END), 0) AS running,
        ISNULL(SUM(CASE WHEN scheduled = 1 THEN 1 ELSE 0 END), 0) AS scheduled, COUNT(*) AS total
    FROM #jobs
END
GO
IF OBJECT_ID(N'dbo.p_GetJobProperty') IS NOT NULL DROP PROCEDURE dbo.p_GetJobProperty
GO
CREATE PROCEDURE dbo.p_GetJobProperty
    @Field_Name nvarchar(128)
AS
BEGIN
    SET NOCOUNT ON
    IF LOWER(@Field_Name) = N'instance'
        SELECT DISTINCT CAST(i.instance_id AS nvarchar(12)) AS id, i.name AS value
        FROM dbo.instance i INNER JOIN dbo.job j ON j.instance_id = i.instance_id
    ELSE
        SELECT DISTINCT v AS id, v AS value
        FROM (SELECT CASE LOWER(@Field_Name)
                WHEN N'category' THEN c.name
                WHEN N'name' THEN j.name
                WHEN N'owner' THEN j.owner
                WHEN N'username' THEN j.updatedbyuser_name
              END AS v
              FROM dbo.job j LEFT JOIN dbo.category c ON c.category_id = j.category_id) p
        WHERE v IS NOT NULL
END
GO
IF OBJECT_ID(N'dbo.p_GetJobSummary') IS NOT NULL DROP PROCEDURE dbo.p_GetJobSummary
GO
CREATE PROCEDURE dbo.p_GetJobSummary
AS
BEGIN
    SET NOCOUNT ON
    SELECT ISNULL(SUM(CASE WHEN last_run_outcome = 0 THEN 1 ELSE 0 END), 0) AS failed,
        ISNULL(SUM(CASE WHEN status = 1 THEN 1 ELSE 0 END), 0) AS running,
        ISNULL(SUM(CASE WHEN scheduled = 1 THEN 1 ELSE 0 END), 0) AS scheduled, COUNT(*) AS total
    FROM dbo.job
END
GO
IF OBJECT_ID(N'dbo.p_GetJobHistoryProperty') IS NOT NULL DROP PROCEDURE dbo.p_GetJobHistoryProperty
GO
-- runduration gives the range of the durations as "min|max"
CREATE PROCEDURE dbo.p_GetJobHistoryProperty
    @Field_Name nvarchar(128)
AS
BEGIN
    SET NOCOUNT ON
    IF LOWER(@Field_Name) = N'runduration'
        SELECT CAST(MIN(run_duration) AS nvarchar(12)) + N'|' + CAST(MAX(run_duration) AS nvarchar(12)) AS id,
            CAST(MIN(run_duration) AS nvarchar(12)) + N'|' + CAST(MAX(run_duration) AS nvarchar(12)) AS value
        FROM dbo.job_history HAVING COUNT(*) > 0
    ELSE
        SELECT DISTINCT v AS id, v AS value
        FROM (SELECT CASE LOWER(@Field_Name)
                WHEN N'name' THEN j.name
                WHEN N'instance' THEN i.name
                WHEN N'runstatus' THEN CAST(h.run_status AS nvarchar(12))
              END AS v
              FROM dbo.job_history h
                  INNER JOIN dbo.job j ON j.job_id = h.job_id AND j.instance_id = h.instance_id
                  INNER JOIN dbo.instance i ON i.instance_id = h.instance_id) p
        WHERE v IS NOT NULL
END
GO
IF OBJECT_ID(N'dbo.p_GetJobsHistories') IS NOT NULL DROP PROCEDURE dbo.p_GetJobsHistories
GO
-- a page of the job outcomes from @Start_Date_Time to @End_Date_Time, then the totals; "<>" in a filter is a comma
CREATE PROCEDURE dbo.p_GetJobsHistories
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Offset int = NULL,
    @Limit int = NULL,
    @Sort_Field nvarchar(50) = NULL,
    @Sort_Direction int = NULL,
    @Filter_RunStatus nvarchar(max) = NULL,
    @Filter_InstanceName nvarchar(max) = NULL,
    @Filter_Name nvarchar(max) = NULL,
    @Filter_RunDuration nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT h.history_id, h.job_id, h.instance_id, h.message, i.name AS instance_name, h.run_datetime, h.run_duration, h.run_status, j.name,
        CASE LOWER(@Sort_Field)
            WHEN N'jobname' THEN CAST(j.name AS sql_variant)
            WHEN N'name' THEN CAST(j.name AS sql_variant)
            WHEN N'instancename' THEN CAST(i.name AS sql_variant)
            WHEN N'runduration' THEN CAST(h.run_duration AS sql_variant)
            WHEN N'runstatus' THEN CAST(h.run_status AS sql_variant)
            WHEN N'message' THEN CAST(h.message AS sql_variant)
            ELSE CAST(h.run_datetime AS sql_variant) END AS sort_key
    INTO #history
    FROM dbo.job_history h
        INNER JOIN dbo.job j ON j.job_id = h.job_id AND j.instance_id = h.instance_id
        INNER JOIN dbo.instance i ON i.instance_id = h.instance_id
    WHERE h.run_datetime BETWEEN @Start_Date_Time AND @End_Date_Time
        AND (@Filter_RunStatus IS NULL OR CHARINDEX(N',' + CAST(h.run_status AS nvarchar(12)) + N',', N',' + @Filter_RunStatus + N',') > 0)
        AND (@Filter_InstanceName IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_InstanceName) n WHERE CHARINDEX(REPLACE(n.item, N'<>', N','), i.name) > 0))
        AND (@Filter_Name IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_Name) n WHERE CHARINDEX(REPLACE(n.item, N'<>', N','), j.name) > 0))
        AND (@Filter_RunDuration IS NULL OR EXISTS (SELECT 1 FROM dbo.f_RangeBounds(@Filter_RunDuration) r
            WHERE h.run_duration BETWEEN r.low AND r.high))
    SELECT p.history_id, p.message, p.instance_name, p.run_datetime, p.run_duration, p.run_status, p.name,
        ISNULL(a.average_runtime, 0) AS average_runtime, ISNULL(a.max_duration, 0) AS max_duration
    FROM (SELECT *, ROW_NUMBER() OVER (ORDER BY CASE WHEN @Sort_Direction = 1 THEN sort_key END,
            CASE WHEN ISNULL(@Sort_Direction, 2) <> 1 THEN sort_key END DESC, history_id DESC) AS rn FROM #history) p
        OUTER APPLY (SELECT AVG(s.run_duration) AS average_runtime, MAX(s.run_duration) AS max_duration FROM dbo.job_history s
            WHERE s.job_id = p.job_id AND s.instance_id = p.instance_id AND s.run_status = 1) a
    WHERE p.rn > ISNULL(@Offset, 0) AND (@Limit IS NULL OR p.rn <= ISNULL(@Offset, 0) + @Limit)
    ORDER BY p.rn
    SELECT COUNT(DISTINCT job_id) AS total_jobs, COUNT(DISTINCT CASE WHEN run_status = 0 THEN job_id END) AS total_failed,
        COUNT(*) AS total_count
    FROM #history
END
GO
IF OBJECT_ID(N'dbo.p_GetJobHistoryStepsById') IS NOT NULL DROP PROCEDURE dbo.p_GetJobHistoryStepsById
GO
-- the steps the job ran during the run of the given job outcome
CREATE PROCEDURE dbo.p_GetJobHistoryStepsById
    @Job_History_Id int
AS
BEGIN
    SET NOCOUNT ON
    SELECT s.message, s.run_datetime, s.run_status, s.original_step_id, s.step_name
    FROM dbo.job_history h
        INNER JOIN dbo.job_step_history s ON s.job_id = h.job_id AND s.instance_id = h.instance_id
            AND s.run_datetime BETWEEN h.run_datetime AND DATEADD(second, h.run_duration, h.run_datetime)
    WHERE h.history_id = @Job_History_Id
    ORDER BY s.run_datetime, s.original_step_id
END
GO
IF OBJECT_ID(N'dbo.p_GetJobsByScheduleDay') IS NOT NULL DROP PROCEDURE dbo.p_GetJobsByScheduleDay
GO
-- a page of the runs of jobs and tasks from @Start_Date_Time to @End_Date_Time, then their number; "♫" in a filter is a comma
CREATE PROCEDURE dbo.p_GetJobsByScheduleDay
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Offset int = NULL,
    @Limit int = NULL,
    @Sort_Field nvarchar(50) = NULL,
    @Sort_Direction int = NULL,
    @Filter_Run_Outcome nvarchar(max) = NULL,
    @Filter_Running bit = NULL,
    @Filter_Scheduled bit = NULL,
    @Filter_Instance nvarchar(max) = NULL,
    @Filter_Name nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL,
    @Filter_Job_Task nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT *, CASE LOWER(@Sort_Field)
            WHEN N'jobname' THEN CAST(name AS sql_variant)
            WHEN N'instancename' THEN CAST(instance_name AS sql_variant)
            WHEN N'runduration' THEN CAST(run_duration AS sql_variant)
            WHEN N'status' THEN CAST(run_status AS sql_variant)
            ELSE CAST(run_datetime AS sql_variant) END AS sort_key
    INTO #items
    FROM dbo.f_GetJobScheduleItems(@Start_Date_Time, @End_Date_Time,
        @Filter_Instance, @Filter_Name, @Filter_Duration, @Filter_Job_Task, @Filter_Run_Outcome)
    SELECT instance_name, name, run_duration, run_datetime, run_status, instance_id, original_schedule_id, time_difference,
        time_zone_key, datetime_modified, job_id, schedule_object_type, last_run_outcome_schedule, average_runtime, max_duration
    FROM (SELECT *, ROW_NUMBER() OVER (ORDER BY CASE WHEN @Sort_Direction = 2 THEN NULL ELSE sort_key END,
            CASE WHEN @Sort_Direction = 2 THEN sort_key END DESC, run_datetime, job_id) AS rn FROM #items) p
    WHERE rn > ISNULL(@Offset, 0) AND (@Limit IS NULL OR rn <= ISNULL(@Offset, 0) + @Limit)
    ORDER BY rn
    SELECT COUNT(*) AS total_num_rows FROM #items
END
GO
IF OBJECT_ID(N'dbo.p_GetJobSchedulesByRange') IS NOT NULL DROP PROCEDURE dbo.p_GetJobSchedulesByRange
GO
-- the runs from @Start_Date_Time to @End_Date_Time, at most @Slot_Limit in each slot of @Slot_Size minutes
CREATE PROCEDURE dbo.p_GetJobSchedulesByRange
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Slot_Size int,
    @Slot_Limit int,
    @Filter_Run_Outcome nvarchar(max) = NULL,
    @Filter_Running bit = NULL,
    @Filter_Scheduled bit = NULL,
    @Filter_Instance nvarchar(max) = NULL,
    @Filter_Name nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL,
    @Filter_Job_Task nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT instance_name, name, run_duration, run_datetime, run_status, instance_id, original_schedule_id, time_difference,
        time_zone_key, datetime_modified, job_id, schedule_object_type, last_run_outcome_schedule, average_runtime, max_duration
    FROM (SELECT *, ROW_NUMBER() OVER (PARTITION BY DATEDIFF(minute, @Start_Date_Time, run_datetime) / NULLIF(@Slot_Size, 0)
            ORDER BY run_datetime, job_id) AS rn
          FROM dbo.f_GetJobScheduleItems(@Start_Date_Time, @End_Date_Time,
        @Filter_Instance, @Filter_Name, @Filter_Duration, @Filter_Job_Task, @Filter_Run_Outcome)) p
    WHERE rn <= @Slot_Limit
    ORDER BY run_datetime, job_id
END
GO
IF OBJECT_ID(N'dbo.p_GetJobScheduleSummary') IS NOT NULL DROP PROCEDURE dbo.p_GetJobScheduleSummary
GO
-- the runs from @Start_Datetime to @End_Datetime counted by outcome for each minute
CREATE PROCEDURE dbo.p_GetJobScheduleSummary
    @Start_Datetime datetime2,
    @End_Datetime datetime2,
    @Filter_Run_Outcome nvarchar(max) = NULL,
    @Filter_Running bit = NULL,
    @Filter_Scheduled bit = NULL,
    @Filter_Instance nvarchar(max) = NULL,
    @Filter_Name nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL,
    @Filter_Job_Task nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT YEAR(run_datetime) AS year_part, MONTH(run_datetime) AS month_part, DAY(run_datetime) AS day_part,
        DATEPART(hour, run_datetime) AS hour_part, DATEPART(minute, run_datetime) AS minute_part,
        SUM(CASE WHEN run_status = 0 THEN 1 ELSE 0 END) AS failed, SUM(CASE WHEN run_status = 1 THEN 1 ELSE 0 END) AS completed,
        SUM(CASE WHEN run_status = 2 THEN 1 ELSE 0 END) AS retried, SUM(CASE WHEN run_status = 3 THEN 1 ELSE 0 END) AS canceled,
        SUM(CASE WHEN run_status = 9 THEN 1 ELSE 0 END) AS running, SUM(CASE WHEN run_status = 10 THEN 1 ELSE 0 END) AS scheduled
    FROM dbo.f_GetJobScheduleItems(@Start_Datetime, @End_Datetime,
        @Filter_Instance, @Filter_Name, @Filter_Duration, @Filter_Job_Task, @Filter_Run_Outcome)
    GROUP BY YEAR(run_datetime), MONTH(run_datetime), DAY(run_datetime), DATEPART(hour, run_datetime), DATEPART(minute, run_datetime)
    ORDER BY year_part, month_part, day_part, hour_part, minute_part
END
GO
IF OBJECT_ID(N'dbo.p_GetJobSchedulePaging') IS NOT NULL DROP PROCEDURE dbo.p_GetJobSchedulePaging
GO
-- a page of the runs from @Start_Date_Time to @End_Date_Time
CREATE PROCEDURE dbo.p_GetJobSchedulePaging
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Offset int,
    @Limit int,
    @Filter_Run_Outcome nvarchar(max) = NULL,
    @Filter_Running bit = NULL,
    @Filter_Scheduled bit = NULL,
    @Filter_Instance nvarchar(max) = NULL,
    @Filter_Name nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL,
    @Filter_Job_Task nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT instance_name, name, run_duration, run_datetime, run_status, instance_id, original_schedule_id, time_difference,
        time_zone_key, datetime_modified, job_id, schedule_object_type, last_run_outcome_schedule, average_runtime, max_duration
    FROM (SELECT *, ROW_NUMBER() OVER (ORDER BY run_datetime, job_id) AS rn FROM dbo.f_GetJobScheduleItems(@Start_Date_Time, @End_Date_Time,
        @Filter_Instance, @Filter_Name, @Filter_Duration, @Filter_Job_Task, @Filter_Run_Outcome)) p
    WHERE rn > @Offset AND rn <= @Offset + @Limit
    ORDER BY rn
END
GO
IF OBJECT_ID(N'dbo.p_GetJobSnapshotSchedule') IS NOT NULL DROP PROCEDURE dbo.p_GetJobSnapshotSchedule
GO
-- a page of the jobs and tasks that run from @Start_Date_Time to @End_Date_Time, each with its first run
CREATE PROCEDURE dbo.p_GetJobSnapshotSchedule
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Offset int,
    @Limit int,
    @Filter_Run_Outcome nvarchar(max) = NULL,
    @Filter_Running bit = NULL,
    @Filter_Scheduled bit = NULL,
    @Filter_Instance nvarchar(max) = NULL,
    @Filter_Name nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL,
    @Filter_Job_Task nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT instance_name, name, run_duration, run_datetime, run_status, instance_id, original_schedule_id, time_difference,
        time_zone_key, datetime_modified, job_id, schedule_object_type, last_run_outcome_schedule, average_runtime, max_duration
    FROM (SELECT *, ROW_NUMBER() OVER (ORDER BY run_datetime, job_id) AS rn
          FROM (SELECT *, ROW_NUMBER() OVER (PARTITION BY schedule_object_type, job_id, instance_id ORDER BY run_datetime) AS first_run
                FROM dbo.f_GetJobScheduleItems(@Start_Date_Time, @End_Date_Time,
        @Filter_Instance, @Filter_Name, @Filter_Duration, @Filter_Job_Task, @Filter_Run_Outcome)) f
          WHERE first_run = 1) p
    WHERE rn > @Offset AND rn <= @Offset + @Limit
    ORDER BY rn
END
GO
IF OBJECT_ID(N'dbo.p_GetJobSchedulePagingTotalCount') IS NOT NULL DROP PROCEDURE dbo.p_GetJobSchedulePagingTotalCount
GO
-- the number of runs that p_GetJobSchedulePaging pages
CREATE PROCEDURE dbo.p_GetJobSchedulePagingTotalCount
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Filter_Run_Outcome nvarchar(max) = NULL,
    @Filter_Running bit = NULL,
    @Filter_Scheduled bit = NULL,
    @Filter_Instance nvarchar(max) = NULL,
    @Filter_Name nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL,
    @Filter_Job_Task nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT COUNT(*) FROM dbo.f_GetJobScheduleItems(@Start_Date_Time, @End_Date_Time,
        @Filter_Instance, @Filter_Name, @Filter_Duration, @Filter_Job_Task, @Filter_Run_Outcome)
END
GO
IF OBJECT_ID(N'dbo.p_GetJobSnapshotScheduleTotalCount') IS NOT NULL DROP PROCEDURE dbo.p_GetJobSnapshotScheduleTotalCount
GO
-- the number of jobs and tasks that p_GetJobSnapshotSchedule pages
CREATE PROCEDURE dbo.p_GetJobSnapshotScheduleTotalCount
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Filter_Run_Outcome nvarchar(max) = NULL,
    @Filter_Running bit = NULL,
    @Filter_Scheduled bit = NULL,
    @Filter_Instance nvarchar(max) = NULL,
    @Filter_Name nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL,
    @Filter_Job_Task nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT COUNT(*) FROM (SELECT DISTINCT schedule_object_type, job_id, instance_id FROM dbo.f_GetJobScheduleItems(@Start_Date_Time, @End_Date_Time,
        @Filter_Instance, @Filter_Name, @Filter_Duration, @Filter_Job_Task, @Filter_Run_Outcome)) d
END
GO
IF OBJECT_ID(N'dbo.p_GetJobSchedulesCountsByRange') IS NOT NULL DROP PROCEDURE dbo.p_GetJobSchedulesCountsByRange
GO
-- the number of runs of jobs, job chains (their root job), tasks and instance maintenance from @Start_Date_Time to @End_Date_Time
CREATE PROCEDURE dbo.p_GetJobSchedulesCountsByRange
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Filter_Run_Outcome nvarchar(max) = NULL,
    @Filter_Running bit = NULL,
    @Filter_Scheduled bit = NULL,
    @Filter_Instance nvarchar(max) = NULL,
    @Filter_Name nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL,
    @Filter_Job_Task nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT * INTO #items FROM dbo.f_GetJobScheduleItems(@Start_Date_Time, @End_Date_Time,
        @Filter_Instance, @Filter_Name, @Filter_Duration, @Filter_Job_Task, @Filter_Run_Outcome)
    SELECT (SELECT COUNT(*) FROM #items WHERE schedule_object_type = N'Job') AS job_count,
        (SELECT COUNT(*) FROM #items x INNER JOIN dbo.job_chains c ON c.rootjob_id = x.job_id AND ISNULL(c.instance_id, x.instance_id) = x.instance_id
         WHERE x.schedule_object_type = N'Job') AS job_chain_count,
        (SELECT COUNT(*) FROM #items WHERE schedule_object_type = N'Task') AS task_count,
        (SELECT COUNT(*) FROM dbo.schedule_maintenance m
            INNER JOIN dbo.instance i ON i.instance_id = m.instance_id
            CROSS APPLY dbo.f_GenerateScheduledDateTime(@Start_Date_Time, @End_Date_Time, @Start_Date_Time, m.enabled, m.freq_type,
                m.freq_interval, m.freq_subday_type, m.freq_subday_interval, m.freq_relative_interval, m.freq_recurrence_factor,
                m.active_start_datetime, m.active_end_datetime) g
        WHERE @Filter_Instance IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_Instance) n WHERE CHARINDEX(REPLACE(n.item, N'♫', N','), i.name) > 0)) AS instance_count
END
GO
IF OBJECT_ID(N'dbo.p_GetJobSnapshotSchedulesCountsByRange') IS NOT NULL DROP PROCEDURE dbo.p_GetJobSnapshotSchedulesCountsByRange
GO
-- the number of jobs, job chains, tasks and instances in maintenance that run from @Start_Date_Time to @End_Date_Time
CREATE PROCEDURE dbo.p_GetJobSnapshotSchedulesCountsByRange
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Filter_Run_Outcome nvarchar(max) = NULL,
    @Filter_Running bit = NULL,
    @Filter_Scheduled bit = NULL,
    @Filter_Instance nvarchar(max) = NULL,
    @Filter_Name nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL,
    @Filter_Job_Task nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT * INTO #items FROM dbo.f_GetJobScheduleItems(@Start_Date_Time, @End_Date_Time,
        @Filter_Instance, @Filter_Name, @Filter_Duration, @Filter_Job_Task, @Filter_Run_Outcome)
    SELECT (SELECT COUNT(DISTINCT CAST(job_id AS nvarchar(12)) + N',' + CAST(instance_id AS nvarchar(12))) FROM #items
         WHERE schedule_object_type = N'Job') AS job_count,
        (SELECT COUNT(DISTINCT c.jobchain_id) FROM #items x INNER JOIN dbo.job_chains c ON c.rootjob_id = x.job_id
             AND ISNULL(c.instance_id, x.instance_id) = x.instance_id
         WHERE x.schedule_object_type = N'Job') AS job_chain_count,
        (SELECT COUNT(DISTINCT job_id) FROM #items WHERE schedule_object_type = N'Task') AS task_count,
        (SELECT COUNT(DISTINCT m.instance_id) FROM dbo.schedule_maintenance m
            INNER JOIN dbo.instance i ON i.instance_id = m.instance_id
            CROSS APPLY dbo.f_GenerateScheduledDateTime(@Start_Date_Time, @End_Date_Time, @Start_Date_Time, m.enabled, m.freq_type,
                m.freq_interval, m.freq_subday_type, m.freq_subday_interval, m.freq_relative_interval, m.freq_recurrence_factor,
                m.active_start_datetime, m.active_end_datetime) g
        WHERE @Filter_Instance IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_Instance) n WHERE CHARINDEX(REPLACE(n.item, N'♫', N','), i.name) > 0)) AS instance_count
END
GO
IF OBJECT_ID(N'dbo.p_GetInstanceSnapshotSchedule') IS NOT NULL DROP PROCEDURE dbo.p_GetInstanceSnapshotSchedule
GO
-- for each instance: when its runs from @Start_Date_Time to @End_Date_Time start and end, and their average duration
CREATE PROCEDURE dbo.p_GetInstanceSnapshotSchedule
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Filter_Run_Outcome nvarchar(max) = NULL,
    @Filter_Running bit = NULL,
    @Filter_Scheduled bit = NULL,
    @Filter_Instance nvarchar(max) = NULL,
    @Filter_Name nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL,
    @Filter_Job_Task nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT instance_id, instance_name, MIN(run_datetime) AS starts, MAX(DATEADD(second, run_duration, run_datetime)) AS ends,
        AVG(CAST(run_duration AS float)) AS average_runtime
    FROM dbo.f_GetJobScheduleItems(@Start_Date_Time, @End_Date_Time,
        @Filter_Instance, @Filter_Name, @Filter_Duration, @Filter_Job_Task, @Filter_Run_Outcome)
    GROUP BY instance_id, instance_name
    ORDER BY instance_name
END
GO
IF OBJECT_ID(N'dbo.p_GetInstanceMaintenanceSchedulesByRange') IS NOT NULL DROP PROCEDURE dbo.p_GetInstanceMaintenanceSchedulesByRange
GO
-- the starts of the instances' maintenance windows from @Start_Date_Time to @End_Date_Time
CREATE PROCEDURE dbo.p_GetInstanceMaintenanceSchedulesByRange
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Slot_Size int = NULL,
    @Filter_Run_Outcome nvarchar(max) = NULL,
    @Filter_Running bit = NULL,
    @Filter_Scheduled bit = NULL,
    @Filter_Instance nvarchar(max) = NULL,
    @Filter_Name nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL,
    @Filter_Job_Task nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT i.name AS instance_name, g.next_run AS run_datetime, m.instance_id, m.datetime_modified
    FROM dbo.schedule_maintenance m
        INNER JOIN dbo.instance i ON i.instance_id = m.instance_id
        CROSS APPLY dbo.f_GenerateScheduledDateTime(@Start_Date_Time, @End_Date_Time, @Start_Date_Time, m.enabled, m.freq_type,
            m.freq_interval, m.freq_subday_type, m.freq_subday_interval, m.freq_relative_interval, m.freq_recurrence_factor,
            m.active_start_datetime, m.active_end_datetime) g
    WHERE @Filter_Instance IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_Instance) n WHERE CHARINDEX(REPLACE(n.item, N'♫', N','), i.name) > 0)
    ORDER BY g.next_run, m.instance_id
END
GO
IF OBJECT_ID(N'dbo.p_GetScheduleProperty') IS NOT NULL DROP PROCEDURE dbo.p_GetScheduleProperty
GO
-- runduration gives the range of the durations as "min|max"
CREATE PROCEDURE dbo.p_GetScheduleProperty
    @Field_Name nvarchar(128)
AS
BEGIN
    SET NOCOUNT ON
    IF LOWER(@Field_Name) = N'runduration'
        SELECT CAST(MIN(run_duration) AS nvarchar(12)) + N'|' + CAST(MAX(run_duration) AS nvarchar(12)) AS id,
            CAST(MIN(run_duration) AS nvarchar(12)) + N'|' + CAST(MAX(run_duration) AS nvarchar(12)) AS value
        FROM dbo.job_history HAVING COUNT(*) > 0
    ELSE
        SELECT DISTINCT v AS id, v AS value
        FROM (SELECT CASE LOWER(@Field_Name) WHEN N'name' THEN j.name WHEN N'instance' THEN i.name END AS v
              FROM dbo.job j INNER JOIN dbo.instance i ON i.instance_id = j.instance_id) p
        WHERE v IS NOT NULL
END
GO
IF OBJECT_ID(N'dbo.p_GenerateJobSchedulesByRangeByJobID') IS NOT NULL DROP PROCEDURE dbo.p_GenerateJobSchedulesByRangeByJobID
GO
-- generates again the run times of the schedules of the jobs (@Job_ids or @Job_ID) from @Start_Date_Time (now) to @End_Date_Time (a month on)
CREATE PROCEDURE dbo.p_GenerateJobSchedulesByRangeByJobID
    @Start_Date_Time datetime2 = NULL,
    @End_Date_Time datetime2 = NULL,
    @Job_ids nvarchar(max) = NULL,
    @Job_ID int = NULL
AS
BEGIN
    SET NOCOUNT ON
    IF @Start_Date_Time IS NULL SET @Start_Date_Time = GETDATE()
    IF @End_Date_Time IS NULL SET @End_Date_Time = DATEADD(month, 1, @Start_Date_Time)
    IF @Job_ID IS NOT NULL SET @Job_ids = CAST(@Job_ID AS nvarchar(12))
    DECLARE @schedules TABLE (schedule_id int PRIMARY KEY)
    DECLARE @ranges TABLE (schedule_range_id int, schedule_id int)
    INSERT INTO @schedules SELECT DISTINCT schedule_id FROM dbo.job_schedule
    WHERE CHARINDEX(N',' + CAST(job_id AS nvarchar(12)) + N',', N',' + @Job_ids + N',') > 0
    DELETE se FROM dbo.schedule_event se INNER JOIN @schedules s ON s.schedule_id = se.schedule_id
    WHERE se.run_datetime BETWEEN @Start_Date_Time AND @End_Date_Time
    DELETE r FROM dbo.schedule_range r INNER JOIN @schedules s ON s.schedule_id = r.schedule_id
    WHERE NOT EXISTS (SELECT 1 FROM dbo.schedule_event se WHERE se.schedule_range_id = r.schedule_range_id)
    INSERT INTO dbo.schedule_range (schedule_id, start_datetime, end_datetime)
    OUTPUT inserted.schedule_range_id, inserted.schedule_id INTO @ranges
    SELECT schedule_id, @Start_Date_Time, @End_Date_Time FROM @schedules
    INSERT INTO dbo.schedule_event (schedule_range_id, schedule_id, run_datetime)
    SELECT r.schedule_range_id, s.schedule_id, g.next_run
    FROM @ranges r INNER JOIN dbo.schedule s ON s.schedule_id = r.schedule_id
        CROSS APPLY dbo.f_GenerateScheduledDateTime(@Start_Date_Time, @End_Date_Time, @Start_Date_Time, s.enabled, s.freq_type,
            s.freq_interval, s.freq_subday_type, s.freq_subday_interval, s.freq_relative_interval, s.freq_recurrence_factor,
            s.active_start_datetime, s.active_end_datetime) g
END
GO
IF OBJECT_ID(N'dbo.p_GenerateJobSchedulesByRangeByJobChainID') IS NOT NULL DROP PROCEDURE dbo.p_GenerateJobSchedulesByRangeByJobChainID
GO
-- @Job_ids holds job chain ids: a chain runs on the schedules of its root job
CREATE PROCEDURE dbo.p_GenerateJobSchedulesByRangeByJobChainID
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Job_ids nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @jobs nvarchar(max)
    SET @jobs = STUFF((SELECT N',' + CAST(rootjob_id AS nvarchar(12)) FROM dbo.job_chains
        WHERE rootjob_id IS NOT NULL AND CHARINDEX(N',' + CAST(jobchain_id AS nvarchar(12)) + N',', N',' + @Job_ids + N',') > 0
        FOR XML PATH('')), 1, 1, N'')
    EXEC dbo.p_GenerateJobSchedulesByRangeByJobID @Start_Date_Time = @Start_Date_Time, @End_Date_Time = @End_Date_Time, @Job_ids = @jobs
END
GO
IF OBJECT_ID(N'dbo.p_GenerateJobSchedulesByRangeByTaskID') IS NOT NULL DROP PROCEDURE dbo.p_GenerateJobSchedulesByRangeByTaskID
GO
-- @Job_ids holds task ids: their next run from @Start_Date_Time to @End_Date_Time
CREATE PROCEDURE dbo.p_GenerateJobSchedulesByRangeByTaskID
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Job_ids nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @ranges TABLE (schedule_range_id int, task_id int)
    DELETE se FROM dbo.schedule_event se
    WHERE CHARINDEX(N',' + CAST(se.task_id AS nvarchar(12)) + N',', N',' + @Job_ids + N',') > 0
        AND se.run_datetime BETWEEN @Start_Date_Time AND @End_Date_Time
    DELETE r FROM dbo.schedule_range r
    WHERE CHARINDEX(N',' + CAST(r.task_id AS nvarchar(12)) + N',', N',' + @Job_ids + N',') > 0
        AND NOT EXISTS (SELECT 1 FROM dbo.schedule_event se WHERE se.schedule_range_id = r.schedule_range_id)
    INSERT INTO dbo.schedule_range (task_id, start_datetime, end_datetime)
    OUTPUT inserted.schedule_range_id, inserted.task_id INTO @ranges
    SELECT task_id, @Start_Date_Time, @End_Date_Time FROM dbo.task
    WHERE CHARINDEX(N',' + CAST(task_id AS nvarchar(12)) + N',', N',' + @Job_ids + N',') > 0
    INSERT INTO dbo.schedule_event (schedule_range_id, task_id, run_datetime)
    SELECT r.schedule_range_id, t.task_id, t.next_run
    FROM @ranges r INNER JOIN dbo.task t ON t.task_id = r.task_id
    WHERE t.enabled = 1 AND t.next_run BETWEEN @Start_Date_Time AND @End_Date_Time
END
GO
IF OBJECT_ID(N'dbo.p_GetJobTrendProperty') IS NOT NULL DROP PROCEDURE dbo.p_GetJobTrendProperty
GO
-- runduration gives the range of the durations as "min|max"
CREATE PROCEDURE dbo.p_GetJobTrendProperty
    @Field_Name nvarchar(128)
AS
BEGIN
    SET NOCOUNT ON
    IF LOWER(@Field_Name) = N'runduration'
        SELECT CAST(MIN(run_duration) AS nvarchar(12)) + N'|' + CAST(MAX(run_duration) AS nvarchar(12)) AS id,
            CAST(MIN(run_duration) AS nvarchar(12)) + N'|' + CAST(MAX(run_duration) AS nvarchar(12)) AS value
        FROM dbo.job_history HAVING COUNT(*) > 0
    ELSE
        SELECT DISTINCT v AS id, v AS value
        FROM (SELECT CASE LOWER(@Field_Name) WHEN N'category' THEN c.name WHEN N'name' THEN j.name WHEN N'instance' THEN i.name END AS v
              FROM dbo.job j
                  INNER JOIN dbo.instance i ON i.instance_id = j.instance_id
                  LEFT JOIN dbo.category c ON c.category_id = j.category_id) p
        WHERE v IS NOT NULL
END
GO
IF OBJECT_ID(N'dbo.p_GetTopJobTrendData') IS NOT NULL DROP PROCEDURE dbo.p_GetTopJobTrendData
GO
-- top 10 jobs by @Trend_Type (0 failures, 1 runs, 2 longest run, 3 last run over average in %), a row per hour/day/month point
CREATE PROCEDURE dbo.p_GetTopJobTrendData
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Trend_Type int,
    @Break_Type int,
    @Filter_JobName nvarchar(max) = NULL,
    @Filter_Instance nvarchar(max) = NULL,
    @Filter_Category nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT h.job_id, h.instance_id, h.run_datetime, h.run_duration, h.run_status,
        CASE @Break_Type WHEN 0 THEN DATEADD(hour, DATEDIFF(hour, 0, h.run_datetime) + 1, 0)
            WHEN 3 THEN DATEADD(month, DATEDIFF(month, 0, h.run_datetime) + 1, 0)
            ELSE DATEADD(day, DATEDIFF(day, 0, h.run_datetime) + 1, 0) END AS end_date_data_point
    INTO #runs
    FROM dbo.job_history h
        INNER JOIN dbo.job j ON j.job_id = h.job_id AND j.instance_id = h.instance_id
        INNER JOIN dbo.instance i ON i.instance_id = h.instance_id
        LEFT JOIN dbo.category c ON c.category_id = j.category_id
    WHERE h.run_datetime BETWEEN @Start_Date_Time AND @End_Date_Time
        AND (@Filter_JobName IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_JobName) n WHERE CHARINDEX(REPLACE(n.item, N'♫', N','), j.name) > 0))
        AND (@Filter_Instance IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_Instance) n WHERE CHARINDEX(REPLACE(n.item, N'♫', N','), i.name) > 0))
        AND (@Filter_Category IS NULL OR CHARINDEX(N',' + REPLACE(c.name, N',', N'♫') + N',', N',' + @Filter_Category + N',') > 0)
        AND (@Filter_Duration IS NULL OR EXISTS (SELECT 1 FROM dbo.f_RangeBounds(@Filter_Duration) r
            WHERE h.run_duration BETWEEN r.low AND r.high))
    SELECT TOP 10 *, CASE WHEN @Trend_Type = 3 THEN percent_decr ELSE type_count END AS score
    INTO #top
    FROM (SELECT s.*, l.run_duration AS last_run_duration,
            CASE WHEN s.average = 0 THEN 0 ELSE (l.run_duration - s.average) * 100 / s.average END AS percent_decr
          FROM (SELECT job_id, instance_id, MIN(run_duration) AS minimum, MAX(run_duration) AS maximum,
                    AVG(CAST(run_duration AS float)) AS average, COUNT(*) AS totalCount, MAX(run_datetime) AS last_run,
                    CASE @Trend_Type WHEN 0 THEN SUM(CASE WHEN run_status = 0 THEN 1 ELSE 0 END) WHEN 2 THEN MAX(run_duration)
                        ELSE COUNT(*) END AS type_count,
                    COUNT(DISTINCT end_date_data_point) AS trendfrequency
                FROM #runs GROUP BY job_id, instance_id) s
              CROSS APPLY (SELECT TOP 1 run_duration FROM #runs r
                  WHERE r.job_id = s.job_id AND r.instance_id = s.instance_id ORDER BY r.run_datetime DESC) l) t
    WHERE CASE WHEN @Trend_Type = 3 THEN percent_decr ELSE type_count END > 0
    ORDER BY score DESC
    SELECT t.job_id, t.instance_id, p.end_date_data_point, p.break_count, p.break_duration, i.name AS instance_name, j.name AS jobName,
        t.last_run, c.name AS category_name, t.minimum, t.maximum, t.average, t.type_count, t.totalCount,
        CAST(t.type_count AS float) * 100 / t.totalCount AS trendpercent, t.trendfrequency, t.last_run_duration, t.percent_decr
    FROM #top t
        INNER JOIN (SELECT job_id, instance_id, end_date_data_point, AVG(CAST(run_duration AS float)) AS break_duration,
                CASE @Trend_Type WHEN 0 THEN SUM(CASE WHEN run_status = 0 THEN 1 ELSE 0 END) WHEN 2 THEN MAX(run_duration)
                    ELSE COUNT(*) END AS break_count
            FROM #runs GROUP BY job_id, instance_id, end_date_data_point) p ON p.job_id = t.job_id AND p.instance_id = t.instance_id
        INNER JOIN dbo.job j ON j.job_id = t.job_id AND j.instance_id = t.instance_id
        INNER JOIN dbo.instance i ON i.instance_id = t.instance_id
        LEFT JOIN dbo.category c ON c.category_id = j.category_id
    ORDER BY t.score DESC, t.job_id, t.instance_id, p.end_date_data_point
END
GO
IF OBJECT_ID(N'dbo.p_GetJobTrendDuration') IS NOT NULL DROP PROCEDURE dbo.p_GetJobTrendDuration
GO
-- the runs of the job from @Start_Date_Time to @End_Date_Time; only the failed ones for @Trend_Type 0 (failures)
CREATE PROCEDURE dbo.p_GetJobTrendDuration
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Job_Id int,
    @Trend_Type int,
    @Instance_Id int
AS
BEGIN
    SET NOCOUNT ON
    SELECT history_id, message, run_datetime, run_duration, run_status
    FROM dbo.job_history
    WHERE job_id = @Job_Id AND instance_id = @Instance_Id AND run_datetime BETWEEN @Start_Date_Time AND @End_Date_Time
        AND (@Trend_Type <> 0 OR run_status = 0)
    ORDER BY run_datetime
END
GO
IF OBJECT_ID(N'dbo.p_GetJobPerformanceData') IS NOT NULL DROP PROCEDURE dbo.p_GetJobPerformanceData
GO
-- the runs of the jobs from @Start_Date_Time to @End_Date_Time, then the durations of each job; "♫" in a filter is a comma
CREATE PROCEDURE dbo.p_GetJobPerformanceData
    @Start_Date_Time datetime2,
    @End_Date_Time datetime2,
    @Filter_JobName nvarchar(max) = NULL,
    @Filter_Instance nvarchar(max) = NULL,
    @Filter_Category nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT h.job_id, h.instance_id, ISNULL(h.cpu_cycles, 0) AS cpuCycles, h.run_status, h.run_datetime, h.run_duration,
        i.name, j.name AS jobName, j.last_run, c.name AS categoryName
    INTO #runs
    FROM dbo.job_history h
        INNER JOIN dbo.job j ON j.job_id = h.job_id AND j.instance_id = h.instance_id
        INNER JOIN dbo.instance i ON i.instance_id = h.instance_id
        LEFT JOIN dbo.category c ON c.category_id = j.category_id
    WHERE h.run_datetime BETWEEN @Start_Date_Time AND @End_Date_Time
        AND (@Filter_JobName IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_JobName) n WHERE CHARINDEX(REPLACE(n.item, N'♫', N','), j.name) > 0))
        AND (@Filter_Instance IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_Instance) n WHERE CHARINDEX(REPLACE(n.item, N'♫', N','), i.name) > 0))
        AND (@Filter_Category IS NULL OR CHARINDEX(N',' + REPLACE(c.name, N',', N'♫') + N',', N',' + @Filter_Category + N',') > 0)
        AND (@Filter_Duration IS NULL OR EXISTS (SELECT 1 FROM dbo.f_RangeBounds(@Filter_Duration) r
            WHERE h.run_duration BETWEEN r.low AND r.high))
    SELECT * FROM #runs ORDER BY job_id, instance_id, run_datetime
    SELECT job_id, instance_id, MIN(run_duration) AS minimum, MAX(run_duration) AS maximum, AVG(CAST(run_duration AS float)) AS average
    FROM #runs GROUP BY job_id, instance_id
END
GO
IF OBJECT_ID(N'dbo.p_GetOverlappingJobs') IS NOT NULL DROP PROCEDURE dbo.p_GetOverlappingJobs
GO
-- keeps in job_overlap the runs of other jobs that overlap a run of @TargetJob_Name started in the range
CREATE PROCEDURE dbo.p_GetOverlappingJobs
    @TargetJob_Name nvarchar(256),
    @Start_Time_Range datetime2,
    @End_Time_Range datetime2
AS
BEGIN
    SET NOCOUNT ON
    DELETE FROM dbo.job_overlap
    INSERT INTO dbo.job_overlap (targetjob_id, targetjob_name, targetjob_starttime, targetjob_endtime, targetjob_duration, instance_id,
        instance_name, overlapjob_id, overlapjob_name, overlapjob_starttime, overlapjob_endtime, overlapjob_duration, overlapinstance_name, conflict_time)
    SELECT t.job_id, t.name, t.starts, t.ends, t.run_duration, t.instance_id, t.instance_name,
        o.job_id, o.name, o.starts, o.ends, o.run_duration, o.instance_name,
        DATEDIFF(second, CASE WHEN t.starts > o.starts THEN t.starts ELSE o.starts END, CASE WHEN t.ends < o.ends THEN t.ends ELSE o.ends END)
    FROM (SELECT h.job_id, j.name, h.instance_id, i.name AS instance_name, h.run_datetime AS starts,
            DATEADD(second, h.run_duration, h.run_datetime) AS ends, h.run_duration
          FROM dbo.job_history h
              INNER JOIN dbo.job j ON j.job_id = h.job_id AND j.instance_id = h.instance_id
              INNER JOIN dbo.instance i ON i.instance_id = h.instance_id
          WHERE j.name = @TargetJob_Name AND h.run_datetime BETWEEN @Start_Time_Range AND @End_Time_Range) t
        INNER JOIN (SELECT h.job_id, j.name, i.name AS instance_name, h.run_datetime AS starts,
                DATEADD(second, h.run_duration, h.run_datetime) AS ends, h.run_duration
            FROM dbo.job_history h
                INNER JOIN dbo.job j ON j.job_id = h.job_id AND j.instance_id = h.instance_id
                INNER JOIN dbo.instance i ON i.instance_id = h.instance_id
            WHERE j.name <> @TargetJob_Name) o ON o.starts < t.ends AND o.ends > t.starts
END
GO
IF OBJECT_ID(N'dbo.p_GetOverlapJobInfo') IS NOT NULL DROP PROCEDURE dbo.p_GetOverlapJobInfo
GO
-- a page of the overlaps p_GetOverlappingJobs found, then their number; "♫" in a filter is a comma
CREATE PROCEDURE dbo.p_GetOverlapJobInfo
    @Offset int = NULL,
    @Limit int = NULL,
    @Sort_Field nvarchar(50) = NULL,
    @Sort_Direction int = NULL,
    @Filter_OverlapJobName nvarchar(max) = NULL,
    @Filter_OverlapInstanceName nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT *, CASE LOWER(@Sort_Field)
            WHEN N'jobname' THEN CAST(overlapjob_name AS sql_variant)
            WHEN N'instancename' THEN CAST(overlapinstance_name AS sql_variant)
            WHEN N'endtime' THEN CAST(overlapjob_endtime AS sql_variant)
            WHEN N'runduration' THEN CAST(overlapjob_duration AS sql_variant)
            WHEN N'conflicttime' THEN CAST(conflict_time AS sql_variant)
            ELSE CAST(overlapjob_starttime AS sql_variant) END AS sort_key
    INTO #overlaps
    FROM dbo.job_overlap
    WHERE (@Filter_OverlapJobName IS NULL
            OR CHARINDEX(N',' + REPLACE(overlapjob_name, N',', N'♫') + N',', N',' + @Filter_OverlapJobName + N',') > 0)
        AND (@Filter_OverlapInstanceName IS NULL
            OR CHARINDEX(N',' + REPLACE(overlapinstance_name, N',', N'♫') + N',', N',' + @Filter_OverlapInstanceName + N',') > 0)
        AND (@Filter_Duration IS NULL OR EXISTS (SELECT 1 FROM dbo.f_RangeBounds(@Filter_Duration) r
            WHERE overlapjob_duration BETWEEN r.low AND r.high))
    SELECT targetjob_id, targetjob_name, targetjob_starttime, targetjob_endtime, targetjob_duration, instance_id, instance_name,
        overlapjob_id, overlapjob_name, overlapjob_starttime, overlapjob_endtime, overlapjob_duration, conflict_time
    FROM (SELECT *, ROW_NUMBER() OVER (ORDER BY CASE WHEN @Sort_Direction = 2 THEN NULL ELSE sort_key END,
            CASE WHEN @Sort_Direction = 2 THEN sort_key END DESC, job_overlap_id) AS rn FROM #overlaps) p
    WHERE rn > ISNULL(@Offset, 0) AND (@Limit IS NULL OR rn <= ISNULL(@Offset, 0) + @Limit)
    ORDER BY rn
    SELECT COUNT(*) AS total_count FROM #overlaps
END
GO
IF OBJECT_ID(N'dbo.p_GetOverlapJobProperty') IS NOT NULL DROP PROCEDURE dbo.p_GetOverlapJobProperty
GO
-- runduration gives the range of the durations as "min|max"
CREATE PROCEDURE dbo.p_GetOverlapJobProperty
    @Field_Name nvarchar(128)
AS
BEGIN
    SET NOCOUNT ON
    IF LOWER(@Field_Name) = N'runduration'
        SELECT CAST(MIN(overlapjob_duration) AS nvarchar(12)) + N'|' + CAST(MAX(overlapjob_duration) AS nvarchar(12)) AS id,
            CAST(MIN(overlapjob_duration) AS nvarchar(12)) + N'|' + CAST(MAX(overlapjob_duration) AS nvarchar(12)) AS value
        FROM dbo.job_overlap HAVING COUNT(*) > 0
    ELSE
        SELECT DISTINCT v AS id, v AS value
        FROM (SELECT CASE LOWER(@Field_Name) WHEN N'jobname' THEN overlapjob_name WHEN N'instancename' THEN overlapinstance_name END AS v
              FROM dbo.job_overlap) p
        WHERE v IS NOT NULL
END
GO
