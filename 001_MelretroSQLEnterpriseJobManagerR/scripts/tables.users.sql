IF OBJECT_ID(N'dbo.Users', N'U') IS NULL
CREATE TABLE dbo.Users (
    ID int IDENTITY PRIMARY KEY,
    UserType nvarchar(50) NOT NULL,
    UserName nvarchar(256) NOT NULL,
    EmailAddress nvarchar(256) NULL,
    [Password] nvarchar(256) NULL,
    Active bit NOT NULL DEFAULT 1,
    UTCRegistered datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UTCDeleted datetime2 NULL
)
GO
IF OBJECT_ID(N'dbo.Applications', N'U') IS NULL
CREATE TABLE dbo.Applications (
    ID int IDENTITY PRIMARY KEY,
    Code nvarchar(50) NOT NULL,
    [Name] nvarchar(256) NOT NULL,
    [Version] nvarchar(50) NOT NULL,
    ServiceBaseUrl nvarchar(512) NOT NULL,
    ServiceUserID int NULL,
    Active bit NOT NULL DEFAULT 1,
    UTCRegistered datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    UTCDeleted datetime2 NULL
)
GO
IF OBJECT_ID(N'dbo.Roles', N'U') IS NULL
CREATE TABLE dbo.Roles (
    ID int IDENTITY PRIMARY KEY,
    [Name] nvarchar(128) NOT NULL UNIQUE,
    [Description] nvarchar(512) NOT NULL DEFAULT N''
)
GO
IF OBJECT_ID(N'dbo.ApplicationUserRoles', N'U') IS NULL
CREATE TABLE dbo.ApplicationUserRoles (
    ApplicationID int NOT NULL,
    UserID int NOT NULL,
    RoleID int NOT NULL,
    PRIMARY KEY (ApplicationID, UserID, RoleID)
)
GO
IF OBJECT_ID(N'dbo.ApplicationInstances', N'U') IS NULL
CREATE TABLE dbo.ApplicationInstances (
    ApplicationID int NOT NULL,
    InstanceID int NOT NULL,
    IsManaged bit NOT NULL DEFAULT 0,
    IsIgnored bit NOT NULL DEFAULT 0,
    UTCRegistered datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    PRIMARY KEY (ApplicationID, InstanceID)
)
GO
IF OBJECT_ID(N'dbo.user_subscription', N'U') IS NULL
CREATE TABLE dbo.user_subscription (
    subscription_id int IDENTITY PRIMARY KEY,
    user_id int NOT NULL,
    alertrule_id int NOT NULL,
    severity int NOT NULL
)
GO
IF OBJECT_ID(N'dbo.jobchain_user_subscription', N'U') IS NULL
CREATE TABLE dbo.jobchain_user_subscription (
    subscription_id int IDENTITY PRIMARY KEY,
    user_id int NOT NULL,
    alert_id int NOT NULL,
    jobchain_id int NOT NULL
)
GO
IF OBJECT_ID(N'dbo.user_preference', N'U') IS NULL
CREATE TABLE dbo.user_preference (
    user_preference_id int IDENTITY PRIMARY KEY,
    UserID int NOT NULL,
    ProductID int NOT NULL,
    PreferenceKey nvarchar(256) NOT NULL,
    PreferenceValue nvarchar(max) NULL
)
GO
IF OBJECT_ID(N'dbo.filtered_view', N'U') IS NULL
CREATE TABLE dbo.filtered_view (
    filtered_view_id int IDENTITY PRIMARY KEY,
    filter_name nvarchar(256) NOT NULL,
    page_name nvarchar(256) NOT NULL,
    filter_data xml NULL
)
GO
