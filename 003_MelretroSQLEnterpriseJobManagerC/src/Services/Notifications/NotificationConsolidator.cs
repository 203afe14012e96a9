/*
 * Batches incoming notification requests by alert rule ID until NotificationSender's timer
 * collects them. AddNotificationRequest appends each request to the group for its rule and creates
 * the group the first time that rule appears. DequeueConsolidatedData hands over every group and
 * starts an empty batch. Both methods run under the same lock.
 */
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using System.Collections.Generic;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Melretro.SQLEnterpriseJobManager.Tests")]

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Notifications
{
    /// <summary>
    /// Consolidates every notification by Alert Rule ID.
    /// </summary>
    internal class NotificationConsolidator
    {
        private Dictionary<int, AlertRuleData> notificationsData;
        /// <summary>
        /// The field is static, so every instance of the consolidator shares this lock.
        /// </summary>
        private static object SyncQueue = new object();

        internal NotificationConsolidator()
        {
            notificationsData = new Dictionary<int, AlertRuleData>();
        }

        public void AddNotificationRequest(AlertNotificationRequest request)
        {
            lock (SyncQueue)
            {
                // Repeated requests for a rule are not filtered here; each one is appended to the
                // group.
                if (notificationsData.ContainsKey(request.AlertRuleId))
                {
                    notificationsData[request.AlertRuleId].AddRequest(request);
                }
                else
                {
                    var alertRuleData = new AlertRuleData()
                    {
                        AlertRuleId = request.AlertRuleId,
                        AlertSeverity = request.AlertRuleSeverity
                    };
                    alertRuleData.AddRequest(request);

                    notificationsData.Add(alertRuleData.AlertRuleId, alertRuleData);
                }
            }
        }

        /// <summary>
        /// Returns the notification consolidated and ready to send and resents the internal consolidator.
        /// </summary>
        public IList<AlertRuleData> DequeueConsolidatedData()
        {
            var requests = new List<AlertRuleData>();

            lock (SyncQueue)
            {
                foreach (int key in notificationsData.Keys)
                {
                    requests.Add(notificationsData[key]);
                }

                // Replacing the dictionary instead of clearing it leaves the returned groups
                // untouched, and requests added after this point go into the next batch.
                notificationsData = new Dictionary<int, AlertRuleData>();
            }

            return requests;
        }
    }
}
