/*
 * Data contract pairing an instance id, serialized as "id", with its request status.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class CollectorRequest
    {
        [DataMember(Name = "id")]
        public int InstanceId { get; set; }

        [DataMember(Name = "requestStatus")]
        public RequestStatus RequestStatus { get; set; }
    }
}
