IF OBJECT_ID(N'dbo.p_GetConfigValue') IS NOT NULL DROP PROCEDURE dbo.p_GetConfigValue
GO
CREATE PROCEDURE dbo.p_GetConfigValue
    @Name nvarchar(255)
AS
SELECT [value] FROM dbo.product_config WHERE [name] = @Name
GO
IF OBJECT_ID(N'dbo.p_AddProductConfig') IS NOT NULL DROP PROCEDURE dbo.p_AddProductConfig
GO
CREATE PROCEDURE dbo.p_AddProductConfig
    @Name nvarchar(255),
    @Value nvarchar(255)
AS
UPDATE dbo.product_config SET [value] = @Value WHERE [name] = @Name
IF @@ROWCOUNT = 0
    INSERT INTO dbo.product_config ([name], [value]) VALUES (@Name, @Value)
GO
IF OBJECT_ID(N'dbo.p_GetLicenseKey') IS NOT NULL DROP PROCEDURE dbo.p_GetLicenseKey
GO
CREATE PROCEDURE dbo.p_GetLicenseKey
AS
SELECT TOP 1 license_id, license_key, date_added_utc FROM dbo.license_keys ORDER BY license_id DESC
GO
IF OBJECT_ID(N'dbo.p_InsertLicenseKey') IS NOT NULL DROP PROCEDURE dbo.p_InsertLicenseKey
GO
CREATE PROCEDURE dbo.p_InsertLicenseKey
    @license_key nvarchar(50),
    @license_id int OUTPUT
AS
INSERT INTO dbo.license_keys (license_key) VALUES (@license_key)
SET @license_id = SCOPE_IDENTITY()
GO
IF OBJECT_ID(N'dbo.p_DeleteLicenseKey') IS NOT NULL DROP PROCEDURE dbo.p_DeleteLicenseKey
GO
-- the caller sends no id (output only): the stored key, the one p_GetLicenseKey returns, is deleted and its id returned
CREATE PROCEDURE dbo.p_DeleteLicenseKey
    @license_id int OUTPUT
AS
SELECT @license_id = MAX(license_id) FROM dbo.license_keys
DELETE FROM dbo.license_keys WHERE license_id = @license_id
GO
IF OBJECT_ID(N'dbo.p_GetLogRecords') IS NOT NULL DROP PROCEDURE dbo.p_GetLogRecords
GO
-- one page of log records (filters are comma-separated values, dates inclusive), then the total of the filtered set
CREATE PROCEDURE dbo.p_GetLogRecords
    @Offset int = NULL, @Limit int = NULL, @Sort_Field nvarchar(50) = NULL, @Sort_Direction int = NULL,
    @Filter_LogType nvarchar(max) = NULL, @Filter_LogUser nvarchar(max) = NULL, @Filter_Server nvarchar(max) = NULL,
    @Filter_LogFromDate datetime2 = NULL, @Filter_LogToDate datetime2 = NULL
AS
SET NOCOUNT ON
SELECT l.logId, l.eventTime, l.logType, l.logUser, l.logSqlServer, l.logInfo,
    CASE @Sort_Field WHEN N'logtype' THEN CAST(l.logType AS sql_variant) WHEN N'loguser' THEN l.logUser
        WHEN N'logsqlserver' THEN l.logSqlServer WHEN N'logid' THEN l.logId ELSE l.eventTime END AS sort_value
INTO #logs
FROM dbo.logRecords l
WHERE (NULLIF(@Filter_LogType, N'') IS NULL OR CHARINDEX(N',' + REPLACE(l.logType, N',', N'♫') + N',', N',' + @Filter_LogType + N',') > 0)
  AND (NULLIF(@Filter_LogUser, N'') IS NULL OR CHARINDEX(N',' + REPLACE(l.logUser, N',', N'♫') + N',', N',' + @Filter_LogUser + N',') > 0)
  AND (NULLIF(@Filter_Server, N'') IS NULL OR CHARINDEX(N',' + REPLACE(l.logSqlServer, N',', N'♫') + N',', N',' + @Filter_Server + N',') > 0)
  AND (@Filter_LogFromDate IS NULL OR l.eventTime >= @Filter_LogFromDate)
  AND (@Filter_LogToDate IS NULL OR l.eventTime < DATEADD(day, 1, @Filter_LogToDate))
