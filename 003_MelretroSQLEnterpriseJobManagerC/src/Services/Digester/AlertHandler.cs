/*
 * Runs as one step in a chain of DataHandler objects, checking a collected Instance, each of its
 * jobs and each action of each task against the enabled alert rules of the matching type, then
 * passing the instance on through NextHandle. Rules are loaded from the alert rule DAO together
 * with their configurations, and AlertRuleValidator decides whether a rule fires for an object. A
 * firing rule yields an Alert that AlertCreator stores; a new or reopened result bumps the
 * collector's alert version and queues an email notification, while a rule that does not fire
 * clears earlier alerts for that target. Failures are logged per object, and the handler gives up
 * with OperationCanceledException on cancellation or after too many job and task failures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Core.Services.Notifications;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Digester
{
    public class AlertHandler : DataHandler
    {
        private static readonly TracerX.Logger Logger = TracerX.Logger.GetLogger(typeof(AlertHandler));
        /// <summary>
        /// Limit on failures tolerated in one Handle call. The count is shared by jobs and tasks,
        /// so three failures are logged and skipped and the fourth aborts.
        /// </summary>
        private const int MaxErrorCount = 3;

        private readonly IAlertRuleDAO alertRuleDao;

        /// <summary>
        /// Lets the save step be replaced; a null return or a returned alert with WasReopened set
        /// triggers the version bump and notification.
        /// </summary>
        public delegate Alert CustomAlertCreator(Alert customAlert);
        public CustomAlertCreator AlertCreator { get; set; }

        public AlertHandler(IAlertRuleDAO ruleDao)
        {
            if (ruleDao == null)
                throw new DAOException("The alert rule dao is null");

            alertRuleDao = ruleDao;
            // The default creator saves task alerts as Task alerts. Any other alert is saved as a
            // Job alert when TargetParentId is positive, which the job pre-action sets from the
            // job's InstanceId, and otherwise as an Instance alert.
            AlertCreator = alert =>
            {
                if (alert.isTaskAlert)
                {
                    return ServiceFacade.Instance.AlertRuleService.SaveAlert(AlertType.Task, alert);
                }
                else
                {
                    return ServiceFacade.Instance.AlertRuleService.SaveAlert(alert.TargetParentId > 0 ? AlertType.Job : AlertType.Instance, alert);
                }  
            };
        }


        public override void Handle(Instance instance, System.Threading.CancellationToken cancellationToken, ref DigesterSummary summary)
        {
            // Stored on the base class so the catch blocks below can test for cancellation.
            CancellOperationToken = cancellationToken;
            if (instance == null)
                throw new ServiceException(Messages.NotNullInstance);

            using (Logger.DebugCall("Alert Handle"))
            {
                Logger.DebugFormat("Alert Handler for instance: {0} {1}", instance.Id, instance.Name);

                var instanceRules = GetEnabledAlertRules(AlertType.Instance);


                summary.AlertHandler.StartTime = DateTime.Now;
                // A failure in the instance rules is only logged unless cancellation was
                // requested, so job and task alerts are still generated afterwards.
                try
                {
                    GenerateAlertsForInstance(instance, instanceRules);
                }
                catch (Exception exception)
                {

                    ExceptionLogger.Log(Logger, exception, "Unable to handle alerts for instance {0}", instance.Id);
                    if (CancellOperationToken.IsCancellationRequested)
                        throw new OperationCanceledException("The operation was cancelled in the alert handler. Generate alerts for instances");
                }


                #region JOBS

                var errorCount = 0;
                //If there are jobs then generate alerts
                if (instance.Jobs != null && instance.Jobs.Count > 0)
                {
                    var jobRules = GetEnabledAlertRules(AlertType.Job);
                    // Reads the AlwaysSendMail product setting. Only a first value exactly equal
                    // to lowercase "true" turns it on, and then unchanged existing job alerts are
                    // mailed again.
                    var alwaysSendMail = ServiceFacade.Instance.EmailSuscriptionService.GetConfigurationForProduct("AlwaysSendMail");
                    var isAlwaysSendMail = "true".Equals(alwaysSendMail[0]);
                    foreach (var job in instance.Jobs)
                    {
                        try
                        {
                            // Copies the parent instance id onto the job so the pre-action and
                            // alert clearing can record it as the alert's parent.
                            job.InstanceId = instance.Id;
                            GenerateAlertsForJob(job, jobRules, isAlwaysSendMail);
                        }
                        catch (Exception exception)
                        {
                            errorCount++;
                            ExceptionLogger.Log(Logger, exception, "Unable to handle alerts for job {0}", job.Id);
                            if(CancellOperationToken.IsCancellationRequested || errorCount > MaxErrorCount)
                                throw new OperationCanceledException("The operation was cancelled in the alert handler. Generate alerts for jobs");
                        }
                    }
                }

                #endregion

                #region TASKS

                //If there are tasks then generate alerts
                if (instance.Tasks != null && instance.Tasks.Count > 0)
                {
                    var alertRules = GetEnabledAlertRules(AlertType.Task);

                    foreach (var task in instance.Tasks)
                    {
                        try
                        {
                            // Rules read object properties by name through reflection, so status
                            // and name are copied into the TaskStatus and TaskName properties
                            // before evaluation.
                            task.TaskStatus = task.status;
                            task.TaskName = task.name;

                            // Rules are checked once per action, with actionTypeTask set to that
                            // action's type. A task with two actions is evaluated twice, and a
                            // task with no actions is not evaluated at all.
                            foreach (var action in task.actions)
                            {
                                task.actionTypeTask = action.actionType;
                                GenerateAlertsForTask(task, alertRules);
                            }
                        }
                        catch (Exception exception)
                        {
                            errorCount++;
                            ExceptionLogger.Log(Logger, exception, "Unable to handle alerts for task {0}", task.id);
                            if (CancellOperationToken.IsCancellationRequested || errorCount > MaxErrorCount)
                                throw new OperationCanceledException("The operation was cancelled in the alert handler. Generate alerts for tasks");
                        }
                    }

                }

                #endregion

            }


            // Reached only when no exception escaped, so an aborted run records no end time and
            // never calls the next handler.
            summary.AlertHandler.EndTime = DateTime.Now;
            NextHandle(instance, cancellationToken, ref summary);

        }

        #region PRIVATES

        
        /// <summary>
        /// Fills in the job as target and its instance as parent before the alert is saved; the
        /// parent id also selects the Job alert type in the default creator.
        /// </summary>
        private void GenerateAlertsForJob(Job job, IEnumerable<AlertRule> rules, bool alwaysSendMail)
        {
            void PreAction(Alert alert)
            {
                alert.TargetId = job.Id;
                alert.TargetName = job.Name;
                alert.TargetParentId = job.InstanceId;
                alert.TargetParentName = job.Instance;
            }

            GenerateAlertsFor(job, rules, PreAction, alwaysSendMail);
        }

        /// <summary>
        /// Instance alerts carry only the target id and name; this pre-action sets no parent id.
        /// </summary>
        private void GenerateAlertsForInstance(Instance instance, IEnumerable<AlertRule> rules)
        {
            Logger.Error("LG - Generating Alerts For Instance");
            void PreAction(Alert alert)
            {
                alert.TargetId = instance.Id;
                alert.TargetName = instance.Name;
            }

            GenerateAlertsFor(instance, rules, PreAction);
        }


        /// <summary>
        /// Marks the alert as a task alert, which makes the default creator save it under the Task
        /// type whatever the parent id is.
        /// </summary>
        private void GenerateAlertsForTask(WindowsTask task, IEnumerable<AlertRule> rules)
        {
            void PreAction(Alert alert)
            {
                alert.TargetId = task.id;
                alert.TargetName = task.name;
                alert.isTaskAlert = true;
                alert.TargetParentId = task.instanceId;
            }

            GenerateAlertsFor(task, rules, PreAction);
        }


        /// <summary>
        /// Used for instances and tasks, which never get the AlwaysSendMail resend.
        /// </summary>
        private void GenerateAlertsFor<T>(T objectValue, IEnumerable<AlertRule> rules, Action<Alert> preAction)
        {
            GenerateAlertsFor(objectValue, rules, preAction, false);
        }

        /// <summary>
        /// For each rule, a miss clears prior alerts for this target and rule, and a hit is
        /// completed by the pre-action and stored. A null result or a reopened alert counts as new,
        /// so the version is raised and a notification queued; a reopened alert is also passed to
        /// DismissAlert first. An already open alert is otherwise only mailed again when
        /// alwaysSendMail is set and the target is a Job with at least one history entry.
        /// </summary>
        private void GenerateAlertsFor<T>(T objectValue, IEnumerable<AlertRule> rules, Action<Alert> preAction, bool alwaysSendMail)
        {
            foreach (var rule in rules)
            {
                this.ApplyRule(rule, objectValue, out Alert alert);
                if (alert == null)
                {
                    ClearPreviousAlerts(rule, objectValue);
                    continue;
                }

                preAction(alert);

                var alertCreated = this.AlertCreator(alert);
                if (alertCreated == null || alertCreated.WasReopened)
                {

                    if (alertCreated != null)
                        ServiceFacade.Instance.AlertRuleService.DismissAlert(alertCreated.AlertRuleId, alertCreated.Id, false);

                    // For any new alert - including newly reopened alerts - we raise the collector version and send a message.
                    ServiceFacade.Instance.CollectorService.IncreaseCollectedAlertVersion();
                    this.AddNotificationRequest(alert, rule, objectValue);
           
                }
                else
                {
                    if(alwaysSendMail && ((object)objectValue is Job) && (objectValue as Job).Histories.Count > 0)
                        this.AddNotificationRequest(alert, rule, objectValue);
                }
            }
            return;

        }

        /// <summary>
        /// Builds the mail request from the rule's name, description, severity and type, using the
        /// target's ToString as the affected object name. The instance name is added only for job
        /// rules evaluated on a Job.
        /// </summary>
        private void AddNotificationRequest<T>(Alert alert, AlertRule alertRule, T objectValue)
        {
            Logger.Error("LG - Add NotificationRequest for alerts and alertRule for rule - " + alertRule.Name);
            var notificationRequest = new AlertNotificationRequest
            {
                AlertRuleId = alert.AlertRuleId,
                AlertRuleName = alertRule.Name,
                AlertRuleDescription = alertRule.Description,
                AlertRuleSeverity = alertRule.SeverityType,
                AffectedObjectName = objectValue.ToString(),
                Type = alertRule.AlertType
            };

            if ((alertRule.AlertType == AlertType.Job) && (objectValue is Job))
            {
                notificationRequest.InstanceName = (objectValue as Job).Instance;
            }

            ServiceFacade.Instance.EmailSuscriptionService.AddNotificationRequest(notificationRequest);

        }

        /// <summary>
        /// If the alert does not apply need to clear previous alerts for an alert rule and a target
        /// <param name="alertRule">The alert rule</param>
        /// <param name="objectValue">The target, the value (job, instance, task)</param>
        /// </summary>
        private void ClearPreviousAlerts<T>(AlertRule alertRule, T objectValue)
        {
            // Calls ClearAlert with the type matching the runtime type of the target. Instances
            // pass 0 as the parent, jobs and tasks pass their instance id, and any other type
            // clears nothing.
            if(objectValue is Instance)
            {
                var instance = objectValue as Instance;
                ServiceFacade.Instance.AlertRuleService.ClearAlert(AlertType.Instance, alertRule.Id, instance.Id, 0);
            }

            if (objectValue is Job)
            {
                var job = objectValue as Job;
                ServiceFacade.Instance.AlertRuleService.ClearAlert(AlertType.Job, alertRule.Id, job.Id, job.InstanceId);
            }

            if (objectValue is WindowsTask)
            {
                var task = objectValue as WindowsTask;
                ServiceFacade.Instance.AlertRuleService.ClearAlert(AlertType.Task, alertRule.Id, task.id, task.instanceId);
            }
            
        }


        /// <summary>
        /// The alert created on a match only has the rule id and Cleared set to false; target
        /// fields are added later by the caller's pre-action.
        /// </summary>
        private void ApplyRule<T>(AlertRule rule, T objectValue, out Alert alert)
        {
            var validator = new AlertRuleValidator<T>(rule, objectValue);
            if (!validator.Validate())
            {
                alert = null;
                return;
            }
            alert = new Alert
            {
                Cleared = false,
                AlertRuleId = rule.Id
            };
        }

        /// <summary>
        /// Loads every enabled rule of one type in a single page, from 0 with size int.MaxValue,
        /// sorted by name. The type filter uses the enum's numeric value as text, such as "1", and
        /// enabled is matched as "1". A null page gives an empty list; otherwise each rule's
        /// configurations are fetched with one DAO call per rule so the validator has them.
        /// </summary>
        private IList<AlertRule> GetEnabledAlertRules(AlertType alertType)
        {
            var type = Convert.ToInt32(alertType).ToString(CultureInfo.InvariantCulture);
            var filters = new List<FilterProperty>
            {
                new FilterProperty
                {
                    FilterOperator = FilterOperator.Equals,
                    Property = "alerttype",
                    Values = new List<FilterTuple> { new FilterTuple(type, type) }
                },
                new FilterProperty
                {
                    FilterOperator = FilterOperator.Equals,
                    Property = "enabled",
                    Values = new List<FilterTuple> { new FilterTuple("1", "1") }
                }
            };

            var sorting = new Sorter("name", SortDirection.Asc);
            var rules = alertRuleDao.GetPagedAlertRules(0, int.MaxValue, sorting, filters).Page;

            if (rules == null)
                return new List<AlertRule>();

            foreach (var rule in rules)
            {
                rule.Configurations = alertRuleDao.GetConfigurationById(rule.Id);
            }
            return rules;
        }

        #endregion
    }
}
