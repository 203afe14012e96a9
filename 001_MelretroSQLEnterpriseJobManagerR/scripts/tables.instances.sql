IF OBJECT_ID(N'dbo.instance', N'U') IS NULL
CREATE TABLE dbo.instance (
    instance_id int IDENTITY PRIMARY KEY,
    [name] nvarchar(256) NOT NULL,
    managed bit NOT NULL DEFAULT 1,
    [status] int NOT NULL DEFAULT 0,
    status_text nvarchar(256) NULL,
    number_jobs int NOT NULL DEFAULT 0,
    number_jobs_failure int NOT NULL DEFAULT 0,
    [version] nvarchar(256) NULL,
    edition nvarchar(256) NULL,
    agent_status int NOT NULL DEFAULT 0,
    last_collected_time datetime2 NULL,
    time_difference int NOT NULL DEFAULT 0,
    time_zone_key nvarchar(256) NULL,
    scheduled_seconds int NOT NULL DEFAULT 0,
    grooming_seconds int NOT NULL DEFAULT 0,
    last_remote_job_history_id int NOT NULL DEFAULT 0,
    user_account nvarchar(128) NULL,
    [password] nvarchar(128) NULL,
    authentication_type int NOT NULL DEFAULT 0,
    wmi_user_account nvarchar(128) NULL,
    wmi_password nvarchar(128) NULL,
    wmi_authentication_type int NOT NULL DEFAULT 0,
    use_ole_for_wmi bit NOT NULL DEFAULT 0,
    [owner] nvarchar(256) NULL,
    location nvarchar(256) NULL,
    comments nvarchar(256) NULL,
    monitor_tasks bit NOT NULL DEFAULT 0,
    persist_tasks_data bit NOT NULL DEFAULT 0,
    has_maintenance int NOT NULL DEFAULT 0,
    can_disable_nonmaint_jobs bit NOT NULL DEFAULT 0,
    can_stop_maint_jobs bit NOT NULL DEFAULT 0,
    maintmode_duration float NOT NULL DEFAULT 0,
    maintmode_severity_type int NULL,
    maintmode_alert_type int NULL,
    maintmode_start_date datetime2 NULL,
    in_maintenance int NOT NULL DEFAULT 0
)
GO
IF OBJECT_ID(N'dbo.schedule_maintenance', N'U') IS NULL
CREATE TABLE dbo.schedule_maintenance (
    instance_schedule_id int IDENTITY PRIMARY KEY,
    instance_id int NOT NULL,
    [name] nvarchar(128) NULL,
    [enabled] bit NOT NULL DEFAULT 1,
    freq_type int NOT NULL DEFAULT 0,
    freq_interval int NOT NULL DEFAULT 0,
    freq_subday_type int NOT NULL DEFAULT 0,
    freq_subday_interval int NOT NULL DEFAULT 0,
    freq_relative_interval int NOT NULL DEFAULT 0,
    freq_recurrence_factor int NOT NULL DEFAULT 0,
    active_start_datetime datetime2 NULL,
    active_end_datetime datetime2 NULL,
    active_start_date int NOT NULL DEFAULT 0,
    active_start_time int NOT NULL DEFAULT 0,
    active_end_date int NOT NULL DEFAULT 0,
    active_end_time int NOT NULL DEFAULT 0,
    datetime_modified datetime2 NULL,
    no_endate_selected bit NOT NULL DEFAULT 0
)
GO
IF OBJECT_ID(N'dbo.instance_schedule_history', N'U') IS NULL
CREATE TABLE dbo.instance_schedule_history (
    instance_schedule_history_id int IDENTITY PRIMARY KEY,
    instance_id int NOT NULL,
    [message] nvarchar(4000) NULL,
    start_datetime datetime2 NULL,
    end_datetime datetime2 NULL
)
GO
IF OBJECT_ID(N'dbo.product_config', N'U') IS NULL
CREATE TABLE dbo.product_config (
    product_config_id int IDENTITY PRIMARY KEY,
    [name] nvarchar(255) NOT NULL UNIQUE,
    [value] nvarchar(255) NULL
)
GO
IF OBJECT_ID(N'dbo.license_keys', N'U') IS NULL
CREATE TABLE dbo.license_keys (
    license_id int IDENTITY PRIMARY KEY,
    license_key nvarchar(50) NOT NULL,
    date_added_utc datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
)
GO
IF OBJECT_ID(N'dbo.logRecords', N'U') IS NULL
CREATE TABLE dbo.logRecords (
    logId int IDENTITY PRIMARY KEY,
    eventTime datetime2 NOT NULL,
    logType nvarchar(64) NULL,
    logUser nvarchar(256) NULL,
    logSqlServer nvarchar(256) NULL,
    logInfo nvarchar(max) NULL
)
GO
IF OBJECT_ID(N'dbo.tag', N'U') IS NULL
CREATE TABLE dbo.tag (
    tag_id int IDENTITY PRIMARY KEY,
    [name] nvarchar(256) NOT NULL
)
GO
IF OBJECT_ID(N'dbo.instance_tag', N'U') IS NULL
CREATE TABLE dbo.instance_tag (
    instance_id int NOT NULL,
    tag_id int NOT NULL,
    PRIMARY KEY (instance_id, tag_id)
)
GO
IF OBJECT_ID(N'dbo.database_tag', N'U') IS NULL
CREATE TABLE dbo.database_tag (
    database_id int NOT NULL,
    tag_id int NOT NULL,
    PRIMARY KEY (database_id, tag_id)
)
GO
