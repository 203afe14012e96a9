IF SCHEMA_ID(N'Common') IS NULL EXEC (N'CREATE SCHEMA Common')
GO
IF OBJECT_ID(N'dbo.p_CreateUser') IS NOT NULL DROP PROCEDURE dbo.p_CreateUser
GO
CREATE PROCEDURE dbo.p_CreateUser
    @Name nvarchar(256),
    @UserType nvarchar(50),
    @EmailAddress nvarchar(256) = NULL
AS
SET NOCOUNT ON
INSERT INTO dbo.Users (UserType, UserName, EmailAddress) VALUES (@UserType, @Name, @EmailAddress)
SELECT ID AS UserID, UserType, UserName, Active AS UserActive, UTCRegistered AS UserRegistered, UTCDeleted AS UserDeleted, [Password], EmailAddress
FROM dbo.Users WHERE ID = SCOPE_IDENTITY()
GO
IF OBJECT_ID(N'dbo.p_GetUser') IS NOT NULL DROP PROCEDURE dbo.p_GetUser
GO
CREATE PROCEDURE dbo.p_GetUser
    @UserID int
AS
SELECT ID AS UserID, UserType, UserName, Active AS UserActive, UTCRegistered AS UserRegistered, UTCDeleted AS UserDeleted, [Password], EmailAddress
FROM dbo.Users WHERE ID = @UserID
GO
IF OBJECT_ID(N'dbo.p_GetUserForName') IS NOT NULL DROP PROCEDURE dbo.p_GetUserForName
GO
CREATE PROCEDURE dbo.p_GetUserForName
    @UserName nvarchar(256)
AS
SELECT ID AS UserID, UserType, UserName, Active AS UserActive, UTCRegistered AS UserRegistered, UTCDeleted AS UserDeleted, [Password], EmailAddress
FROM dbo.Users WHERE UserName = @UserName
GO
IF OBJECT_ID(N'dbo.p_UpdateUser') IS NOT NULL DROP PROCEDURE dbo.p_UpdateUser
GO
CREATE PROCEDURE dbo.p_UpdateUser
    @UserID int,
    @Name nvarchar(256),
    @IsActive bit,
    @EmailAddress nvarchar(256) = NULL
AS
UPDATE dbo.Users SET UserName = @Name, Active = @IsActive, EmailAddress = @EmailAddress WHERE ID = @UserID
GO
IF OBJECT_ID(N'dbo.p_DeleteUser') IS NOT NULL DROP PROCEDURE dbo.p_DeleteUser
GO
-- the user with its roles, subscriptions and preferences
CREATE PROCEDURE dbo.p_DeleteUser
    @UserID int
AS
DELETE FROM dbo.ApplicationUserRoles WHERE UserID = @UserID
DELETE FROM dbo.user_subscription WHERE user_id = @UserID
DELETE FROM dbo.jobchain_user_subscription WHERE user_id = @UserID
DELETE FROM dbo.user_preference WHERE UserID = @UserID
DELETE FROM dbo.Users WHERE ID = @UserID
GO
IF OBJECT_ID(N'dbo.p_GetApplicationUsers') IS NOT NULL DROP PROCEDURE dbo.p_GetApplicationUsers
GO
-- the users holding roles in the application, then their roles
CREATE PROCEDURE dbo.p_GetApplicationUsers
    @AppID int
AS
SELECT u.ID AS UserID, u.UserType, u.UserName, u.Active AS UserActive, u.UTCRegistered AS UserRegistered, u.UTCDeleted AS UserDeleted,
    u.[Password], u.EmailAddress
FROM dbo.Users u WHERE u.ID IN (SELECT UserID FROM dbo.ApplicationUserRoles WHERE ApplicationID = @AppID)
SELECT ur.ApplicationID, ur.UserID, r.ID AS RoleID, r.[Name], r.[Description]
FROM dbo.ApplicationUserRoles ur JOIN dbo.Roles r ON r.ID = ur.RoleID
WHERE ur.ApplicationID = @AppID
ORDER BY ur.UserID, r.ID
GO
IF OBJECT_ID(N'dbo.p_GetApplicationUser') IS NOT NULL DROP PROCEDURE dbo.p_GetApplicationUser
GO
CREATE PROCEDURE dbo.p_GetApplicationUser
    @AppID int,
    @UserID int
AS
SELECT u.ID AS UserID, u.UserType, u.UserName, u.Active AS UserActive, u.UTCRegistered AS UserRegistered, u.UTCDeleted AS UserDeleted,
    u.[Password], u.EmailAddress
FROM dbo.Users u WHERE u.ID = @UserID AND u.ID IN (SELECT UserID FROM dbo.ApplicationUserRoles WHERE ApplicationID = @AppID)
SELECT ur.ApplicationID, ur.UserID, r.ID AS RoleID, r.[Name], r.[Description]
FROM dbo.ApplicationUserRoles ur JOIN dbo.Roles r ON r.ID = ur.RoleID
WHERE ur.ApplicationID = @AppID AND ur.UserID = @UserID
ORDER BY r.ID
GO
IF OBJECT_ID(N'dbo.p_AddUserToApplication') IS NOT NULL DROP PROCEDURE dbo.p_AddUserToApplication
GO
-- gives the user the roles named in <Roles><Role>name</Role></Roles>, then returns it as p_GetApplicationUser does
CREATE PROCEDURE dbo.p_AddUserToApplication
    @AppID int,
    @UserID int,
    @RoleXML nvarchar(max)
