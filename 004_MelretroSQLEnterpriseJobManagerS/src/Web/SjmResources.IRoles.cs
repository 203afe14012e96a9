using System;
using System.Linq;
using System.Net;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IRoles: the roles of an application and of its users (UserService).
    /// </summary>
    public partial class SjmResources
    {
        /// <summary>
        /// Adds the user to the application with the roles given (their names).
        /// </summary>
        public ApplicationUser AddRoleToApplicationUser(string applicationid, string userid, Roles roles)
        {
            return ServiceFacade.Instance.UserService.AddUserToApplication(ToId(applicationid, "application id"), new CreateApplicationUser(roles) { UserId = ToId(userid, "user id") });
        }

        public ApplicationUser RemoveRolesFromApplicationUser(string applicationid, string userid, Roles roles)
        {
            return ServiceFacade.Instance.UserService.RemoveRolesFromApplicationUser(ToId(applicationid, "application id"), ToId(userid, "user id"), roles);
        }

        public Roles GetApplicationRoles(string applicationid)
        {
            return ServiceFacade.Instance.UserService.GetApplicationRoles(ToId(applicationid, "application id"));
        }

        /// <summary>
        /// No Core logic creates a role.
        /// </summary>
        public ApplicationRole CreateApplicationRole(string applicationid, CreateApplicationRole value)
        {
            throw new ResourceException("Application roles can't be created: no Core logic creates a role.", HttpStatusCode.NotImplemented);
        }

        /// <summary>
        /// The role is looked up among the application's roles.
        /// </summary>
        public ApplicationRole GetApplicationRole(string applicationid, string roleid)
        {
            int roleId = ToId(roleid, "role id");
            ApplicationRole role = ServiceFacade.Instance.UserService.GetApplicationRoles(ToId(applicationid, "application id")).OfType<ApplicationRole>().FirstOrDefault(r => r.RoleId == roleId);
            if (role == null)
                throw new ResourceException(string.Format("The role {0} does not exist in the application {1}.", roleid, applicationid), HttpStatusCode.NotFound);
            return role;
        }

        /// <summary>
        /// No Core logic deletes a role.
        /// </summary>
        public void DeleteApplicationRole(string applicationid, string roleid)
        {
            throw new ResourceException("Application roles can't be deleted: no Core logic deletes a role.", HttpStatusCode.NotImplemented);
        }

        /// <summary>
        /// No Core logic changes a role.
        /// </summary>
        public ApplicationRole UpdateApplicationRole(string applicationid, string roleid, UpdateApplicationRole value)
        {
            throw new ResourceException("Application roles can't be changed: no Core logic changes a role.", HttpStatusCode.NotImplemented);
        }
    }
}
