IF OBJECT_ID(N'dbo.p_GetNotificationsUsersById') IS NOT NULL DROP PROCEDURE dbo.p_GetNotificationsUsersById
GO
CREATE PROCEDURE dbo.p_GetNotificationsUsersById
    @Rule_Id int
AS
SELECT subscription_id, user_id, alertrule_id, severity FROM dbo.user_subscription WHERE alertrule_id = @Rule_Id
GO
IF OBJECT_ID(N'dbo.p_GetNotificationsUsersBySeverity') IS NOT NULL DROP PROCEDURE dbo.p_GetNotificationsUsersBySeverity
GO
CREATE PROCEDURE dbo.p_GetNotificationsUsersBySeverity
    @Severity int
AS
SELECT subscription_id, user_id, alertrule_id, severity FROM dbo.user_subscription WHERE severity = @Severity
GO
IF OBJECT_ID(N'dbo.p_AddUserSubscription') IS NOT NULL DROP PROCEDURE dbo.p_AddUserSubscription
GO
CREATE PROCEDURE dbo.p_AddUserSubscription
    @User_Id int,
    @Alert_Rule_Id int,
    @Severity int
AS
SET NOCOUNT ON
INSERT INTO dbo.user_subscription (user_id, alertrule_id, severity) VALUES (@User_Id, @Alert_Rule_Id, @Severity)
SELECT CAST(SCOPE_IDENTITY() AS int) AS subscription_id
GO
IF OBJECT_ID(N'dbo.p_DeleteUserSubscription') IS NOT NULL DROP PROCEDURE dbo.p_DeleteUserSubscription
GO
CREATE PROCEDURE dbo.p_DeleteUserSubscription
    @Subscription_ID int
AS
SET NOCOUNT ON
DELETE FROM dbo.user_subscription WHERE subscription_id = @Subscription_ID
SELECT @@ROWCOUNT AS affected_rows
GO
IF OBJECT_ID(N'dbo.p_GetUserSubscriptions') IS NOT NULL DROP PROCEDURE dbo.p_GetUserSubscriptions
GO
-- one page of subscriptions (filters are comma-separated keys), then the total of the filtered set
CREATE PROCEDURE dbo.p_GetUserSubscriptions
    @Offset int = NULL, @Limit int = NULL, @Sort_Field nvarchar(50) = NULL, @Sort_Direction int = NULL,
    @Filter_Severity nvarchar(max) = NULL, @Filter_UserId nvarchar(max) = NULL, @Filter_AlertRuleId nvarchar(max) = NULL
AS
SET NOCOUNT ON
SELECT s.*, CASE @Sort_Field WHEN N'userid' THEN s.user_id WHEN N'alertruleid' THEN s.alertrule_id WHEN N'severity' THEN s.severity
        ELSE s.subscription_id END AS sort_value
INTO #subscriptions
FROM dbo.user_subscription s
WHERE (NULLIF(@Filter_Severity, N'') IS NULL OR CHARINDEX(N',' + CAST(s.severity AS nvarchar(12)) + N',', N',' + @Filter_Severity + N',') > 0)
  AND (NULLIF(@Filter_UserId, N'') IS NULL OR CHARINDEX(N',' + CAST(s.user_id AS nvarchar(12)) + N',', N',' + @Filter_UserId + N',') > 0)
  AND (NULLIF(@Filter_AlertRuleId, N'') IS NULL OR CHARINDEX(N',' + CAST(s.alertrule_id AS nvarchar(12)) + N',', N',' + @Filter_AlertRuleId + N',') > 0)
SELECT p.subscription_id, p.user_id, p.alertrule_id, p.severity FROM (
    SELECT s.*, ROW_NUMBER() OVER (ORDER BY CASE WHEN @Sort_Direction = 2 THEN NULL ELSE s.sort_value END ASC,
        CASE WHEN @Sort_Direction = 2 THEN s.sort_value END DESC, s.subscription_id) AS row_num
    FROM #subscriptions s) p
WHERE @Offset IS NULL OR @Limit IS NULL OR @Offset < 0 OR @Limit < 0 OR (p.row_num > @Offset AND p.row_num <= @Offset + @Limit)
ORDER BY p.row_num
SELECT COUNT(*) AS total FROM #subscriptions
GO
IF OBJECT_ID(N'dbo.p_AddUserSubscriptionForJobChainAlert') IS NOT NULL DROP PROCEDURE dbo.p_AddUserSubscriptionForJobChainAlert
GO
CREATE PROCEDURE dbo.p_AddUserSubscriptionForJobChainAlert
    @User_Id int,
    @Alert_Id int,
    @JobChain_Id int
AS
SET NOCOUNT ON
INSERT INTO dbo.jobchain_user_subscription (user_id, alert_id, jobchain_id) VALUES (@User_Id, @Alert_Id, @JobChain_Id)
SELECT CAST(SCOPE_IDENTITY() AS int) AS subscription_id
GO
IF OBJECT_ID(N'dbo.p_GetUserSubscriptionsForJobChain') IS NOT NULL DROP PROCEDURE dbo.p_GetUserSubscriptionsForJobChain
GO
-- as p_GetUserSubscriptions; a job chain subscription has no severity, so @Filter_Severity is taken and not applied
CREATE PROCEDURE dbo.p_GetUserSubscriptionsForJobChain
    @Offset int = NULL, @Limit int = NULL, @Sort_Field nvarchar(50) = NULL, @Sort_Direction int = NULL,
    @Filter_Severity nvarchar(max) = NULL, @Filter_UserId nvarchar(max) = NULL, @Filter_AlertId nvarchar(max) = NULL
AS
SET NOCOUNT ON
SELECT s.*, CASE @Sort_Field WHEN N'userid' THEN s.user_id WHEN N'alertid' THEN s.alert_id WHEN N'jobchainid' THEN s.jobchain_id
        ELSE s.subscription_id END AS sort_value
INTO #subscriptions
FROM dbo.jobchain_user_subscription s
WHERE (NULLIF(@Filter_UserId, N'') IS NULL OR CHARINDEX(N',' + CAST(s.user_id AS nvarchar(12)) + N',', N',' + @Filter_UserId + N',') > 0)
  AND (NULLIF(@Filter_AlertId, N'') IS NULL OR CHARINDEX(N',' + CAST(s.alert_id AS nvarchar(12)) + N',', N',' + @Filter_AlertId + N',') > 0)
SELECT p.subscription_id, p.user_id, p.alert_id, p.jobchain_id FROM (
    SELECT s.*, ROW_NUMBER() OVER (ORDER BY CASE WHEN @Sort_Direction = 2 THEN NULL ELSE s.sort_value END ASC,
        CASE WHEN @Sort_Direction = 2 THEN s.sort_value END DESC, s.subscription_id) AS row_num
    FROM #subscriptions s) p
WHERE @Offset IS NULL OR @Limit IS NULL OR @Offset < 0 OR @Limit < 0 OR (p.row_num > @Offset AND p.row_num <= @Offset + @Limit)
ORDER BY p.row_num
SELECT COUNT(*) AS total FROM #subscriptions
GO
IF OBJECT_ID(N'dbo.p_GetNotificationsUsersByIdForJobChain') IS NOT NULL DROP PROCEDURE dbo.p_GetNotificationsUsersByIdForJobChain
GO
CREATE PROCEDURE dbo.p_GetNotificationsUsersByIdForJobChain
    @Alert_Id int
AS
SELECT subscription_id, user_id, alert_id, jobchain_id FROM dbo.jobchain_user_subscription WHERE alert_id = @Alert_Id
GO
