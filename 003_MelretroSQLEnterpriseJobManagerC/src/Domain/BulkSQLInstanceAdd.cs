/*
 * Request to add several SQL Server instances in one call. Every name in InstanceNames shares the
 * same SQL credentials, WMI credentials, owner, location, comments, scheduled and grooming
 * intervals, maintenance mode and task monitoring options.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract(Name = "bulkSQLInstanceAdd")]
    public class BulkSQLInstanceAdd
    {
        [DataMember(Name = "instanceNames")]
        public List<string> InstanceNames { get; set; }

        [DataMember(Name = "instanceCredentials")]
        public Credentials InstanceCredentials { get; set; }

        /// <summary>
        /// The property name WMIInstanceCredentials differs from its serialized name
        /// "wmiCredentials".
        /// </summary>
        [DataMember(Name = "wmiCredentials")]
        public WMICredentials WMIInstanceCredentials { get; set; }

        [DataMember(Name = "useOleForWmi")]
        public bool UseOleForWmi { get; set; }

        [DataMember(Name = "owner")]
        public string Owner { get; set; }

        [DataMember(Name = "location")]
        public string Location { get; set; }

        [DataMember(Name = "comments")]
        public string Comments { get; set; }

        /// <summary>
        /// Both intervals are unsigned counts of seconds, so they cannot hold negative values.
        /// </summary>
        [DataMember(Name = "scheduledSeconds")]
        public ulong ScheduledSeconds { get; set; }

        [DataMember(Name = "groomingSeconds")]
        public ulong GroomingSeconds { get; set; }

        [DataMember(Name = "maintenanceMode")]
        public MaintenanceMode MaintenanceMode { get; set; }

        [DataMember(Name = "monitoredTask")]
        public bool MonitoredTask { get; set; }

        [DataMember(Name = "keepTaskData")]
        public bool KeepTaskData { get; set; }
    }
}
