/*
 * Declares a serializable list of product instances and the record it holds: id, name, version,
 * edition, owner, location, comments, first and last seen UTC times, a registration flag and an
 * instance name. The record uses DataMember orders 1 to 9, then 13 and 14; only the relative order
 * decides the output sequence.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain.Security
{
    [Serializable]
    public class ProductInstances : List<ProductInstance>
    {
        public ProductInstances()
        {
        }

        /// <summary>
        /// Copies the given sequence in order; null throws from the List base constructor.
        /// </summary>
        public ProductInstances(IEnumerable<ProductInstance> instances)
            : base(instances)
        {
        }
    }

    [Serializable]
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class ProductInstance
    {
        #region Properties
        [DataMember(Order = 1)]
        public int Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string Version { get; set; }
        /// <summary>
        /// UtcFirstSeen and UtcLastSeen are non-nullable, so they are always emitted, as
        /// DateTime.MinValue when never set.
        /// </summary>
        [DataMember(Order = 4)]
        public DateTime UtcFirstSeen { get; set; }
        [DataMember(Order = 5)]
        public DateTime UtcLastSeen { get; set; }
        [DataMember(Order = 6)]
        public string Edition { get; set; }
        [DataMember(Order = 7)]
        public string Owner { get; set; }
        [DataMember(Order = 8)]
        public string Location { get; set; }
        [DataMember(Order = 9)]
        public string Comments { get; set; }
        /// <summary>
        /// isRegistered has no Name, so its lower-case member name is used as the serialized name.
        /// </summary>
        [DataMember(Order = 13)]
        public bool isRegistered { get; set; }
        [DataMember(Order = 14)]
        public string InstanceName { get; set; }

        #endregion
    }
}
