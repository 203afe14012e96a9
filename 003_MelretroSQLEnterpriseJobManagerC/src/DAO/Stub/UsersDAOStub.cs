using System;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using User = Melretro.SQLEnterpriseJobManager.Core.Domain.Security.User;
using Applications = Melretro.SQLEnterpriseJobManager.Core.CommonLayer.Applications;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	/// <summary>
	/// Serves users from the shared StubDataSource singleton instead of storage: every user is in
	/// AllUsers, and a user holding roles in the application is also in Users with those roles.
	/// </summary>
	public class UsersDAOStub : IUsersDAO
	{
		public ApplicationUsers GetApplicationUsers( int applicationId )
		{
			// The applicationId is ignored, so every application gets the same user list.
			return StubDataSource.Instance.Users;
		}

		/// <summary>
		/// Removes the user together with its roles.
		/// </summary>
		public void DeleteUser( int userId )
		{
			StubDataSource.Instance.AllUsers.Remove(GetUser(userId));
			StubDataSource.Instance.Users.RemoveAll(u => u.User.Id == userId);
		}

		/// <summary>
		/// Returns null when no user has this id.
		/// </summary>
		public User GetUser( int userId )
		{
			return StubDataSource.Instance.AllUsers.FirstOrDefault(u => u.Id == userId);
		}

		/// <summary>
		/// Returns null when no user has this name; names are matched ignoring case.
		/// </summary>
		public User GetUser( string userName )
		{
			return StubDataSource.Instance.AllUsers.FirstOrDefault(u => string.Equals(u.Name, userName, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Overwrites the user's name, active flag and email; an unknown id changes nothing.
		/// </summary>
		public void UpdateUser( int userId, string name, bool enabled, string email )
		{
			User user = GetUser(userId);
			if (user != null)
			{
				user.Name = name;
				user.IsActive = enabled;
				user.EmailAddress = email;
			}
		}

		/// <summary>
		/// The new user is active, its name stored in lower case, and it gets the next free id.
		/// </summary>
		public User CreateUser( CreateUser user )
		{
			User created = new User
			{
				Id = StubDataSource.Instance.AllUsers.Select(u => u.Id).DefaultIfEmpty(0).Max() + 1,
				Type = user.Type,
				Name = user.Name.ToLower(),
				EmailAddress = user.Email,
				IsActive = true,
				UtcRegistered = DateTime.UtcNow
			};
			StubDataSource.Instance.AllUsers.Add(created);
			return created;
		}

		public ApplicationUser GetApplicationUser( int appId, int userId )
		{
			// The appId is ignored and only userId is matched; an unknown id returns null rather
			// than throwing.
			return StubDataSource.Instance.Users.FirstOrDefault(u => u.User.Id == userId);
		}

		/// <summary>
		/// Grants the application's roles named (trimmed; unknown names are skipped) that the user
		/// doesn't hold yet. Returns null for an unknown user.
		/// </summary>
		public ApplicationUser AddUserToApplication( int applicationId, CreateApplicationUser createUser )
		{
			User user = GetUser(createUser.UserId);
			if (user == null)
			{
				return null;
			}
			ApplicationUser appUser = GetApplicationUser(applicationId, user.Id);
			if (appUser == null)
			{
				appUser = new ApplicationUser { ApplicationId = applicationId, User = user };
				StubDataSource.Instance.Users.Add(appUser);
			}
			foreach (string roleName in createUser.Roles.Select(r => r.Trim()))
			{
				Role role = StubDataSource.Instance.Roles.FirstOrDefault(r => r.Name == roleName);
				if (role != null && !appUser.Roles.Contains(role))
				{
					appUser.Roles.Add(role);
				}
			}
			return appUser;
		}

		public Applications GetApplications()
		{
			return new Applications(StubDataSource.Instance.Applications);
		}
	}
}
