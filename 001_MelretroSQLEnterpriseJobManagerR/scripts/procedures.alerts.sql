IF OBJECT_ID(N'dbo.p_GetAlertRuleById') IS NOT NULL DROP PROCEDURE dbo.p_GetAlertRuleById
GO
CREATE PROCEDURE dbo.p_GetAlertRuleById
    @Rule_Id int
AS
BEGIN
    SET NOCOUNT ON
    SELECT r.alert_rule_id, r.name, r.description, r.alert_type, r.enabled, r.severity_type, r.alert_action
    FROM dbo.alert_rule r WHERE r.alert_rule_id = @Rule_Id
END
GO
IF OBJECT_ID(N'dbo.p_GetAlertRuleIdByAlertType') IS NOT NULL DROP PROCEDURE dbo.p_GetAlertRuleIdByAlertType
GO
CREATE PROCEDURE dbo.p_GetAlertRuleIdByAlertType
    @Alert_Type int
AS
BEGIN
    SET NOCOUNT ON
    SELECT r.alert_rule_id FROM dbo.alert_rule r WHERE r.alert_type = @Alert_Type ORDER BY r.alert_rule_id
END
GO
IF OBJECT_ID(N'dbo.p_AddUpdateAlertRule') IS NOT NULL DROP PROCEDURE dbo.p_AddUpdateAlertRule
GO
CREATE PROCEDURE dbo.p_AddUpdateAlertRule
    @Rule_ID int = NULL,
    @Name nvarchar(256) = NULL,
    @Description nvarchar(2000) = NULL,
    @Enabled bit = NULL,
    @Severity_type int = NULL,
    @Alert_Type int = NULL,
    @Alert_Action int = NULL
AS
BEGIN
    SET NOCOUNT ON
    IF @Rule_ID IS NULL
    BEGIN
        INSERT INTO dbo.alert_rule (name, description, enabled, severity_type, alert_type, alert_action)
        VALUES (@Name, @Description, ISNULL(@Enabled, 1), ISNULL(@Severity_type, 0), ISNULL(@Alert_Type, 0), ISNULL(@Alert_Action, 0))
        SELECT r.alert_rule_id, r.name, r.description, r.enabled, r.alert_type, r.severity_type, r.alert_action
        FROM dbo.alert_rule r WHERE r.alert_rule_id = SCOPE_IDENTITY()
        RETURN
    END
    -- a parameter left out keeps its column
    UPDATE dbo.alert_rule
    SET name = ISNULL(@Name, name), description = ISNULL(@Description, description), enabled = ISNULL(@Enabled, enabled),
        severity_type = ISNULL(@Severity_type, severity_type), alert_type = ISNULL(@Alert_Type, alert_type),
        alert_action = ISNULL(@Alert_Action, alert_action)
    WHERE alert_rule_id = @Rule_ID
    DECLARE @rows int = @@ROWCOUNT
    SELECT r.alert_rule_id, r.name, r.description, r.enabled, r.alert_type, r.severity_type, r.alert_action
    FROM dbo.alert_rule r WHERE r.alert_rule_id = @Rule_ID
    SELECT @rows AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_DeleteAlertRule') IS NOT NULL DROP PROCEDURE dbo.p_DeleteAlertRule
GO
CREATE PROCEDURE dbo.p_DeleteAlertRule
    @Rule_ID int
AS
BEGIN
    SET NOCOUNT ON
    DELETE FROM dbo.alert WHERE alert_rule_id = @Rule_ID
    DELETE FROM dbo.alert_rule_configuration WHERE alert_rule_id = @Rule_ID
    DELETE FROM dbo.alert_rule WHERE alert_rule_id = @Rule_ID
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_GetAlertRuleConfigurationById') IS NOT NULL DROP PROCEDURE dbo.p_GetAlertRuleConfigurationById
GO
CREATE PROCEDURE dbo.p_GetAlertRuleConfigurationById
    @Rule_Id int,
    @Enabled int = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT c.alert_rule_configuration_id, c.value, c.property, c.display, c.enabled, c.filter_action, c.filter_operator
    FROM dbo.alert_rule_configuration c
    WHERE c.alert_rule_id = @Rule_Id AND (@Enabled IS NULL OR c.enabled = @Enabled)
    ORDER BY c.alert_rule_configuration_id
