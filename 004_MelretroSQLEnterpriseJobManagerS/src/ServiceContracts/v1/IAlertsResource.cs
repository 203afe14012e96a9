/*
 * Declares the WCF REST contract for alert rules and their alerts. Each operation maps an HTTP
 * verb and URI template under /rules to a method, with JSON in both directions. Path and query
 * variables such as ruleId, offset and limit are bound by name from the URI as strings, and any
 * parameter not named in the template is read from the JSON request body. List operations return
 * either a PaginationWrapper page or a plain list, and the summary variants add per-rule
 * active-alert counts. Rules can be created, read, updated, deleted, and acted on singly or in
 * bulk, and individual alerts can be dismissed.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ComponentModel;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using System;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    [ServiceContract]
    public interface IAlertsResource
    {
        /// <summary>
        /// Query variables left out of the request bind as null, so sort, offset and limit may all
        /// be missing. The paging values stay strings until the implementation converts them.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/rules/?sort={sortProperty}&offset={offset}&limit={limit}",
                   ResponseFormat = WebMessageFormat.Json,
                   RequestFormat = WebMessageFormat.Json)]
        [Description("Gets the defined alert rules.")]
        PaginationWrapper<AlertRule> GetAlertRules(string sortProperty, string offset, string limit);

        /// <summary>
        /// Uses the same URI as GetAlertRules and is told apart only by the POST verb. filterBy is
        /// not in the template, so it is deserialized from the JSON body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/rules/?sort={sortProperty}&offset={offset}&limit={limit}",
                   ResponseFormat = WebMessageFormat.Json,
                   RequestFormat = WebMessageFormat.Json)]
        [Description("Gets the defined alert rules. Can be filtered.")]
        PaginationWrapper<AlertRule> GetFilteredAlertRules(string sortProperty, string offset, string limit, IList<FilterProperty> filterBy);

        /// <summary>
        /// The literal summary segment is matched ahead of the {ruleId} variable, so GET
        /// /rules/summary reaches this method and not GetAlertRule. Ascending and descending sort
        /// each have their own query variable.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/rules/summary?sortByAsc={propertyAsc}&sortByDesc={propertyDesc}",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Gets the defined alert rules plus the count of active alerts of each rule.")]
        IList<AlertRule> GetAlertRulesSummary(string propertyAsc, string propertyDesc);

        /// <summary>
        /// instanceName is not a template variable, so it is read from the JSON body. That is why
        /// this read is exposed as POST and not GET.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/rules/summaryforInstance?sortByAsc={propertyAsc}&sortByDesc={propertyDesc}",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Gets the defined alert rules plus the count of active alerts of each rule filter by instance.")]
        IList<AlertRule> GetAlertRulesSummaryforInstance(string instanceName, string propertyAsc, string propertyDesc);

        /// <summary>
        /// Mirrors the instance variant, but jobName is the value read from the JSON body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/rules/summaryforJob?sortByAsc={propertyAsc}&sortByDesc={propertyDesc}",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Gets the defined alert rules plus the count of active alerts of each rule filter by instance.")]
        IList<AlertRule> GetAlertRulesSummaryforJob(string jobName, string propertyAsc, string propertyDesc);

        /// <summary>
        /// ruleId comes from the path and the paging values from the query string, all as strings.
        /// The result is one PaginationWrapper page of alerts.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/rules/{ruleId}/alerts/active?offset={offset}&limit={limit}",
                   ResponseFormat = WebMessageFormat.Json,
                   RequestFormat = WebMessageFormat.Json)]
        [Description("Gets the active alerts of a rule.")]
        PaginationWrapper<Alert> GetActiveAlertsOfARule(string ruleId, string offset, string limit);

        /// <summary>
        /// One request mixes binding sources: jobName comes from the JSON body, while ruleId,
        /// offset and limit come from the URI.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",UriTemplate = "/rules/{ruleId}/alertsforjob/active?offset={offset}&limit={limit}",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Gets the active alerts of a rule.")]
        PaginationWrapper<Alert> GetActiveAlertsJobsOfARule(string ruleId, string jobName, string offset, string limit);

        /// <summary>
        /// Same shape as the job variant, with instanceName taken from the JSON body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/rules/{ruleId}/alertsforinstance/active?offset={offset}&limit={limit}",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Gets the active alerts of a rule.")]
        PaginationWrapper<Alert> GetActiveAlertsInstanceOfARule(string ruleId, string instanceName, string offset, string limit);

        /// <summary>
        /// Both identifiers are path segments, so the PUT needs no body. The outcome is returned as
        /// a Response object.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/rules/{ruleId}/alerts/{alertId}/dismiss",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Dismiss an alert")]
        Response DismissAlert(string ruleId, string alertId);

        /// <summary>
        /// create is a literal segment, so POST /rules/create does not bind to a {ruleId} route.
        /// The whole rule arrives as the JSON body, and the resulting rule is returned.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/rules/create", 
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Create a new alert rule.")]
        AlertRule CreateAlertRule(AlertRule rule);

        /// <summary>
        /// ruleId comes from the path and rule from the body. The contract does not require the two
        /// to agree.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate="/rules/{ruleId}",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Update the alert rule.")]
        AlertRule UpdateAlertRule(string ruleId, AlertRule rule);

        /// <summary>
        /// Shares its URI with GetAlertRule and UpdateAlertRule and is dispatched by the DELETE
        /// verb. The void return means a successful call carries no JSON payload.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE",UriTemplate = "/rules/{ruleId}",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Update the alert rule.")]
        void DeleteAlertRule(string ruleId);

        /// <summary>
        /// The literal configuration segment takes precedence over {ruleId}. type selects which
        /// configuration to return.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/rules/configuration?type={type}",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Gets the usable configuration to create a new alert rule.")]
        IList<FilterProperty> GetAvaiableConfiguration(string type);

        [OperationContract]
        [WebGet(UriTemplate = "/rules/{ruleId}",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Gets an alert rule.")]
        AlertRule GetAlertRule(string ruleId);

        /// <summary>
        /// This route has three segments, so it cannot collide with the two-segment /rules/{ruleId}
        /// route.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/rules/{ruleId}/configuration",
                   ResponseFormat = WebMessageFormat.Json,
                   RequestFormat = WebMessageFormat.Json)]
        [Description("Gets the configuration of a alert rule.")]
        ICollection<AlertConfiguration> GetAlertRuleConfiguration(string ruleId);

        /// <summary>
        /// /rules/filters would also fit /rules/{ruleId}, but UriTemplate matching prefers the
        /// literal segment, so GET reaches this operation.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/rules/filters",
                   ResponseFormat = WebMessageFormat.Json,
                   RequestFormat = WebMessageFormat.Json)]
        [Description("Gets the alert rule avaiable filters.")]
        IList<FilterProperty> GetAlertRuleFilters();

        /// <summary>
        /// One ActionInItems body applies an action to several rules. The reply is a list of
        /// per-rule ItemActionResponse results.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/rules/actions",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Executes an action to the alert rules.")]
        IList<ItemActionResponse<AlertRule>> ExecuteBulkAction(ActionInItems actionInList);

        /// <summary>
        /// The path variable is named id here, and it binds to the id parameter by that name.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/rules/{id}/actions",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Executes an action to the alert rule.")]
        ItemActionResponse<AlertRule> ExecuteSingleAction(string id, ActionInItem action);

        /// <summary>
        /// alertId takes the slot other routes use for ruleId. The jobchainalerts segment keeps
        /// this route apart from the rule alert routes.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/rules/{alertId}/jobchainalerts/active?offset={offset}&limit={limit}",
                   ResponseFormat = WebMessageFormat.Json,
                   RequestFormat = WebMessageFormat.Json)]
        [Description("Gets the active alerts of a rule.")]
        PaginationWrapper<Alert> GetActiveAlertsOfAJobChain(string alertId, string offset, string limit);

        /// <summary>
        /// This route has one segment fewer than DismissAlert and no rule id. The literal alerts
        /// segment right after /rules selects job-chain alert dismissal.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/rules/alerts/{alertId}/dismiss",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Dismiss an alert")]
        Response DismissJobChainAlert(string alertId);
    }
}
