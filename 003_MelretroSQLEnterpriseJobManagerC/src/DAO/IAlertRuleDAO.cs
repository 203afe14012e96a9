using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    /// <summary>
    ///  A contract for accessing the data related to AlertRule and the association with Alert and AlertConfiguration, providing Create, Read, Update and Delete operations, CRUD.
    /// </summary>
    public interface IAlertRuleDAO
    {
        #region Alert Rule contract
        /// <summary>
        ///  Get all alert's rules.
        /// </summary>
        /// <returns>IList<AlertRule></returns>
        IList<AlertRule> GetAll();

        /// <summary>
        ///  Get all alert's rules in a view.
        /// </summary>
        /// <returns>IList<AlertRule></returns>
        IList<AlertRule> GetAllWithSummary();

        /// <summary>
        /// The filterBy and Name pair selects a column and a value to match, so both must be given
        /// together.
        /// </summary>
        IList<AlertRule> GetAllWithSummaryFilterBy(string filterBy, string Name);
        /// <summary>
        /// Get an Alert Rule by its id.
        /// </summary>
        /// <param name="ruleId">Rule id</param>
        /// <returns>AlertRule</returns>
        AlertRule GetById(int ruleId);

        /// <summary>
        /// Sorter is applied by the implementation; GetAllSummaryOrderBy returns the summary view
        /// in that order.
        /// </summary>
        IList<AlertRule> GetAllOrderBy(Sorter sorter);

        IList<AlertRule> GetAllSummaryOrderBy(Sorter sorter);
        /// <summary>
        /// Combines the summary filter of GetAllWithSummaryFilterBy with the ordering of
        /// GetAllSummaryOrderBy.
        /// </summary>
        IList<AlertRule> GetAllSummaryOrderByFilter(string filterBy,string Name, Sorter sorter);
        /// <summary>
        /// Get an alert rule id by alert type.
        /// </summary>
        /// <param name="type">alert type</param>
        /// <returns>an Id, int</returns>
        int GetIdByAlertType(AlertType type);

        /// <summary>
        /// Create an alert rule.
        /// </summary>
        /// <param name="rule">Alert Rule</param>
        /// <returns>AlertRule</returns>
        AlertRule CreateAlertRule(AlertRule rule);

        /// <summary>
        ///  Update an alert rule, assuming the rule exists.
        /// </summary>
        /// <param name="rule">AlertRule</param>
        /// <returns>AlertRule</returns>
        AlertRule UpdateAlertRule(AlertRule rule);

        /// <summary>
        /// Delete an alert rule and its configuration by id, assuming the rule exists.
        /// </summary>
        /// <param name="ruleId">rule id, type int</param>
        /// <returns>AlertRule</returns>
        AlertRule DeleteAlertRule(int ruleId);

        /// <summary>
        /// Get all configurations of and alert rule by its id.
        /// </summary>
        /// <param name="ruleId">AlertRule id</param>
        /// <returns>IList<AlertConfiguration></returns>
        IList<AlertConfiguration> GetConfigurationById(int ruleId);

        /// <summary>
        /// Create an alert rule configuration.
        /// </summary>
        /// <param name="rule">AlertRule</param>
        /// <param name="config">AlertConfiguration</param>
        /// <returns>AlertConfiguration</returns>
        AlertConfiguration AddAlertRuleConfiguration(AlertRule rule, AlertConfiguration config);
        
        /// <summary>
        /// Update an existing alert rule configuration.
        /// </summary>
        /// <param name="rule">Alert Rule</param>
        /// <param name="config">Alert rule config</param>
        /// <returns>AlertConfiguration</returns>
        AlertConfiguration UpdateAlertRuleConfiguration(AlertRule rule, AlertConfiguration config);

        /// <summary>
        /// Offset and limit are non-nullable here, unlike the alert paging methods in IAlertDAO.
        /// </summary>
        PaginationWrapper<AlertRule> GetPagedAlertRules(int offset, int limit, Sorter sorter,IList<FilterProperty> filterBy);

        /// <summary>
        /// Disable an existing alert rule.
        /// </summary>
        /// <param name="ruleId">Alert Rule Id</param>
        /// <returns>AlertRule</returns>
        AlertRule DisableAlertRule(int ruleId);

        /// <summary>
        /// Counterpart of DisableAlertRule and takes the same rule id.
        /// </summary>
        AlertRule EnableAlertRule(int ruleId);

        /// <summary>
        /// Removes the rule's configurations absent from the given list and returns how many were
        /// deleted, so an empty list removes them all.
        /// </summary>
        int DeleteAlertRuleConfigurationsNotIn(int ruleId, IList<AlertConfiguration> configurations);
        #endregion
    }
}
