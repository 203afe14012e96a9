/*
 * Ties an original schedule on one instance to its name and a new name, with an empty constructor
 * and one that sets all four values in parameter order.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class LinkedSchedule
    {
        [DataMember(Name = "instanceId")]
        public int InstanceId { get; set; }

        [DataMember(Name = "originalScheduleId")]
        public int OriginalScheduleId { get; set; }

        [DataMember(Name = "scheduleName")]
        public string ScheduleName { get; set; }

        [DataMember(Name = "scheduleNewName")]
        public string ScheduleNewName { get; set; }

        public LinkedSchedule()
        { }

        public LinkedSchedule(int instanceId, int originalScheduleId, string scheduleName, string scheduleNewName)
        {
            InstanceId = instanceId;
            OriginalScheduleId = originalScheduleId;
            ScheduleName = scheduleName;
            ScheduleNewName = scheduleNewName;
        }
    }
}
