/*
 * Groups a performance object's name with its lists of counters and instances as one serializable
 * unit. Both lists stay null until a caller sets them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class PerformanceObject
    {
        [DataMember(Name = "name")]
        public PerformanceName Name { get; set; }

        [DataMember(Name = "performanceCounters")]
        public IList<PerformanceCounter> Counters { get; set; }

        [DataMember(Name = "performanceInstances")]
        public IList<PerformanceInstance> Instances { get; set; }
    }
}
