/*
 * A data-contract record of a registered application and its service user, serialized with
 * DataContractSerializer. The Order values fix member order in the serialized form, Name is left
 * out when null, and ExtensionData keeps unknown members so they survive a round trip.
 */
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using System;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    [DataContractAttribute(Namespace = "http://schemas.melretro.example/commonlayer")]
    public class Application : IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public Int32 Id { get; set; }

        /// <summary>
        /// EmitDefaultValue = false drops this member when it is null.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public String Name { get; set; }

        [DataMember(Order = 3)]
        public String Abbreviation { get; set; }

        [DataMember(Order = 4)]
        public String Version { get; set; }

        [DataMember(Order = 5)]
        public String ServiceBaseUrl { get; set; }

        [DataMember(Order = 6)]
        public Boolean IsActive { get; set; }

        [DataMember(Order = 7)]
        public DateTime UtcRegistered { get; set; }

        [DataMember(Order = 8)]
        public DateTime? UtcDeleted { get; set; }

        [DataMember(Order = 9)]
        public User ServiceUser { get; set; }

        /// <summary>
        /// Required by IExtensibleDataObject and not itself a DataMember; it holds the unrecognized
        /// data.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }
}
