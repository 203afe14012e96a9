/*
 * Data shapes for an instance, a list of instances, and the result of creating one.
 * CommonInstanceCollection is a List marked as a collection contract, and its second constructor
 * copies the given instances into the new list. Members without a Name are serialized under their
 * property names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [CollectionDataContract]
    public class CommonInstanceCollection : List<CommonInstance>
    {
        public CommonInstanceCollection() { }

        public CommonInstanceCollection(IEnumerable<CommonInstance> instances)
            : base(instances)
        {
        }
    }

    [DataContract]
    public class CommonInstance
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Owner { get; set; }

        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public string Comments { get; set; }
    }

    [DataContract]
    public class CreateInstanceResult
    {
        /// <summary>
        /// The action is free text, paired with the instance it concerns.
        /// </summary>
        [DataMember]
        public string Action { get; set; }
        
        [DataMember]
        public CommonInstance Instance { get; set; }
    }
}
