/*
 * Reads a SQL Server Agent job and the objects tied to it from a remote instance's msdb database
 * into a RemoteJob graph, and also reads performance counter and instance names and the server's
 * major version. GetRemoteJob is the entry point for the job graph: it opens one msdb connection
 * and calls the Read* helpers in a fixed order, because later helpers rely on the name, RemoteId,
 * category, alerts and schedules filled by earlier ones. Maintenance mode and linked schedules
 * come from a second connection built from the class's sqlServerConnectionInfo field, and their
 * errors are logged rather than thrown. Every other failure surfaces as a DAOException wrapping
 * the original exception.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Extensions;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class JobDAO : IJobDAO
    {
        /// <summary>
        /// Returns true when the server reports a major version of at least MIN_MAJOR_VERSION, for
        /// example 10 gives false and 11 gives true. If the query returns several rows, the last
        /// row decides, and with no rows the result stays false. Connection and query errors are
        /// rethrown as DAOException with the same message.
        /// </summary>
        private bool NeedToChangeDisplayName(SqlServerConnectionInfo connection)
        {
            int MIN_MAJOR_VERSION = 11;
            
            bool result = false;
            try
            {
                using (var con = SqlServerHelper.OpenConnection(connection))
                {
                    using (SqlDataReader dr = SqlServerHelper.ExecuteQueryR(con, SQLQueryUtils.GET_MAYOR_VERSION))
                    {
                        while (dr.Read())
                        {
                            int actualVersion = dr.ReadColumn<int>("mayor_version");
                            result = actualVersion >= MIN_MAJOR_VERSION;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
            return result;
        }

        /// <summary>
        /// Lists the counter names for one performance object on an already open connection, which
        /// the caller keeps ownership of. The result is empty, not null, when no rows match.
        /// </summary>
        private IList<PerformanceCounter> GetCounters(ISqlConnection connection, string performanceObject)
        {
            List<PerformanceCounter> items = new List<PerformanceCounter>();

            try
            {
                // The object name is pasted into the SQL text, so each single quote is doubled to
                // stay inside the string literal, for example O'Name becomes O''Name. Null is
                // treated as an empty name.
                string query = string.Format(SQLQueryUtils.GET_OBJECT_COUNTERS, (performanceObject ?? string.Empty).Replace("'", "''"));

                using (SqlDataReader dr = SqlServerHelper.ExecuteQueryR(connection, query))
                {
                    while (dr.Read())
                    {
                        PerformanceCounter element = new PerformanceCounter
                        {
                            Name = dr.ReadColumn<string>("counter_name"),
                        };

                        items.Add(element);
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
            return items;
        }

        /// <summary>
        /// Lists the instance names for one object and counter pair, escaping both values the same
        /// way as GetCounters before they go into the query text.
        /// </summary>
        private IList<PerformanceInstance> GetPerformanceInstances(
            ISqlConnection connection,
            string performanceObject,
            string performanceCounter)
        {
            List<PerformanceInstance> items = new List<PerformanceInstance>();

            try
            {
                string query = string.Format(SQLQueryUtils.GET_OBJECT_PERFORMANCE_INSTANCES,
                    (performanceObject ?? string.Empty).Replace("'", "''"),
                    (performanceCounter ?? string.Empty).Replace("'", "''"));

                using (SqlDataReader dr = SqlServerHelper.ExecuteQueryR(connection, query))
                {
                    while (dr.Read())
                    {
                        PerformanceInstance element = new PerformanceInstance
                        {
                            Name = dr.ReadColumn<string>("instance_name")
                        };

                        items.Add(element);
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
            return items;
        }

        /// <summary>
        /// Builds the full remote job for jobName. The msdb connection serves every helper except
        /// ReadMaintMode and ReadLinkedSchedules, which open their own connection.
        /// </summary>
        public RemoteJob GetRemoteJob(InstanceConnection instanceConnection, string jobName)
        {
            try
            {
                SqlServerConnectionInfo sqlConnectionInfo = GetSqlConnectionInfo(instanceConnection, "msdb");
                RemoteJob remoteJob = new RemoteJob();
                // Gives ReadRemoteJob an existing object to write NotifyLevelDelete into before it
                // assigns a fresh configuration.
                remoteJob.NotifyConfiguration = new JobNotificationsConfiguration();
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlConnectionInfo))
                {
                    // Must run first: it sets Name, RemoteId and CategoryName, which the following
                    // helpers use in their queries.
                    ReadRemoteJob(jobName, ref remoteJob, sqlConnection);
                    // Called with the Name read from the server, not the jobName argument, so the
                    // stored spelling of the job name is used.
                    remoteJob.LocalServertarget = GetLocalServerName(sqlConnection, remoteJob.Name);
                    ReadRemoteSteps(ref remoteJob, sqlConnection);
                    ReadRemoteSchedule(ref remoteJob, sqlConnection);

                    // Alerts must be loaded before ReadOperators, which walks remoteJob.Alerts.
                    // The alerts list exists even when RemoteId is empty.
                    ReadJobAlerts(remoteJob, sqlConnection);
                    ReadOperators(ref remoteJob, sqlConnection);
                    ReadJobTarget(ref remoteJob, sqlConnection);

                    // Uses the local instance id rather than anything read from the remote server.
                    // A failure here is logged and does not abort the load.
                    ReadMaintMode(ref remoteJob, instanceConnection.Id);
                    // Depends on RemoteSchedule having been filled by ReadRemoteSchedule above.
                    // Like ReadMaintMode, it logs errors instead of throwing.
                    ReadLinkedSchedules(ref remoteJob);
                }
                return remoteJob;
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
        }

        /// <summary>
        /// Collects, for every schedule of the job, the linked schedule rows found by schedule
        /// name. Each row becomes a LinkedSchedule built from instance_id, original_schedule_id and
        /// the name column. OriginalSchedule is reset to an empty list first, so an error keeps
        /// whatever rows were added before it.
        /// </summary>
        private void ReadLinkedSchedules(ref RemoteJob remoteJob)
        {
            // Opens a connection from the sqlServerConnectionInfo field, not the remote msdb
            // connection, and closes it explicitly at the end rather than through a using block.
            ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
            remoteJob.OriginalSchedule = new List<LinkedSchedule>();
            try
            {
                foreach (Schedule sc in remoteJob.RemoteSchedule)
                {
                    // Schedule names are quote-escaped because they are placed directly in the SQL
                    // text.
                    string query = string.Format(GET_LINKED_SCHEDULES_FOR_JOB, (sc.Name ?? string.Empty).Replace("'", "''"));
                   
                    using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(sqlConnection, query))
                    {
                        while (reader.Read())
                        {
                            remoteJob.OriginalSchedule.Add(new LinkedSchedule(
                                reader.ReadColumn<int>("instance_id"),
                                reader.ReadColumn<int>("original_schedule_id"),
                                reader.ReadColumn<string>("name"),
                                reader.ReadColumn<string>("name")));
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so that the rest of GetRemoteJob still returns a
                // job.
                Logger.ErrorFormat("Error reading linked schedules for job");
                ExceptionLogger.Log(Logger, e.Message, e);
            }
            sqlConnection.Close();
        }

        /// <summary>
        /// Sets HasMaintenanceMode to Yes only when the query's has_maintmode value is 1. Zero, any
        /// other value, or no rows at all give No. With several rows, the last one decides.
        /// </summary>
        private void ReadMaintMode(ref RemoteJob remoteJob, int instance_Id)
        {
            int maintMode = 0;
            ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
            try
            {
               
                // The job name is quote-escaped, while the instance id is an int and is formatted
                // directly.
                string query = string.Format(GET_MAINT_MODE_FOR_JOB, (remoteJob.Name ?? string.Empty).Replace("'", "''"), instance_Id);

                using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(sqlConnection, query))
                {
                    while (reader.Read())
                    {
                        maintMode = reader.ReadColumn<int>("has_maintmode");
                    }
                }
                if (maintMode == 1)
                    remoteJob.HasMaintenanceMode = HasMaintenanceMode.Yes;
                else
                    remoteJob.HasMaintenanceMode = HasMaintenanceMode.No;

            }
            catch (Exception e)
            {
                // On error HasMaintenanceMode is not assigned, so the job keeps its default value.
                Logger.ErrorFormat("Error reading maint mode detail for job");
                ExceptionLogger.Log(Logger, e.Message, e);
            }
            sqlConnection.Close();
        }

        /// <summary>
        /// Looks up a job by instance id and name through the p_GetJobByNameAndInstanceId stored
        /// procedure. Only the first row is mapped, and the result is null when no row matches.
        /// </summary>
        public Job GetJob(int instanceId, string jobName)
        {
            try
            {
                Job job = null;

                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {

                    // Parameters are passed typed instead of being pasted into SQL, so the job
                    // name needs no quote escaping. It is declared as VarChar of length 256.
                    SqlParameter[] parameters = new SqlParameter[]
                    {
                        SqlServerHelper.NewParameter("@Instance_Id", System.Data.SqlDbType.Int, instanceId),
                        SqlServerHelper.NewParameter("@Job_Name", System.Data.SqlDbType.VarChar, 256, jobName)
                    };

                    using (SqlDataReader dr = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetJobByNameAndInstanceId", parameters))
                    {
                        while (dr.Read())
                        {
                            job = GetJobFullFromDataReader(dr);
                            // Stops after the first row, so duplicate matches are ignored.
                            break;
                        }
                    }
                }
                return job;
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
        }

        /// <summary>
        /// Reads the category_type byte of the first row returned for the category name and casts
        /// it to Caterory_type.
        /// </summary>
        private Caterory_type IsLocalOrMultiServer(ISqlConnection sqlConnection, string categorieName)
        {
            Caterory_type category_type;
            using (SqlDataReader datareader = SqlServerHelper.ExecuteQueryR(sqlConnection, DaoUtils.Instance.CreateGetCateroryTypeByCategoryName(categorieName)))
            {
                datareader.Read();
                category_type = (Caterory_type)datareader.ReadColumn<byte>("category_type"); ;
            }

            return category_type;
        }

        /// <summary>
        /// Fills ServerTargets only when the job's category is Multiserver. For any other category
        /// the property is left as it was.
        /// </summary>
        private void ReadJobTarget(ref RemoteJob remoteJob, ISqlConnection sqlConnection)
        {
            Caterory_type Caterory_type = IsLocalOrMultiServer(sqlConnection, remoteJob.CategoryName);
            if (Caterory_type == Caterory_type.Multiserver)
            {
                remoteJob.ServerTargets = new List<ServerTarget>();
                using (SqlDataReader datareader = SqlServerHelper.ExecuteQueryR(sqlConnection,
                    DaoUtils.Instance.CreateGetJobTarget(remoteJob.Name)))
                {
                    while (datareader.Read())
                    {
                        // Targets start with EditStatus.Unknown, since this read only reports
                        // which servers exist and records no edit.
                        remoteJob.ServerTargets.Add(new ServerTarget
                        {
                            Server = datareader.ReadColumn<string>("server_name"),
                            status = EditStatus.Unknown
                        });
                    }
                }
            }

        }
        /// <summary>
        /// Reads the alerts linked to the job's RemoteId and post-processes each one before it is
        /// added.
        /// </summary>
        private void ReadJobAlerts(RemoteJob remoteJob, ISqlConnection sqlConnection)
        {
            remoteJob.Alerts = new List<JobAlert>();
            // Without a RemoteId there is nothing to query, so the job keeps an empty alert list.
            if (string.IsNullOrEmpty(remoteJob.RemoteId))
            {
                return;
            }
            using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(sqlConnection, string.Format(SQLQueryUtils.GET_REMOTE_JOB_ALERT, remoteJob.RemoteId)))
            {
                while (reader.Read())
                {
                    JobAlert element = new JobAlert
                    {
                        Id = reader.ReadColumn<int>("id"),
                        Name = reader.ReadColumn<string>("name"),

                        //event
                        Enabled = reader.ReadColumn<int>("enabled"),
                        MessageId = reader.ReadColumn<int>("message_id"),
                        Severity = reader.ReadColumn<int>("severity"),
                        DatabaseName = reader.ReadColumn<string>("database_name"),
                        DelayBetweenResponses = reader.ReadColumn<int>("delay_between_responses"),
                        NotificationMessage = reader.ReadColumn<string>("notification_message"),
                        IncludeEventDescriptionIn = reader.ReadColumn<int>("include_event_description"),
                        EventDescriptionKeyword = reader.ReadColumn<string>("event_description_keyword"),

                        //performance
                        PerformanceCondition = reader.ReadColumn<string>("performance_condition"),

                        //wmi
                        EventId = reader.ReadColumn<int>("event_id")
                    };

                    // Runs before GetJobAlertType so that the alert type is worked out from the
                    // adjusted fields, including any values moved into the WMI properties.
                    ProcessJobAlertToRetrieve(element);

                    element.AlertType = GetJobAlertType(element);

                    remoteJob.Alerts.Add(element);
                }
            }
        }
        /// <summary>
        /// Runs one query per alert to load the operators notified for it, together with each
        /// operator's notification_method value. Each alert's AlertNotifications is replaced with a
        /// new list, even when no rows come back.
        /// </summary>
        private void ReadOperators(ref RemoteJob remoteJob, ISqlConnection sqlConnection)
        {
            foreach (JobAlert alert in remoteJob.Alerts)
            {
                using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(sqlConnection, DaoUtils.Instance.CreateGetOperatorsByAlertId(alert.Id)))
                {
                    alert.AlertNotifications = new List<AlertNotification>();

                    while (reader.Read())
                    {
                        AlertNotification element = new AlertNotification
                        {
                            OperatorName = reader.ReadColumn<string>("name"),
                            NotificationMethod = reader.ReadColumn<int>("notification_method")
                        };

                        alert.AlertNotifications.Add(element);
                    }
                }
            }
        }

        /// <summary>
        /// Turns raw alert columns into the editable fields. The combined delay value is split into
        /// minutes and seconds, and the include-event-description value into email, pager and net
        /// send flags, by helper methods.
        /// </summary>
        private void ProcessJobAlertToRetrieve(JobAlert alert)
        {
            int delayMinutes = 0, delaySeconds = 0;
            GetJobAlertDelayBetweenResponses(alert.DelayBetweenResponses, out delayMinutes, out delaySeconds);
            alert.DelayMinutes = delayMinutes;
            alert.DelaySeconds = delaySeconds;

            bool includeEmail = false, includePager = false, includeNetsend = false;
            GetJobAlertEventDescriptionId(alert.IncludeEventDescriptionIn,
                out includeEmail, out includePager, out includeNetsend);
            alert.AlertErrorInEmail = includeEmail;
            alert.AlertErrorInPager = includePager;
            alert.AlertErrorInNetsend = includeNetsend;

            // When EventId is 8, the database_name and performance_condition columns are read as
            // the WMI namespace and query. They are moved into WmiNamespace and WmiQuery and then
            // cleared, so the alert does not also look like an event or performance alert.
            if (alert.EventId != null && alert.EventId == 8)
            {
                alert.WmiNamespace = alert.DatabaseName;
                alert.WmiQuery = alert.PerformanceCondition;

                alert.DatabaseName = null;
                alert.PerformanceCondition = null;
            }

            // NewName starts equal to Name, so a later rename can be seen by comparing the two.
            alert.NewName = alert.Name;
        }

        /// <summary>
        /// Reads the single job row for jobName and copies its core properties and notification
        /// settings into job. Only the first row is read.
        /// </summary>
        private void ReadRemoteJob(string jobName, ref RemoteJob job, ISqlConnection sqlConnection)
        {
            try
            {
                using (SqlDataReader dr = SqlServerHelper.ExecuteQueryR(sqlConnection, string.Format(SQLQueryUtils.GET_REMOTE_JOB_DATA, (jobName ?? string.Empty).Replace("'", "''"))))
                {
                    dr.Read();

                    job.Name = dr.ReadColumn<string>("name");
                    job.Owner = new Owner { Name = dr.ReadColumn<string>("owner") };
                    job.CategoryName = dr.ReadColumn<string>("category");

                    job.NotifyConfiguration.NotifyLevelDelete = dr.ReadColumn<ActionLevel>("delete_level");
                    job.Description = dr.ReadColumn<string>("description");
                    job.StartStepId = dr.ReadColumn<int>("start_step_id");

                    // job_id comes back as a Guid and is stored as its string form. The later
                    // step, schedule and alert queries insert that string into their SQL.
                    Guid id = (Guid)dr["job_id"];
                    job.RemoteId = id.ToString();
                    job.Enabled = dr.ReadColumn<bool>("enabled");
                    // Replaces the configuration created in GetRemoteJob with one filled from the
                    // notify level and notify operator columns.
                    job.NotifyConfiguration = new JobNotificationsConfiguration
                    {
                        NotifyLevelDelete = dr.ReadColumn<ActionLevel>("delete_level"),
                        NotifyLevelEmail = dr.ReadColumn<ActionLevel>("notify_level_email"),
                        NotifyLevelEventlog = dr.ReadColumn<ActionLevel>("notify_level_eventlog"),
                        NotifyLevelNetSend = dr.ReadColumn<ActionLevel>("notify_level_netsend"),
                        NotifyLevelPage = dr.ReadColumn<ActionLevel>("notify_level_page"),
                        NotifyEmailOperatorName = dr.ReadColumn<string>("notify_email_operator"),
                        NotifyNetSendOperatorName = dr.ReadColumn<string>("notify_netsend_operator"),
                        NotifyPageOperatorName = dr.ReadColumn<string>("notify_page_operator")
                    };
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
        }

        /// <summary>
        /// Appends one Step per row of the job's steps. The list is created only if it is null, so
        /// steps already present are kept and rows are added after them.
        /// </summary>
        private void ReadRemoteSteps(ref RemoteJob job, ISqlConnection sqlConnection)
        {
            try
            {
                if (job.RemoteSteps == null)
                    job.RemoteSteps = new List<Step>();

                using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(sqlConnection, string.Format(SQLQueryUtils.GET_REMOTE_JOB_STEP, job.RemoteId)))
                {
                    while (reader.Read())
                    {
                        job.RemoteSteps.Add(new Step
                        {
                            Id = reader.ReadColumn<int>("step_id"),
                            Name = reader.ReadColumn<string>("step_name"),
                            OsRunPriority = reader.ReadColumn<Priority>("os_run_priority"),
                            OutputFileName = reader.ReadColumn<string>("output_file_name"),
                            RetryAttempts = reader.ReadColumn<int>("retry_attempts"),
                            RetryInterval = reader.ReadColumn<int>("retry_interval"),
                            SubSystem = reader.ReadColumn<string>("subsystem"),
                            Command = reader.ReadColumn<string>("command"),
                            Flags = reader.ReadColumn<int>("flags"),
                            CmdexecSuccessCode = reader.ReadColumn<int>("cmdexec_success_code"),
                            Server = new ServerConfiguration
                            {
                                DataBaseName = reader.ReadColumn<string>("database_name"),
                                Name = reader.ReadColumn<string>("server"),
                                DataBaseUser = reader.ReadColumn<string>("database_user_name")
                            },
                            OnSuccessAction = new ActionConfiguration
                            {
                                Action = (StepAction)reader.ReadColumn<byte>("on_success_action"),
                                StepId = reader.ReadColumn<int>("on_success_step_id")
                            },
                            OnFailAction = new ActionConfiguration
                            {
                                Action = (StepAction)reader.ReadColumn<byte>("on_fail_action"),
                                StepId = reader.ReadColumn<int>("on_fail_step_id")
                            },
                            ProxyName = reader.ReadColumn<string>("proxy_name")
                        });
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
        }

        /// <summary>
        /// Appends one Schedule per row for the job, creating the list only when it is null. The
        /// date and time fields are kept as the integer values the query returns, and the text from
        /// the schedule column goes into Description.
        /// </summary>
        private void ReadRemoteSchedule(ref RemoteJob job, ISqlConnection sqlConnection)
        {
            try
            {
                if (job.RemoteSchedule == null)
                    job.RemoteSchedule = new List<Schedule>();

                using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(sqlConnection, string.Format(SQLQueryUtils.GET_REMOTE_JOB_SCHEDULE, job.RemoteId)))
                {
                    while (reader.Read())
                    {
                        job.RemoteSchedule.Add(new Schedule
                        {
                            RemoteId = reader.ReadColumn<int>("schedule_id"),
                            Name = reader.ReadColumn<string>("name"),
                            Enabled = reader.ReadColumn<bool>("enabled"),
                            FreqType = reader.ReadColumn<int>("freq_type"),
                            FreqInterval = reader.ReadColumn<int>("freq_interval"),
                            FreqSubdayType = reader.ReadColumn<int>("freq_subday_type"),
                            FreqSubdayInterval = reader.ReadColumn<int>("freq_subday_interval"),
                            FreqRelativeInterval = reader.ReadColumn<int>("freq_relative_interval"),
                            FreqRecurrenceFactor = reader.ReadColumn<int>("freq_recurrence_factor"),
                            ActiveStartDate = reader.ReadColumn<int>("active_start_date"),
                            ActiveStartTime = reader.ReadColumn<int>("active_start_time"),
                            ActiveEndDate = reader.ReadColumn<int>("active_end_date"),
                            ActiveEndTime = reader.ReadColumn<int>("active_end_time"),
                            Description = reader.ReadColumn<string>("schedule")
                        });
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
        }
    }
}
