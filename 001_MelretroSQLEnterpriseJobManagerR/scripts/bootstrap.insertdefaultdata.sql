IF NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE [Name] = N'Administrator')
    INSERT INTO dbo.Roles ([Name], [Description]) VALUES (N'Administrator', N'Manages every instance, job and setting')
IF NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE [Name] = N'Operator')
    INSERT INTO dbo.Roles ([Name], [Description]) VALUES (N'Operator', N'Views and runs jobs')
GO
