/*
 * Groups the maintenance-mode time windows of one instance with that instance's id and name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class InstanceMaintMode
    {
     

        [DataMember(Name = "maintModeTime")]
        public IList<MaintModeTime> maintModeTime { get; set; }

        [DataMember(Name = "instanceID")]
        public int instanceID { get; set; }

        [DataMember(Name = "instanceName")]
        public string instanceName { get; set; }


        public InstanceMaintMode()
        {
            // Starting with an empty list lets callers add windows at once; DataContractSerializer
            // does not run this constructor, so a deserialized object takes its list from the data
            // instead.
            maintModeTime = new List<MaintModeTime>(1);   
        }
    }
}
