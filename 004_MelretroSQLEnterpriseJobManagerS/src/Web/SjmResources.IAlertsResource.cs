/*
 * Serves the alert REST operations by handing each call to AlertRuleService or
 * JobChainAlertService through ServiceFacade.Instance, so this part keeps no state of its own. Ids
 * from the URL pass through ToId, which yields an int, and most are turned back into text because
 * the Core service methods here take string ids; DismissAlert and DismissJobChainAlert take the
 * int ids as they are. Lookups that find nothing become a ResourceException carrying
 * HttpStatusCode.NotFound: GetAlertRule and UpdateAlertRule check for a null rule, and the four
 * active-alert reads pass their page through ActiveAlerts.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IAlertsResource: alert rules and their summaries (AlertRuleService) and the
    /// active alerts of rules and job chains (AlertRuleService, JobChainAlertService).
    /// </summary>
    public partial class SjmResources
    {
        #region Alert rules

        /// <summary>
        /// The only difference from GetFilteredAlertRules is the null filter list. Offset and limit
        /// go to GetAllRules before the sort property, in a different order from this method's
        /// parameters.
        /// </summary>
        public PaginationWrapper<AlertRule> GetAlertRules(string sortProperty, string offset, string limit)
        {
            return ServiceFacade.Instance.AlertRuleService.GetAllRules(offset, limit, sortProperty, null);
        }

        public PaginationWrapper<AlertRule> GetFilteredAlertRules(string sortProperty, string offset, string limit, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.AlertRuleService.GetAllRules(offset, limit, sortProperty, filterBy);
        }

        public IList<AlertRule> GetAlertRulesSummary(string propertyAsc, string propertyDesc)
        {
            // GetSingleSorter takes both the ascending and the descending property name and yields
            // the single sorter the summary list is ordered by.
            return ServiceFacade.Instance.AlertRuleService.GetAllRulesSummary(SortHelper.Instance.GetSingleSorter(propertyAsc, propertyDesc));
        }

        /// <summary>
        /// The column p_GetAllAlertRulesFilterBy filters on is named as the alert type (no other
        /// value for it is in the code).
        /// </summary>
        public IList<AlertRule> GetAlertRulesSummaryforInstance(string instanceName, string propertyAsc, string propertyDesc)
        {
            // AlertType.Instance.ToString() gives the enum member's name, so the filter value sent
            // is that name as text.
            return ServiceFacade.Instance.AlertRuleService.GetAllRulesSummaryFilterBy(AlertType.Instance.ToString(), instanceName, SortHelper.Instance.GetSingleSorter(propertyAsc, propertyDesc));
        }

        /// <summary>
        /// As GetAlertRulesSummaryforInstance, with the job alert type.
        /// </summary>
        public IList<AlertRule> GetAlertRulesSummaryforJob(string jobName, string propertyAsc, string propertyDesc)
        {
            return ServiceFacade.Instance.AlertRuleService.GetAllRulesSummaryFilterBy(AlertType.Job.ToString(), jobName, SortHelper.Instance.GetSingleSorter(propertyAsc, propertyDesc));
        }

        public AlertRule CreateAlertRule(AlertRule rule)
        {
            return ServiceFacade.Instance.AlertRuleService.CreateAlertRule(rule);
        }

        public AlertRule UpdateAlertRule(string ruleId, AlertRule rule)
        {
            // ToId turns the rule id into an int, and it goes back to text for the service. A null
            // result means no rule has that id, and the 404 message quotes the id as the caller
            // sent it.
            AlertRule updated = ServiceFacade.Instance.AlertRuleService.UpdateAlertRule(ToId(ruleId, "rule id").ToString(), rule);
            if (updated == null)
                throw new ResourceException(string.Format("The alert rule {0} does not exist.", ruleId), HttpStatusCode.NotFound);
            return updated;
        }

        public void DeleteAlertRule(string ruleId)
        {
            // Delete returns nothing, so unlike update and get no missing rule is reported here.
            ServiceFacade.Instance.AlertRuleService.DeleteAlertRule(ToId(ruleId, "rule id").ToString());
        }

        public IList<FilterProperty> GetAvaiableConfiguration(string type)
        {
            return ServiceFacade.Instance.AlertRuleService.GetAvaiableConfiguration(type);
        }

        public AlertRule GetAlertRule(string ruleId)
        {
            AlertRule rule = ServiceFacade.Instance.AlertRuleService.GetAlertRule(ToId(ruleId, "rule id").ToString());
            if (rule == null)
                throw new ResourceException(string.Format("The alert rule {0} does not exist.", ruleId), HttpStatusCode.NotFound);
            return rule;
        }

        public ICollection<AlertConfiguration> GetAlertRuleConfiguration(string ruleId)
        {
            // Unlike GetAlertRule, no null check is made: whatever the service returns for an
            // unknown id is returned as it is.
            return ServiceFacade.Instance.AlertRuleService.GetAlertRuleConfiguration(ToId(ruleId, "rule id").ToString());
        }

        public IList<FilterProperty> GetAlertRuleFilters()
        {
            return ServiceFacade.Instance.AlertRuleService.GetAlertRuleFilters();
        }

        public IList<ItemActionResponse<AlertRule>> ExecuteBulkAction(ActionInItems actionInList)
        {
            // The whole action list goes to the service in one call, and its list of per-item
            // responses is the result.
            return ServiceFacade.Instance.AlertRuleService.ExecuteBulkAction(actionInList);
        }

        public ItemActionResponse<AlertRule> ExecuteSingleAction(string id, ActionInItem action)
        {
            // The id is passed on as sent, without ToId, unlike the other rule operations here.
            return ServiceFacade.Instance.AlertRuleService.ExecuteSingleAction(id, action);
        }

        #endregion

        #region Active alerts

        public PaginationWrapper<Alert> GetActiveAlertsOfARule(string ruleId, string offset, string limit)
        {
            // The converted id goes to the service, but the original text goes to ActiveAlerts so
            // a 404 message quotes what the caller sent.
            return ActiveAlerts(ruleId, ServiceFacade.Instance.AlertRuleService.GetActiveAlertsOfRule(ToId(ruleId, "rule id").ToString(), offset, limit));
        }

        public PaginationWrapper<Alert> GetActiveAlertsJobsOfARule(string ruleId, string jobName, string offset, string limit)
        {
            return ActiveAlerts(ruleId, ServiceFacade.Instance.AlertRuleService.GetActiveAlertsJobsOfARule(ToId(ruleId, "rule id").ToString(), jobName, offset, limit));
        }

        public PaginationWrapper<Alert> GetActiveAlertsInstanceOfARule(string ruleId, string instanceName, string offset, string limit)
        {
            return ActiveAlerts(ruleId, ServiceFacade.Instance.AlertRuleService.GetActiveAlertsInstanceOfARule(ToId(ruleId, "rule id").ToString(), instanceName, offset, limit));
        }

        public Response DismissAlert(string ruleId, string alertId)
        {
            // Both ids go to the service as ints, not text. The service's result is not read, so
            // success is reported whenever no exception is thrown.
            ServiceFacade.Instance.AlertRuleService.DismissAlert(ToId(ruleId, "rule id"), ToId(alertId, "alert id"));
            return new Response { Success = true };
        }

        public PaginationWrapper<Alert> GetActiveAlertsOfAJobChain(string alertId, string offset, string limit)
        {
            // A null page here also gets ActiveAlerts' message, which names an alert rule, with
            // the alert id in it.
            return ActiveAlerts(alertId, ServiceFacade.Instance.JobChainAlertService.GetActiveAlertsOfJobChain(ToId(alertId, "alert id").ToString(), offset, limit));
        }

        public Response DismissJobChainAlert(string alertId)
        {
            ServiceFacade.Instance.JobChainAlertService.DismissJobChainAlert(ToId(alertId, "alert id"));
            return new Response { Success = true };
        }

        /// <summary>
        /// Core gives no page (null) for a rule or job chain alert that does not exist.
        /// </summary>
        private static PaginationWrapper<Alert> ActiveAlerts(string id, PaginationWrapper<Alert> alerts)
        {
            // Null is the only case turned into an error; an empty page is returned as it is.
            if (alerts == null)
                throw new ResourceException(string.Format("The alert rule {0} does not exist.", id), HttpStatusCode.NotFound);
            return alerts;
        }

        #endregion
    }
}
