/*
 * Declares notification storage: the email configuration, and user subscriptions looked up by
 * alert rule or severity. It also covers job chain subscriptions, user collections from two
 * sources, and key-value product configuration.
 */
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface INotificationsDAO
    {
        EmailNotificationConfiguration GetEmailNotificationConfiguration();
        void SetEmailNotificationConfiguration(EmailNotificationConfiguration emailNotificationConfiguration);
        IList<UserSubscription> GetSubscriptionsByRuleId(int alertRuleId);
        IList<UserSubscription> GetSubscriptionsBySeverity(Severity severity);
        /// <summary>
        /// Both user reads return the same CommonUserCollection type, from different sources.
        /// </summary>
        CommonUserCollection GetUsersFromMelretroCore();
        CommonUserCollection GetUsersFromEJM();
        UserSubscription CreateUserSubscription(UserSubscription userSubscription);
       
        /// <summary>
        /// DeleteUserSubscription takes only an id yet returns a UserSubscription.
        /// </summary>
        UserSubscription DeleteUserSubscription(int subscriptionId);
        PaginationWrapper<UserSubscription> GetPagedUserSubscriptions(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy);
        JobChainUserSubscription CreateUserSubscriptionForJobChain(JobChainUserSubscription userSubscription);
        PaginationWrapper<JobChainUserSubscription> GetPagedUserSubscriptionsForJobChain(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy);
        IList<JobChainUserSubscription> GetSubscriptionsByAlertId(int alertRuleId);
        /// <summary>
        /// The setter stores one string value under a key, but the getter returns a list of strings
        /// for a key.
        /// </summary>
        void SetConfigurationForProduct(string keyConfig, string valueConfig);
        IList<string> GetConfigurationForProduct(string keyConfig);
    }
}
