/*
 * Declares role reads by application id and by user id, and removal of given roles from a user
 * within an application, which returns an ApplicationUser.
 */
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface IRolesDAO
    {
        Roles GetApplicationRoles(int applicationId);
        Roles GetUserRoles(int userId);
        ApplicationUser RemoveRolesFromApplicationUser(int applicationId, int userId, Roles roles);
    }
}
