-- 1 when the 'Ole Automation Procedures' option is in use on the instance, else 0.
SELECT ISNULL(
    (SELECT CAST(value_in_use AS int) FROM sys.configurations WHERE name = N'Ole Automation Procedures'),
    0)
