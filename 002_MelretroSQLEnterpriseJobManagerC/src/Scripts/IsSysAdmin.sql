-- 1 when the login of this connection is a member of the sysadmin server role, else 0.
SELECT ISNULL(IS_SRVROLEMEMBER(N'sysadmin'), 0)
