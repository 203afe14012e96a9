/*
 * Serializable wrapper for one performance counter name, written as "performanceCounterName".
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class PerformanceCounter
    {
        [DataMember(Name = "performanceCounterName")]
        public string Name { get; set; }
    }
}
