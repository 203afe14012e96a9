IF OBJECT_ID(N'dbo.task', N'U') IS NULL
CREATE TABLE dbo.task (
    task_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    instance_id int NOT NULL,
    task_name nvarchar(256) NOT NULL,
    server_name nvarchar(256) NULL,
    task_path nvarchar(3500) NULL,
    xml_data xml NULL,
    enabled bit NOT NULL DEFAULT 1,
    status int NOT NULL DEFAULT 0,
    scheduled bit NOT NULL DEFAULT 0,
    next_run datetime2 NULL,
    last_run datetime2 NULL,
    last_run_outcome nvarchar(50) NULL
)
GO
IF OBJECT_ID(N'dbo.task_history', N'U') IS NULL
CREATE TABLE dbo.task_history (
    history_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    instance_id int NOT NULL,
    server_name nvarchar(256) NULL,
    task_path nvarchar(3500) NULL,
    date_time datetime2 NOT NULL,
    event_id int NULL,
    task_level nvarchar(50) NULL,
    task_category nvarchar(256) NULL,
    operational_code nvarchar(256) NULL,
    correlation_id nvarchar(256) NULL,
    computer nvarchar(256) NULL
)
GO
