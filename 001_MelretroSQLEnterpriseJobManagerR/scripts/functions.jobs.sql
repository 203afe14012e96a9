IF OBJECT_ID(N'dbo.f_SplitList') IS NOT NULL DROP FUNCTION dbo.f_SplitList
GO
-- the values of a comma-separated filter list, a row each
CREATE FUNCTION dbo.f_SplitList (@List nvarchar(max))
RETURNS TABLE
AS
RETURN
    SELECT n.v.value('.', 'nvarchar(256)') AS item
    FROM (SELECT CAST(N'<v>' + REPLACE(REPLACE(REPLACE(@List, N'&', N'&amp;'), N'<', N'&lt;'), N',', N'</v><v>') + N'</v>' AS xml) AS l) s
        CROSS APPLY s.l.nodes('/v') n(v)
GO
IF OBJECT_ID(N'dbo.f_RangeBounds') IS NOT NULL DROP FUNCTION dbo.f_RangeBounds
GO
-- the bounds of a range filter "min|max" (an empty or missing max is no upper bound)
CREATE FUNCTION dbo.f_RangeBounds (@Range nvarchar(max))
RETURNS TABLE
AS
RETURN
    SELECT CAST(LEFT(@Range, CHARINDEX(N'|', @Range + N'|') - 1) AS int) AS low,
        CAST(ISNULL(NULLIF(SUBSTRING(@Range, CHARINDEX(N'|', @Range + N'|') + 1, 20), N''), N'2147483647') AS int) AS high
GO
IF OBJECT_ID(N'dbo.f_GenerateScheduledDateTime') IS NOT NULL DROP FUNCTION dbo.f_GenerateScheduledDateTime
GO
-- the run times of a SQL Agent schedule (msdb freq_* values) between @Start_Range and @End_Range, none before @From
CREATE FUNCTION dbo.f_GenerateScheduledDateTime (
    @Start_Range datetime2, @End_Range datetime2, @From datetime2, @Enabled bit,
    @Freq_Type int, @Freq_Interval int, @Freq_Subday_Type int, @Freq_Subday_Interval int,
    @Freq_Relative_Interval int, @Freq_Recurrence_Factor int,
    @Active_Start_Datetime datetime2, @Active_End_Datetime datetime2)
