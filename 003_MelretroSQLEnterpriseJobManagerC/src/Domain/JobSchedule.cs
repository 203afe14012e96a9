/*
 * Data contract for a job's schedule link; only JobId and ScheduleId carry DataMember, so
 * DataContractSerializer writes just those two, as jobId and scheduleId.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    using Melretro.SQLEnterpriseJobManager.Core.Enums;
    using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
    using Melretro.SQLEnterpriseJobManager.Core.Extensions;
    using System;
    using System.Globalization;
    using System.Runtime.Serialization;

    [DataContract]
    public class JobSchedule
    {
        public int Id { get; set; }

        [DataMember(Name = "jobId")]
        public int JobId { get; set; }

        [DataMember(Name = "scheduleId")]
        public int ScheduleId { get; set; }

        public int RemoteScheduleId { get; set; }
        public DateTime? NextRun { get; set; }
        private string performanceNextRun
        {
            get
            {
                // Requires NextRun to hold a value, since reading Value on a null DateTime? throws
                // InvalidOperationException.
                return NextRun.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);                
            }
            set
            {
                // Parses with the current thread culture, unlike the invariant-culture getter.
                NextRun = DateTime.Parse(value);
            }
        }
    }
}
