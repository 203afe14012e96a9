IF OBJECT_ID(N'dbo.alert_rule', N'U') IS NULL
CREATE TABLE dbo.alert_rule (
    alert_rule_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    name nvarchar(256) NOT NULL,
    description nvarchar(2000) NULL,
    enabled bit NOT NULL DEFAULT 1,
    severity_type int NOT NULL DEFAULT 0,
    alert_type int NOT NULL DEFAULT 0,
    alert_action int NOT NULL DEFAULT 0
)
GO
IF OBJECT_ID(N'dbo.alert_rule_configuration', N'U') IS NULL
CREATE TABLE dbo.alert_rule_configuration (
    alert_rule_configuration_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    alert_rule_id int NOT NULL,
    property nvarchar(256) NULL,
    display nvarchar(max) NULL,
    value nvarchar(max) NULL,
    enabled bit NOT NULL DEFAULT 1,
    filter_action int NOT NULL DEFAULT 0,
    filter_operator int NOT NULL DEFAULT 0
)
GO
IF OBJECT_ID(N'dbo.alert', N'U') IS NULL
CREATE TABLE dbo.alert (
    alert_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    alert_rule_id int NULL,
    jobchain_alert_id int NULL,
    instance_id int NULL,
    job_id int NULL,
    task_id int NULL,
    cleared bit NOT NULL DEFAULT 0,
    dismissed bit NOT NULL DEFAULT 0,
    date_created datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
)
GO