SELECT p.logId, p.eventTime, p.logType, p.logUser, p.logSqlServer, p.logInfo FROM (
    SELECT l.*, ROW_NUMBER() OVER (ORDER BY CASE WHEN @Sort_Direction = 1 THEN l.sort_value END ASC,
        CASE WHEN @Sort_Direction = 1 THEN NULL ELSE l.sort_value END DESC, l.logId DESC) AS row_num
    FROM #logs l) p
WHERE @Offset IS NULL OR @Limit IS NULL OR @Offset < 0 OR @Limit < 0 OR (p.row_num > @Offset AND p.row_num <= @Offset + @Limit)
ORDER BY p.row_num
SELECT COUNT(*) AS total FROM #logs
GO
IF OBJECT_ID(N'dbo.p_GetLogProperty') IS NOT NULL DROP PROCEDURE dbo.p_GetLogProperty
GO
CREATE PROCEDURE dbo.p_GetLogProperty
    @Field_Name nvarchar(128)
AS
SELECT DISTINCT v AS id, v AS value
FROM (SELECT CASE LOWER(@Field_Name) WHEN N'logtype' THEN logType WHEN N'loguser' THEN logUser WHEN N'logsqlserver' THEN logSqlServer END AS v
      FROM dbo.logRecords) x
WHERE v IS NOT NULL
GO
IF OBJECT_ID(N'dbo.p_GetFilterNames') IS NOT NULL DROP PROCEDURE dbo.p_GetFilterNames
GO
CREATE PROCEDURE dbo.p_GetFilterNames
    @Page_Name nvarchar(256)
AS
SELECT filter_name FROM dbo.filtered_view WHERE page_name = @Page_Name ORDER BY filter_name
GO
IF OBJECT_ID(N'dbo.p_AddUpdateFilteredViews') IS NOT NULL DROP PROCEDURE dbo.p_AddUpdateFilteredViews
GO
CREATE PROCEDURE dbo.p_AddUpdateFilteredViews
    @filtername nvarchar(256),
    @xmldata xml,
    @pagename nvarchar(256)
AS
UPDATE dbo.filtered_view SET filter_data = @xmldata WHERE filter_name = @filtername AND page_name = @pagename
IF @@ROWCOUNT = 0
    INSERT INTO dbo.filtered_view (filter_name, page_name, filter_data) VALUES (@filtername, @pagename, @xmldata)
GO
IF OBJECT_ID(N'dbo.p_GetFilterViewDetails') IS NOT NULL DROP PROCEDURE dbo.p_GetFilterViewDetails
GO
CREATE PROCEDURE dbo.p_GetFilterViewDetails
    @filtername nvarchar(256),
    @pagename nvarchar(256)
AS
SELECT filter_data FROM dbo.filtered_view WHERE filter_name = @filtername AND page_name = @pagename
GO
IF OBJECT_ID(N'dbo.p_DeleteSavedFilter') IS NOT NULL DROP PROCEDURE dbo.p_DeleteSavedFilter
GO
CREATE PROCEDURE dbo.p_DeleteSavedFilter
    @filtername nvarchar(256),
    @pagename nvarchar(256)
AS
SET NOCOUNT ON
DELETE FROM dbo.filtered_view WHERE filter_name = @filtername AND page_name = @pagename
SELECT @@ROWCOUNT AS affected_rows
GO
IF OBJECT_ID(N'dbo.p_GetWidgetsAlertsCount') IS NOT NULL DROP PROCEDURE dbo.p_GetWidgetsAlertsCount
GO
-- the active (not cleared) alerts by the severity of their rule
CREATE PROCEDURE dbo.p_GetWidgetsAlertsCount
AS
SELECT COUNT(*) AS total,
    ISNULL(SUM(CASE WHEN r.severity_type = 3 THEN 1 ELSE 0 END), 0) AS total_critical,
    ISNULL(SUM(CASE WHEN r.severity_type = 2 THEN 1 ELSE 0 END), 0) AS total_warning,
    ISNULL(SUM(CASE WHEN r.severity_type = 1 THEN 1 ELSE 0 END), 0) AS total_informational,
    ISNULL(SUM(CASE WHEN r.severity_type = 0 THEN 1 ELSE 0 END), 0) AS total_ok
FROM dbo.alert a JOIN dbo.alert_rule r ON r.alert_rule_id = a.alert_rule_id
WHERE a.cleared = 0
GO
IF OBJECT_ID(N'dbo.p_GetWidgetsInstanceStatus') IS NOT NULL DROP PROCEDURE dbo.p_GetWidgetsInstanceStatus
GO
-- the managed instances by the worst severity of their active alerts; total_disabled counts the unmanaged ones
CREATE PROCEDURE dbo.p_GetWidgetsInstanceStatus
AS
SELECT COUNT(*) AS total_monitored_instances,
    ISNULL(SUM(CASE WHEN w.worst = 3 THEN 1 ELSE 0 END), 0) AS total_critical,
    ISNULL(SUM(CASE WHEN w.worst = 2 THEN 1 ELSE 0 END), 0) AS total_warning,
    ISNULL(SUM(CASE WHEN w.worst = 1 THEN 1 ELSE 0 END), 0) AS total_informational,
    ISNULL(SUM(CASE WHEN w.worst IS NULL OR w.worst = 0 THEN 1 ELSE 0 END), 0) AS total_ok,
    (SELECT COUNT(*) FROM dbo.instance WHERE managed = 0) AS total_disabled
FROM (SELECT i.instance_id, MAX(r.severity_type) AS worst
      FROM dbo.instance i
      LEFT JOIN dbo.alert a ON a.instance_id = i.instance_id AND a.cleared = 0
      LEFT JOIN dbo.alert_rule r ON r.alert_rule_id = a.alert_rule_id
      WHERE i.managed = 1
      GROUP BY i.instance_id) w
GO
IF OBJECT_ID(N'dbo.p_GetWidgetsTopInstancesByAlerts') IS NOT NULL DROP PROCEDURE dbo.p_GetWidgetsTopInstancesByAlerts
GO
CREATE PROCEDURE dbo.p_GetWidgetsTopInstancesByAlerts
    @count int
AS
SELECT TOP (@count) i.[name] AS instance_name, COUNT(*) AS total_alerts
FROM dbo.alert a JOIN dbo.alert_rule r ON r.alert_rule_id = a.alert_rule_id JOIN dbo.instance i ON i.instance_id = a.instance_id
WHERE a.cleared = 0
GROUP BY i.[name]
ORDER BY COUNT(*) DESC
GO
IF OBJECT_ID(N'dbo.p_GetWidgetsFailedJobs') IS NOT NULL DROP PROCEDURE dbo.p_GetWidgetsFailedJobs
GO
-- the jobs whose last run failed, latest first, with the message of their last failed run
CREATE PROCEDURE dbo.p_GetWidgetsFailedJobs
    @count int
AS
SELECT TOP (@count) i.[name] AS instance_name, j.[name] AS job_name, j.last_run,
    (SELECT TOP 1 h.[message] FROM dbo.job_history h WHERE h.job_id = j.job_id AND h.instance_id = j.instance_id AND h.run_status = 0
     ORDER BY h.run_datetime DESC) AS [message]
FROM dbo.job j JOIN dbo.instance i ON i.instance_id = j.instance_id
WHERE j.last_run_outcome = 0 AND i.managed = 1
ORDER BY j.last_run DESC
GO
IF OBJECT_ID(N'dbo.p_GetWidgetsScheduleOverview') IS NOT NULL DROP PROCEDURE dbo.p_GetWidgetsScheduleOverview
GO
-- succeeded and failed job runs and scheduled job runs of the day, week and month
CREATE PROCEDURE dbo.p_GetWidgetsScheduleOverview
    @Start_DateTime_Day datetime2, @End_DateTime_Day datetime2, @Start_DateTime_Week datetime2, @End_DateTime_Week datetime2,
    @Start_DateTime_Month datetime2, @End_DateTime_Month datetime2
AS
SELECT
    (SELECT COUNT(*) FROM dbo.job_history WHERE run_status = 1 AND run_datetime BETWEEN @Start_DateTime_Day AND @End_DateTime_Day) AS successful_runs_DAY,
    (SELECT COUNT(*) FROM dbo.job_history WHERE run_status = 0 AND run_datetime BETWEEN @Start_DateTime_Day AND @End_DateTime_Day) AS failed_runs_DAY,
    (SELECT COUNT(*) FROM dbo.schedule_event e JOIN dbo.job_schedule js ON js.schedule_id = e.schedule_id
     WHERE e.run_datetime BETWEEN @Start_DateTime_Day AND @End_DateTime_Day) AS scheduled_runs_DAY,
    (SELECT COUNT(*) FROM dbo.job_history WHERE run_status = 1 AND run_datetime BETWEEN @Start_DateTime_Week AND @End_DateTime_Week) AS successful_runs_Week,
    (SELECT COUNT(*) FROM dbo.job_history WHERE run_status = 0 AND run_datetime BETWEEN @Start_DateTime_Week AND @End_DateTime_Week) AS failed_runs_Week,
    (SELECT COUNT(*) FROM dbo.schedule_event e JOIN dbo.job_schedule js ON js.schedule_id = e.schedule_id
     WHERE e.run_datetime BETWEEN @Start_DateTime_Week AND @End_DateTime_Week) AS scheduled_runs_Week,
    (SELECT COUNT(*) FROM dbo.job_history WHERE run_status = 1 AND run_datetime BETWEEN @Start_DateTime_Month AND @End_DateTime_Month) AS successful_runs_Month,
    (SELECT COUNT(*) FROM dbo.job_history WHERE run_status = 0 AND run_datetime BETWEEN @Start_DateTime_Month AND @End_DateTime_Month) AS failed_runs_Month,
    (SELECT COUNT(*) FROM dbo.schedule_event e JOIN dbo.job_schedule js ON js.schedule_id = e.schedule_id
     WHERE e.run_datetime BETWEEN @Start_DateTime_Month AND @End_DateTime_Month) AS scheduled_runs_Month
GO
IF OBJECT_ID(N'dbo.p_InstanceTags') IS NOT NULL DROP PROCEDURE dbo.p_InstanceTags
GO
-- the tags of the instance, each weighted by the number of instances carrying it
CREATE PROCEDURE dbo.p_InstanceTags
    @InstanceID int
AS
SELECT t.[name], (SELECT COUNT(*) FROM dbo.instance_tag x WHERE x.tag_id = t.tag_id) AS weight
FROM dbo.tag t JOIN dbo.instance_tag it ON it.tag_id = t.tag_id
WHERE it.instance_id = @InstanceID
ORDER BY t.[name]
GO
IF OBJECT_ID(N'dbo.p_DatabaseTags') IS NOT NULL DROP PROCEDURE dbo.p_DatabaseTags
GO
-- the tags of the database, each weighted by the number of databases carrying it
CREATE PROCEDURE dbo.p_DatabaseTags
    @DatabaseID int
AS
SELECT t.[name], (SELECT COUNT(*) FROM dbo.database_tag x WHERE x.tag_id = t.tag_id) AS weight
FROM dbo.tag t JOIN dbo.database_tag dt ON dt.tag_id = t.tag_id
WHERE dt.database_id = @DatabaseID
ORDER BY t.[name]
GO
IF OBJECT_ID(N'dbo.p_GetInstancesByTag') IS NOT NULL DROP PROCEDURE dbo.p_GetInstancesByTag
GO
-- tag name and instance id, ordered by tag; managed instances with no tag under a NULL name when @IncludeUntagged is 1
CREATE PROCEDURE dbo.p_GetInstancesByTag
    @IncludeUntagged bit = 0
AS
SELECT t.[name], i.instance_id
FROM dbo.instance i JOIN dbo.instance_tag it ON it.instance_id = i.instance_id JOIN dbo.tag t ON t.tag_id = it.tag_id
WHERE i.managed = 1
UNION ALL
SELECT NULL, i.instance_id
FROM dbo.instance i
WHERE @IncludeUntagged = 1 AND i.managed = 1 AND NOT EXISTS (SELECT 1 FROM dbo.instance_tag it WHERE it.instance_id = i.instance_id)
ORDER BY 1, 2
GO
IF OBJECT_ID(N'dbo.p_GetInstanceCountWithNoTags') IS NOT NULL DROP PROCEDURE dbo.p_GetInstanceCountWithNoTags
GO
CREATE PROCEDURE dbo.p_GetInstanceCountWithNoTags
AS
SELECT COUNT(*) FROM dbo.instance i
WHERE i.managed = 1 AND NOT EXISTS (SELECT 1 FROM dbo.instance_tag it WHERE it.instance_id = i.instance_id)
GO
