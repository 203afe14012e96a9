using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Text;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    
    public class DaoUtils
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default mode builds the single instance once, on first access,
        /// even when several threads reach Instance at the same time.
        /// </summary>
        private static readonly Lazy<DaoUtils> instance = new Lazy<DaoUtils>(() =>
        {
            return new DaoUtils();
        });

        public static DaoUtils Instance
        {
            get { return instance.Value; }
        }

        private DaoUtils()
        {
        }

        /// <summary>
        /// Doubles every single quote so the value stays inside one N'...' literal, e.g. O'Brien
        /// becomes O''Brien. A null input stays null, so format calls then insert an empty string.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// The isStep flag chooses the column set. Step rows take Id and Name from step_history_id
        /// and step_name, and job rows take them from history_id and name.
        /// </summary>
        public JobHistory GetJobHistoryFullFromDataReader(SqlDataReader sqlReader, bool isStep = false)
        {
            var jobHistory = new JobHistory
            {
                JobId = sqlReader.ReadColumn<int>("job_id"),
                Message = sqlReader.ReadColumn<string>("message"),
                InstanceId = sqlReader.ReadColumn<int>("instance_id"),
                Instance = sqlReader.ReadColumn<string>("instance_name"),
                Run = sqlReader.ReadColumn<DateTime>("run_datetime"),
                RunDuration = sqlReader.ReadColumn<int>("run_duration"),
                RunStatus = sqlReader.ReadColumn<RunOutcome>("run_status"),
                CPUCycles = sqlReader.ReadColumn<int>("cpu_cycles")
            };

            if (isStep)
            {
                jobHistory.StepId = sqlReader.ReadColumn<int>("step_id");
                jobHistory.RemoteStepId = sqlReader.ReadColumn<int>("original_step_id");
                jobHistory.Id = sqlReader.ReadColumn<int>("step_history_id");
                jobHistory.Name = sqlReader.ReadColumn<string>("step_name");
            }
            else
            {
                jobHistory.Id = sqlReader.ReadColumn<int>("history_id");
                jobHistory.Name = sqlReader.ReadColumn<string>("name");
            }
            return jobHistory;
        }

        public JobHistoyRecord GetJobHistoryFromDataReader(SqlDataReader sqlReader)
        {
            var jobHistory = new JobHistoyRecord
            {
                JobHistoryId = sqlReader.ReadColumn<int>("history_id"),
                Message = sqlReader.ReadColumn<string>("message"),
                InstanceName = sqlReader.ReadColumn<string>("instance_name"),
                Run = sqlReader.ReadColumn<DateTime>("run_datetime"),
                RunDuration = sqlReader.ReadColumn<int>("run_duration"),
                RunStatus = sqlReader.ReadColumn<RunOutcome>("run_status"),
                JobName = sqlReader.ReadColumn<string>("name")
            };
            return jobHistory;
        }

        public TaskHistoryRecord GetTaskHistoryFromDataReader(SqlDataReader sqlReader)
        {
            var taskHistory = new TaskHistoryRecord
            {
                taskHistoryId = sqlReader.ReadColumn<int>("history_id"),
                serverName = sqlReader.ReadColumn<string>("server_name"),
                taskEventId = sqlReader.ReadColumn<int>("event_id"),
                taskCategory = sqlReader.ReadColumn<string>("task_category"),
                taskLevel = sqlReader.ReadColumn<string>("task_level"),
                taskOperationalCode = sqlReader.ReadColumn<string>("operational_code"),
                Run = sqlReader.ReadColumn<DateTime>("date_time")
            };
            return taskHistory;
        }


        public JobStepRecord GetJobStepHistoryFromDataReader(SqlDataReader sqlReader)
        {
            var jobStepHistory = new JobStepRecord
            {
                Message = sqlReader.ReadColumn<string>("message"),
                Run = sqlReader.ReadColumn<DateTime>("run_datetime"),
                RunStatus = sqlReader.ReadColumn<RunOutcome>("run_status"),
                StepId = sqlReader.ReadColumn<int>("original_step_id"),
                StepName = sqlReader.ReadColumn<string>("step_name")
            };
            return jobStepHistory;
        }

        public void AddPaginationParameters(ICollection<SqlParameter> parameters, int offset, int limit)
        {
            // A null collection is ignored silently in every parameter helper here.
            if (parameters == null)
            {
                return;
            }

            parameters.Add(SqlServerHelper.NewParameter("@Offset", SqlDbType.Int, offset));
            parameters.Add(SqlServerHelper.NewParameter("@Limit", SqlDbType.Int, limit));
        }

        public void AddPaginationParameters(ICollection<SqlParameter> parameters, int Id)
        {
            if (parameters == null)
            {
                return;
            }

            parameters.Add(SqlServerHelper.NewParameter("@Id", SqlDbType.Int, Id));
        }

        /// <summary>
        /// Adds neither offset nor limit, so the procedure returns every row and the caller pages in memory.
        /// </summary>
        public void AddPaginationParameters(ICollection<SqlParameter> parameters)
        {
            AddPaginationParameters(parameters, null, null);
        }

        /// <summary>
        /// An offset or limit that is null is left out entirely rather than sent as NULL.
        /// </summary>
        public void AddPaginationParameters(ICollection<SqlParameter> parameters, int? offset, int? limit)
        {
            if (parameters == null)
            {
                return;
            }

            if (offset != null)
            {
                parameters.Add(SqlServerHelper.NewParameter("@Offset", SqlDbType.Int, offset));
            }

            if(limit != null)
            {
                parameters.Add(SqlServerHelper.NewParameter("@Limit", SqlDbType.Int, limit));
            }
        }

        public void AddSortingParameters(ICollection<SqlParameter> sqlParameters, Sorter sorter)
        {
            // A null sorter, or the NONE direction, adds no sort parameters at all.
            if (sqlParameters == null || sorter == null || sorter.Direction == SortDirection.None)
            {
                return;
            }

            // The property name is lower-cased before it is sent, and the parameter size is fixed
            // at 50 characters.
            sqlParameters.Add(SqlServerHelper.NewParameter("@Sort_Field", SqlDbType.NVarChar, 50, sorter.Property.ToLower()));
            sqlParameters.Add(SqlServerHelper.NewParameter("@Sort_Direction", SqlDbType.Int, (int)sorter.Direction));
        }

        /// <summary>
        /// Joins the Key of every filter into one comma-separated NVarChar value, e.g. keys 3 and 7
        /// give "3,7". An empty collection still adds the parameter, with an empty string as its
        /// value.
        /// </summary>
        public void AddFilteringParameters(ICollection<SqlParameter> sqlParameters,string fieldName, ICollection<FilterTuple> filterBy) 
        {
            if (sqlParameters == null || string.IsNullOrEmpty(fieldName))
            {
                return;
            }

            var valuesToFilter = new StringBuilder();
            bool hasFilteringValues = false;
    
            foreach (var filter in filterBy)
            {
                valuesToFilter.AppendFormat("{0}{1}", hasFilteringValues ? "," : string.Empty, filter.Key);
                hasFilteringValues = true;
            }

            sqlParameters.Add(SqlServerHelper.NewParameter(fieldName, SqlDbType.NVarChar,  valuesToFilter.ToString()));
        }

        public void SetAlertParameters(ICollection<SqlParameter> sqlParameters, AlertType type, Alert alert)
        {
            if (alert == null || sqlParameters == null)
            {
                return;
            }

            switch (type)
            {
                case AlertType.Instance:
                    {
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Alert_Rule_ID", SqlDbType.Int, alert.AlertRuleId));
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, alert.TargetId));
                        break;
                    }
                case AlertType.Job:
                    {
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Alert_Rule_ID", SqlDbType.Int, alert.AlertRuleId));
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, alert.TargetParentId));
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Job_ID", SqlDbType.Int, alert.TargetId));
                        break;
                    }
                case AlertType.Task:
                    {
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Alert_Rule_ID", SqlDbType.Int, alert.AlertRuleId));
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Task_ID", SqlDbType.Int, alert.TargetId));
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, alert.TargetParentId));
                        break;
                    }
            }
        }

        public Alert GetAlertFromDataReader(int ruleId, SqlDataReader sqlReader)
        {
            // A NULL alert_type means the row holds no alert, so the caller gets null instead of
            // an Alert.
            if (sqlReader.IsDBNull("alert_type"))
            {
                return null;
            }

            var type = sqlReader.ReadColumn<AlertType>("alert_type");

            var alert = new Alert
            {
                Id = sqlReader.ReadColumn<int>("alert_id"),
                Cleared = sqlReader.ReadColumn<bool>("cleared"),
                AlertRuleId = ruleId
            };

            switch (type)
            {
                case AlertType.Instance:
                    alert.TargetId = sqlReader.ReadColumn<int>("target_instance_id");
                    alert.TargetName = sqlReader.ReadColumn<string>("target_instance_name");
                    break;
                case AlertType.Job:
                    // Job target columns can be NULL, and both must be present before either is
                    // read. The instance is still filled in as the parent either way.
                    if (!sqlReader.IsDBNull("target_job_id") && !sqlReader.IsDBNull("target_job_name"))
                    {
                        alert.TargetId = sqlReader.ReadColumn<int>("target_job_id");
                        alert.TargetName = sqlReader.ReadColumn<string>("target_job_name");
                    }
                    alert.TargetParentId = sqlReader.ReadColumn<int>("target_instance_id");
                    alert.TargetParentName = sqlReader.ReadColumn<string>("target_instance_name");
                    break;
                case AlertType.Task:
                    alert.TargetId = sqlReader.ReadColumn<int>("target_task_id");
                    alert.TargetName = sqlReader.ReadColumn<string>("target_task_name");
                    break;
            }

            return alert;
        }

        public AlertRule GetAlertRuleFromReader(SqlDataReader sqlReader)
        {
            // The integer columns are cast straight to enums, so a value with no matching member
            // is kept as a raw number and does not fail.
            return new AlertRule
            {
                Id = sqlReader.ReadColumn<int>("alert_rule_id"),
                Name = sqlReader.ReadColumn<string>("name"),
                Description = sqlReader.ReadColumn<string>("description"),
                Enabled = sqlReader.ReadColumn<bool>("enabled"),
                AlertType = (AlertType)sqlReader.ReadColumn<int>("alert_type"),
                SeverityType = (Severity)sqlReader.ReadColumn<int>("severity_type"),
                AlertAction = (AlertAction)sqlReader.ReadColumn<int>("alert_action")
            };
        }
        public UserSubscription GetUserSubscriptionFromReader(SqlDataReader sqlReader)
        {
            return new UserSubscription
            {
                Id = sqlReader.ReadColumn<int>("subscription_id"),
                UserId = sqlReader.ReadColumn<int>("user_id"),
                AlertRuleId = sqlReader.ReadColumn<int>("alertrule_id"),
                Severity = (Severity)sqlReader.ReadColumn<int>("severity"),
            };
        }



        public AlertConfiguration GetAlertRuleConfigurationFromReader(SqlDataReader sqlReader)
        {
            return new AlertConfiguration
            {
                Id = sqlReader.ReadColumn<int>("alert_rule_configuration_id"),
                Value = sqlReader.ReadColumn<string>("value"),
                Property = sqlReader.ReadColumn<string>("property"),
                Display = sqlReader.ReadColumn<string>("display"),
                Enabled = sqlReader.ReadColumn<bool>("enabled"),
                FilterAction = (FilterAction)sqlReader.ReadColumn<int>("filter_action"),
                FilterOperator = (FilterOperator)sqlReader.ReadColumn<int>("filter_operator")
            };
        }

        public string CreateAddJobScript(RemoteJob remotejob)
        {
            return string.Format("EXEC msdb.dbo.sp_add_job @job_name = N'{0}'", EscapeLiteral(remotejob.Name));
        }

        public string CreateAddJobChainScript(JobChain jobchain)
        {
            return string.Format("EXEC dbo.p_add_jobchain @jobchain_name = N'{0}'", EscapeLiteral(jobchain.Name));
        }

        public string CreateGetOperatorsByAlertId(int alertId)
        {
            return string.Format(SQLQueryUtils.GET_OPERATOR_BY_ALERT_ID, alertId);
        }

        /// <summary>
        /// This mutates the caller's Step: "%instance%" in OutputFileName is replaced with
        /// InstanceName. Because the token is gone after the first call, calling the method again
        /// leaves the path as it is.
        /// </summary>
        public string CreateAddJobStep(Step step)
        {
            if (step.OutputFileName != null)
            {
                step.OutputFileName = step.OutputFileName.Replace("%instance%", step.InstanceName);
            }
            return SetArgumentsToSp(step, "EXEC msdb.dbo.sp_add_jobstep" );
        }

    

        public string CreateAddJobAlert( JobAlert alert)
        {
            return SetArgumentsToSp( alert, "EXEC msdb.dbo.sp_add_alert"  );
        }

        public string CreateAddJobChainAlert(JobChainAlert alert)
        {
            return SetArgumentsToSp(alert, "EXEC dbo.p_AddJobChainAlert");
        }

        public string CreateAddJobSchedule( Schedule schedule )
        {
            return SetArgumentsToSp(schedule, "EXEC msdb.dbo.sp_add_jobschedule" );
        }
        
        public string CreateAddJobSchedule( Schedule schedule, params string[] extraAttrib )
        {
            string script = SetArgumentsToSp(schedule, "DECLARE @schedule_id int EXEC msdb.dbo.sp_add_jobschedule");
            for (int i = 0; i < extraAttrib.Length; i++)
            {
                script = string.Format("{0}, {1}", script, extraAttrib[i]);
            }

            // The DECLARE at the start of the script and this OUTPUT clause must both be in the
            // same batch, or @schedule_id would be undeclared.
            script = string.Format("{0}, {1}", script, "@schedule_id = @schedule_id OUTPUT select @schedule_id AS schedule_id");
            return script;
        }

        public string CreateAttachSchedule( int remoteScheduleId, string remoteJobName )
        {
            return string.Format(SQLQueryUtils.SP_ATTACH_SCHEDULE, EscapeLiteral(remoteJobName), remoteScheduleId);
        }

        
        public string CreateUpdateJob(RemoteJob job)
        {
            return SetArgumentsToSp( job, "EXEC msdb.dbo.sp_update_job");            
        }

        public string CreateUpdateJobChain(JobChain jobchain)
        {
            return SetArgumentsToSp(jobchain, "EXEC dbo.p_update_jobchain");
        }

        public string CreateUpdateJobStep(Step step)
        {
            return SetArgumentsToSp(step, "EXEC msdb.dbo.sp_update_jobstep"); 
        }

        public string CreateUpdateJobSchedule(Schedule schedule)
        {
            return SetArgumentsToSp( schedule, "EXEC msdb.dbo.sp_update_schedule");
        }

        public string CreateUpdateStep(Step step)
        {
            return SetArgumentsToSp(step, "EXEC msdb.dbo.sp_update_jobStep");
        }

        public string CreateUpdateSchedule(Schedule schedule)
        {
            return SetArgumentsToSp(schedule, "EXEC msdb.dbo.sp_update_jobSchedule");
        }

        public string CreateGetRemoteJob( string jobName)
        {
            return string.Format(SQLQueryUtils.GET_REMOTE_JOB_DATA, EscapeLiteral(jobName));
        }

        public string CreateGetRemoteJobStep( string jobIb )
        {
            return string.Format(SQLQueryUtils.GET_REMOTE_JOB_STEP, EscapeLiteral(jobIb));
        }

        public string CreateGetRemoteJobSchedule( string jobId )
        {
            return string.Format(SQLQueryUtils.GET_REMOTE_JOB_SCHEDULE, EscapeLiteral(jobId));
        }

        public string CreateAddJobServerTarget (string serverName, string jobName)
        {
            return string.Format(SQLQueryUtils.SP_ADD_JOBSERVER, EscapeLiteral(serverName), EscapeLiteral(jobName));
        }

        /// <summary>
        /// The format arguments are supplied as jobName and then serverName, which is the reverse
        /// of CreateAddJobServerTarget. Each one has to match the placeholder order of its own
        /// query template.
        /// </summary>
        public string CreateDeleteJobServer (string serverName, string jobName)
        {
            return string.Format(SQLQueryUtils.SP_DELETE_JOBSERVER, EscapeLiteral(jobName), EscapeLiteral(serverName));
        }

        public string CreateGetCateroryTypeByCategoryName (string categoryName)
        {
            return string.Format(SQLQueryUtils.GET_CATEGORY_INFO, EscapeLiteral(categoryName));
        }

        public string CreateGetRemoteScheduleById (string scheduleId)
        {
            return string.Format(SQLQueryUtils.GET_SCHEDULE_WITH_DESCRIPTION + SQLQueryUtils.FILTER_BY_SCHEDULEID, EscapeLiteral(scheduleId));
        }

        public string CreateVerifiedScheduleIsAttachedToJob( string jobName, string scheduleId )
        {
            return string.Format(SQLQueryUtils.VERIFIED_IF_SCHEDULE_IS_ATTACHED_TO_JOB, EscapeLiteral(scheduleId), EscapeLiteral(jobName));
        }

        public string CreateGetNextRunTimeForRemoteSchedule( Schedule schedule, DateTime newStartDateTime )
        {
            // The date is formatted as "yyyy-MM-dd HH:mm:ss" before it goes into the query text,
            // e.g. 2:05 PM becomes 14:05:00.
            return string.Format(SQLQueryUtils.GET_NEXT_RUN_FOR_REMOTE_SCHEDULE, newStartDateTime.ToString("yyyy-MM-dd HH:mm:ss"), schedule.Id);
        }

        public string CreateGetScheduleDescription( Schedule schedule)
        {
            return string.Format(SQLQueryUtils.GET_SCHEDULE_DESCRIPTION, schedule.FreqType, schedule.FreqInterval, schedule.FreqSubdayType, schedule.FreqSubdayInterval, schedule.FreqRelativeInterval, schedule.FreqRecurrenceFactor, schedule.ActiveStartDate, schedule.ActiveEndDate, schedule.ActiveStartTime, schedule.ActiveEndTime);
        }

        public StringBuilder CreateStript(RemoteJob job)
        {
            var sb = new StringBuilder();
            sb.Append( this.CreateAddJobScript(job) );
            sb.AppendLine();
            sb.Append( "GO" );
            sb.AppendLine();

            if (job.RemoteSteps != null)
            {
                foreach (var item in job.RemoteSteps)
                {
                    sb.Append(this.CreateAddJobStep(item));
                    // The job name is appended after the generated step arguments, so the stored
                    // procedure receives it as a named parameter.
                    sb.Append(",@job_name = N'" + EscapeLiteral(job.Name) + "'");
                    sb.AppendLine();
                    sb.AppendLine("GO");    
                }                
            }

            sb.AppendLine();

            if (job.RemoteSchedule != null)
            {
                foreach (var item in job.RemoteSchedule)
                {                 
                    sb.Append(this.CreateAddJobSchedule(item));
                    sb.Append(",@job_name = N'" + EscapeLiteral(job.Name) + "'");
                    sb.AppendLine();
                    sb.AppendLine("GO");
                }
            }

            return sb;
        }
        
        public string SetArgumentsToSp(object type, string sp) 
        {

            var argumentsSp = new StringBuilder(sp + " ");

            PropertyInfo[] properties = type.GetType().GetProperties();
            if (properties.Length <= 0)
            {
                throw new System.ArgumentException(Messages.TheObjectDoesNotHaveProperties);
            }

            SpArgumentsMapping(type, ref argumentsSp, properties, string.Empty);

            var storedProcedure = argumentsSp.ToString();
            // This relies on at least one comma being present. Without one, LastIndexOf returns -1
            // and Remove(-1) throws ArgumentOutOfRangeException.
            var commaIndex = storedProcedure.LastIndexOf(",", StringComparison.Ordinal);
            storedProcedure = storedProcedure.Remove(commaIndex);

            return storedProcedure;
        }

        /// <summary>
        /// Walks the properties in reflection order and appends "name=value," for each one that
        /// carries SpArguments. A class-typed property that is not null is walked recursively. The
        /// Name of its own SpArguments attribute becomes a prefix for the nested argument names,
        /// and the prefix is empty when that attribute is absent. A nested property with a null
        /// value contributes nothing.
        /// </summary>
        private void SpArgumentsMapping(object objectToMap, ref StringBuilder storedProcedure, IEnumerable<PropertyInfo> properties, string nestedName) 
        {
            foreach (var property in properties)
            {
                // OriginalSchedule is never turned into arguments, even though it is class-typed.
                if(property.Name == "OriginalSchedule")
                {
                    continue;
                }

                // String is a class, but it has to be written as a value rather than walked into,
                // so it is excluded from recursion here.
                if (property.PropertyType.IsClass && !(property.PropertyType == typeof(string)))
                {
                    var instance = property.GetValue(objectToMap, null);
                    if (instance != null)
                    {
                        // Only the first SpArguments attribute is used, and the same rule applies
                        // to scalar properties below.
                        var customAttribs = property.GetCustomAttributes(typeof(SpArguments), true);
                        var nested = string.Empty;

                        if (customAttribs.Length > 0)
                        {
                            nested = ((SpArguments)customAttribs[0]).Name;
                        }                      
                        var props = instance.GetType().GetProperties();
                        this.SpArgumentsMapping(instance, ref storedProcedure, props, nested);
                    }
                }
                else
                {
                    var customAttribs = property.GetCustomAttributes(typeof(SpArguments), true);
                    if (customAttribs.Length>0)
                    {
                        //Find SpArguments that are specified in the type
                        var args = (SpArguments) customAttribs[0];

                        // Example: nestedName "" with Name "@job_name", type nVarChar and value
                        // O'Brien appends @job_name=N'O''Brien',
                        var arg = string.Format("{0}{1}={2},", nestedName, args.Name, ParseArgumentValue(property.GetValue(objectToMap, null), args.Type));
                        storedProcedure.Append(arg);
                    }
                }
            }
        }

        /// <summary>
        /// Converts a property value into T-SQL text. A null value comes back as the bare keyword
        /// NULL, without quotes. The same happens for any ArgumentType not listed in the switch.
        /// The casts throw InvalidCastException when the runtime type does not match the declared
        /// ArgumentType.
        /// </summary>
        private object ParseArgumentValue(object obj, ArgumentType argumentType) 
        {

            if (obj != null)
            {
                switch (argumentType)
                {
                    case ArgumentType.nVarChar:
                        return "N'" + EscapeLiteral((string)obj) + "'";
                    case ArgumentType.sqlInt:
                        return (int)obj;
                    case ArgumentType.sqlBool:
                        var value = (bool)obj;
                        // The bool is written as 1 or 0, which is how T-SQL bit parameters take
                        // it.
                        return value ? 1 : 0;
                    case ArgumentType.SQLEJMgInt:
                        // The value is passed through unchanged, so it is written using its own
                        // ToString.
                        return obj;
                }
                
            }
            
            return "NULL";
        }

        public string CreateDetachSchedule( int scheduleId, string jobName )
        {
            return string.Format(SQLQueryUtils.SP_DETACH_SCHEDULE, EscapeLiteral(jobName), scheduleId);
        }


        public string CreateSpDeleteStep( int stepId, string jobName )
        {
            return string.Format(SQLQueryUtils.SP_DELETE_JOB_STEP, EscapeLiteral(jobName), stepId );
        }

        public string CreateUpdateJobAlert( JobAlert item )
        {
            return SetArgumentsToSp( item, "EXEC msdb.dbo.sp_update_alert" );
        }
        /// <summary>
        /// The job name is already in the prefix, which ends with a comma, so the mapped arguments
        /// follow it directly.
        /// </summary>
        internal string UpdateNotifyConfiguration(JobNotificationsConfiguration notifyConfiguration,string jobName)
        {
            return SetArgumentsToSp(notifyConfiguration, string.Format("EXEC msdb.dbo.sp_update_job @job_name=N'{0}',",EscapeLiteral(jobName)));
        }

        internal string AddJobAlertNotification(AlertNotification notification, string alertName)
        {
            return SetArgumentsToSp(notification, string.Format("EXEC msdb.dbo.sp_add_notification @alert_name=N'{0}',", EscapeLiteral(alertName) ));
        }

        internal string EditJobAlertNotification(AlertNotification notification, string alertName)
        {
            return SetArgumentsToSp(notification, string.Format("EXEC msdb.dbo.sp_update_notification @alert_name=N'{0}',", EscapeLiteral(alertName)));
        }

        internal string DeleteJobAlertNotification(AlertNotification notification, string alertName)
        {
            return string.Format("EXEC msdb.dbo.sp_delete_notification @alert_name=N'{0}', @operator_name=N'{1}'", EscapeLiteral(alertName), EscapeLiteral(notification.OperatorName));
        }

        public string CreateGetJobTarget( string jobName )
        {
            return string.Format(SQLQueryUtils.SP_HELP_JOB_TARGET, EscapeLiteral(jobName));
        }

        internal string CreateOperator(SysOperator op)
        {
            return SetArgumentsToSp(op, "EXEC msdb.dbo.sp_add_operator");
        }

        internal string UpdateOperator( SysOperator op )
        {
            return SetArgumentsToSp(op, "EXEC msdb.dbo.sp_update_operator");

        }

        internal string DeleteOperator(SysOperator op)
        {
            return string.Format("EXEC msdb.dbo.sp_delete_operator @name=N'{0}'", EscapeLiteral(op.Name));
        }


        public Schedule ReadScheduleFromDataReader(SqlDataReader sqlReader)
        {
            return new Schedule
            {
                Id = sqlReader.ReadColumn<int>("schedule_id"),
                InstanceId = sqlReader.ReadColumn<int>("instance_id"),
                Name = sqlReader.ReadColumn<string>("name"),
                Enabled = sqlReader.ReadColumn<bool>("enabled"),
                FreqType = sqlReader.ReadColumn<int>("freq_type"),
                FreqInterval = sqlReader.ReadColumn<int>("freq_interval"),
                FreqSubdayType = sqlReader.ReadColumn<int>("freq_subday_type"),
                FreqSubdayInterval = sqlReader.ReadColumn<int>("freq_subday_interval"),
                FreqRelativeInterval = sqlReader.ReadColumn<int>("freq_relative_interval"),
                FreqRecurrenceFactor = sqlReader.ReadColumn<int>("freq_recurrence_factor"),
                ActiveStartDateTime = sqlReader.ReadColumn<DateTime>("active_start_datetime"),
                ActiveEndDateTime = sqlReader.ReadColumn<DateTime>("active_end_datetime")
            };
        }

        public string CreateGetRepositoryScheduleByRemoteId(int instanceId, int remoteScheduleId)
        {
            return string.Format(SQLQueryUtils.GET_REPOSITORYID_BY_REMOTEID, instanceId, remoteScheduleId);
        }
        public StringBuilder CreateStript(JobChain jobchain)
        {
            var sb = new StringBuilder();
            sb.Append(this.CreateAddJobChainScript(jobchain));
            sb.AppendLine();
            sb.Append("GO");
            sb.AppendLine();

            sb.AppendLine();

            if (jobchain.RemoteSchedule != null)
            {
                foreach (var item in jobchain.RemoteSchedule)
                {
                    sb.Append(this.CreateAddJobSchedule(item));
                    sb.Append(",@jobchain_name = N'" + EscapeLiteral(jobchain.Name) + "'");
                    sb.AppendLine();
                    sb.AppendLine("GO");
                }
            }

            return sb;
        }

        public JobChainUserSubscription GetUserSubscriptionForJobChainFromReader(SqlDataReader sqlReader)
        {
            return new JobChainUserSubscription
            {
                Id = sqlReader.ReadColumn<int>("subscription_id"),
                UserId = sqlReader.ReadColumn<int>("user_id"),
                AlertId = sqlReader.ReadColumn<int>("alert_id"),
                JobchainId = sqlReader.ReadColumn<int>("jobchain_id"),
            };
        }

        public Alert GetJobChainAlertFromReader(SqlDataReader sqlReader)
        {
            return new Alert
            {
                Id = sqlReader.ReadColumn<int>("jobchain_alert_id"),
                TargetName = sqlReader.ReadColumn<string>("name"),
                Enabled = sqlReader.ReadColumn<bool>("enabled"),
                SeverityType = (Severity)sqlReader.ReadColumn<int>("severity_type"),
            };
        }
    }
}
