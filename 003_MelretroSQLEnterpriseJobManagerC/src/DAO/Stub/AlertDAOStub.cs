using System;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using System.Linq;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
    /// <summary>
    /// In-memory alert store over StubDataSource; lookups that find no rule or alert return null or
    /// throw DAOException instead of reaching a database.
    /// </summary>
    public class AlertDAOStub : IAlertDAO
    {
        /// <summary>
        /// Returns null when the rule does not exist; the wrapper's count is the total of active
        /// alerts before paging, so offset 10 and limit 5 over 23 alerts yields 5 items with count
        /// 23.
        /// </summary>
        public PaginationWrapper<Alert> GetActivesOfRulePaged(int ruleId, int? offset, int? limit)
        {
            IList<Alert> alerts = GetAllActivesOfRule(ruleId);
            PaginationWrapper<Alert> alertWrapper = null;

            if (alerts != null)
            {
                var count = alerts.Count;

                // Skip must run before Take so the limit applies to the page after the offset.
                if (offset.HasValue)
                {
                    alerts = alerts.Skip(offset.Value).ToList();
                }
                if (limit.HasValue)
                {
                    alerts = alerts.Take(limit.Value).ToList();
                }

                alertWrapper = new PaginationWrapper<Alert>(alerts, count);
            }

            return alertWrapper;
        }

        public IList<Alert> GetAllActivesOfRule(int ruleId)
        {
            IList<Alert> alerts;

            try
            {
                // First throws InvalidOperationException when no rule matches, which is turned
                // into a null result below.
                var rule = StubDataSource.Instance.AlertRules.First(jcr => jcr.Id == ruleId);
                alerts = rule.Alerts.Where(alert => !alert.Cleared).ToList();
            }
            catch (InvalidOperationException)
            {
                alerts = null;
            }
            return alerts;
        }

        public Alert TryGetStoredAlert(AlertType type, Alert alert)
        {            
            try
            {
                // Matches on rule and target, and on parent target unless it is an instance alert
                // (as p_TryGetAlert takes an instance alert by its instance only); any failure,
                // including a null alert, yields null.
                lock (StubDataSource.Instance.SyncRoot)
                {
                    var rule = StubDataSource.Instance.AlertRules.First(r => r.Id == alert.AlertRuleId);

                    return rule.Alerts.First(a => a.TargetId == alert.TargetId && (type == AlertType.Instance || a.TargetParentId == alert.TargetParentId));
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        public Alert AddAlert(AlertType type, Alert alert)
        {
            AlertRule rule;

            try
            {
                rule = StubDataSource.Instance.AlertRules.First(r => r.Id == alert.AlertRuleId);
            }
            catch (System.Exception e)
            {
                throw new DAOException(Messages.NonexistentAlertRule, e);
            }

            lock (StubDataSource.Instance.SyncRoot)
            {
                // The next id after the largest of every rule's alerts, as the repository numbers them.
                alert.Id = StubDataSource.Instance.AlertRules.Where(r => r.Alerts != null).SelectMany(r => r.Alerts).Select(a => a.Id).DefaultIfEmpty(0).Max() + 1;
                // The caller's instance itself is stored and returned, so later changes to it show up
                // in the store.
                rule.Alerts.Add(alert);
            }

            return alert;
        }

        public Alert ReopenAlert(Alert alert)
        {
            return SetCleared(alert, false);
        }

        public Alert ClearAlert(Alert alert)
        {
            return SetCleared(alert, true);
        }

        public AlertRule DismissbyRule(int alertRuleId)
        {
            SetDismissStatus(new Alert { AlertRuleId = alertRuleId, Id = 0 }, true);
            return new AlertRule() { Id = alertRuleId };
        }

        /// <summary>
        /// As p_SetAlertDismissed: a positive id names one alert of the rule, any other id all of
        /// them; nothing to set is a DAOException.
        /// </summary>
        public Alert SetDismissStatus(Alert alert, bool dismiss)
        {
            AlertRule rule = StubDataSource.Instance.AlertRules.FirstOrDefault(r => r.Id == alert.AlertRuleId);
            List<Alert> stored;
            lock (StubDataSource.Instance.SyncRoot)
            {
                stored = rule == null ? new List<Alert>() : rule.Alerts.Where(a => alert.Id <= 0 || a.Id == alert.Id).ToList();
            }
            if (stored.Count == 0)
                throw new DAOException("Alert wasn't found");
            stored.ForEach(a => a.Dismissed = dismiss);
            alert.Dismissed = dismiss;
            return alert;
        }

        private Alert SetCleared(Alert alert, bool cleared)
        {
            Alert toClear;
            try
            {
                var rule = StubDataSource.Instance.AlertRules.First(r => r.Id == alert.AlertRuleId);
                
                // The first alert with the same target and parent target is changed, whether or
                // not it is already cleared; an instance alert has no parent, given as null or 0.
                lock (StubDataSource.Instance.SyncRoot)
                {
                    toClear = rule.Alerts.First(a => a.TargetId == alert.TargetId && (a.TargetParentId ?? 0) == (alert.TargetParentId ?? 0));
                }
            }
            catch (System.Exception e)
            {
                throw new DAOException(Messages.NonexistentAlert, e);
            }

            toClear.Cleared = cleared;
            return toClear;
        }

        /// <summary>
        /// The instances of the rule's active alerts: the parent of a job alert, the target of an
        /// instance alert.
        /// </summary>
        public IList<int> GetAffectedInstances(int ruleId)
        {
            return (GetAllActivesOfRule(ruleId) ?? new List<Alert>()).Select(a => (a.TargetParentId ?? a.TargetId).Value).Distinct().ToList();
        }

        public IList<Alert> GetAllActivesOfJobChain(int alertId)
        {
            IList<Alert> alerts = null;
            try
            {
                // Looks up the alert by id and lists its own uncleared alerts; an unknown id gives
                // null.
                var chainAlert = StubDataSource.Instance.Alert.First(alert => alert.Id == alertId);
                alerts = chainAlert.Alerts.Where(alert => !alert.Cleared).ToList();
            }
            catch (InvalidOperationException) {}
            return alerts;
        }

        public PaginationWrapper<Alert> GetActivesOfAlertPaged(int alertId, int? offset, int? limit)
        {
            return Paged(GetAllActivesOfJobChain(alertId), offset, limit);
        }

        public JobChainAlert GetById(int alertId)
        {
            JobChainAlert joAlert;

            try
            {
                joAlert = StubDataSource.Instance.Alert.First(alert => alert.Id == alertId);
            }
            catch (InvalidOperationException)
            {
                joAlert = null;
            }

            return joAlert;
        }

        /// <summary>
        /// Sets the status on every alert of the job-chain alert; none to set is a DAOException.
        /// </summary>
        public Alert SetDismissStatusOfJobChain(Alert alert, bool dismiss)
        {
            JobChainAlert chainAlert = GetById(alert.Id);
            List<Alert> stored = chainAlert == null || chainAlert.Alerts == null ? new List<Alert>() : chainAlert.Alerts.ToList();
            if (stored.Count == 0)
                throw new DAOException("Alert wasn't found");
            stored.ForEach(a => a.Dismissed = dismiss);
            alert.Dismissed = dismiss;
            return alert;
        }

        public PaginationWrapper<Alert> GetActivesJobOfRulePaged(int ruleId, string jobName, int? offset, int? limit)
        {
            return Paged(GetAllJobActivesOfRule(ruleId, jobName), offset, limit);
        }

        /// <summary>
        /// The active alerts of the rule whose job (target) name contains jobName; an empty name
        /// keeps them all, an unknown rule gives null.
        /// </summary>
        public IList<Alert> GetAllJobActivesOfRule(int ruleId, string jobName)
        {
            IList<Alert> alerts = GetAllActivesOfRule(ruleId);
            return alerts == null || string.IsNullOrEmpty(jobName) ? alerts : alerts.Where(a => a.TargetName != null && a.TargetName.Contains(jobName)).ToList();
        }

        public PaginationWrapper<Alert> GetActivesInstanceOfRulePaged(int ruleId, string jobName, int? offset, int? limit)
        {
            return Paged(GetAllInstanceActivesOfRule(ruleId, jobName), offset, limit);
        }

        /// <summary>
        /// As GetAllJobActivesOfRule on the alert's instance: the parent of a job alert, the target of
        /// an instance alert.
        /// </summary>
        public IList<Alert> GetAllInstanceActivesOfRule(int ruleId, string jobName)
        {
            IList<Alert> alerts = GetAllActivesOfRule(ruleId);
            return alerts == null || string.IsNullOrEmpty(jobName) ? alerts : alerts.Where(a => (a.TargetParentName ?? a.TargetName ?? "").Contains(jobName)).ToList();
        }

        /// <summary>
        /// Same paging as GetActivesOfRulePaged: the count is taken before the offset and limit.
        /// </summary>
        private static PaginationWrapper<Alert> Paged(IList<Alert> alerts, int? offset, int? limit)
        {
            return alerts == null ? null : new PaginationWrapper<Alert>(alerts.Skip(offset ?? 0).Take(limit ?? alerts.Count).ToList(), alerts.Count);
        }
    }
}
