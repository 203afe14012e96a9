-- The nodes of a failover cluster instance, one row each (NodeName); no rows when the
-- instance is not clustered.
IF CAST(SERVERPROPERTY('IsClustered') AS int) = 1
BEGIN
    IF CAST(PARSENAME(CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), 4) AS int) >= 9
        EXEC (N'SELECT NodeName FROM sys.dm_os_cluster_nodes ORDER BY NodeName')
    ELSE
        EXEC (N'SELECT NodeName FROM ::fn_virtualservernodes() ORDER BY NodeName')
END
