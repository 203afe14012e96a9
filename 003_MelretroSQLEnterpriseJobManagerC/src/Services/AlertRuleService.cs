/*
 * Manages alert rules and the alerts they raise. It turns string ids and paging values from
 * callers into numbers, checks rules and their configurations, and passes the work to the
 * alert-rule, alert and log-record DAOs, which it gets once from an IDAOProvider. Read methods log
 * a DAOException and rethrow it as a ServiceException. Bad input becomes a ServiceException, an
 * ArgumentException or a null result, depending on the method. SaveAlert and ClearAlert share one
 * lock around their writes, and ClearAlert, DismissAlert and DeleteAlertRule raise the collector's
 * alert version through ServiceFacade before they change data. Bulk and single item actions map an
 * ItemAction to a function that takes a rule id, and report each outcome as an ItemActionResponse
 * with an error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common;
using System.Runtime.Remoting;


namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    /// <summary>
    /// Provides methods to manage alert rules
    /// </summary>
    public class AlertRuleService
    {
        /// <summary>
        /// Shared by every instance of the service; used for the error logging done through
        /// ExceptionLogger and directly in ClearAlert.
        /// </summary>
        private static TracerX.Logger logger = TracerX.Logger.GetLogger(typeof(AlertRuleService));

        private ILogRecordDAO logRecordDAO;
        private IAlertRuleDAO alertRuleDao;
        private IAlertDAO alertDao;
        /// <summary>
        /// Lock held by this instance only. SaveAlert holds it around its look-up and write, and
        /// ClearAlert holds it around its version increase and clear. Two service instances do not
        /// share it.
        /// </summary>
        private object writeLock = new object();


        /// <summary>
        /// The three DAOs are taken from the provider once here and reused for every later call.
        /// </summary>
        public AlertRuleService(IDAOProvider provider)
        {
            alertRuleDao = provider.GetAlertRuleDAO();
            alertDao = provider.GetAlertDAO();
            logRecordDAO = provider.GetLogRecordDAO();
        }

        /// <summary>
        /// Provides a list of all alert rules.
        /// </summary>
        /// <param name="stringOffset">Offset.</param>
        /// <param name="stringLimit">Limit</param>
        /// <param name="sortProperty">Onlt one property for sorting.</param>
        /// <param name="filterBy">Filters to applied.</param>
        public PaginationWrapper<AlertRule> GetAllRules(string stringOffset, string stringLimit, string sortProperty, IList<FilterProperty> filterBy)
        {
            int offset, limit;
            try
            {
                // No default is passed for the offset. A failure from either conversion, of any
                // exception type, is logged and rethrown as a ServiceException with
                // GetPageInvalidParameters.
                offset = ConvertHelper.Instance.ConvertStringToPositiveInteger(stringOffset);
                // 100 is passed to the helper as the default for the limit.
                limit = ConvertHelper.Instance.ConvertStringToPositiveInteger(stringLimit, 100);
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(logger, Messages.GetPageInvalidParameters, e);
                throw new ServiceException(Messages.GetPageInvalidParameters, e);
            }
            // Only one sort property is accepted; the helper builds the Sorter from that single
            // string.
            Sorter sorter = SortHelper.Instance.GetSingleSorter(sortProperty);
            try
            {
                // The DAO does the paging, sorting and filtering. Only DAOException is translated
                // here; other exceptions pass through unchanged.
                return this.alertRuleDao.GetPagedAlertRules(offset, limit, sorter, filterBy); 
            }
            catch (DAOException e)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, e);
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        /// <summary>
        /// Provides a list of all alert rules.
        /// </summary>
        public IList<AlertRule> GetAllRulesSummary(Sorter sorter)
        {
            try
            {
                // sorter must not be null. For the ascending direction the sorter is not passed
                // on, and GetAllWithSummary is called with no ordering argument. Any other
                // direction sends the whole sorter to GetAllSummaryOrderBy.
                if (sorter.Direction.Equals(SortDirection.Asc))
                    return this.alertRuleDao.GetAllWithSummary();
                else
                return this.alertRuleDao.GetAllSummaryOrderBy(sorter);
            }
            catch (DAOException e)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, e);
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        /// <summary>
        /// Provides a list of all alert rules.
        /// </summary>
        public IList<AlertRule> GetAllRulesSummaryFilterBy(string filterBy, string Name, Sorter sorter)
        {
            try
            {
                // Same split as in GetAllRulesSummary. filterBy and Name go to both DAO calls, but
                // the sorter goes only to the non-ascending one.
                if (sorter.Direction.Equals(SortDirection.Asc))
                    return this.alertRuleDao.GetAllWithSummaryFilterBy(filterBy, Name);
                else
                    return this.alertRuleDao.GetAllSummaryOrderByFilter(filterBy, Name, sorter);
            }
            catch (DAOException e)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, e);
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        /// <summary>
        /// Provides a list of all active alerts of an alert rule.
        /// </summary>
        /// <param name="id">Id of the alert rule.</param>
        /// <param name="offset">Offset.</param>
        /// <param name="limit">Paging limit.</param>
        public PaginationWrapper<Alert> GetActiveAlertsOfRule(string id, string offset, string limit)
        {
            int ruleId;
            int? limitOfRecords, offsetOfRecords;
            try
            {
                // int.Parse throws on null, empty or non-numeric text. That failure, and any
                // failure from the two optional conversions, is logged and rethrown as an
                // ArgumentException rather than the ServiceException that GetAllRules uses.
                ruleId = int.Parse(id);
                limitOfRecords = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(limit);
                offsetOfRecords = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(offset);
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(logger, Messages.GetActiveAlertsInvalidParameters, e);
                throw new ArgumentException(Messages.GetActiveAlertsInvalidParameters, e);
            }
            // Zero passes this check; only negative ids are rejected.
            if (ruleId < 0)
                throw new ArgumentException(Messages.GetActiveAlertsInvalidParameters);
            try
            {
                // A rule id with no stored rule yields null rather than an empty page. Only a
                // DAOException from these calls becomes a ServiceException.
                if (this.alertRuleDao.GetById(ruleId) == null)
                    return null;
                // With neither offset nor limit, every active alert of the rule is read and
                // wrapped with its own count as the total, so 7 alerts give 7 items and a total of
                // 7. If either value is present, the paged DAO call gets both, with the missing
                // one as null.
                if (!offsetOfRecords.HasValue && !limitOfRecords.HasValue)
                {
                    IList<Alert> alerts = this.alertDao.GetAllActivesOfRule(ruleId);
                    return new PaginationWrapper<Alert>(alerts, alerts.Count);
                }
                else
                {
                    return this.alertDao.GetActivesOfRulePaged(ruleId, offsetOfRecords, limitOfRecords);
                }
            }
            catch (DAOException e)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, e);
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        /// <summary>
        /// Provides a list of all active jobs alerts of an job alert rule.
        /// </summary>
        /// <param name="id">Id of the alert rule.</param>
        /// <param name="offset">Offset.</param>
        /// <param name="limit">Paging limit.</param>
        public PaginationWrapper<Alert> GetActiveAlertsJobsOfARule(string id, string jobName, string offset, string limit)
        {
            int ruleId;
            int? limitOfRecords, offsetOfRecords;
            try
            {
                ruleId = int.Parse(id);
                // A null limit is set to null directly instead of going through the helper; the
                // offset always goes through the helper.
                limitOfRecords = limit == null ? (int?)null : ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(limit);
                offsetOfRecords = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(offset);
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(logger, Messages.GetActiveAlertsInvalidParameters, e);
                throw new ArgumentException(Messages.GetActiveAlertsInvalidParameters, e);
            }
            if (ruleId < 0)
                throw new ArgumentException(Messages.GetActiveAlertsInvalidParameters);
            try
            {
                // Same flow as GetActiveAlertsOfRule: a missing rule gives null. jobName is passed
                // to both the full and the paged DAO call.
                if (this.alertRuleDao.GetById(ruleId) == null)
                    return null;
                if (!offsetOfRecords.HasValue && !limitOfRecords.HasValue)
                {
                    IList<Alert> alerts = this.alertDao.GetAllJobActivesOfRule(ruleId, jobName);
                    return new PaginationWrapper<Alert>(alerts, alerts.Count);
                }
                else
                {
                    return this.alertDao.GetActivesJobOfRulePaged(ruleId, jobName, offsetOfRecords, limitOfRecords);
                }
            }
            catch (DAOException e)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, e);
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        /// <summary>
        /// Provides a list of all active instance alerts of an instance alert rule.
        /// </summary>
        /// <param name="id">Id of the alert rule.</param>
        /// <param name="offset">Offset.</param>
        /// <param name="limit">Paging limit.</param>
        public PaginationWrapper<Alert> GetActiveAlertsInstanceOfARule(string id, string instanceName, string offset, string limit)
        {
            int ruleId;
            int? limitOfRecords, offsetOfRecords;
            try
            {
                ruleId = int.Parse(id);
                // Same handling of a null limit as in the job variant.
                limitOfRecords = limit == null ? (int?)null : ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(limit);
                offsetOfRecords = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(offset);
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(logger, Messages.GetActiveAlertsInvalidParameters, e);
                throw new ArgumentException(Messages.GetActiveAlertsInvalidParameters, e);
            }
            if (ruleId < 0)
                throw new ArgumentException(Messages.GetActiveAlertsInvalidParameters);
            try
            {
                // Same flow as the job variant, with instanceName passed to both DAO calls in
                // place of a job name.
                if (this.alertRuleDao.GetById(ruleId) == null)
                    return null;
                if (!offsetOfRecords.HasValue && !limitOfRecords.HasValue)
                {
                    IList<Alert> alerts = this.alertDao.GetAllInstanceActivesOfRule(ruleId, instanceName);
                    return new PaginationWrapper<Alert>(alerts, alerts.Count);
                }
                else
                {
                    return this.alertDao.GetActivesInstanceOfRulePaged(ruleId, instanceName, offsetOfRecords, limitOfRecords);
                }
            }
            catch (DAOException e)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, e);
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        /// <summary>
        /// Add alert to a list of alerts
        /// </summary>
        /// <param name="type">Type of alert.</param>
        /// <param name="alert">Alert.</param>
        public Alert SaveAlert(AlertType type, Alert alert)
        {
            // An alert without a positive rule id is ignored. The method returns null with nothing
            // stored or logged.
            if (alert.AlertRuleId <= 0)
                return null;
            Alert storedAlert;
            // The look-up and the add or reopen run under writeLock. Two concurrent saves of the
            // same alert on this instance therefore cannot both find nothing and both add it.
            lock (writeLock)
            {
                try
                {
                    // The look-up result picks the path. If nothing is found, the incoming alert
                    // is added and storedAlert stays null, so null is returned for a new alert. A
                    // cleared alert is reopened and flagged. An alert that is still open is
                    // returned unchanged.
                    storedAlert = this.alertDao.TryGetStoredAlert(type, alert);
                    if (storedAlert == null)
                    {
                        alertDao.AddAlert(type, alert);
                    }
                    else if (storedAlert.Cleared)
                    {
                        storedAlert = this.alertDao.ReopenAlert(storedAlert);
                        // WasReopened is set on the object ReopenAlert returned, after that call,
                        // so it marks the result handed back to the caller.
                        storedAlert.WasReopened = true;
                    }
                }
                catch (DAOException e)
                {
                    // Unlike the read methods, this failure is not logged before it is wrapped.
                    throw new ServiceException(Messages.SavingAlertFailure, e);
                }
            }
            // Written after the lock is released. It runs on every path past the rule-id check,
            // including when an open alert was found and nothing was written.
            logRecordDAO.WriteLog(LogType.Added, " Alert =" + alert.Id + " added");
            return storedAlert;
        }

        /// <summary>
        /// Clear an alert
        /// </summary>
        /// <param name="alertType">Type of ale.rt</param>
        /// <param name="alertRuleId">Alert rule id.</param>
        /// <param name="targetId">Target id.</param>
        /// <param name="parentId">Optional parent id.</param>
        public void ClearAlert(AlertType alertType, int alertRuleId, int targetId, int parentId = 0)
        {
            // Invalid ids are logged as an error, and the call returns without throwing.
            if (alertRuleId <= 0 || targetId <= 0)
            {
                logger.ErrorFormat("The imput arguments are not valid. Rule id {0} Target Id {1}"
                    , alertRuleId
                    , targetId);
                return;
            }
            // A probe alert holding only the fields passed to the look-up; parentId is 0 when the
            // caller omits it.
            Alert alertToCleared = new Alert
            {
                AlertRuleId = alertRuleId,
                TargetId = targetId,
                TargetParentId = parentId
            };
            try
            {
                Alert alert = this.alertDao.TryGetStoredAlert(alertType, alertToCleared);
                // Nothing to do when no alert is stored or the stored one is already cleared.
                if (alert == null || alert.Cleared)
                    return;
                // The look-up above runs outside the lock; only the version increase and the clear
                // run under writeLock, and the version is raised before the clear is written.
                lock (writeLock)
                {
                    ServiceFacade.Instance.CollectorService.IncreaseCollectedAlertVersion();
                    this.alertDao.ClearAlert(alert);
                }
            }
            catch (DAOException e)
            {
                throw new ServiceException(Messages.ClearingAlertFailure, e);
            }
        }

        /// <summary>
        /// Create an alert rule.
        /// </summary>
        /// <param name="rule">Alert rule.</param>
        public AlertRule CreateAlertRule(AlertRule rule)
        {
            // Validation throws a ServiceException before any DAO write, so a rule that fails it
            // is never passed to the DAO.
            ValidateAlertRule(rule);
            try
            {
                // Takes the value of a configuration whose Property is "Instance", for the log
                // entry. If several match, the last one wins; if none match, null is logged.
                string instance = null; 
                // The alert action is set on the incoming rule before that rule is passed to the
                // DAO.
                SetAlertAction(rule);
                AlertRule alertRuleCreated = this.alertRuleDao.CreateAlertRule(rule);
                if (rule.Configurations != null)
                {
                    // The configurations of the returned rule are replaced by the objects the DAO
                    // returns for each added configuration, in input order.
                    alertRuleCreated.Configurations = new System.Collections.ObjectModel.Collection<AlertConfiguration>();
                    foreach (AlertConfiguration configuration in rule.Configurations)
                    {
                        if (configuration.Property == "Instance")
                        {
                            instance = configuration.Value;
                        }
                        alertRuleCreated.Configurations.Add(this.alertRuleDao.AddAlertRuleConfiguration(alertRuleCreated, configuration));
                    }
                }
                logRecordDAO.WriteLog(LogType.Added,instance, " AlertRule =" + rule.Name + " Added");
                
                return alertRuleCreated;
            }
            catch (DAOException e)
            {
                // Only a DAOException is wrapped here; exceptions from validation are already
                // ServiceExceptions.
                throw new ServiceException(Messages.SavingAlertRuleFailure, e);
            }
        }

        /// <summary>
        /// Updates alert rule.
        /// </summary>
        public AlertRule UpdateAlertRule(string stringRuleId, AlertRule rule)
        {
            int ruleId;
            try
            {
                // Convert.ToInt32 returns 0 for a null string and throws for non-numeric text. A
                // parse failure is logged, and the method returns null, the same result as for a
                // rule that does not exist.
                ruleId = System.Convert.ToInt32(stringRuleId);
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(logger, e.Message, e);
                return null;
            }
            ValidateAlertRule(rule);
            // The id from the argument overrides any Id carried in the body.
            rule.Id = ruleId;
            try
            {
                string instance = null;
                // The action is set on the incoming rule before the existence check below.
                SetAlertAction(rule);
                AlertRule alertRuleToUpdate = this.alertRuleDao.GetById(ruleId);
                if (alertRuleToUpdate == null)
                    return null;
                // The DAO receives the incoming rule, not the stored one; the stored copy only
                // shows that the id exists.
                AlertRule updatedAlerRule = this.alertRuleDao.UpdateAlertRule(rule);
                // When Configurations is null, the stored configurations are not touched. When it
                // is an empty list, the loop adds nothing and the delete below receives an empty
                // collection.
                if (rule.Configurations != null)
                {
                    updatedAlerRule.Configurations = new System.Collections.ObjectModel.Collection<AlertConfiguration>();
                    foreach (AlertConfiguration alertRuleConfiguration in rule.Configurations)
                    {
                        // Each configuration is tied to the argument id before it is written,
                        // whatever AlertRuleId it came with.
                        alertRuleConfiguration.AlertRuleId = ruleId;
                        if (alertRuleConfiguration.Property == "Instance")
                        {
                            instance = alertRuleConfiguration.Value;
                        }
                        // An Id above 0 means an existing configuration to update; 0 or less means
                        // a new one to add. Example: with 4, 5 and 6 stored, and incoming
                        // configurations with Id 4 and Id 0, 4 is updated and the second is added.
                        // The list passed below then holds 4 and the added one, not 5 or 6.
                        updatedAlerRule.Configurations.Add(
                            alertRuleConfiguration.Id > 0
                                ? this.alertRuleDao.UpdateAlertRuleConfiguration(rule, alertRuleConfiguration)
                                : this.alertRuleDao.AddAlertRuleConfiguration(rule, alertRuleConfiguration)
                                );
                    }
                    // Runs after all updates and adds, so the collection it receives also holds
                    // the configurations just added, as the DAO returned them.
                    this.alertRuleDao.DeleteAlertRuleConfigurationsNotIn(ruleId, updatedAlerRule.Configurations);
                }
                logRecordDAO.WriteLog(LogType.Modify, instance, rule.Name + " Alert rule updated");
                return updatedAlerRule;
            }
            catch (DAOException e)
            {
                throw new ServiceException(Messages.SavingAlertRuleFailure, e);
            }
        }

        /// <summary>
        /// Validate alert rule 
        /// </summary>
        private void ValidateAlertRule(AlertRule rule)
        {
            if (null == rule)
            {
                throw new ServiceException(Messages.NotNullAlertRule);
            }
            // A rule needs a name of 1 to 255 characters; its configurations are checked
            // afterwards.
            if (string.IsNullOrEmpty(rule.Name) || rule.Name.Length > 255)
            {
                throw new ServiceException(Messages.InvalidAlertRuleName);
            }

            this.ValidateAlertRuleConfiguration(rule);
        }

        /// <summary>
        /// Validate alert rule configuration.
        /// </summary>
        private void ValidateAlertRuleConfiguration(AlertRule rule)
        {
            // Null or empty configurations pass, so a rule can be saved with none. The rule that
            // at least one must be enabled applies only when some are given.
            if (rule.Configurations == null || rule.Configurations.Count == 0)
                return;
            // Templates are looked up by the enum name of AlertType. GetAvaiableConfiguration
            // compares that name in lower case and returns null for types it does not list, and
            // then the property check below is skipped.
            IList<FilterProperty> templates = this.GetAvaiableConfiguration(rule.AlertType.ToString());
            bool anyConfigurationEnabled = false;
            foreach (AlertConfiguration alertConfiguration in rule.Configurations)
            {
                // An enabled configuration needs a value; a disabled one may be empty.
                if (alertConfiguration.Enabled &&  string.IsNullOrEmpty(alertConfiguration.Value))
                {
                    throw new ServiceException(Messages.InvalidAlertRuleConfigurationNullValue);
                }
                // The 200-character limit applies whether or not the configuration is enabled.
                if (alertConfiguration.Value != null && alertConfiguration.Value.Length > 200)
                {
                    throw new ServiceException(Messages.InvalidAlertRuleConfigurationCharacterLimit);
                }
                // Each Property must equal the InnerProperty of some template for this alert type,
                // so a property listed only for another type fails.
                if (templates != null && !templates.Any(c => c.InnerProperty.Equals(alertConfiguration.Property)))
                throw new ServiceException(Messages.InvalidAlertRuleConfigurationInvalidProperty);
                anyConfigurationEnabled = anyConfigurationEnabled || alertConfiguration.Enabled;
            }
                // Example: two configurations, both with Enabled false and short values, pass
                // every per-item check but fail here with AlertRuleNoConfiguration.
                if(!anyConfigurationEnabled)
                    throw new ServiceException(Messages.AlertRuleNoConfiguration);
        }

        /// <summary>
        /// Set the action for the alert rule.
        /// </summary>
        private void SetAlertAction(AlertRule rule)
        {
            // A rule without configurations keeps the AlertAction it already had. So does a rule
            // where no configuration matches, and a rule of any alert type other than the three
            // below.
            if (null == rule || null == rule.Configurations)
            {
                return;
            }
            switch (rule.AlertType)
            {
                case AlertType.Job:
                    if (rule.Configurations.Any(c => this.IsConfigurationForJobFailure(c))) //Job failed
                        rule.AlertAction = AlertAction.StartJob;
                    break;
                case AlertType.Instance:
                    if (rule.Configurations.Any(c => this.IsConfigurationForAgentNotRunning(c))) // Agent stopped
                        rule.AlertAction = AlertAction.StartAgent;
                    break;
                case AlertType.Task:
                    if (rule.Configurations.Any(c => this.IsConfigurationForTaskFailure(c)))
                        rule.AlertAction = AlertAction.StartTask;
                    break;
            }
        }

        /// <summary>
        /// Check if the configuration is for a failed job.
        /// </summary>
        /// <param name="c">Alert rule configuration</param>
        /// <returns>true if the configuration is for a failed job.</returns>
        private bool IsConfigurationForJobFailure(AlertConfiguration c)
        {
            if (!c.Enabled)
                return false;
            // The failure code is compared as the text of the enum's integer value, because
            // configuration values are strings. Include matches when Value is that text. Exclude
            // matches when Value is anything else, because excluding a different outcome still
            // lets failures through.
            string maybeFailureValue = ((int)RunOutcome.Failed).ToString();
            return ("JobRunDetails.LastRunOutcome".Equals(c.Property)
                && ((c.FilterAction == FilterAction.Include && maybeFailureValue.Equals(c.Value))
                || (c.FilterAction == FilterAction.Exclude && !maybeFailureValue.Equals(c.Value))));
        }

        /// <summary>
        /// Check if the configuration is for and instance not running.
        /// </summary>
        /// <param name="c">Alert rule configuration</param>
        /// <returns>true if the configuration is for not running instance agents.</returns>
        private bool IsConfigurationForAgentNotRunning(AlertConfiguration c)
        {
            if (!c.Enabled)
                return false;
            // Same test as for a job failure, applied to the AgentStatus property and the Stopped
            // code.
            string maybeStoppedValue = ((int)AgentStatus.Stopped).ToString();
            return ("AgentStatus".Equals(c.Property)
                && ((c.FilterAction == FilterAction.Include && maybeStoppedValue.Equals(c.Value))
                || (c.FilterAction == FilterAction.Exclude && !maybeStoppedValue.Equals(c.Value))));
        }

        /// <summary>
        /// Check if the configuration is for a failed task.
        /// </summary>
        /// <param name="c">Alert rule configuration</param>
        /// <returns>true if the configuration is for a failed task.</returns>
        private bool IsConfigurationForTaskFailure(AlertConfiguration c)
        {
            if (!c.Enabled)
                return false;
            // Two codes count as a task failure. Include matches either code; Exclude matches only
            // when Value is neither. && binds tighter than ||, so the TaskStatus property check
            // covers both branches.
            string maybeMissingValue = ((int)TaskStatus.MissingShutDown).ToString();
            string maybeBrokenValue = ((int)TaskStatus.Broken).ToString();
            return ("TaskStatus".Equals(c.Property)
                && (c.FilterAction == FilterAction.Include && (maybeMissingValue.Equals(c.Value) || maybeBrokenValue.Equals(c.Value))
                || (c.FilterAction == FilterAction.Exclude && !maybeMissingValue.Equals(c.Value) && !maybeBrokenValue.Equals(c.Value))));
        }

        /// <summary>
        /// Get the alert rule with id for configurations.
        /// </summary>
        /// <param name="stringRuleId">Id for alert rule to get.</param>
        public AlertRule GetAlertRule(string stringRuleId)
        {
            int ruleId;
            try
            {
                // A null string converts to 0, and a parse failure returns null after logging.
                // Every exception from the read, not only DAOException, becomes a
                // ServiceException.
                ruleId = System.Convert.ToInt32(stringRuleId);
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(logger, e.Message, e);
                return null;
            }
            try
            {
                return this.alertRuleDao.GetById(ruleId);
            }
            catch (Exception e)
            {
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        /// <summary>
        /// A parse failure gives null. Otherwise the collector's alert version is raised before the
        /// delete, and the log entry uses the Name of the rule the DAO returns.
        /// </summary>
        public AlertRule DeleteAlertRule(string stringRuleId)
        {
            int ruleId;
            try
            {
                ruleId = System.Convert.ToInt32(stringRuleId);
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(logger, e.Message, e);
                return null;
            }
            try
            {
                ServiceFacade.Instance.CollectorService.IncreaseCollectedAlertVersion();
                AlertRule deleted = this.alertRuleDao.DeleteAlertRule(ruleId);
                logRecordDAO.WriteLog(LogType.Delete," Alert Rule =" + deleted.Name + " deleted");
                return deleted;
            }
            catch (DAOException e)
            {
                throw new ServiceException(Messages.DeletingAlertRuleFailure, e);
            }
        }

        /// <summary>
        /// Lists the configurable properties for "instance", "job" or "task", in any letter case;
        /// null, empty or any other text gives null. Properties with fixed choices take their
        /// values from FilterService each time this is called.
        /// </summary>
        public IList<FilterProperty> GetAvaiableConfiguration(string type)
        {
            IList<FilterProperty> templates = null;
            if (string.IsNullOrEmpty(type))
                return null;

            if ("instance".Equals(type.ToLower()))
            {
                templates = new List<FilterProperty>()
                    {
                        new FilterProperty("Instance", "Name", FilterOperator.Like),
                        new FilterProperty("InstanceStatus", "Status", FilterOperator.Equals)
                        {
                            Values = ServiceFacade.Instance.FilterService.GetFiltersOf(typeof(Instance), "Status")
                        },
                        new FilterProperty("AgentStatus", FilterOperator.Equals)
                        {
                            Values =  ServiceFacade.Instance.FilterService.GetFiltersOf(typeof(Instance), "AgentStatus")
                        },
                        new FilterProperty("Owner", "Owner", FilterOperator.Like),
                        new FilterProperty("Location", "LocationName", FilterOperator.Like)
                    };
            }
            else if ("job".Equals(type.ToLower()))
            {
                // The "JobRunDetails.LastRunOutcome" entry here, and the AgentStatus and
                // TaskStatus entries, are the properties that SetAlertAction's checks look for.
                templates = new List<FilterProperty>()
                    {
                        new FilterProperty("Name", FilterOperator.Like),
                        new FilterProperty("Instance", FilterOperator.Like),
                        new FilterProperty("Owner", "Owner.Name", FilterOperator.Like),
                        new FilterProperty("Category", FilterOperator.Like),
                        new FilterProperty("RunDuration", "JobRunDetails.LastRunDuration", FilterOperator.Range),
                        new FilterProperty("LastRunOutcome", "JobRunDetails.LastRunOutcome", FilterOperator.Equals)
                        {
                            Values = ServiceFacade.Instance.FilterService.GetFiltersOf(typeof(JobRunDetails), "LastRunOutcome")
                        }

                    };
            }
            else if ("task".Equals(type.ToLower()))
            {
                templates = new List<FilterProperty>()
                    {
                        new FilterProperty("TaskName", FilterOperator.Like),
                        new FilterProperty("serverName", FilterOperator.Like),
                        new FilterProperty("Author", FilterOperator.Like),
                        new FilterProperty("TaskActionType", "actionTypeTask", FilterOperator.Equals)
                        {
                            Values = ServiceFacade.Instance.FilterService.GetFiltersOf(typeof(TaskActions), "actionType")
                        },
                        new FilterProperty("TaskStatus", FilterOperator.Equals)
                        {
                            Values = ServiceFacade.Instance.FilterService.GetFiltersOf(typeof(WindowsTask), "status")
                        }
                    };
            }
            return templates;
        }

        public ICollection<AlertConfiguration> GetAlertRuleConfiguration(string stringRuleId)
        {
            int ruleId;
            try
            {
                // Same parse handling as GetAlertRule: null on bad text, and every read failure
                // becomes a ServiceException.
                ruleId = System.Convert.ToInt32(stringRuleId);
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(logger, e.Message, e);
                return null;
            }
            try
            {
                return this.alertRuleDao.GetConfigurationById(ruleId);
            }
            catch (Exception e)
            {
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        public IList<FilterProperty> GetAlertRuleFilters()
        {
            // The three base filters are passed to FilterService.AddFiltersTo together with the
            // AlertRule type before the list is returned.
            List<FilterProperty> filters = new List<FilterProperty>()
            {
                new FilterProperty ("SeverityType",FilterOperator.Equals),
                new FilterProperty ("AlertType",FilterOperator.Equals),
                new FilterProperty ("Enabled",FilterOperator.Equals),
            };

            ServiceFacade.Instance.FilterService.AddFiltersTo(typeof(AlertRule), filters);

            return filters;
        }
        public IList<ItemActionResponse<AlertRule>> ExecuteBulkAction(ActionInItems actionInList)
        {
            // The action is resolved once and applied to every target. Each id gets its own
            // response, so one failing id does not stop the rest.
            Func<int, AlertRule> function = GetAlertRuleActionFunction(actionInList.Action);

            List<ItemActionResponse<AlertRule>> list = new List<ItemActionResponse<AlertRule>>();
            foreach (string id in actionInList.Targets)
            {
                list.Add(ExecuteAction(function, id));
            }
            return list;
        }

        public ItemActionResponse<AlertRule> ExecuteSingleAction(string id, ActionInItem action)
        {
            Func<int, AlertRule> function = GetAlertRuleActionFunction(action.Action);

            ItemActionResponse<AlertRule> response = ExecuteAction(function, id);
            // The delete log line is written whatever response.Success holds. The actions are
            // compared by their enum names.
            if (action.Action.ToString() == ItemAction.Delete.ToString())
            {
                logRecordDAO.WriteLog(LogType.Delete, " Alert Rule = " + id + " deleted");
            }
            return response;
        }

        /// <summary>
        /// Maps each action to a function that takes a rule id; the DAO methods are bound as method
        /// groups.
        /// </summary>
        private Func<int, AlertRule> GetAlertRuleActionFunction(ItemAction action)
        {
            switch (action)
            {
                case ItemAction.Delete:
                    return this.alertRuleDao.DeleteAlertRule;
                case ItemAction.Disable:
                    return this.alertRuleDao.DisableAlertRule;
                case ItemAction.Enable:
                    return this.alertRuleDao.EnableAlertRule;
                case ItemAction.Dismiss:
                    return this.alertDao.DismissbyRule;
                case ItemAction.Refresh:
                    // Bound to the AlertRuleService held by ServiceFacade, not necessarily this
                    // instance, which is allowed because the private method belongs to the same
                    // class.
                    return ServiceFacade.Instance.AlertRuleService.RefreshAlertRule;
                default:
                    // An unknown action gets a function that throws. The failure then shows up
                    // inside ExecuteAction as an error code for each item, not as an exception
                    // from this method.
                    return (int i) =>
                    {
                        throw new ServerException("Invalid action.");
                    };
            }
        }

        private AlertRule RefreshAlertRule(int ruleId)
        {
            // Requests an immediate collection for each instance id that GetAffectedInstances
            // returns, then returns a rule that holds only the id.
            IList<int> instanceIds = alertDao.GetAffectedInstances(ruleId);
            List<CollectorRequest> requestList = new List<CollectorRequest>();
            foreach (int id in instanceIds)
            {
                requestList.Add(new CollectorRequest { InstanceId = id });
            }
            ServiceFacade.Instance.CollectorService.CollectNow(requestList);
            return new AlertRule { Id = ruleId };
        }

        private ItemActionResponse<AlertRule> ExecuteAction(Func<int, AlertRule> action, string stringId)
        {
            int id;
            // Success starts as false and is set to true only after the action returns.
            ItemActionResponse<AlertRule> response = new ItemActionResponse<AlertRule>
            {
                Success = false
            };

            // Error codes: 1 for an id that is not a number or is 0, 2 for a DAOException, 3 for a
            // ServiceException, 4 for any other exception. Negative ids reach the action.
            try
            {
                id = Convert.ToInt32(stringId);
            }
            catch (Exception)
            {
                response.ErrorCode = 1;
                return response;
            }

            // Convert.ToInt32 also gives 0 for a null string, so a null id ends here with code 1.
            if (0 == id)
            {
                response.ErrorCode = 1;
                return response;
            }
            try
            {
                // The specific catches come before the general one, so DAOException and
                // ServiceException keep their own codes.
                response.Item = action.Invoke(id);
                response.Success = true;
            }
            catch (DAOException)
            {
                response.ErrorCode = 2;
            }
            catch (ServiceException)
            {
                response.ErrorCode = 3;
            }
            catch (Exception)
            {
                response.ErrorCode = 4;
            }

            return response;
        }

        public void DismissAlert(int alertRuleId, int alertId, bool dismiss = true)
        {
            // Only the rule id and alert id are set on the probe, and the dismiss flag goes
            // straight to SetDismissStatus. The version is raised before the status is written,
            // and the log line says "dismissed" for either value of the flag.
            Alert alert = new Alert
            {
                AlertRuleId = alertRuleId,
                Id = alertId
            };
            try
            {
                ServiceFacade.Instance.CollectorService.IncreaseCollectedAlertVersion();
                this.alertDao.SetDismissStatus(alert, dismiss);
                logRecordDAO.WriteLog(LogType.Modify," Alert =" + alertId + " dismissed");
            }
            catch (DAOException e)
            {
                throw new ServiceException(Messages.DismissingAlertFailure, e);
            }
        }
    }
}
