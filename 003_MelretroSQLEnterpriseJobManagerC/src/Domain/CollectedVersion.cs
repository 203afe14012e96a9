/*
 * Holds one unsigned counter per collected data area, serialized as a data contract under the
 * camelCase member names given in each attribute.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class CollectedVersion
    {
        [DataMember(Name = "alerts")]
        public ulong Alerts { get; set; }

        [DataMember(Name = "instances")]
        public ulong Instances { get; set; }

        [DataMember(Name = "jobs")]
        public ulong Jobs { get; set; }

        [DataMember(Name = "jobHistory")]
        public ulong JobHistory { get; set; }

        [DataMember(Name = "alertRules")]
        public ulong AlertRules { get; set; }

        [DataMember(Name = "tasks")]
        public ulong Tasks { get; set; }

        [DataMember(Name = "taskHistory")]
        public ulong TaskHistory { get; set; }

        [DataMember(Name = "jobChains")]
        public ulong JobChains { get; set; }

        /// <summary>
        /// The Trends property is serialized under the name "jobTrends".
        /// </summary>
        [DataMember(Name = "jobTrends")]
        public ulong Trends { get; set; }

        [DataMember(Name = "jobOverlap")]
        public ulong JobOverlap { get; set; }

        [DataMember(Name = "jobPerformance")]
        public ulong JobPerformance { get; set; }
    }
}
