using System;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using Roles = Melretro.SQLEnterpriseJobManager.Core.CommonLayer.Roles;
using User = Melretro.SQLEnterpriseJobManager.Core.Domain.Security.User;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	/// <summary>
	/// Serves roles from the shared StubDataSource singleton; only the application role read is
	/// supported.
	/// </summary>
	public class RolesDAOStub : IRolesDAO
	{
		public Roles GetApplicationRoles( int applicationId )
		{
			// The applicationId is ignored, so every application gets the same roles.
			return StubDataSource.Instance.Roles;
		}

		public ApplicationUser RemoveRolesFromApplicationUser( int applicationId, int userId, Roles roles )
		{
			throw new NotImplementedException();
		}

		public Roles GetUserRoles( int userId )
		{
			throw new NotImplementedException();
		}
	}
}
