/*
 * Links an application id to an instance id, with managed and ignored flags and an optional UTC
 * registration time. All five are serialized in the commonlayer namespace in the fixed order 1 to
 * 5.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class ApplicationInstance
    {
        [DataMember(Order = 1)]
        public int ApplicationId { get; set; }

        [DataMember(Order = 2)]
        public int InstanceId { get; set; }

        /// <summary>
        /// With EmitDefaultValue false, a false flag or a null UtcRegistered is left out of the
        /// output and reads back as false or null.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        public bool IsManaged { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public bool IsIgnored { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public DateTime? UtcRegistered { get; set; }
    }
}
