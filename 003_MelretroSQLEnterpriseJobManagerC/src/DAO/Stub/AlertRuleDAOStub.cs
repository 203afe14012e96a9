namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using Melretro.SQLEnterpriseJobManager.Core.Domain;
	using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
	using Melretro.SQLEnterpriseJobManager.Common.Helpers;
	using System.Collections.ObjectModel;
	using System.Globalization;

  	public class AlertRuleDAOStub : IAlertRuleDAO
	{

		#region IAlertRuleDAO Members

		public IList<AlertRule> GetAll()
		{
			// The shared list from the data source is returned directly, so clearing the count
			// here also clears it for every other caller holding these rules.
			var rules = StubDataSource.Instance.AlertRules;
			foreach (var r in rules)
			{
				// A null count marks the rule as carrying no summary, unlike GetAllWithSummary.
				r.ActiveAlertsCount = null;
			}

			return rules;
		}

		public IList<AlertRule> GetAllWithSummary()
		{
			var rules = StubDataSource.Instance.AlertRules;
			foreach (var r in rules)
			{
				// Rules without an alert collection keep whatever count they had before, possibly
				// null from an earlier GetAll call.
				if (r.Alerts != null)
				{
					r.ActiveAlertsCount = r.Alerts.Count(a => !a.Cleared);
				}
			}

			return rules;
		}

		/// <summary>
		/// The rules with an active alert on the named instance or job (filterBy is the alert type),
		/// each counting those alerts.
		/// </summary>
		public IList<AlertRule> GetAllWithSummaryFilterBy(string filterBy, string Name)
		{
			var alertDao = new AlertDAOStub();
			var rules = new List<AlertRule>();
			foreach (var r in StubDataSource.Instance.AlertRules.Where(r => r.Alerts != null))
			{
				IList<Alert> active = filterBy == AlertType.Job.ToString() ? alertDao.GetAllJobActivesOfRule(r.Id, Name) : alertDao.GetAllInstanceActivesOfRule(r.Id, Name);
				if (active.Count > 0)
				{
					r.ActiveAlertsCount = active.Count;
					rules.Add(r);
				}
			}

			return rules;
		}

		public AlertRule GetById(int ruleId)
		{
			try
			{
				// First throws InvalidOperationException when no rule matches, which is mapped to
				// a null result.
				AlertRule rule = StubDataSource.Instance.AlertRules.First(r => r.Id == ruleId);
				return rule;
			}
			catch (InvalidOperationException)
			{
				return null;
			}
		}

		public IList<AlertRule> GetAllOrderBy(Sorter sorter)
		{
			var rules = GetAll();
			rules = SortHelper.Instance.SortList(rules, sorter);
			return rules;
		}

		public IList<AlertRule> GetAllSummaryOrderBy(Sorter sorter)
		{
			var rules = GetAllWithSummary();
			rules = SortHelper.Instance.SortList(rules, sorter);
			return rules;
		}

		public IList<AlertRule> GetAllSummaryOrderByFilter(string filterBy, string Name, Sorter sorter)
		{
			var rules = GetAllWithSummaryFilterBy(filterBy, Name);
			rules =  SortHelper.Instance.SortList(rules, sorter);

			return rules;
		}

		public int GetIdByAlertType(AlertType type)
		{
			try
			{
				// Any failure, including no matching type, yields -1 instead of an exception.
				return StubDataSource.Instance.AlertRules.First(r => r.AlertType == type).Id;
			}
			catch (Exception)
			{
				return -1;
			}
		}

		public AlertRule CreateAlertRule(AlertRule rule)
		{
			var rules = StubDataSource.Instance.AlertRules;
			// The next id after the highest, so an id freed by a delete is not given again. The
			// caller's object is not stored, and the caller gets a copy of the stored rule.
			AlertRule stored = Copy(rule);
			stored.Id = rules.Select(r => r.Id).DefaultIfEmpty(0).Max() + 1;
			rules.Add(stored);
			return Copy(stored);
		}

		/// <summary>
		/// The rule's own fields, without its alerts or configurations, as the repository reads a
		/// rule back.
		/// </summary>
		private static AlertRule Copy(AlertRule rule)
		{
			var copy = new AlertRule { Id = rule.Id, AlertType = rule.AlertType, AlertAction = rule.AlertAction };
			StubUtils.Instance.CopyAlertRule(copy, rule);
			return copy;
		}

		/// <summary>
		/// Persists a changed alert rule in the data source.
		/// </summary>
		/// <param name="rule">The rule holding the new parameters values.</param>
		/// <returns>The domain AlertRule object with the new values.</returns>
		public AlertRule UpdateAlertRule(AlertRule rule)
		{
			AlertRule actual = GetById(rule.Id);

			if (actual == null)
			{
				return null;
			}

			// The stored rule is changed in place, and the caller gets a copy of it.
			StubUtils.Instance.CopyAlertRule(actual, rule);
			return Copy(actual);
		}

		public AlertRule DeleteAlertRule(int ruleId)
		{
			AlertRule rule = GetById(ruleId);

			if (rule == null)
			{
				return null;
			}

			StubDataSource.Instance.AlertRules.Remove(rule);

			return rule;
		}

		public IList<AlertConfiguration> GetConfigurationById(int ruleId)
		{
			AlertRule rule = GetById(ruleId);

			if (rule == null)
			{
				return null;
			}

			// The rule's own collection is returned, so changes to it alter the stored rule. It
			// can be null even when the rule exists.
			return rule.Configurations;
		}


		/// <summary>
		/// Adds a new configuration value for an specific alert rule.
		/// </summary>
		/// <param name="rule">The rule that is going to hold the configuration.</param>
		/// <param name="config">The configuration to add.</param>
		/// <returns>The representation of the added configuration in the data source</returns>
		/// <exception cref="DAOException">If the rule doesn't exists.</exception>
		public AlertConfiguration AddAlertRuleConfiguration(AlertRule rule, AlertConfiguration config)
		{
			AlertRule actualRule;

			try
			{
				// Only the id of the passed rule is used; the stored rule is the one that gets
				// changed.
				actualRule = StubDataSource.Instance.AlertRules.First(r => r.Id == rule.Id);
			}
			catch (Exception e)
			{
				throw new DAOException(Messages.NonexistentAlertRule, e);
			}

			if (actualRule.Configurations == null)
			{
				actualRule.Configurations = new Collection<AlertConfiguration>();
			}

			// Like rule ids, a configuration id is the largest one + 1, so it does not repeat after
			// deletions.
			config.Id = actualRule.Configurations.Select(c => c.Id).DefaultIfEmpty(0).Max() + 1;
			config.AlertRuleId = actualRule.Id;

			actualRule.Configurations.Add(config);

			return config;
		}

		/// <summary>
		/// Updates an existent alert rule configuration for an specific rule.
		/// </summary>
		/// <param name="rule">The rule that is going to hold the configuration.</param>
		/// <param name="config">The configuration to update.</param>
		/// <returns>The representation of the modified configuration in the data source</returns>
		/// <exception cref="DAOException">If the rule doesn't exists.</exception>
		public AlertConfiguration UpdateAlertRuleConfiguration(AlertRule rule, AlertConfiguration config)
		{
			AlertRule actualRule;
			AlertConfiguration actualConfig;

			try
			{
				actualRule = StubDataSource.Instance.AlertRules.First(r => r.Id == rule.Id);
			}
			catch (Exception e)
			{
				throw new DAOException(Messages.NonexistentAlertRule, e);
			}

			if (actualRule.Configurations == null)
			{
				return null;
			}

			// First throws InvalidOperationException when no configuration has this id; unlike a
			// missing rule, that error is not wrapped in a DAOException.
			actualConfig = actualRule.Configurations.First(c => c.Id == config.Id);
			actualConfig.Value = config.Value;
			actualConfig.Property = config.Property;
			actualConfig.FilterAction = config.FilterAction;
			actualConfig.FilterOperator = config.FilterOperator;
			actualConfig.Enabled = config.Enabled;

			return actualConfig;
		}


		public PaginationWrapper<AlertRule> GetPagedAlertRules(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
		{
			IList<AlertRule> rules = StubDataSource.Instance.AlertRules;
			PaginationWrapper<AlertRule> response = null;

			if (rules != null)
			{
				if (filterBy != null)
				{
					foreach (FilterProperty property in filterBy)
					{
						rules = StubUtils.Instance.FilterList(rules, property);
					}
				}

				// The total is taken after filtering but before paging, so it counts every match,
				// not just one page.
				int totalCount = rules.Count;

				StringHashMap<String> summary = new StringHashMap<String>();
				// The enabled count also covers all filtered rules, not only the returned page.
				var count = rules.Count(r => r.Enabled).ToString(CultureInfo.InvariantCulture);
				summary.Add("Rule.Enabled", count);

				if (sorter != null)
				{
					rules = SortHelper.Instance.SortList(rules, sorter);
				}

				// A negative offset or limit turns paging off and returns all filtered rules.
				if (offset >= 0 && limit >= 0)
				{
					// A limit of zero gives an empty page while the total still counts every
					// match.
					rules = rules.Skip(offset).Take(limit).ToList();
				}

				response = new PaginationWrapper<AlertRule>(rules, totalCount, summary);
			}

			return response;
		}


		public AlertRule DisableAlertRule(int ruleId)
		{
			return ChangeAlertRuleState(ruleId, false);
		}

		public AlertRule EnableAlertRule(int ruleId)
		{
			return ChangeAlertRuleState(ruleId, true);
		}

		public int DeleteAlertRuleConfigurationsNotIn(int ruleId, IList<AlertConfiguration> configurations)
		{
			int deleted;

			try
			{
				AlertRule rule = StubDataSource.Instance.AlertRules.First(i => i.Id == ruleId);
				if (rule.Configurations != null)
				{
					deleted = rule.Configurations.Count;
					// A stored configuration is kept only if the given list has one with the same
					// id. A null list makes this throw, which ends up as a DAOException.
					List<AlertConfiguration> confsToDelete = rule.Configurations.Where(c => configurations.All(ic => ic.Id != c.Id)).ToList();

					foreach (AlertConfiguration config in confsToDelete)
					{
						rule.Configurations.Remove(config);
					}

					// The number deleted is the difference in size before and after the removals.
					deleted = deleted - rule.Configurations.Count;
				}
				else
				{
					deleted = 0;
				}
			}
			catch (Exception e)
			{
				throw new DAOException("Error while deleting jobs.", e);
			}

			return deleted;
		}

		/// <summary>
		/// Changes the state of an alert rule identified by its id.
		/// </summary>
		/// <param name="ruleId">The rule identifier.</param>
		/// <param name="enabled">True to enable the rule, false to disable it.</param>
		/// <returns>The updated rule, or null if it doesn't exist.</returns>
		private AlertRule ChangeAlertRuleState(int ruleId, bool enabled)
		{
			AlertRule rule = GetById(ruleId);
			if (rule == null)
			{
				return null;
			}

			rule.Enabled = enabled;
			return rule;
		}
		#endregion	//IAlertRuleDAO members
	}
}
