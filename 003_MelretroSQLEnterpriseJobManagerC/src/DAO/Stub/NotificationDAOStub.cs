using System.Collections.Generic;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	/// <summary>
	/// Keeps the e-mail settings and the users' alert subscriptions in the shared StubDataSource
	/// and reads the users from its AllUsers. The Melretro Core users and the job chain
	/// subscriptions are not kept: those getters return null.
	/// </summary>
	public class NotificationDAOStub : INotificationsDAO
	{
		/// <summary>
		/// A copy of the saved settings, or a default configuration before any are saved.
		/// </summary>
		public EmailNotificationConfiguration GetEmailNotificationConfiguration()
		{
			EmailNotificationConfiguration saved = StubDataSource.Instance.EmailNotificationConfiguration;
			return saved == null ? new EmailNotificationConfiguration() : CopyStoredSettings(saved);
		}

		public void SetEmailNotificationConfiguration(EmailNotificationConfiguration emailNotificationConfiguration)
		{
			StubDataSource.Instance.EmailNotificationConfiguration = CopyStoredSettings(emailNotificationConfiguration);
		}

		/// <summary>
		/// The settings NotificationDAO stores; the recipient lists (ToList, CCList) are not kept.
		/// </summary>
		private static EmailNotificationConfiguration CopyStoredSettings(EmailNotificationConfiguration from)
		{
			return new EmailNotificationConfiguration
			{
				SmtpServerName = from.SmtpServerName,
				UserName = from.UserName,
				SmtpServerPort = from.SmtpServerPort,
				UseSsl = from.UseSsl,
				ReplyToAddr = from.ReplyToAddr,
				Footer = from.Footer,
				FromAddr = from.FromAddr,
				EncryptedPassword = from.EncryptedPassword
			};
		}

		public IList<UserSubscription> GetSubscriptionsByRuleId(int alertRuleId)
		{
			return StubDataSource.Instance.UserSubscriptions.Where(s => s.AlertRuleId == alertRuleId).ToList();
		}

		public IList<UserSubscription> GetSubscriptionsBySeverity(Severity severity)
		{
			return StubDataSource.Instance.UserSubscriptions.Where(s => s.Severity == severity).ToList();
		}

		public CommonUserCollection GetUsersFromMelretroCore()
		{
			return null;
		}

		public CommonUserCollection GetUsersFromEJM()
		{
			return new CommonUserCollection(StubDataSource.Instance.AllUsers.Select(u => new CommonUser { Id = u.Id, Name = u.Name, EmailAddress = u.EmailAddress }));
		}

		/// <summary>
		/// Stores the user, rule and severity under the next free id, which the passed-in
		/// subscription gets too; it is returned.
		/// </summary>
		public UserSubscription CreateUserSubscription(UserSubscription userSubscription)
		{
			IList<UserSubscription> subscriptions = StubDataSource.Instance.UserSubscriptions;
			userSubscription.Id = subscriptions.Select(s => s.Id).DefaultIfEmpty(0).Max() + 1;
			subscriptions.Add(new UserSubscription { Id = userSubscription.Id, UserId = userSubscription.UserId, AlertRuleId = userSubscription.AlertRuleId, Severity = userSubscription.Severity });
			return userSubscription;
		}

		/// <summary>
		/// An unknown id throws DAOException, as nothing was deleted.
		/// </summary>
		public UserSubscription DeleteUserSubscription(int subscriptionId)
		{
			if (!StubDataSource.Instance.UserSubscriptions.Remove(StubDataSource.Instance.UserSubscriptions.FirstOrDefault(s => s.Id == subscriptionId)))
			{
				throw new DAOException(string.Format("user subscription {0} was not deleted.", subscriptionId));
			}
			return new UserSubscription { Id = subscriptionId };
		}

		/// <summary>
		/// Filtered, sorted, then paged; the total counts every filtered subscription.
		/// </summary>
		public PaginationWrapper<UserSubscription> GetPagedUserSubscriptions(int offset, int limit, Sorter sorter,
			IList<FilterProperty> filterBy)
		{
			IList<UserSubscription> subscriptions = StubDataSource.Instance.UserSubscriptions.ToList();
			foreach (FilterProperty property in filterBy ?? new List<FilterProperty>())
			{
				subscriptions = StubUtils.Instance.FilterList(subscriptions, property);
			}
			int totalCount = subscriptions.Count;
			subscriptions = SortHelper.Instance.SortList(subscriptions, sorter);
			return new PaginationWrapper<UserSubscription>(subscriptions.Skip(offset).Take(limit).ToList(), totalCount);
		}

		public JobChainUserSubscription CreateUserSubscriptionForJobChain(JobChainUserSubscription userSubscription)
		{
			return null;
		}

		public PaginationWrapper<JobChainUserSubscription> GetPagedUserSubscriptionsForJobChain(int offset, int limit, Sorter sorter,
			IList<FilterProperty> filterBy)
		{
			return null;
		}

		public IList<JobChainUserSubscription> GetSubscriptionsByAlertId(int alertId)
		{
			return null;
		}

		public void SetConfigurationForProduct(string keyConfig, string valueConfig)
		{
			ServiceFacade.Instance.ProductService.SetProductConfiguration(keyConfig, valueConfig);
		}

		/// <summary>
		/// Like NotificationDao: one entry, the product configuration value ("45" for an empty
		/// "ScheduleProjection").
		/// </summary>
		public IList<string> GetConfigurationForProduct(string keyConfig)
		{
			var result = ServiceFacade.Instance.ProductService.GetProductConfiguration(keyConfig);
			if ("ScheduleProjection".Equals(keyConfig) && string.IsNullOrEmpty(result))
				result = "45";
			return new List<string> { result };
		}
	}
}
