/*
 * Dashboard widget payload of nine run counters: successful, failed and scheduled runs, each for
 * day, week and month. Every property has a DataMember carrying its own name, so the wire names
 * equal the property names.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    using Melretro.SQLEnterpriseJobManager.Core.Enums;
    using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
    using Melretro.SQLEnterpriseJobManager.Core.Extensions;
    using System.Runtime.Serialization;

    [DataContract]
    public class WidgetsScheduleOverview
    {
        /// <summary>
        /// All counters are plain ints defaulting to 0, so a counter that is never set is
        /// serialized as 0 rather than left out.
        /// </summary>
        [DataMember(Name = "successfulRunsDay")]
        public int successfulRunsDay { get; set; }
        [DataMember(Name = "successfulRunsWeek")]
        public int successfulRunsWeek { get; set; }
        [DataMember(Name = "successfulRunsMonth")]
        public int successfulRunsMonth { get; set; }
        [DataMember(Name = "failedRunsDay")]
        public int failedRunsDay { get; set; }
        [DataMember(Name = "failedRunsWeek")]
        public int failedRunsWeek { get; set; }
        [DataMember(Name = "failedRunsMonth")]
        public int failedRunsMonth { get; set; }
        [DataMember(Name = "scheduledRunsDay")]
        public int scheduledRunsDay { get; set; }
        [DataMember(Name = "scheduledRunsWeek")]
        public int scheduledRunsWeek { get; set; }
        [DataMember(Name = "scheduledRunsMonth")]
        public int scheduledRunsMonth { get; set; }
    }
}
