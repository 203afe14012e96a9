IF OBJECT_ID(N'dbo.job_chains', N'U') IS NULL
CREATE TABLE dbo.job_chains (
    jobchain_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    jobchain_name nvarchar(256) NOT NULL,
    description nvarchar(2000) NULL,
    instance_id int NULL,
    rootjob_id int NULL,
    original_job_id uniqueidentifier NULL,
    status int NOT NULL DEFAULT 4,
    enabled bit NOT NULL DEFAULT 1,
    scheduled bit NOT NULL DEFAULT 0,
    next_run datetime2 NULL,
    last_run datetime2 NULL,
    last_run_duration bigint NULL,
    last_run_outcome int NOT NULL DEFAULT 2,
    start_datetime datetime2 NULL,
    last_triggered_time datetime2 NULL
)
GO
IF OBJECT_ID(N'dbo.jobchain_relationship', N'U') IS NULL
CREATE TABLE dbo.jobchain_relationship (
    relation_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    jobchain_id int NOT NULL,
    successornode_id int NOT NULL,
    predecessornode_id int NOT NULL DEFAULT 0,
    successorjob_id int NOT NULL,
    predecessorjob_id int NOT NULL DEFAULT 0,
    original_successor_job_id uniqueidentifier NULL,
    original_predecessor_job_id uniqueidentifier NULL,
    rootjob_id int NOT NULL,
    jobchain_level int NOT NULL DEFAULT 0,
    successor_x_coordinate int NOT NULL DEFAULT 0,
    successor_y_coordinate int NOT NULL DEFAULT 0,
    successor_execution_condition int NOT NULL DEFAULT 0
)
GO
IF OBJECT_ID(N'dbo.jobchain_history', N'U') IS NULL
CREATE TABLE dbo.jobchain_history (
    jobchain_history_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    jobchain_id int NOT NULL,
    status int NOT NULL,
    run_outcome int NOT NULL,
    run_datetime datetime2 NOT NULL,
    run_duration int NOT NULL DEFAULT 0,
    message nvarchar(max) NULL,
    cleared bit NOT NULL DEFAULT 0
)
GO
IF OBJECT_ID(N'dbo.jobchain_node_history', N'U') IS NULL
CREATE TABLE dbo.jobchain_node_history (
    jobchain_node_history_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    jobchain_history_id int NOT NULL,
    jobchain_id int NOT NULL,
    node_id int NOT NULL,
    jobid int NOT NULL,
    status int NOT NULL,
    run_outcome int NOT NULL,
    is_leaf_node int NOT NULL DEFAULT 0,
    run_datetime datetime2 NOT NULL,
    run_duration int NOT NULL DEFAULT 0,
    message nvarchar(max) NULL,
    cleared bit NOT NULL DEFAULT 0
)
GO
IF OBJECT_ID(N'dbo.jobchain_alert', N'U') IS NULL
CREATE TABLE dbo.jobchain_alert (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    jobchain_id int NOT NULL,
    name nvarchar(256) NOT NULL,
    enabled int NOT NULL DEFAULT 1,
    status int NOT NULL DEFAULT 0,
    subscribed int NOT NULL DEFAULT 0,
    memory int NOT NULL DEFAULT 0,
    jobchain_execution_alert_enabled int NOT NULL DEFAULT 0,
    jobchain_duration_alert_enabled int NOT NULL DEFAULT 0,
    jobchain_average_run_alert_enabled int NOT NULL DEFAULT 0,
    jobchain_frequency_alert_enabled int NOT NULL DEFAULT 0,
    job_execution_alert_enabled int NOT NULL DEFAULT 0,
    job_duration_alert_enabled int NOT NULL DEFAULT 0,
    job_average_run_alert_enabled int NOT NULL DEFAULT 0,
    job_frequency_alert_enabled int NOT NULL DEFAULT 0,
    jobchain_alert_for_status int NOT NULL DEFAULT 0,
    jobchain_start_datetime datetime2 NULL,
    jobchain_end_datetime datetime2 NULL,
    jobchain_average_run_value int NOT NULL DEFAULT 0,
    jobchain_fail_for_frequency int NOT NULL DEFAULT 0,
    jobchain_fail_count int NOT NULL DEFAULT 0,
    jobchain_fail_frequency_count int NOT NULL DEFAULT 0,
    job_alert_for_status int NOT NULL DEFAULT 0,
    job_start_datetime datetime2 NULL,
    job_end_datetime datetime2 NULL,
    job_average_run_value int NOT NULL DEFAULT 0,
    job_fail_for_frequency int NOT NULL DEFAULT 0,
    job_fail_count int NOT NULL DEFAULT 0,
    job_fail_frequency_count int NOT NULL DEFAULT 0
)
GO
