IF EXISTS (SELECT 1 FROM dbo.shared_data WHERE [name] = N'repository_version')
    UPDATE dbo.shared_data SET [value] = N'{repository.version}', [datetime] = SYSUTCDATETIME() WHERE [name] = N'repository_version'
ELSE
    INSERT INTO dbo.shared_data ([name], [value]) VALUES (N'repository_version', N'{repository.version}')
GO
