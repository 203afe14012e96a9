IF NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE [Name] = N'Administrator')
    INSERT INTO dbo.Roles ([Name], [Description]) VALUES (N'Administrator', N'Manages every instance, job and setting')
IF NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE [Name] = N'Operator')
    INSERT INTO dbo.Roles ([Name], [Description]) VALUES (N'Operator', N'Views and runs jobs')
GO
-- LogRecordDAO only updates this flag, so the row must be there; off, as when it is missing
IF NOT EXISTS (SELECT 1 FROM dbo.product_config WHERE [name] = N'IsAuditLogsEnabled')
    INSERT INTO dbo.product_config ([name], [value]) VALUES (N'IsAuditLogsEnabled', N'false')
GO
