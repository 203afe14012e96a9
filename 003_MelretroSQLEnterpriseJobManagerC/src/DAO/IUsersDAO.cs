/*
 * Declares the data access for users: reading, creating, updating and deleting single users,
 * adding users to an application, and listing applications and their users.
 */
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface IUsersDAO
    {
        ApplicationUsers GetApplicationUsers(int applicationId);
        void DeleteUser(int userId);
        User GetUser(int userId);
        /// <summary>
        /// Overload of GetUser that looks the user up by user name instead of numeric id.
        /// </summary>
        User GetUser(string userName);
        void UpdateUser(int userId, string name, bool enabled, string email);
        User CreateUser(CreateUser user);
        ApplicationUser GetApplicationUser(int appId, int userId);
        ApplicationUser AddUserToApplication(int applicationId, CreateApplicationUser createUser);
        Applications GetApplications();
    }
}
