/*
 * A rule that raises alerts: its name, description, enabled flag, severity, alert type,
 * configurations and action, plus an optional count of active alerts. Alerts has no DataMember and
 * stays out of the contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract()]
    public class AlertRule
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Nullable, so an unknown count is kept apart from zero.
        /// </summary>
        [DataMember(Name = "activeAlertsCount")]
        public int? ActiveAlertsCount { get; set; }

        [DataMember(Name = "severityType")]
        public Severity SeverityType { get; set; }

        [DataMember(Name = "alertType")]
        public AlertType AlertType { get; set; } 

        public IList<Alert> Alerts { get; set; }

        [DataMember(Name = "configurations")]
        public IList<AlertConfiguration> Configurations { get; set; }

        [DataMember(Name = "alertAction")]
        public AlertAction AlertAction { get; set; }
        
        public AlertRule()
        {
            // Only Alerts starts as an empty list; Configurations and AlertAction stay null until
            // they are set.
            Alerts = new List<Alert>();
        }
    }
}
