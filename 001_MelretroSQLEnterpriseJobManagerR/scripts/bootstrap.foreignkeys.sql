-- ON DELETE CASCADE where the rows' owner is deleted by a procedure that leaves them; each table one cascade path
IF OBJECT_ID(N'dbo.FK_alert_rule_configuration_alert_rule', N'F') IS NULL
    ALTER TABLE dbo.alert_rule_configuration ADD CONSTRAINT FK_alert_rule_configuration_alert_rule FOREIGN KEY (alert_rule_id) REFERENCES dbo.alert_rule (alert_rule_id)
IF OBJECT_ID(N'dbo.FK_alert_alert_rule', N'F') IS NULL
    ALTER TABLE dbo.alert ADD CONSTRAINT FK_alert_alert_rule FOREIGN KEY (alert_rule_id) REFERENCES dbo.alert_rule (alert_rule_id)
IF OBJECT_ID(N'dbo.FK_alert_jobchain_alert', N'F') IS NULL
    ALTER TABLE dbo.alert ADD CONSTRAINT FK_alert_jobchain_alert FOREIGN KEY (jobchain_alert_id) REFERENCES dbo.jobchain_alert (id)
IF OBJECT_ID(N'dbo.FK_alert_instance', N'F') IS NULL
    ALTER TABLE dbo.alert ADD CONSTRAINT FK_alert_instance FOREIGN KEY (instance_id) REFERENCES dbo.instance (instance_id)
IF OBJECT_ID(N'dbo.FK_alert_job', N'F') IS NULL
    ALTER TABLE dbo.alert ADD CONSTRAINT FK_alert_job FOREIGN KEY (job_id, instance_id) REFERENCES dbo.job (job_id, instance_id) ON DELETE CASCADE
IF OBJECT_ID(N'dbo.FK_alert_task', N'F') IS NULL
    ALTER TABLE dbo.alert ADD CONSTRAINT FK_alert_task FOREIGN KEY (task_id) REFERENCES dbo.task (task_id) ON DELETE CASCADE
IF OBJECT_ID(N'dbo.FK_job_chains_instance', N'F') IS NULL
    ALTER TABLE dbo.job_chains ADD CONSTRAINT FK_job_chains_instance FOREIGN KEY (instance_id) REFERENCES dbo.instance (instance_id)
IF OBJECT_ID(N'dbo.FK_jobchain_relationship_job_chains', N'F') IS NULL
    ALTER TABLE dbo.jobchain_relationship ADD CONSTRAINT FK_jobchain_relationship_job_chains FOREIGN KEY (jobchain_id) REFERENCES dbo.job_chains (jobchain_id)
IF OBJECT_ID(N'dbo.FK_jobchain_history_job_chains', N'F') IS NULL
    ALTER TABLE dbo.jobchain_history ADD CONSTRAINT FK_jobchain_history_job_chains FOREIGN KEY (jobchain_id) REFERENCES dbo.job_chains (jobchain_id)
IF OBJECT_ID(N'dbo.FK_jobchain_node_history_job_chains', N'F') IS NULL
    ALTER TABLE dbo.jobchain_node_history ADD CONSTRAINT FK_jobchain_node_history_job_chains FOREIGN KEY (jobchain_id) REFERENCES dbo.job_chains (jobchain_id)
IF OBJECT_ID(N'dbo.FK_jobchain_node_history_jobchain_history', N'F') IS NULL
    ALTER TABLE dbo.jobchain_node_history ADD CONSTRAINT FK_jobchain_node_history_jobchain_history FOREIGN KEY (jobchain_history_id) REFERENCES dbo.jobchain_history (jobchain_history_id) ON DELETE CASCADE
IF OBJECT_ID(N'dbo.FK_jobchain_alert_job_chains', N'F') IS NULL
    ALTER TABLE dbo.jobchain_alert ADD CONSTRAINT FK_jobchain_alert_job_chains FOREIGN KEY (jobchain_id) REFERENCES dbo.job_chains (jobchain_id)
IF OBJECT_ID(N'dbo.FK_user_subscription_alert_rule', N'F') IS NULL
    ALTER TABLE dbo.user_subscription ADD CONSTRAINT FK_user_subscription_alert_rule FOREIGN KEY (alertrule_id) REFERENCES dbo.alert_rule (alert_rule_id) ON DELETE CASCADE
IF OBJECT_ID(N'dbo.FK_user_subscription_Users', N'F') IS NULL
    ALTER TABLE dbo.user_subscription ADD CONSTRAINT FK_user_subscription_Users FOREIGN KEY (user_id) REFERENCES dbo.Users (ID)
IF OBJECT_ID(N'dbo.FK_jobchain_user_subscription_jobchain_alert', N'F') IS NULL
    ALTER TABLE dbo.jobchain_user_subscription ADD CONSTRAINT FK_jobchain_user_subscription_jobchain_alert FOREIGN KEY (alert_id) REFERENCES dbo.jobchain_alert (id) ON DELETE CASCADE
IF OBJECT_ID(N'dbo.FK_jobchain_user_subscription_job_chains', N'F') IS NULL
    ALTER TABLE dbo.jobchain_user_subscription ADD CONSTRAINT FK_jobchain_user_subscription_job_chains FOREIGN KEY (jobchain_id) REFERENCES dbo.job_chains (jobchain_id) ON DELETE CASCADE
