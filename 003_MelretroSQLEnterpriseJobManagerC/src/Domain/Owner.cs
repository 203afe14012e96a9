/*
 * Carries a job owner's identity; only Name has an SpArguments tag, so it alone maps to the
 * @owner_login_name parameter.
 */
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class Owner
    {
        [DataMember(Name = "sid")]
        public string Sid { get; set; }

        [DataMember(Name = "name"), SpArguments(Name = "@owner_login_name", Type = ArgumentType.nVarChar)]
        public string Name { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }        
    }
}