RETURNS @runs TABLE (next_run datetime2 PRIMARY KEY)
AS
BEGIN
    IF @Enabled = 0 RETURN
    SET @Active_Start_Datetime = ISNULL(@Active_Start_Datetime, @Start_Range)
    DECLARE @first datetime2 = CASE WHEN @From > @Start_Range THEN @From ELSE @Start_Range END
    DECLARE @last datetime2 = CASE WHEN @Active_End_Datetime < @End_Range THEN @Active_End_Datetime ELSE @End_Range END
    IF @Freq_Type = 1
    BEGIN
        IF @Active_Start_Datetime BETWEEN @first AND @last INSERT @runs VALUES (@Active_Start_Datetime)
        RETURN
    END
    IF @Freq_Type NOT IN (4, 8, 16, 32) RETURN
    DECLARE @startDay datetime2 = CAST(CAST(@Active_Start_Datetime AS date) AS datetime2)
    DECLARE @timeFrom int = DATEDIFF(second, @startDay, @Active_Start_Datetime),
        @timeTo int = ISNULL(DATEDIFF(second, CAST(CAST(@Active_End_Datetime AS date) AS datetime2), @Active_End_Datetime), 86399),
        @step int = CASE @Freq_Subday_Type WHEN 2 THEN 1 WHEN 4 THEN 60 WHEN 8 THEN 3600 ELSE 0 END * @Freq_Subday_Interval,
        @factor int = CASE WHEN @Freq_Recurrence_Factor > 0 THEN @Freq_Recurrence_Factor ELSE 1 END,
        @interval int = CASE WHEN @Freq_Interval > 0 THEN @Freq_Interval ELSE 1 END,
        @day datetime2 = CAST(CAST(@first AS date) AS datetime2),
        @dow int, @dom int, @monthEnd int, @k int, @kdow int, @n int, @more bit, @ok bit, @t int, @run datetime2
    DECLARE @startSunday datetime2 = DATEADD(day, -(DATEDIFF(day, '19000107', @startDay) % 7), @startDay)
    IF @day < @startDay SET @day = @startDay
    WHILE @day <= @last
    BEGIN
        SET @dow = DATEDIFF(day, '19000107', @day) % 7 -- 0 = Sunday
        SET @dom = DAY(@day)
        SET @ok = CASE
            WHEN @Freq_Type = 4 THEN CASE WHEN DATEDIFF(day, @startDay, @day) % @interval = 0 THEN 1 ELSE 0 END
            WHEN @Freq_Type = 8 THEN CASE WHEN (@Freq_Interval & POWER(2, @dow)) <> 0 AND (DATEDIFF(day, @startSunday, @day) / 7) % @factor = 0 THEN 1 ELSE 0 END
            WHEN DATEDIFF(month, @startDay, @day) % @factor <> 0 THEN 0
            WHEN @Freq_Type = 16 THEN CASE WHEN @dom = @Freq_Interval THEN 1 ELSE 0 END
            ELSE 0 END
        IF @Freq_Type = 32 AND DATEDIFF(month, @startDay, @day) % @factor = 0
        BEGIN
            -- @n: which matching day of the month this is; @more: another one follows in the month
            SELECT @monthEnd = DAY(DATEADD(day, -1, DATEADD(month, DATEDIFF(month, 0, @day) + 1, 0))), @k = 1, @n = 0, @more = 0
            WHILE @k <= @monthEnd
            BEGIN
                SET @kdow = (@dow - @dom + @k + 70) % 7
                IF (@Freq_Interval BETWEEN 1 AND 7 AND @kdow + 1 = @Freq_Interval) OR @Freq_Interval = 8
                    OR (@Freq_Interval = 9 AND @kdow BETWEEN 1 AND 5) OR (@Freq_Interval = 10 AND @kdow IN (0, 6))
                BEGIN
                    IF @k <= @dom SET @n = @n + 1 ELSE SET @more = 1
                    IF @k = @dom SET @ok = 1
                END
                SET @k = @k + 1
            END
            IF @ok = 1 AND NOT ((@Freq_Relative_Interval = 16 AND @more = 0)
                OR @n = CASE @Freq_Relative_Interval WHEN 1 THEN 1 WHEN 2 THEN 2 WHEN 4 THEN 3 WHEN 8 THEN 4 ELSE 0 END)
                SET @ok = 0
        END
        IF @ok = 1
        BEGIN
            SET @t = @timeFrom
            WHILE @t <= @timeTo
            BEGIN
                SET @run = DATEADD(second, @t, @day)
                IF @run BETWEEN @first AND @last INSERT @runs VALUES (@run)
                IF @step <= 0 BREAK
                SET @t = @t + @step
            END
        END
        SET @day = DATEADD(day, 1, @day)
    END
    RETURN
END
GO
IF OBJECT_ID(N'dbo.f_GetJobsFull') IS NOT NULL DROP FUNCTION dbo.f_GetJobsFull
GO
-- the jobs with the columns the job list reads; a job on more than one instance is named Multi-Instance
CREATE FUNCTION dbo.f_GetJobsFull ()
RETURNS TABLE
AS
RETURN
    SELECT j.job_id, j.name, j.instance_id,
        CASE WHEN EXISTS (SELECT 1 FROM dbo.job m WHERE m.job_id = j.job_id AND m.instance_id <> j.instance_id)
            THEN N'Multi-Instance' ELSE i.name END AS instance_name,
        j.status, j.scheduled, j.enabled, j.next_run, j.last_run, j.last_run_duration, j.last_run_outcome,
        j.has_maintmode, j.category_id, c.name AS category, j.owner, j.updatedbyuser_id, j.updatedbyuser_name, j.disabled_by
    FROM dbo.job j
        INNER JOIN dbo.instance i ON i.instance_id = j.instance_id
        LEFT JOIN dbo.category c ON c.category_id = j.category_id
GO
IF OBJECT_ID(N'dbo.f_GetJobScheduleItems') IS NOT NULL DROP FUNCTION dbo.f_GetJobScheduleItems
GO
-- the runs of jobs (history, running, generated schedule events) and tasks (events) from @Start to @End, filtered
CREATE FUNCTION dbo.f_GetJobScheduleItems (
    @Start datetime2, @End datetime2, @Filter_Instance nvarchar(max), @Filter_Name nvarchar(max),
    @Filter_Duration nvarchar(max), @Filter_Job_Task nvarchar(max), @Filter_Run_Outcome nvarchar(max))
