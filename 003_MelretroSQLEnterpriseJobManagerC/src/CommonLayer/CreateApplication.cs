/*
 * Request contract for registering an application; name, abbreviation and service base URL are
 * required when deserializing, while the version may be left out.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    [DataContract]
    public class CreateApplication
    {
        [DataMember(Order = 1, IsRequired = true)]
        public string Name { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        public string Abbreviation { get; set; }

        [DataMember(Order=3)]
        public string Version { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        public string ServiceBaseUrl { get; set; }
    }
}