IF OBJECT_ID(N'dbo.FK_jobchain_user_subscription_Users', N'F') IS NULL
    ALTER TABLE dbo.jobchain_user_subscription ADD CONSTRAINT FK_jobchain_user_subscription_Users FOREIGN KEY (user_id) REFERENCES dbo.Users (ID)
IF OBJECT_ID(N'dbo.FK_ApplicationUserRoles_Users', N'F') IS NULL
    ALTER TABLE dbo.ApplicationUserRoles ADD CONSTRAINT FK_ApplicationUserRoles_Users FOREIGN KEY (UserID) REFERENCES dbo.Users (ID)
IF OBJECT_ID(N'dbo.FK_ApplicationUserRoles_Roles', N'F') IS NULL
    ALTER TABLE dbo.ApplicationUserRoles ADD CONSTRAINT FK_ApplicationUserRoles_Roles FOREIGN KEY (RoleID) REFERENCES dbo.Roles (ID)
IF OBJECT_ID(N'dbo.FK_schedule_maintenance_instance', N'F') IS NULL
    ALTER TABLE dbo.schedule_maintenance ADD CONSTRAINT FK_schedule_maintenance_instance FOREIGN KEY (instance_id) REFERENCES dbo.instance (instance_id)
IF OBJECT_ID(N'dbo.FK_instance_schedule_history_instance', N'F') IS NULL
    ALTER TABLE dbo.instance_schedule_history ADD CONSTRAINT FK_instance_schedule_history_instance FOREIGN KEY (instance_id) REFERENCES dbo.instance (instance_id)
IF OBJECT_ID(N'dbo.FK_instance_tag_instance', N'F') IS NULL
    ALTER TABLE dbo.instance_tag ADD CONSTRAINT FK_instance_tag_instance FOREIGN KEY (instance_id) REFERENCES dbo.instance (instance_id)
IF OBJECT_ID(N'dbo.FK_instance_tag_tag', N'F') IS NULL
    ALTER TABLE dbo.instance_tag ADD CONSTRAINT FK_instance_tag_tag FOREIGN KEY (tag_id) REFERENCES dbo.tag (tag_id)
IF OBJECT_ID(N'dbo.FK_category_instance', N'F') IS NULL
    ALTER TABLE dbo.category ADD CONSTRAINT FK_category_instance FOREIGN KEY (instance_id) REFERENCES dbo.instance (instance_id)
IF OBJECT_ID(N'dbo.FK_job_instance', N'F') IS NULL
    ALTER TABLE dbo.job ADD CONSTRAINT FK_job_instance FOREIGN KEY (instance_id) REFERENCES dbo.instance (instance_id)
IF OBJECT_ID(N'dbo.FK_schedule_instance', N'F') IS NULL
    ALTER TABLE dbo.schedule ADD CONSTRAINT FK_schedule_instance FOREIGN KEY (instance_id) REFERENCES dbo.instance (instance_id)
IF OBJECT_ID(N'dbo.FK_job_schedule_job', N'F') IS NULL
    ALTER TABLE dbo.job_schedule ADD CONSTRAINT FK_job_schedule_job FOREIGN KEY (job_id, instance_id) REFERENCES dbo.job (job_id, instance_id) ON DELETE CASCADE
IF OBJECT_ID(N'dbo.FK_job_schedule_schedule', N'F') IS NULL
    ALTER TABLE dbo.job_schedule ADD CONSTRAINT FK_job_schedule_schedule FOREIGN KEY (schedule_id) REFERENCES dbo.schedule (schedule_id)
IF OBJECT_ID(N'dbo.FK_schedule_range_schedule', N'F') IS NULL
    ALTER TABLE dbo.schedule_range ADD CONSTRAINT FK_schedule_range_schedule FOREIGN KEY (schedule_id) REFERENCES dbo.schedule (schedule_id)
IF OBJECT_ID(N'dbo.FK_schedule_range_task', N'F') IS NULL
    ALTER TABLE dbo.schedule_range ADD CONSTRAINT FK_schedule_range_task FOREIGN KEY (task_id) REFERENCES dbo.task (task_id) ON DELETE CASCADE
IF OBJECT_ID(N'dbo.FK_schedule_event_schedule_range', N'F') IS NULL
    ALTER TABLE dbo.schedule_event ADD CONSTRAINT FK_schedule_event_schedule_range FOREIGN KEY (schedule_range_id) REFERENCES dbo.schedule_range (schedule_range_id) ON DELETE CASCADE
IF OBJECT_ID(N'dbo.FK_schedule_event_schedule', N'F') IS NULL
    ALTER TABLE dbo.schedule_event ADD CONSTRAINT FK_schedule_event_schedule FOREIGN KEY (schedule_id) REFERENCES dbo.schedule (schedule_id)
IF OBJECT_ID(N'dbo.FK_task_instance', N'F') IS NULL
    ALTER TABLE dbo.task ADD CONSTRAINT FK_task_instance FOREIGN KEY (instance_id) REFERENCES dbo.instance (instance_id)
IF OBJECT_ID(N'dbo.FK_task_history_instance', N'F') IS NULL
    ALTER TABLE dbo.task_history ADD CONSTRAINT FK_task_history_instance FOREIGN KEY (instance_id) REFERENCES dbo.instance (instance_id)
GO
