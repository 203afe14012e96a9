/*
 * Bundles maintenance-mode settings for an instance: alert suppression with its severity and type,
 * the maintenance state flags, the schedule, and the duration. Members without DataMember are not
 * serialized and hold data only in process. These are disabledBy, inMaintenance, Instance,
 * InstanceScheduleId and the two DateTime values.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class MaintenanceMode
    {
        [DataMember(Name = "disableAlert")]
        public bool DisableAlert;

        [DataMember(Name = "severityType")]
        public Severity SeverityType;
        [DataMember(Name = "alertType")]
        public AlertType AlertType;
        public DisabledBy disabledBy { get; set; }

        [DataMember(Name = "hasMaintenance")]
        public HasMaintenance hasMaintenance { get; set; }
        [DataMember(Name = "canDisableNonMaintJob")]
        public bool canDisableNonMaintJob { get; set; }
        [DataMember(Name = "canStopMaintJob")]
        public bool canStopMaintJob { get; set; }
        public bool inMaintenance { get; set; }

        /// <summary>
        /// Holds a single Schedule, although its contract name is plural.
        /// </summary>
        [DataMember(Name = "remoteSchedules")]     
        public Schedule RemoteSchedule { get; set; }

        [DataMember(Name = "maintDuration")]
        public float MaintDuration { get; set; }
        [DataMember(Name = "noEndDateSelected")]
        public bool NoEndDateSelected { get; set; }

        public Instance Instance { get; set; }
        public int InstanceScheduleId { get; set; }

        public DateTime run_datetime { get; set; }
        public DateTime end_time { get; set; }
    }
}
