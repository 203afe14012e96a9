/*
 * Collects the notification requests for one alert rule ID, along with that rule's severity;
 * NotificationConsolidator fills it and NotificationSender turns it into a single email.
 */
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Notifications
{
    /// <summary>
    /// Holds the data gathered by SQLNotificationQueue for a particular Alert Rule ID.
    /// </summary>
    internal class AlertRuleData
    {
        private IList<AlertNotificationRequest> requests;

        public int AlertRuleId { get; set; }

        /// <summary>
        /// Set once, from the request that created the group.
        /// </summary>
        public Severity AlertSeverity { get; set; }

        internal AlertRuleData()
        {
            requests = new List<AlertNotificationRequest>();
        }

        public void AddRequest(AlertNotificationRequest request)
        {
            requests.Add(request);
        }

        public IEnumerable<AlertNotificationRequest> GetRequests()
        {
            return requests;
        }
    }
}