END
GO
IF OBJECT_ID(N'dbo.p_AddUpdateAlertRuleConfiguration') IS NOT NULL DROP PROCEDURE dbo.p_AddUpdateAlertRuleConfiguration
GO
CREATE PROCEDURE dbo.p_AddUpdateAlertRuleConfiguration
    @Rule_ID int,
    @Rule_Configuration_ID int = NULL,
    @Value nvarchar(max) = NULL,
    @Property nvarchar(256) = NULL,
    @Display nvarchar(max) = NULL,
    @Enabled bit = 1,
    @FilterAction int = 0,
    @FilterOperator int = 0
AS
BEGIN
    SET NOCOUNT ON
    IF @Rule_Configuration_ID IS NULL
    BEGIN
        INSERT INTO dbo.alert_rule_configuration (alert_rule_id, value, property, display, enabled, filter_action, filter_operator)
        VALUES (@Rule_ID, @Value, @Property, @Display, @Enabled, @FilterAction, @FilterOperator)
        SET @Rule_Configuration_ID = SCOPE_IDENTITY()
        SELECT c.alert_rule_configuration_id, c.value, c.property, c.display, c.enabled, c.filter_action, c.filter_operator
        FROM dbo.alert_rule_configuration c WHERE c.alert_rule_configuration_id = @Rule_Configuration_ID
        RETURN
    END
    UPDATE dbo.alert_rule_configuration
    SET value = @Value, property = @Property, display = @Display, enabled = @Enabled, filter_action = @FilterAction, filter_operator = @FilterOperator
    WHERE alert_rule_configuration_id = @Rule_Configuration_ID AND alert_rule_id = @Rule_ID
    DECLARE @rows int = @@ROWCOUNT
    SELECT c.alert_rule_configuration_id, c.value, c.property, c.display, c.enabled, c.filter_action, c.filter_operator
    FROM dbo.alert_rule_configuration c WHERE c.alert_rule_configuration_id = @Rule_Configuration_ID AND c.alert_rule_id = @Rule_ID
    SELECT @rows AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_DeleteAlertConfigurationNotIn') IS NOT NULL DROP PROCEDURE dbo.p_DeleteAlertConfigurationNotIn
