using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	/// <summary>
	/// Placeholder that persists nothing. Most getters return null, so callers must handle null
	/// lists and collections.
	/// </summary>
	public class NotificationDAOStub : INotificationsDAO
	{
		/// <summary>
		/// A fresh default configuration each call; earlier Set calls have no effect on it.
		/// </summary>
		public EmailNotificationConfiguration GetEmailNotificationConfiguration()
		{
			return new EmailNotificationConfiguration();
		}

		public void SetEmailNotificationConfiguration(EmailNotificationConfiguration emailNotificationConfiguration)
		{
		}

		public IList<UserSubscription> GetSubscriptionsByRuleId(int alertRuleId)
		{
			return null;
		}

		public IList<UserSubscription> GetSubscriptionsBySeverity(Severity severity)
		{
			return null;
		}

		public CommonUserCollection GetUsersFromMelretroCore()
		{
			return null;
		}

		public CommonUserCollection GetUsersFromEJM()
		{
			return null;
		}

		public UserSubscription CreateUserSubscription(UserSubscription userSubscription)
		{
			return null;
		}

		public UserSubscription DeleteUserSubscription(int subscriptionId)
		{
			return null;
		}

		public PaginationWrapper<UserSubscription> GetPagedUserSubscriptions(int offset, int limit, Sorter sorter,
			IList<FilterProperty> filterBy)
		{
			return null;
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

		}

		/// <summary>
		/// Returns an empty list, not null, unlike the subscription lookups.
		/// </summary>
		public IList<string> GetConfigurationForProduct(string keyConfig)
		{
			return new List<string>();
		}
	}
}
