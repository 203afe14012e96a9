/*
 * Role contracts: a plain named Role, ApplicationRole adding application and role ids and a
 * description, and create and update variants adding only a description, plus a Roles list whose
 * declared known types let it carry ApplicationRole items.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    [CollectionDataContract(Name="Roles", ItemName = "Role", Namespace="http://schemas.melretro.com/commonlayer")]
    [KnownType(typeof (Role))]
    [KnownType(typeof (ApplicationRole))]
    public class Roles : List<Role>
    {
        /// <summary>
        /// Has no DataMember and a collection contract serializes only its items, so this flag
        /// stays on the local object.
        /// </summary>
        public bool SyncDashboardRoles { get; set; }

        public Roles() : base()
        {
        }

        public Roles(IEnumerable<Role> roles):base(roles)
        {
        }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class Role : IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public string Name { get; set;}
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class ApplicationRole : Role
    {
        /// <summary>
        /// Order continues from Role's Name at 1; base members are written before derived ones.
        /// </summary>
        [DataMember(Order=2)]
        public int ApplicationId { get; set; }

        [DataMember(Order = 3)]
        public int RoleId { get; set; }

        [DataMember(Order = 4)]
        public string Description { get; set; }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class CreateApplicationRole : Role
    {
        [DataMember(Order=2)]
        public string Description { get; set; }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UpdateApplicationRole : CreateApplicationRole
    { }

}
