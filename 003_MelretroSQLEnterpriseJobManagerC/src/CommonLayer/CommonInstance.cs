/*
 * Data contracts for instance creation requests, each with a required name and first-seen time
 * plus optional rank, owner, location and comments, and list types that carry many of them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    [CollectionDataContract(Name = "CreateInstances", ItemName = "CreateInstance")]
    public class CreateInstanceResults : List<CreateInstanceResult>
    { }

    [CollectionDataContract(Name = "CreateInstances", ItemName = "CreateInstance")]
    public class CreateInstances : List<CreateInstance>
    {
        public CreateInstances()
            : base()
        { }
        public CreateInstances(IEnumerable<CreateInstance> instances) : base(instances)
        { }
    }

    [DataContract]
    public class CreateInstance
    {
        [DataMember(IsRequired = true, Order = 1)]
        public string Name { get; set; }

        /// <summary>
        /// Not required; a request that omits it deserializes with Rank 0.
        /// </summary>
        [DataMember(Order = 2)]
        public int Rank { get; set;}

        /// <summary>
        /// Required, so a request lacking it fails to deserialize.
        /// </summary>
        [DataMember(IsRequired = true, Order = 3)]
        public System.DateTime UtcFirstSeen { get; set; }

        [DataMember(Order = 4)]
        public string Owner { get; set; }

        [DataMember(Order = 5)]
        public string Location { get; set; }

        [DataMember(Order = 6)]
        public string Comments { get; set; }

     }
}