RETURNS TABLE
AS
RETURN
    SELECT x.schedule_object_type, x.job_id, x.instance_id, i.name AS instance_name, i.time_difference, i.time_zone_key,
        x.name, x.run_datetime, ISNULL(x.run_duration, ISNULL(a.average_runtime, 0)) AS run_duration, x.run_status,
        x.original_schedule_id, x.datetime_modified, x.last_run_outcome_schedule,
        ISNULL(a.average_runtime, 0) AS average_runtime, ISNULL(a.max_duration, 0) AS max_duration
    FROM (
        SELECT N'Job' AS schedule_object_type, j.job_id, j.instance_id, j.name, h.run_datetime, h.run_duration,
            CASE WHEN h.run_status = 4 THEN 9 ELSE h.run_status END AS run_status, CAST(NULL AS int) AS original_schedule_id,
            CAST(NULL AS datetime2) AS datetime_modified, j.last_run_outcome AS last_run_outcome_schedule
        FROM dbo.job_history h INNER JOIN dbo.job j ON j.job_id = h.job_id AND j.instance_id = h.instance_id
        WHERE h.run_datetime BETWEEN @Start AND @End
        UNION ALL
        SELECT N'Job', j.job_id, j.instance_id, j.name, j.start_datetime, NULL, 9, NULL, NULL, j.last_run_outcome
        FROM dbo.job j
        WHERE j.status = 1 AND j.start_datetime BETWEEN @Start AND @End
        UNION ALL
        SELECT N'Job', j.job_id, j.instance_id, j.name, se.run_datetime, NULL, 10, s.original_schedule_id, s.datetime_modified, j.last_run_outcome
        FROM dbo.schedule_event se
            INNER JOIN dbo.schedule s ON s.schedule_id = se.schedule_id
            INNER JOIN dbo.job_schedule js ON js.schedule_id = s.schedule_id
            INNER JOIN dbo.job j ON j.job_id = js.job_id AND j.instance_id = js.instance_id
            INNER JOIN dbo.instance ji ON ji.instance_id = j.instance_id
        WHERE se.run_datetime BETWEEN @Start AND @End AND j.enabled = 1 AND s.enabled = 1
            AND se.run_datetime > DATEADD(minute, -ji.time_difference, GETUTCDATE())
        UNION ALL
        SELECT N'Task', t.task_id, t.instance_id, t.task_name, se.run_datetime, 0, 10, NULL, NULL, NULL
        FROM dbo.schedule_event se INNER JOIN dbo.task t ON t.task_id = se.task_id
        WHERE se.run_datetime BETWEEN @Start AND @End AND t.enabled = 1
    ) x
        INNER JOIN dbo.instance i ON i.instance_id = x.instance_id
        OUTER APPLY (SELECT AVG(h.run_duration) AS average_runtime, MAX(h.run_duration) AS max_duration
            FROM dbo.job_history h
            WHERE x.schedule_object_type = N'Job' AND h.job_id = x.job_id AND h.instance_id = x.instance_id AND h.run_status = 1) a
    WHERE (@Filter_Instance IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_Instance) n
            WHERE CHARINDEX(REPLACE(n.item, N'♫', N','), i.name) > 0))
        AND (@Filter_Name IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_Name) n
            WHERE CHARINDEX(REPLACE(n.item, N'♫', N','), x.name) > 0))
        AND (@Filter_Job_Task IS NULL OR CHARINDEX(N',' + CASE x.schedule_object_type WHEN N'Job' THEN N'0' ELSE N'1' END + N',', N',' + @Filter_Job_Task + N',') > 0)
        AND (@Filter_Run_Outcome IS NULL OR CHARINDEX(N',' + CAST(x.run_status AS nvarchar(12)) + N',', N',' + @Filter_Run_Outcome + N',') > 0)
        AND (@Filter_Duration IS NULL OR EXISTS (SELECT 1 FROM dbo.f_RangeBounds(@Filter_Duration) r
            WHERE ISNULL(x.run_duration, ISNULL(a.average_runtime, 0)) BETWEEN r.low AND r.high))
GO
