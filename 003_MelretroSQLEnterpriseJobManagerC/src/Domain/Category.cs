/*
 * A job category; only Id and Name are in the contract, while RemoteId and InstanceId are left
 * out.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract()]
    public class Category
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        public int RemoteId { get; set; }

        public int InstanceId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