AS
SET NOCOUNT ON
DECLARE @x xml = @RoleXML
INSERT INTO dbo.ApplicationUserRoles (ApplicationID, UserID, RoleID)
SELECT DISTINCT @AppID, @UserID, r.ID
FROM @x.nodes(N'/Roles/Role') t(n) JOIN dbo.Roles r ON r.[Name] = n.value(N'.', N'nvarchar(128)')
WHERE NOT EXISTS (SELECT 1 FROM dbo.ApplicationUserRoles WHERE ApplicationID = @AppID AND UserID = @UserID AND RoleID = r.ID)
EXEC dbo.p_GetApplicationUser @AppID, @UserID
GO
IF OBJECT_ID(N'dbo.p_RemoveRolesFromApplicationUser') IS NOT NULL DROP PROCEDURE dbo.p_RemoveRolesFromApplicationUser
GO
-- takes the roles named in @RoleXML (all when it is NULL) from the user, then returns it as p_GetApplicationUser does
CREATE PROCEDURE dbo.p_RemoveRolesFromApplicationUser
    @AppID int,
    @UserID int,
    @RoleXML nvarchar(max) = NULL
AS
SET NOCOUNT ON
DECLARE @x xml = @RoleXML
DELETE ur FROM dbo.ApplicationUserRoles ur JOIN dbo.Roles r ON r.ID = ur.RoleID
WHERE ur.ApplicationID = @AppID AND ur.UserID = @UserID
  AND (@RoleXML IS NULL OR r.[Name] IN (SELECT n.value(N'.', N'nvarchar(128)') FROM @x.nodes(N'/Roles/Role') t(n)))
EXEC dbo.p_GetApplicationUser @AppID, @UserID
GO
IF OBJECT_ID(N'dbo.p_GetUserRoles') IS NOT NULL DROP PROCEDURE dbo.p_GetUserRoles
GO
CREATE PROCEDURE dbo.p_GetUserRoles
    @UserId int
AS
SELECT ApplicationID, RoleID FROM dbo.ApplicationUserRoles WHERE UserID = @UserId ORDER BY ApplicationID, RoleID
GO
IF OBJECT_ID(N'dbo.p_GetApplicationRoles') IS NOT NULL DROP PROCEDURE dbo.p_GetApplicationRoles
GO
CREATE PROCEDURE dbo.p_GetApplicationRoles
    @AppID int
AS
SELECT ID AS RoleID, [Name], [Description] FROM dbo.Roles ORDER BY ID
GO
IF OBJECT_ID(N'dbo.p_CreateApplication') IS NOT NULL DROP PROCEDURE dbo.p_CreateApplication
GO
-- the application with its service user
CREATE PROCEDURE dbo.p_CreateApplication
    @ShortName nvarchar(50), @Name nvarchar(256), @Version nvarchar(50), @ServiceUrl nvarchar(512),
    @UserName nvarchar(256), @Password nvarchar(256), @AppID int OUTPUT, @ServiceUserID int OUTPUT
AS
INSERT INTO dbo.Users (UserType, UserName, [Password]) VALUES (N'Service', @UserName, @Password)
SET @ServiceUserID = SCOPE_IDENTITY()
INSERT INTO dbo.Applications (Code, [Name], [Version], ServiceBaseUrl, ServiceUserID)
VALUES (@ShortName, @Name, @Version, @ServiceUrl, @ServiceUserID)
SET @AppID = SCOPE_IDENTITY()
GO
IF OBJECT_ID(N'dbo.p_GetApplications') IS NOT NULL DROP PROCEDURE dbo.p_GetApplications
GO
CREATE PROCEDURE dbo.p_GetApplications
AS
SELECT a.ID, a.Code, a.[Name], a.[Version], a.ServiceBaseUrl, a.Active, a.UTCRegistered, a.UTCDeleted, u.ID AS UserID, u.UserType,
    u.UserName, u.Active AS UserActive, u.UTCRegistered AS UserRegistered, u.UTCDeleted AS UserDeleted, u.[Password], u.EmailAddress
FROM dbo.Applications a LEFT JOIN dbo.Users u ON u.ID = a.ServiceUserID
GO
IF OBJECT_ID(N'Common.p_GetApplicationForId') IS NOT NULL DROP PROCEDURE Common.p_GetApplicationForId
GO
CREATE PROCEDURE Common.p_GetApplicationForId
    @AppID int
AS
SELECT a.ID, a.Code, a.[Name], a.[Version], a.ServiceBaseUrl, a.Active, a.UTCRegistered, a.UTCDeleted, u.ID AS UserID, u.UserType,
    u.UserName, u.Active AS UserActive, u.UTCRegistered AS UserRegistered, u.UTCDeleted AS UserDeleted, u.[Password], u.EmailAddress
