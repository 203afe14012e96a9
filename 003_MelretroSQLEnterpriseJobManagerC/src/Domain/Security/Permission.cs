/*
 * Flat record linking one user ID to one product ID and one role ID, with DataMember orders 1 to
 * 3.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain.Security
{
    public class Permission
    {
        [DataMember(Order = 1)]
        public int UserID { get; set; }
        [DataMember(Order = 2)]
        public int ProductID { get; set; }
        [DataMember(Order = 3)]
        public int RoleID { get; set; }
    }
}
