IF OBJECT_ID(N'dbo.f_GetRepositoryVersion') IS NOT NULL DROP FUNCTION dbo.f_GetRepositoryVersion
GO
CREATE FUNCTION dbo.f_GetRepositoryVersion()
RETURNS nvarchar(256)
AS
BEGIN
    RETURN (SELECT [value] FROM dbo.shared_data WHERE [name] = N'repository_version')
END
GO
IF OBJECT_ID(N'dbo.f_GetRepositoryCreationDate') IS NOT NULL DROP FUNCTION dbo.f_GetRepositoryCreationDate
GO
CREATE FUNCTION dbo.f_GetRepositoryCreationDate()
RETURNS datetime
AS
BEGIN
    RETURN (SELECT create_date FROM sys.databases WHERE database_id = DB_ID())
END
GO
