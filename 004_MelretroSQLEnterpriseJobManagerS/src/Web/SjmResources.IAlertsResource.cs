using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IAlertsResource not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public PaginationWrapper<AlertRule> GetAlertRules(string sortProperty, string offset, string limit) { throw new NotImplementedException(); }
        public PaginationWrapper<AlertRule> GetFilteredAlertRules(string sortProperty, string offset, string limit, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public IList<AlertRule> GetAlertRulesSummary(string propertyAsc, string propertyDesc) { throw new NotImplementedException(); }
        public IList<AlertRule> GetAlertRulesSummaryforInstance(string instanceName, string propertyAsc, string propertyDesc) { throw new NotImplementedException(); }
        public IList<AlertRule> GetAlertRulesSummaryforJob(string jobName, string propertyAsc, string propertyDesc) { throw new NotImplementedException(); }
        public PaginationWrapper<Alert> GetActiveAlertsOfARule(string ruleId, string offset, string limit) { throw new NotImplementedException(); }
        public PaginationWrapper<Alert> GetActiveAlertsJobsOfARule(string ruleId, string jobName, string offset, string limit) { throw new NotImplementedException(); }
        public PaginationWrapper<Alert> GetActiveAlertsInstanceOfARule(string ruleId, string instanceName, string offset, string limit) { throw new NotImplementedException(); }
        public Response DismissAlert(string ruleId, string alertId) { throw new NotImplementedException(); }
        public AlertRule CreateAlertRule(AlertRule rule) { throw new NotImplementedException(); }
        public AlertRule UpdateAlertRule(string ruleId, AlertRule rule) { throw new NotImplementedException(); }
        public void DeleteAlertRule(string ruleId) { throw new NotImplementedException(); }
        public IList<FilterProperty> GetAvaiableConfiguration(string type) { throw new NotImplementedException(); }
        public AlertRule GetAlertRule(string ruleId) { throw new NotImplementedException(); }
        public ICollection<AlertConfiguration> GetAlertRuleConfiguration(string ruleId) { throw new NotImplementedException(); }
        public IList<FilterProperty> GetAlertRuleFilters() { throw new NotImplementedException(); }
        public IList<ItemActionResponse<AlertRule>> ExecuteBulkAction(ActionInItems actionInList) { throw new NotImplementedException(); }
        public ItemActionResponse<AlertRule> ExecuteSingleAction(string id, ActionInItem action) { throw new NotImplementedException(); }
        public PaginationWrapper<Alert> GetActiveAlertsOfAJobChain(string alertId, string offset, string limit) { throw new NotImplementedException(); }
        public Response DismissJobChainAlert(string alertId) { throw new NotImplementedException(); }
    }
}
