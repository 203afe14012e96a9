using System;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using User = Melretro.SQLEnterpriseJobManager.Core.Domain.Security.User;
using Applications = Melretro.SQLEnterpriseJobManager.Core.CommonLayer.Applications;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	/// <summary>
	/// Serves users from the shared StubDataSource singleton instead of storage; only the two
	/// application-user reads are supported, and every other member throws NotImplementedException.
	/// </summary>
	public class UsersDAOStub : IUsersDAO
	{
		public ApplicationUsers GetApplicationUsers( int applicationId )
		{
			// The applicationId is ignored, so every application gets the same user list.
			return StubDataSource.Instance.Users;
		}

		public void DeleteUser( int userId )
		{
			throw new NotImplementedException();
		}

		public User GetUser( int userId )
		{
			throw new NotImplementedException();
		}

		public User GetUser( string userName )
		{
			throw new NotImplementedException();
		}

		public void UpdateUser( int userId, string name, bool enabled, string email )
		{
			throw new NotImplementedException();
		}

		public User CreateUser( CreateUser user )
		{
			throw new NotImplementedException();
		}

		public ApplicationUser GetApplicationUser( int appId, int userId )
		{
			// The appId is ignored and only userId is matched; an unknown id returns null rather
			// than throwing.
			return StubDataSource.Instance.Users.FirstOrDefault(u => u.User.Id == userId);
		}

		public ApplicationUser AddUserToApplication( int applicationId, CreateApplicationUser createUser )
		{
			throw new NotImplementedException();
		}

		public Applications GetApplications()
		{
			throw new NotImplementedException();
		}
	}
}
