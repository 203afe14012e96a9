using System;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IRoles not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public ApplicationUser AddRoleToApplicationUser(string applicationid, string userid, Roles roles) { throw new NotImplementedException(); }
        public ApplicationUser RemoveRolesFromApplicationUser(string applicationid, string userid, Roles roles) { throw new NotImplementedException(); }
        public Roles GetApplicationRoles(string applicationid) { throw new NotImplementedException(); }
        public ApplicationRole CreateApplicationRole(string applicationid, CreateApplicationRole value) { throw new NotImplementedException(); }
        public ApplicationRole GetApplicationRole(string applicationid, string roleid) { throw new NotImplementedException(); }
        public void DeleteApplicationRole(string applicationid, string roleid) { throw new NotImplementedException(); }
        public ApplicationRole UpdateApplicationRole(string applicationid, string roleid, UpdateApplicationRole value) { throw new NotImplementedException(); }
    }
}
