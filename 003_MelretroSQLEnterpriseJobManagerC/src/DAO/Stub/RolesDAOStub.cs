using System;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using Roles = Melretro.SQLEnterpriseJobManager.Core.CommonLayer.Roles;
using User = Melretro.SQLEnterpriseJobManager.Core.Domain.Security.User;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	/// <summary>
	/// Serves roles from the shared StubDataSource singleton; a user's roles are those of its entry
	/// in Users.
	/// </summary>
	public class RolesDAOStub : IRolesDAO
	{
		public Roles GetApplicationRoles( int applicationId )
		{
			// The applicationId is ignored, so every application gets the same roles.
			return StubDataSource.Instance.Roles;
		}

		/// <summary>
		/// Takes the roles named (trimmed) from the user; null roles take them all. A user left with
		/// no role leaves the application, and null is returned.
		/// </summary>
		public ApplicationUser RemoveRolesFromApplicationUser( int applicationId, int userId, Roles roles )
		{
			ApplicationUser appUser = StubDataSource.Instance.Users.FirstOrDefault(u => u.User.Id == userId);
			if (appUser == null)
			{
				return null;
			}
			appUser.Roles.RemoveAll(r => roles == null || roles.Any(removed => removed.Name.Trim() == r.Name));
			if (appUser.Roles.Count == 0)
			{
				StubDataSource.Instance.Users.Remove(appUser);
				return null;
			}
			return appUser;
		}

		/// <summary>
		/// The roles the user holds in every application.
		/// </summary>
		public Roles GetUserRoles( int userId )
		{
			return new Roles(StubDataSource.Instance.Users.Where(u => u.User.Id == userId).SelectMany(u => u.Roles));
		}
	}
}
