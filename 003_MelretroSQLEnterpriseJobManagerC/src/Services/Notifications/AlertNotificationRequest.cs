/*
 * Carries the details of one alert rule hit and derives the notification subject and body text
 * from them. Both derived properties are formatted on each read, so they follow later changes to
 * the settable fields.
 */
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Notifications
{
    public class AlertNotificationRequest
    {
        public int AlertRuleId { get; set; }
        public string AlertRuleName { get; set; }
        public string AlertRuleDescription { get; set; }
        public Severity AlertRuleSeverity { get; set; }
        public string Subject
        {
            // The rule name is placed in brackets after a fixed product prefix.
            get { return string.Format("SQL Enterprise Job Manager Notification [{0}]", AlertRuleName); }
        }

        public string AffectedObjectName { get; set; }
        public string InstanceName { get; set; }
        public AlertType Type { get; set; }
        public string BodyMessage
        {
            get
            {
                // Without an instance name the sentence omits the instance part. For example, a
                // rule named Late with High severity on job Backup reads "… [Backup] has been
                // affected by Alert Rule [Late] with [High] severity."
                if (string.IsNullOrEmpty(InstanceName))
                {
                    return string.Format(
                        "{0} [{1}] has been affected by Alert Rule [{2}] with [{3}] severity.", Type, AffectedObjectName,
                        AlertRuleName, AlertRuleSeverity);
                }
                return string.Format(
                    "{0} [{1}] from Instance [{2}] has been affected by Alert Rule [{3}] with [{4}] severity.",
                    Type, AffectedObjectName, InstanceName, AlertRuleName, AlertRuleSeverity);
            }
        }

    }
}
