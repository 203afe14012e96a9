/*
 * Applies edits of a SQL Server job to a target instance's msdb, then mirrors the result in the
 * DAO's own database. UpdateJob drives a fixed sequence. It deletes and re-adds all steps, then
 * applies schedule, operator, alert, notification and server-target changes, each routed by the
 * item's EditStatus, and finally sends the job update itself. Remote commands are text built by
 * DaoUtils, with string values quoted through EscapeSqlString and run through SqlServerHelper. The
 * read methods fetch operators, schedules and job-schedule pairs, and wrap failures in
 * DAOException.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Security;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class JobDAO : IJobDAO
    {
        /// <summary>
        /// Update the job in the target instance
        /// </summary>
        public void UpdateJob(InstanceConnection connection, RemoteJob remoteJob)
        {
            // message holds the name of the section that failed. Each section's catch sets it
            // before rethrowing, and the outer catch prefixes it to the error text, so a failing
            // schedule command surfaces as "Schedule: <error text>".
            string cmd = string.Empty;
            string message = string.Empty;
            try
            {
                // Every remote command below targets the msdb database of the instance described
                // by connection.
                SqlServerConnectionInfo sqlConnectionInfo = GetSqlConnectionInfo(connection, "msdb");
                // cn is passed only to the operator section; the other sections receive
                // sqlConnectionInfo instead.
                using (ISqlConnection cn = SqlServerHelper.OpenConnection(sqlConnectionInfo))
                {
                    //Steps
                    try
                    {
                        // Steps are replaced as a whole: the delete command runs first and every
                        // step in the list comes back marked New, so the loop below only reaches
                        // EditJobStep's New branch.
                        remoteJob.RemoteSteps = DeleteStepsAndChangeStatus(remoteJob.Name, sqlConnectionInfo, remoteJob.RemoteSteps);
                        if (remoteJob.RemoteSteps != null)
                        {
                            // Before re-adding, a last step whose success action is GoToNextStep
                            // is switched to QuitWithSuccess, since no step follows it.
                            foreach (Step item in ChangeStatusToLastStep(remoteJob.RemoteSteps))
                            {
                                EditJobStep(remoteJob.Name, sqlConnectionInfo, item);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        message = "Steps:";
                        throw;
                    }

                    // Sections run in this fixed order and an exception stops the remaining ones;
                    // commands already executed by earlier sections are not undone by this method.
                    try
                    {
                        // Each schedule is routed by its Status; the id EditSchedule returns for
                        // new schedules is not used here.
                        if (remoteJob.RemoteSchedule != null)
                        {
                            foreach (Schedule item in remoteJob.RemoteSchedule)
                            {
                                EditSchedule(remoteJob.Name, sqlConnectionInfo, item);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        message = "Schedule:";
                        throw;
                    }

                    try
                    {
                        //Operators
                        if (remoteJob.Operators != null)
                        {
                            foreach (SysOperator item in remoteJob.Operators)
                            {
                                // Operators go through AddEditSysOperator using the open
                                // connection cn.
                                AddEditSysOperator(item, cn);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        message = "Operators:";
                        throw;
                    }

                    try
                    {
                        if (remoteJob.Alerts != null)
                        {
                            foreach (JobAlert item in remoteJob.Alerts)
                            {
                                //Alerts
                                EditAlert(remoteJob, cmd, sqlConnectionInfo, item);

                                // Alert Notifications
                                if (item.AlertNotifications != null)
                                {
                                    // Notifications run after EditAlert, so when an alert was
                                    // renamed, item.Name already holds the new name that the
                                    // server uses after the update.
                                    EditAlertNotifications(item.AlertNotifications, item.Name, sqlConnectionInfo);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        message = "Alerts:";
                        throw;
                    }

                    try
                    {
                        //ServerTargets
                        if (remoteJob.ServerTargets != null)
                        {
                            // Targets are only added or removed; EditServerTarget sends nothing
                            // for other statuses.
                            foreach (ServerTarget item in remoteJob.ServerTargets)
                            {
                                EditServerTarget(remoteJob, sqlConnectionInfo, item);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        message = "Targets:";
                        throw;
                    }

                    // The local copy is built here, before the rename below changes
                    // remoteJob.Name.
                    var localJob = SetLocalJobValues(remoteJob);

                    // The job update is sent after all child objects, so the earlier sections
                    // still address the job under its current name.
                    cmd = DaoUtils.Instance.CreateUpdateJob(remoteJob);
                    try
                    {
                        if (remoteJob.NewName != null)
                        {
                            // For NewName O'Brien Job this appends ", NEW_NAME = N'O''Brien Job'".
                            // remoteJob.Name then takes the new name, so the category, the
                            // maintenance-mode lookup and the local update all use it.
                            cmd = string.Format("{0}, {1} = N'{2}'", cmd, NEW_NAME, EscapeSqlString(remoteJob.NewName));
                            remoteJob.Name = remoteJob.NewName;
                        }

                        Logger.DebugFormat("Update job command. Instance {0} - {1} Command: {2}", connection.Id, connection.Name, cmd);
                        SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                    }
                    catch (Exception)
                    {
                        message = "Job:";
                        throw;
                    }

                    SetLocalCategory(remoteJob);

                    // This query runs against the DAO's own database (the sqlServerConnectionInfo
                    // field), not the target msdb, and is keyed by job name and instance id.
                    string getMaintModeForJob = string.Format(GET_MAINT_MODE_FOR_JOB, EscapeSqlString(remoteJob.Name), remoteJob.InstanceId);
                    var connectionDb = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
                    using (var dr = SqlServerHelper.ExecuteQueryR(connectionDb, getMaintModeForJob))
                    {
                        // With several rows, the last row's disabled_by wins; with no rows,
                        // DisableBy keeps its earlier value.
                        while (dr.Read())
                        {
                            localJob.DisableBy = dr.ReadColumn<int>("disabled_by");
                        }
                    }

                    connectionDb.Close();
                    // Reached only when every remote command above succeeded.
                    UpdateJobInLocalRepository(localJob, remoteJob);
                }
            }
            catch (Exception ex)
            {
                // Wraps any failure, keeping the original exception as the inner exception.
                throw new DAOException(string.Format("{0} {1}", message, ex.Message), ex);
            }
        }

        /// <summary>
        /// Applies each notification by its Status. New, Updated and Deleted each build a command
        /// for alertName and run it; any other status, or an empty list, sends nothing.
        /// </summary>
        private void EditAlertNotifications(IList<AlertNotification> alertNotifications, string alertName, SqlServerConnectionInfo sqlConnectionInfo)
        {
            string cmd = "";
            foreach (AlertNotification notify in alertNotifications)
            {
                switch (notify.Status)
                {
                    case EditStatus.New:
                        cmd = DaoUtils.Instance.AddJobAlertNotification(notify, alertName);
                        Logger.DebugFormat("Create alert notification command. Alert name {0}, Command: {1}", alertName, cmd);
                        SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                        break;
                    case EditStatus.Updated:
                        cmd = DaoUtils.Instance.EditJobAlertNotification(notify, alertName);
                        Logger.DebugFormat("Edit alert notification command. Alert name {0}, Command: {1}", alertName, cmd);
                        SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                        break;
                    case EditStatus.Deleted:
                        cmd = DaoUtils.Instance.DeleteJobAlertNotification(notify, alertName);
                        Logger.DebugFormat("Delete alert notification command. Alert name {0}, Command: {1}", alertName, cmd);
                        SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                        break;
                }
            }
        }

        /// <summary>
        /// Only New and Deleted issue a command, both keyed by server and job name; any other
        /// status leaves the target unchanged.
        /// </summary>
        private void EditServerTarget(RemoteJob remoteJob, SqlServerConnectionInfo sqlConnectionInfo, ServerTarget item)
        {
            string cmd;

            switch (item.status)
            {
                case EditStatus.New:
                    cmd = DaoUtils.Instance.CreateAddJobServerTarget(item.Server, remoteJob.Name);
                    SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                    break;
                case EditStatus.Deleted:
                    cmd = DaoUtils.Instance.CreateDeleteJobServer(item.Server, remoteJob.Name);
                    SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                    break;
            }
        }

        /// <summary>
        /// Sends the add, update or delete-status command for one alert, appending the job name or
        /// job id to the parameter list built by DaoUtils.
        /// </summary>
        private void EditAlert(RemoteJob remoteJob, string cmd, SqlServerConnectionInfo sqlConnectionInfo, JobAlert item)
        {
            switch (item.Status)
            {
                case EditStatus.New:
                    // New alerts are normalized by ProcessJobAlertToCreate before the command is
                    // built.
                    ProcessJobAlertToCreate(item);
                    cmd = DaoUtils.Instance.CreateAddJobAlert(item);
                    cmd = string.Format("{0}, {1} = N'{2}'", cmd, JOB_NAME, EscapeSqlString(remoteJob.Name));

                    Logger.DebugFormat("Create job alert command. Job name {0} Command: {1}", remoteJob.Name, cmd);
                    SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                    break;
                case EditStatus.Updated:
                    // Updated alerts first have conflicting properties cleared and derived fields
                    // recomputed, so the command carries a consistent set.
                    ProcessJobAlertToUpdate(item);
                    cmd = DaoUtils.Instance.CreateUpdateJobAlert(item);
                    if (item.NewName != null)
                    {
                        cmd = string.Format("{0}, {1} = N'{2}'", cmd, NEW_NAME, EscapeSqlString(item.NewName));
                        // Name takes NewName only after the command text is built; code that reads
                        // item.Name afterwards sees the new name.
                        item.Name = item.NewName;
                    }

                    cmd = string.Format("{0}, {1} = N'{2}'", cmd, JOB_NAME, EscapeSqlString(remoteJob.Name));

                    Logger.DebugFormat("Update job alert command. Job name {0} Command: {1}", remoteJob.Name, cmd);
                    SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                    break;
                case EditStatus.Deleted:
                    // A Deleted alert is sent as an update command with JOB_ID set to Guid.Empty,
                    // not as a delete command.
                    ProcessJobAlertToUpdate(item);
                    cmd = DaoUtils.Instance.CreateUpdateJobAlert(item);
                    cmd = string.Format("{0}, {1} = N'{2}'", cmd, JOB_ID, Guid.Empty);

                    Logger.DebugFormat("Delete job alert command. Job name {0} Command: {1}", remoteJob.Name, cmd);
                    SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                    break;
            }
        }

        /// <summary>
        /// To set or clear the corresponding alert properties
        /// </summary>
        private void ProcessJobAlertToUpdate(JobAlert alert)
        {
            //SQL will return an error if any of the following properties have value
            if ((!string.IsNullOrEmpty(alert.WmiQuery) && !string.IsNullOrEmpty(alert.WmiNamespace)))
            {
                // A WMI alert (both query and namespace set) drops the database, keyword and
                // performance condition. Clearing PerformanceCondition here also keeps the next
                // block from wiping the WMI fields.
                alert.DatabaseName = string.Empty;
                alert.EventDescriptionKeyword = string.Empty;
                alert.PerformanceCondition = string.Empty;
            }

            if (!string.IsNullOrEmpty(alert.PerformanceCondition))
            {
                // Runs only when a performance condition survived the first block. Example:
                // PerformanceCondition and WmiQuery are set but WmiNamespace is empty. The first
                // block is skipped, and this one clears the WMI fields, the keyword and the
                // database.
                alert.WmiNamespace = string.Empty;
                alert.WmiQuery = string.Empty;
                alert.EventDescriptionKeyword = string.Empty;
                alert.DatabaseName = string.Empty;
            }

            if (alert.Severity > 0 || alert.MessageId > 0)
            {
                // Severity or message id is checked last, so it overrides the earlier blocks and
                // clears both the WMI and performance settings; DatabaseName and
                // EventDescriptionKeyword are kept.
                alert.WmiNamespace = string.Empty;
                alert.WmiQuery = string.Empty;
                alert.PerformanceCondition = string.Empty;
            }

            //workaround for property @new_name (when editing)
            if (alert.NewName.Equals(alert.Name, StringComparison.InvariantCultureIgnoreCase))
                alert.NewName = null;

            // Derived fields are recomputed on every call. The delay is built from minutes and
            // seconds, and the event-description setting from the e-mail, pager and net send
            // flags.
            alert.DelayBetweenResponses = GetJobAlertDelayBetweenResponses(alert.DelayMinutes, alert.DelaySeconds);
            alert.IncludeEventDescriptionIn = GetJobAlertEventDescriptionId(alert.AlertErrorInEmail, alert.AlertErrorInPager, alert.AlertErrorInNetsend);
        }

        /// <summary>
        /// Builds and runs the add, update or delete command for one step. Add and update get the
        /// job name appended, and delete uses the step Id with the job name; any other status sends
        /// nothing.
        /// </summary>
        private void EditJobStep(string jobName, SqlServerConnectionInfo sqlConnectionInfo, Step item)
        {
            string cmd;
            switch (item.Status)
            {
                case EditStatus.New:
                    cmd = DaoUtils.Instance.CreateAddJobStep(item);
                    cmd = string.Format("{0}, {1} = N'{2}'", cmd, JOB_NAME, EscapeSqlString(jobName));

                    Logger.DebugFormat("Create job step command. Job name {0} Command: {1}", jobName, cmd);
                    SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                    break;
                case EditStatus.Updated:
                    cmd = DaoUtils.Instance.CreateUpdateJobStep(item);
                    cmd = string.Format("{0}, {1} = N'{2}'", cmd, JOB_NAME, EscapeSqlString(jobName));

                    Logger.DebugFormat("Update job step command. Job name {0} Command: {1}", jobName, cmd);
                    SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                    break;
                case EditStatus.Deleted:
                    cmd = DaoUtils.Instance.CreateSpDeleteStep(item.Id, jobName);

                    Logger.DebugFormat("Delete job step command. Job name {0} Command: {1}", jobName, cmd);
                    SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                    break;
            }
        }

        /// <summary>
        /// Changes no Status. It only rewrites the last step's success action, mutating the list in
        /// place and returning the same list. Example: with three steps and step 3 on GoToNextStep,
        /// step 3 ends on QuitWithSuccess. An empty list is returned untouched. UpdateJob calls
        /// this only for a non-null list, since steps.Count would throw on null.
        /// </summary>
        private IList<Step> ChangeStatusToLastStep(IList<Step> steps)
        {
            if (steps.Count > 0)
            {
                int lastIndex = steps.Count - 1;

                if (steps[lastIndex].OnSuccessAction.Action == StepAction.GoToNextStep)
                {
                    steps[lastIndex].OnSuccessAction.Action = StepAction.QuitWithSuccess;
                }
            }

            return steps;
        }

        public IList<Step> DeleteStepsAndChangeStatus(string jobName,
                                                        SqlServerConnectionInfo sqlConnectionInfo,
                                                        IList<Step> steps)
        {
            var steptId = 0;
            // The step id is 0 here, and the steps are then all re-added as New. A null list is
            // returned as it is.
            string cmd = DaoUtils.Instance.CreateSpDeleteStep(steptId, jobName);
            // The delete is executed before the null check, so it is sent even when steps is null.
            SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
            if (steps != null)
            {
                foreach (var step in steps)
                {
                    step.Status = EditStatus.New;
                }
            }

            return steps;
        }

        /// <summary>
        /// Resolves the msdb connection for the instance and delegates; returns the new schedule id
        /// for New items and -1 otherwise.
        /// </summary>
        public int EditSchedule(string jobName, InstanceConnection instanceConnection, Schedule item)
        {
            SqlServerConnectionInfo sqlConnectionInfo = GetSqlConnectionInfo(instanceConnection, "msdb");
            return EditSchedule(jobName, sqlConnectionInfo, item);
        }

        private int EditSchedule(string jobName, SqlServerConnectionInfo sqlConnectionInfo, Schedule item)
        {
            string cmd;
            // -1 is returned for every status except New.
            var id = -1;

            EditStatus status = item.Status;
            switch (status)
            {
                case EditStatus.New:
                    cmd = DaoUtils.Instance.CreateAddJobSchedule(item, new string[] { string.Format("{0} = N'{1}'", JOB_NAME, EscapeSqlString(jobName)), string.Format("{0} = N'{1}'", NAME, EscapeSqlString(item.Name)) });
                    Logger.DebugFormat("Create job schedule command. Job name {0} Command: {1}", jobName, cmd);
                    id = ExecuteAddSchedule(sqlConnectionInfo, cmd);
                    break;
                case EditStatus.Updated:
                    // An updated schedule not yet attached to this job is first attached through
                    // the Picked branch and then updated; item.Status stays Picked afterwards.
                    if (!IsScheduleAttchedToJob(sqlConnectionInfo, jobName, item.RemoteId.ToString()))
                    {
                        item.Status = EditStatus.Picked;
                        EditSchedule(jobName, sqlConnectionInfo, item);
                    }

                    cmd = DaoUtils.Instance.CreateUpdateJobSchedule(item);
                    // The current Name is always sent as the new name, so a renamed schedule gets
                    // its new name and an unchanged one keeps its name. The schedule is identified
                    // by RemoteId.
                    cmd = string.Format("{0}, {1} = N'{2}'", cmd, NEW_NAME, EscapeSqlString(item.Name));
                    cmd = string.Format("{0}, {1} = {2}", cmd, SCHEDULE_ID, item.RemoteId);

                    Logger.DebugFormat("Update job schedule command. Job name {0} Command: {1}", jobName, cmd);
                    SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                    break;
                case EditStatus.Picked:
                    cmd = DaoUtils.Instance.CreateAttachSchedule(item.RemoteId, jobName);

                    Logger.DebugFormat("Pick job schedule command. Job name {0} Command: {1}", jobName, cmd);
                    SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                    break;
                case EditStatus.Deleted:
                    // Deleted builds a detach command for RemoteId and the job rather than a
                    // delete command.
                    cmd = DaoUtils.Instance.CreateDetachSchedule(item.RemoteId, jobName);

                    Logger.DebugFormat("Delete job schedule command. Job name {0} Command: {1}", jobName, cmd);
                    SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
                    break;
            }

            return id;
        }

        /// <summary>
        /// Runs the add command on its own connection and returns schedule_id from the first result
        /// row only. Failures surface as DAOException with the original as the inner exception.
        /// </summary>
        private int ExecuteAddSchedule(SqlServerConnectionInfo connectionInfo, string cmd)
        {
            int scheduleId;

            try
            {
                using (ISqlConnection cn = SqlServerHelper.OpenConnection(connectionInfo))
                {
                    using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(cn, cmd))
                    {
                        reader.Read();
                        scheduleId = reader.ReadColumn<int>("schedule_id");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }

            return scheduleId;
        }

        /// <summary>
        /// Returns the operators present on every given instance, as judged by SysOpComparer. The
        /// first Intersect of the list with itself only removes duplicates; each later instance
        /// narrows the set. Example: A {x, y, z}, B {y, z}, C {z} gives {z}. The returned objects
        /// come from the first instance, since Intersect yields elements of its first sequence. An
        /// empty list fails on index 0 and surfaces as DAOException.
        /// </summary>
        public IList<SysOperator> GetIntersectedSysOperators(List<InstanceConnection> instanceConnections)
        {
            IList<SysOperator> allSysOps = new List<SysOperator>();
            IList<SysOperator> intersectSysOps = new List<SysOperator>();

            try
            {
                allSysOps = GetSysOperators(instanceConnections[0]);
                var intersected = allSysOps.Intersect(allSysOps, new SysOpComparer());
                for (int i = 1; i < instanceConnections.Count; i++)
                {
                    // Each instance's operators are fetched eagerly here, while the Intersect
                    // chain is evaluated only by ToList inside the try.
                    allSysOps = GetSysOperators(instanceConnections[i]);
                    intersected = intersected.Intersect(allSysOps, new SysOpComparer());
                }
                intersectSysOps = intersected.ToList();
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }

            return intersectSysOps;
        }

        /// <summary>
        /// Reads every row of the operator query from the instance's msdb into a SysOperator; no
        /// rows gives an empty list.
        /// </summary>
        public IList<SysOperator> GetSysOperators(InstanceConnection instanceConnection)
        {
            SqlServerConnectionInfo sqlConnectionInfo = GetSqlConnectionInfo(instanceConnection, "msdb");
            var operatorList = new List<SysOperator>();

            try
            {
                using (ISqlConnection cn = SqlServerHelper.OpenConnection(sqlConnectionInfo))
                {
                    NeedToChangeDisplayName(sqlConnectionInfo);
                    using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(cn, SQLQueryUtils.GET_NOTIFY_OPERATORS))
                    {
                        while (reader.Read())
                        {
                            var op = new SysOperator
                            {
                                Name = reader.ReadColumn<String>("name"),
                                Id = reader.ReadColumn<int>("id"),
                                Enabled = reader.ReadColumn<bool>("enabled"),
                                EmailName = reader.ReadColumn<string>("email_address"),
                                NetSendAddress = reader.ReadColumn<string>("netsend_address"),
                                PagerEmailName = reader.ReadColumn<string>("pager_address"),
                                WeekdayPagerStartTime = reader.ReadColumn<int>("weekday_pager_start_time"),
                                WeekdayPagerEndTime = reader.ReadColumn<int>("weekday_pager_end_time"),
                                SaturdayPagerStartTime = reader.ReadColumn<int>("saturday_pager_start_time"),
                                SaturdayPagerEndTime = reader.ReadColumn<int>("saturday_pager_end_time"),
                                SundayPagerStartTime = reader.ReadColumn<int>("sunday_pager_start_time"),
                                SundayPagerEndTime = reader.ReadColumn<int>("sunday_pager_end_time"),
                                PagerDays = reader.ReadColumn<int>("pager_days")
                            };
                            operatorList.Add(op);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }

            return operatorList;
        }

        /// <summary>
        /// Reads job and schedule id pairs through the p_GetJobSchedules stored procedure on the
        /// DAO's own database, one JobSchedule per row.
        /// </summary>
        public ICollection<JobSchedule> GetJobSchedules()
        {
            ICollection<JobSchedule> jobSchedules = new List<JobSchedule>();

            try
            {
                using (ISqlConnection cn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(cn, "p_GetJobSchedules"))
                    {
                        while (reader.Read())
                        {
                            var jobSchedule = new JobSchedule
                            {
                                JobId = reader.ReadColumn<int>("job_id"),
                                ScheduleId = reader.ReadColumn<int>("schedule_id")
                            };

                            jobSchedules.Add(jobSchedule);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }


            return jobSchedules;
        }

        /// <summary>
        /// Returns true when the first row of the check query has a nonzero schedule_id. Failures
        /// are rethrown as DAOException carrying only the message.
        /// </summary>
        private bool IsScheduleAttchedToJob(SqlServerConnectionInfo instanceConnectionInfo, string jobName, string remoteScheduleId)
        {
            int scheduleId;
            try
            {
                string cmd = DaoUtils.Instance.CreateVerifiedScheduleIsAttachedToJob(jobName, remoteScheduleId);

                using (ISqlConnection cn = SqlServerHelper.OpenConnection(instanceConnectionInfo))
                {
                    using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(cn, cmd))
                    {
                        reader.Read();
                        scheduleId = reader.ReadColumn<int>("schedule_id");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message);
            }

            if (scheduleId != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds a job's remote schedules in two steps. The DAO's own database first maps jobID and
        /// instanceID to original_job_id, and that id then drives the schedule query on the target
        /// instance's msdb.
        /// </summary>
        public IList<Schedule> GetScheduleByJobId(int jobID, int instanceID, InstanceConnection instanceConnection)
        {
            IList<Schedule> schedules = new List<Schedule>();
            string result = null;
            string cmd = string.Empty;


            try
            {
                using (ISqlConnection cn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {

                    cmd = string.Format(GET_JOB_ID, jobID, instanceID);
                    using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(cn, cmd))
                    {
                        while (reader.Read())
                        {
                            // original_job_id must hold a Guid. With several rows the last one
                            // wins; with none, result stays null and is passed on as null.
                            result = ((Guid)reader["original_job_id"]).ToString();
                        }
                    }
                }


                cmd = DaoUtils.Instance.CreateGetRemoteJobSchedule(result);
                SqlServerConnectionInfo ejmConnectionInfo = GetSqlConnectionInfo(instanceConnection, "msdb");
                using (ISqlConnection cn = SqlServerHelper.OpenConnection(ejmConnectionInfo))
                {
                    using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(cn, cmd))
                    {
                        while (reader.Read())
                        {
                            //Reads schedules from remote instance
                            schedules.Add(ReadRemoteScheduleFromDataReader(reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }

            return schedules;
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside an N'...' literal: Bob's job becomes
        /// Bob''s job. Null is returned as null.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
