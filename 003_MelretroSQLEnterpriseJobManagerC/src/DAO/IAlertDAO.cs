using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;


namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    /// <summary>
    ///  A contract for accessing the data related to Alert and the association with AlertRule, providing Create, Read, Update and Delete operations, CRUD.
    /// </summary>
    public interface IAlertDAO
    {
        #region Alert Instance contract
        //NEW INSTANCE ALERTS
        PaginationWrapper<Alert> GetActivesOfRulePaged(int ruleId, int? offset, int? limit);

        /// <summary>
        /// Same paging as GetActivesOfRulePaged, narrowed to one job name; null offset and limit
        /// are passed to the implementation as-is.
        /// </summary>
        PaginationWrapper<Alert> GetActivesJobOfRulePaged(int ruleId, string jobName, int? offset, int? limit);

        /// <summary>
        /// Same paging as GetActivesOfRulePaged, narrowed to one instance name.
        /// </summary>
        PaginationWrapper<Alert> GetActivesInstanceOfRulePaged(int ruleId, string instanceName, int? offset, int? limit);
        // For JobChain Alerts
        IList<Alert> GetAllActivesOfRule(int ruleId);
        /// <summary>
        /// Unpaged counterparts used for job chain alerts, which return every active alert for the
        /// rule.
        /// </summary>
        IList<Alert> GetAllJobActivesOfRule(int ruleId, string jobName);
        /// <summary>
        /// Same as GetAllJobActivesOfRule, filtered by instance name instead of job name.
        /// </summary>
        IList<Alert> GetAllInstanceActivesOfRule(int ruleId, string instanceName);

        /// <summary>
        ///  Check if an alert is already stored and get it.
        /// </summary>
        /// <param name="type">Alert type</param>
        /// <param name="alert">Alert</param>
        /// <returns>An Alert</returns>
        Alert TryGetStoredAlert(AlertType type, Alert alert);

        /// <summary>
        ///  Add a new alert instance.
        /// </summary>
        /// <param name="type">Alert type</param>
        /// <param name="alert">Alert instance</param>
        /// <returns>Alert</returns>
        Alert AddAlert(AlertType type, Alert alert);

        /// <summary>
        ///  Reopen an already alert instance.
        /// </summary>
        /// <param name="alert">Alert</param>
        /// <returns>Alert instance</returns>
        Alert ReopenAlert(Alert alert);

        /// <summary>
        ///  Clear an alert.
        /// </summary>
        /// <param name="alert">Alert instance</param>
        /// <returns>Alert</returns>
        Alert ClearAlert(Alert alert);

        /// <summary>
        ///  Give an alert a dismiss status, can be true or false.
        /// </summary>
        /// <param name="alert">Alert</param>
        /// <param name="dismiss">Alert instance</param>
        /// <returns>Alert</returns>
        Alert SetDismissStatus(Alert alert, bool dismiss);

        /// <summary>
        ///  Dismiss all active and opened alerts of a rule specified by id.
        /// </summary>
        /// <param name="alertRuleId">alert id</param>
        /// <returns>Alert Rule</returns>
        AlertRule DismissbyRule(int alertRuleId);

        /// <summary>
        ///  Find all instances affected by one alert.
        /// </summary>
        /// <param name="ruleId">id, type int</param>
        /// <returns>the Instance Id</returns>
        IList<int> GetAffectedInstances(int ruleId);

        /// <summary>
        /// Return a JobChainAlert by its id.
        /// </summary>
        /// <param name="alertId">alert id</param>
        /// <returns>JobChainAlert</returns>
        JobChainAlert GetById(int alertId);

        /// <summary>
        /// Return actives alert of a JobChain Alert by its id.
        /// </summary>
        /// <param name="alertId">alert id</param>
        /// <returns>IList<Alert></returns>
        IList<Alert> GetAllActivesOfJobChain(int alertId);

        /// <summary>
        /// Return actives alert of a JobChainAlert by its id
        /// </summary>
        /// <param name="alertId"></param>
        /// <param name="offset"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        PaginationWrapper<Alert> GetActivesOfAlertPaged(int alertId, int? offset, int? limit);

        /// <summary>
        ///  Give an alert a dismiss status, can be true or false.
        /// </summary>
        /// <param name="alert">Alert</param>
        /// <param name="dismiss">Alert instance</param>
        /// <returns>Alert</returns>
        Alert SetDismissStatusOfJobChain(Alert alert, bool dismiss);

        #endregion
    }
}
