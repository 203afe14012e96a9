/*
 * Reports the repository creation time kept in the shared StubDataSource.
 */
using System;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	public class RepositoryDAOStub : IRepositoryDAO
	{
		public DateTime GetCreationDateTime()
		{
			return StubDataSource.Instance.CreationDateTime;
		}
	}
}