GO
CREATE PROCEDURE dbo.p_DeleteAlertConfigurationNotIn
    @Rule_ID int,
    @List_IDs nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON
    DELETE FROM dbo.alert_rule_configuration
    WHERE alert_rule_id = @Rule_ID
        AND CHARINDEX(N',' + CAST(alert_rule_configuration_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') = 0
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_GetAlertRules') IS NOT NULL DROP PROCEDURE dbo.p_GetAlertRules
GO
CREATE PROCEDURE dbo.p_GetAlertRules
    @Offset int = 0,
    @Limit int = 2147483647,
    @Sort_Field nvarchar(50) = NULL,
    @Sort_Direction int = NULL,
    @Filter_Severity nvarchar(max) = NULL,
    @Filter_Type nvarchar(max) = NULL,
    @Filter_Enabled nvarchar(max) = NULL,
    @Filter_Name nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT r.alert_rule_id, r.name, r.description, r.enabled, r.alert_type, r.severity_type, r.alert_action, s.sort_key
    INTO #rules
    FROM dbo.alert_rule r
        CROSS APPLY (SELECT CASE LOWER(@Sort_Field)
            WHEN N'name' THEN CAST(r.name AS sql_variant)
            WHEN N'description' THEN r.description
            WHEN N'enabled' THEN r.enabled
            WHEN N'severitytype' THEN r.severity_type
            WHEN N'alerttype' THEN r.alert_type
            WHEN N'alertaction' THEN r.alert_action
        END AS sort_key) s
    WHERE (@Filter_Severity IS NULL OR CHARINDEX(N',' + CAST(r.severity_type AS nvarchar(10)) + N',', N',' + @Filter_Severity + N',') > 0)
        AND (@Filter_Type IS NULL OR CHARINDEX(N',' + CAST(r.alert_type AS nvarchar(10)) + N',', N',' + @Filter_Type + N',') > 0)
        AND (@Filter_Enabled IS NULL OR CHARINDEX(N',' + CAST(r.enabled AS nvarchar(1)) + N',', N',' + @Filter_Enabled + N',') > 0)
        AND (@Filter_Name IS NULL OR CHARINDEX(N',' + r.name + N',', N',' + @Filter_Name + N',') > 0)

    SELECT alert_rule_id, name, description, enabled, alert_type, severity_type, alert_action
    FROM (SELECT *, ROW_NUMBER() OVER (ORDER BY CASE WHEN @Sort_Direction = 2 THEN sort_key END DESC, sort_key, alert_rule_id) AS rn
          FROM #rules) p
    WHERE rn > @Offset AND rn - @Offset <= @Limit
    ORDER BY rn

    SELECT COUNT(CASE WHEN enabled = 1 THEN 1 END) AS total_enabled, COUNT(*) AS total FROM #rules
END
GO
IF OBJECT_ID(N'dbo.p_GetAllAlertRules') IS NOT NULL DROP PROCEDURE dbo.p_GetAllAlertRules
GO
CREATE PROCEDURE dbo.p_GetAllAlertRules
    @Include_Alert_Count bit = 0,
    @Sort_Field nvarchar(50) = NULL,
    @Sort_Direction int = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT r.alert_rule_id, r.name, r.description, r.alert_type, r.enabled, r.severity_type, r.alert_action,
        CASE WHEN @Include_Alert_Count = 1 THEN (SELECT COUNT(*) FROM dbo.alert a WHERE a.alert_rule_id = r.alert_rule_id AND a.cleared = 0) END AS active_alerts_count
    FROM dbo.alert_rule r
        CROSS APPLY (SELECT CASE LOWER(@Sort_Field)
            WHEN N'name' THEN CAST(r.name AS sql_variant)
            WHEN N'description' THEN r.description
            WHEN N'enabled' THEN r.enabled
            WHEN N'severitytype' THEN r.severity_type
            WHEN N'alerttype' THEN r.alert_type
            WHEN N'alertaction' THEN r.alert_action
        END AS sort_key) s
    ORDER BY CASE WHEN @Sort_Direction = 2 THEN s.sort_key END DESC, s.sort_key, r.alert_rule_id
END
GO
IF OBJECT_ID(N'dbo.p_GetAllAlertRulesFilterBy') IS NOT NULL DROP PROCEDURE dbo.p_GetAllAlertRulesFilterBy
GO
CREATE PROCEDURE dbo.p_GetAllAlertRulesFilterBy
    @Include_Alert_Count bit = 0,
    @Sort_Field nvarchar(50) = NULL,
    @Sort_Direction int = NULL,
    @FilterBy varchar(50),
    @Name varchar(256) = NULL
AS
BEGIN
    SET NOCOUNT ON
    -- @FilterBy names the alert type (Job, Instance, Task); the count takes the alerts of the target named @Name
    DECLARE @type int = CASE @FilterBy WHEN 'Job' THEN 0 WHEN 'Instance' THEN 1 WHEN 'Task' THEN 4 END
    SELECT r.alert_rule_id, r.name, r.description, r.alert_type, r.enabled, r.severity_type, r.alert_action,
        CASE WHEN @Include_Alert_Count = 1 THEN (SELECT COUNT(*) FROM dbo.alert a
            LEFT JOIN dbo.instance i ON i.instance_id = a.instance_id
            LEFT JOIN dbo.job j ON j.job_id = a.job_id AND j.instance_id = a.instance_id
            LEFT JOIN dbo.task t ON t.task_id = a.task_id
            WHERE a.alert_rule_id = r.alert_rule_id AND a.cleared = 0
                AND (@Name IS NULL OR CASE @type WHEN 0 THEN j.name WHEN 1 THEN i.name ELSE t.task_name END = @Name)) END AS active_alerts_count
    FROM dbo.alert_rule r
        CROSS APPLY (SELECT CASE LOWER(@Sort_Field)
            WHEN N'name' THEN CAST(r.name AS sql_variant)
            WHEN N'description' THEN r.description
            WHEN N'enabled' THEN r.enabled
            WHEN N'severitytype' THEN r.severity_type
            WHEN N'alerttype' THEN r.alert_type
            WHEN N'alertaction' THEN r.alert_action
        END AS sort_key) s
    WHERE r.alert_type = @type
    ORDER BY CASE WHEN @Sort_Direction = 2 THEN s.sort_key END DESC, s.sort_key, r.alert_rule_id
END
GO
IF OBJECT_ID(N'dbo.p_GetActiveAlertsByRule') IS NOT NULL DROP PROCEDURE dbo.p_GetActiveAlertsByRule
GO
CREATE PROCEDURE dbo.p_GetActiveAlertsByRule
    @Rule_Id int,
    @Offset int = NULL,
    @Limit int = NULL,
    @Job_Name nvarchar(256) = NULL,
    @Instance_Name nvarchar(256) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT total_num_rows, alert_type, alert_id, cleared, target_instance_id, target_instance_name, target_job_id, target_job_name, target_task_id, target_task_name
    FROM (SELECT COUNT(*) OVER () AS total_num_rows, ROW_NUMBER() OVER (ORDER BY a.alert_id) AS rn, r.alert_type, a.alert_id, a.cleared,
            a.instance_id AS target_instance_id, i.name AS target_instance_name, a.job_id AS target_job_id, j.name AS target_job_name,
            a.task_id AS target_task_id, t.task_name AS target_task_name
          FROM dbo.alert a
            INNER JOIN dbo.alert_rule r ON r.alert_rule_id = a.alert_rule_id
            LEFT JOIN dbo.instance i ON i.instance_id = a.instance_id
            LEFT JOIN dbo.job j ON j.job_id = a.job_id AND j.instance_id = a.instance_id
            LEFT JOIN dbo.task t ON t.task_id = a.task_id
          WHERE a.alert_rule_id = @Rule_Id AND a.cleared = 0
            AND (ISNULL(@Job_Name, N'') = N'' OR CHARINDEX(@Job_Name, j.name) > 0)
            AND (ISNULL(@Instance_Name, N'') = N'' OR CHARINDEX(@Instance_Name, i.name) > 0)) p
    WHERE rn > ISNULL(@Offset, 0) AND (@Limit IS NULL OR rn - ISNULL(@Offset, 0) <= @Limit)
    ORDER BY rn
END
GO
IF OBJECT_ID(N'dbo.p_GetActiveAlertsJobsByRule') IS NOT NULL DROP PROCEDURE dbo.p_GetActiveAlertsJobsByRule
GO
CREATE PROCEDURE dbo.p_GetActiveAlertsJobsByRule
    @Rule_Id int,
    @Job_Name nvarchar(256) = NULL,
    @Offset int = NULL,
    @Limit int = NULL
AS
EXEC dbo.p_GetActiveAlertsByRule @Rule_Id, @Offset, @Limit, @Job_Name = @Job_Name
GO
IF OBJECT_ID(N'dbo.p_GetActiveAlertsInstanceByRule') IS NOT NULL DROP PROCEDURE dbo.p_GetActiveAlertsInstanceByRule
GO
CREATE PROCEDURE dbo.p_GetActiveAlertsInstanceByRule
    @Rule_Id int,
    @Instance_Name nvarchar(256) = NULL,
    @Offset int = NULL,
    @Limit int = NULL
AS
EXEC dbo.p_GetActiveAlertsByRule @Rule_Id, @Offset, @Limit, @Instance_Name = @Instance_Name
GO
IF OBJECT_ID(N'dbo.p_TryGetAlert') IS NOT NULL DROP PROCEDURE dbo.p_TryGetAlert
GO
CREATE PROCEDURE dbo.p_TryGetAlert
    @Alert_Rule_ID int,
    @Instance_ID int = NULL,
    @Job_ID int = NULL,
    @Task_ID int = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT TOP 1 a.alert_id, a.cleared, a.dismissed
    FROM dbo.alert a
    WHERE a.alert_rule_id = @Alert_Rule_ID
        AND (a.instance_id = @Instance_ID OR (a.instance_id IS NULL AND @Instance_ID IS NULL))
        AND (a.job_id = @Job_ID OR (a.job_id IS NULL AND @Job_ID IS NULL))
        AND (a.task_id = @Task_ID OR (a.task_id IS NULL AND @Task_ID IS NULL))
    ORDER BY a.alert_id DESC
END
GO
IF OBJECT_ID(N'dbo.p_CheckIfTaskAlertExists') IS NOT NULL DROP PROCEDURE dbo.p_CheckIfTaskAlertExists
GO
CREATE PROCEDURE dbo.p_CheckIfTaskAlertExists
    @Alert_Rule_ID int,
    @Task_ID int = NULL,
    @Instance_ID int = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT a.alert_id FROM dbo.alert a
    WHERE a.alert_rule_id = @Alert_Rule_ID AND a.task_id = @Task_ID
        AND (a.instance_id = @Instance_ID OR (a.instance_id IS NULL AND @Instance_ID IS NULL))
END
GO
IF OBJECT_ID(N'dbo.p_AddAlert') IS NOT NULL DROP PROCEDURE dbo.p_AddAlert
GO
CREATE PROCEDURE dbo.p_AddAlert
    @Alert_Rule_ID int,
    @Instance_ID int = NULL,
    @Job_ID int = NULL,
    @Task_ID int = NULL,
    @Cleared bit = 0
AS
BEGIN
    SET NOCOUNT ON
    INSERT INTO dbo.alert (alert_rule_id, instance_id, job_id, task_id, cleared) VALUES (@Alert_Rule_ID, @Instance_ID, @Job_ID, @Task_ID, @Cleared)
    SELECT CAST(SCOPE_IDENTITY() AS int) AS alert_id
END
GO
IF OBJECT_ID(N'dbo.p_SetAlertDismissed') IS NOT NULL DROP PROCEDURE dbo.p_SetAlertDismissed
GO
CREATE PROCEDURE dbo.p_SetAlertDismissed
    @Dismiss bit,
    @Alert_ID int = NULL,
    @AlertRule_ID int = NULL
AS
BEGIN
    SET NOCOUNT ON
    -- one alert by @Alert_ID, else every alert of the rule @AlertRule_ID
    UPDATE dbo.alert SET dismissed = @Dismiss
    WHERE alert_id = @Alert_ID OR (@Alert_ID IS NULL AND alert_rule_id = @AlertRule_ID)
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_SetAlertCleared') IS NOT NULL DROP PROCEDURE dbo.p_SetAlertCleared
GO
CREATE PROCEDURE dbo.p_SetAlertCleared
    @Alert_ID int,
    @Cleared bit
AS
BEGIN
    SET NOCOUNT ON
    UPDATE dbo.alert SET cleared = @Cleared WHERE alert_id = @Alert_ID
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_GetAffectedInstancesByRule') IS NOT NULL DROP PROCEDURE dbo.p_GetAffectedInstancesByRule
GO
CREATE PROCEDURE dbo.p_GetAffectedInstancesByRule
    @AlertRule_ID int
AS
BEGIN
    SET NOCOUNT ON
    SELECT DISTINCT a.instance_id FROM dbo.alert a
    WHERE a.alert_rule_id = @AlertRule_ID AND a.cleared = 0 AND a.instance_id IS NOT NULL
    ORDER BY a.instance_id
END
GO
IF OBJECT_ID(N'dbo.p_GetJobChainAlertById') IS NOT NULL DROP PROCEDURE dbo.p_GetJobChainAlertById
GO
CREATE PROCEDURE dbo.p_GetJobChainAlertById
    @Alert_Id int
AS
BEGIN
    SET NOCOUNT ON
    SELECT ja.id, ja.name, ja.enabled FROM dbo.jobchain_alert ja WHERE ja.id = @Alert_Id
END
GO
IF OBJECT_ID(N'dbo.p_GetJobChainActiveAlertsById') IS NOT NULL DROP PROCEDURE dbo.p_GetJobChainActiveAlertsById
GO
CREATE PROCEDURE dbo.p_GetJobChainActiveAlertsById
    @Alert_Id int,
    @Offset int = NULL,
    @Limit int = NULL
AS
BEGIN
    SET NOCOUNT ON
    -- the alerts raised by the job chain alert @Alert_Id: on a job (type 0) or on its instance (type 1)
    SELECT total_num_rows, alert_type, alert_id, cleared, target_instance_id, target_instance_name, target_job_id, target_job_name
    FROM (SELECT COUNT(*) OVER () AS total_num_rows, ROW_NUMBER() OVER (ORDER BY a.alert_id) AS rn,
            CASE WHEN a.job_id IS NULL THEN 1 ELSE 0 END AS alert_type, a.alert_id, a.cleared,
            a.instance_id AS target_instance_id, i.name AS target_instance_name, a.job_id AS target_job_id, j.name AS target_job_name
          FROM dbo.alert a
            LEFT JOIN dbo.instance i ON i.instance_id = a.instance_id
            LEFT JOIN dbo.job j ON j.job_id = a.job_id AND j.instance_id = a.instance_id
          WHERE a.jobchain_alert_id = @Alert_Id AND a.cleared = 0) p
    WHERE rn > ISNULL(@Offset, 0) AND (@Limit IS NULL OR rn - ISNULL(@Offset, 0) <= @Limit)
    ORDER BY rn
END
GO
IF OBJECT_ID(N'dbo.p_SetAlertClearedForJobChain') IS NOT NULL DROP PROCEDURE dbo.p_SetAlertClearedForJobChain
GO
CREATE PROCEDURE dbo.p_SetAlertClearedForJobChain
    @Alert_ID int,
    @Cleared bit
AS
BEGIN
    SET NOCOUNT ON
    UPDATE dbo.alert SET cleared = @Cleared WHERE jobchain_alert_id = @Alert_ID
    SELECT @@ROWCOUNT AS affected_rows
END
GO
