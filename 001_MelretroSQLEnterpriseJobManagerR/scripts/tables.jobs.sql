IF OBJECT_ID(N'dbo.category', N'U') IS NULL
CREATE TABLE dbo.category (
    category_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    instance_id int NOT NULL,
    original_category_id int NULL,
    name nvarchar(128) NOT NULL
)
GO
-- job_id is given by the caller; a multi-instance job keeps one job_id on each of its instances
IF OBJECT_ID(N'dbo.job', N'U') IS NULL
CREATE TABLE dbo.job (
    job_id int NOT NULL,
    instance_id int NOT NULL,
    category_id int NULL,
    original_job_id uniqueidentifier NULL,
    name nvarchar(256) NOT NULL,
    status int NOT NULL DEFAULT 0,
    scheduled bit NOT NULL DEFAULT 0,
    enabled bit NOT NULL DEFAULT 1,
    next_run datetime2 NULL,
    last_run datetime2 NULL,
    last_run_duration bigint NULL,
    last_run_outcome int NULL,
    start_datetime datetime2 NULL,
    owner nvarchar(256) NULL,
    updatedbyuser_id int NULL,
    updatedbyuser_name nvarchar(256) NULL,
    has_maintmode int NOT NULL DEFAULT 0,
    disabled_by int NOT NULL DEFAULT 0,
    CONSTRAINT PK_job PRIMARY KEY (job_id, instance_id)
)
GO
IF OBJECT_ID(N'dbo.job_step', N'U') IS NULL
CREATE TABLE dbo.job_step (
    step_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    job_id int NOT NULL,
    original_step_id int NOT NULL,
    name nvarchar(128) NULL
)
GO
IF OBJECT_ID(N'dbo.schedule', N'U') IS NULL
CREATE TABLE dbo.schedule (
    schedule_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    instance_id int NOT NULL,
    original_schedule_id int NULL,
    name nvarchar(128) NULL,
    enabled bit NOT NULL DEFAULT 1,
    freq_type int NOT NULL DEFAULT 0,
    freq_interval int NOT NULL DEFAULT 0,
    freq_subday_type int NOT NULL DEFAULT 0,
    freq_subday_interval int NOT NULL DEFAULT 0,
    freq_relative_interval int NOT NULL DEFAULT 0,
    freq_recurrence_factor int NOT NULL DEFAULT 0,
    active_start_datetime datetime2 NULL,
    active_end_datetime datetime2 NULL,
    datetime_modified datetime2 NULL
)
GO
IF OBJECT_ID(N'dbo.job_schedule', N'U') IS NULL
CREATE TABLE dbo.job_schedule (
    job_schedule_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    job_id int NOT NULL,
    schedule_id int NOT NULL,
    instance_id int NOT NULL
)
GO
-- the ranges for which the run times of a schedule were generated
IF OBJECT_ID(N'dbo.schedule_range', N'U') IS NULL
CREATE TABLE dbo.schedule_range (
    schedule_range_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    schedule_id int NULL,
    task_id int NULL,
    start_datetime datetime2 NOT NULL,
    end_datetime datetime2 NOT NULL
)
GO
-- one generated run time of a schedule (of a task where task_id is set)
IF OBJECT_ID(N'dbo.schedule_event', N'U') IS NULL
CREATE TABLE dbo.schedule_event (
    schedule_event_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    schedule_range_id int NOT NULL,
    schedule_id int NULL,
    task_id int NULL,
    run_datetime datetime2 NOT NULL
)
GO
IF OBJECT_ID(N'dbo.job_history', N'U') IS NULL
CREATE TABLE dbo.job_history (
    history_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    job_id int NOT NULL,
    instance_id int NOT NULL,
    message nvarchar(4000) NULL,
    run_status int NOT NULL,
    run_datetime datetime2 NOT NULL,
    run_duration int NOT NULL DEFAULT 0,
    cpu_cycles decimal(18, 0) NULL,
    original_history_id int NULL
)
GO
IF OBJECT_ID(N'dbo.job_step_history', N'U') IS NULL
CREATE TABLE dbo.job_step_history (
    step_history_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    job_id int NOT NULL,
    instance_id int NOT NULL,
    step_id int NULL,
    original_step_id int NOT NULL,
    step_name nvarchar(128) NULL,
    message nvarchar(4000) NULL,
    run_status int NOT NULL,
    run_datetime datetime2 NOT NULL,
    run_duration int NOT NULL DEFAULT 0,
    cpu_cycles decimal(18, 0) NULL,
    original_history_id int NULL
)
GO
-- filled by p_GetOverlappingJobs, read by p_GetOverlapJobInfo
IF OBJECT_ID(N'dbo.job_overlap', N'U') IS NULL
CREATE TABLE dbo.job_overlap (
    job_overlap_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    targetjob_id int NOT NULL,
    targetjob_name nvarchar(256) NULL,
    targetjob_starttime datetime2 NOT NULL,
    targetjob_endtime datetime2 NOT NULL,
    targetjob_duration int NOT NULL,
    instance_id int NOT NULL,
    instance_name nvarchar(256) NULL,
    overlapjob_id int NOT NULL,
    overlapjob_name nvarchar(256) NULL,
    overlapjob_starttime datetime2 NOT NULL,
    overlapjob_endtime datetime2 NOT NULL,
    overlapjob_duration int NOT NULL,
    overlapinstance_name nvarchar(256) NULL,
    conflict_time int NOT NULL
)
GO
IF OBJECT_ID(N'dbo.Temp_table_Operators', N'U') IS NULL
CREATE TABLE dbo.Temp_table_Operators (
    instance_id int NOT NULL,
    operator_id int NOT NULL,
    operator_name nvarchar(128) NULL
)
GO
