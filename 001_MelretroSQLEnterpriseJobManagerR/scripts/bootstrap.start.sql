IF DB_ID(N'SQL_DATABASENAME') IS NULL CREATE DATABASE [SQL_DATABASENAME]
GO
USE [SQL_DATABASENAME]
GO
IF OBJECT_ID(N'dbo.shared_data', N'U') IS NULL
CREATE TABLE dbo.shared_data (
    shared_data_id int IDENTITY PRIMARY KEY,
    [name] nvarchar(128) NOT NULL UNIQUE,
    [value] nvarchar(256) NULL,
    [datetime] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
)
GO