FROM dbo.Applications a LEFT JOIN dbo.Users u ON u.ID = a.ServiceUserID
WHERE a.ID = @AppID
GO
IF OBJECT_ID(N'Common.p_GetApplicationForUrl') IS NOT NULL DROP PROCEDURE Common.p_GetApplicationForUrl
GO
CREATE PROCEDURE Common.p_GetApplicationForUrl
    @Url nvarchar(512)
AS
SELECT a.ID, a.Code, a.[Name], a.[Version], a.ServiceBaseUrl, a.Active, a.UTCRegistered, a.UTCDeleted, u.ID AS UserID, u.UserType,
    u.UserName, u.Active AS UserActive, u.UTCRegistered AS UserRegistered, u.UTCDeleted AS UserDeleted, u.[Password], u.EmailAddress
FROM dbo.Applications a LEFT JOIN dbo.Users u ON u.ID = a.ServiceUserID
WHERE a.ServiceBaseUrl = @Url
GO
IF OBJECT_ID(N'dbo.p_SetApplicationInstances') IS NOT NULL DROP PROCEDURE dbo.p_SetApplicationInstances
GO
-- sets the IsManaged / IsIgnored flags that the serialized requests carry, then returns the links they touched
CREATE PROCEDURE dbo.p_SetApplicationInstances
    @AppID int,
    @SetXML nvarchar(max)
AS
SET NOCOUNT ON
DECLARE @x xml = @SetXML
DECLARE @r TABLE (InstanceID int, IsManaged bit NULL, IsIgnored bit NULL);
WITH XMLNAMESPACES (DEFAULT 'http://schemas.vendor.example/commonlayer')
INSERT INTO @r (InstanceID, IsManaged, IsIgnored)
SELECT n.value(N'InstanceId[1]', N'int'), n.value(N'IsManaged[1]', N'bit'), n.value(N'IsIgnored[1]', N'bit')
FROM @x.nodes(N'/*/SetApplicationInstanceRequest') t(n)
INSERT INTO dbo.ApplicationInstances (ApplicationID, InstanceID)
SELECT DISTINCT @AppID, r.InstanceID FROM @r r
WHERE NOT EXISTS (SELECT 1 FROM dbo.ApplicationInstances a WHERE a.ApplicationID = @AppID AND a.InstanceID = r.InstanceID)
UPDATE a SET IsManaged = r.IsManaged FROM dbo.ApplicationInstances a JOIN @r r ON r.InstanceID = a.InstanceID
WHERE a.ApplicationID = @AppID AND r.IsManaged IS NOT NULL
UPDATE a SET IsIgnored = r.IsIgnored FROM dbo.ApplicationInstances a JOIN @r r ON r.InstanceID = a.InstanceID
WHERE a.ApplicationID = @AppID AND r.IsIgnored IS NOT NULL
SELECT a.ApplicationID AS AppID, a.InstanceID, a.IsManaged, a.IsIgnored, a.UTCRegistered
FROM dbo.ApplicationInstances a
WHERE a.ApplicationID = @AppID AND a.InstanceID IN (SELECT InstanceID FROM @r)
GO
IF OBJECT_ID(N'dbo.p_GetUserPreferences') IS NOT NULL DROP PROCEDURE dbo.p_GetUserPreferences
GO
-- the user's preferences for the product, only the keys in <Keys><Key>k</Key></Keys> when any are given
CREATE PROCEDURE dbo.p_GetUserPreferences
    @UserID int,
    @ProductID int,
    @KeysXML nvarchar(max) = NULL
AS
DECLARE @x xml = @KeysXML
SELECT p.PreferenceKey, p.PreferenceValue
FROM dbo.user_preference p
WHERE p.UserID = @UserID AND p.ProductID = @ProductID
  AND (NOT EXISTS (SELECT 1 FROM @x.nodes(N'/Keys/Key') t(n))
       OR p.PreferenceKey IN (SELECT n.value(N'.', N'nvarchar(256)') FROM @x.nodes(N'/Keys/Key') t(n)))
GO
IF OBJECT_ID(N'dbo.p_UserPreferenceAddUpdate') IS NOT NULL DROP PROCEDURE dbo.p_UserPreferenceAddUpdate
GO
CREATE PROCEDURE dbo.p_UserPreferenceAddUpdate
    @UserID int,
    @ProductID int,
    @PreferenceKey nvarchar(256),
    @PreferenceValue nvarchar(max) = NULL
AS
UPDATE dbo.user_preference SET PreferenceValue = @PreferenceValue
WHERE UserID = @UserID AND ProductID = @ProductID AND PreferenceKey = @PreferenceKey
IF @@ROWCOUNT = 0
    INSERT INTO dbo.user_preference (UserID, ProductID, PreferenceKey, PreferenceValue)
    VALUES (@UserID, @ProductID, @PreferenceKey, @PreferenceValue)
GO
