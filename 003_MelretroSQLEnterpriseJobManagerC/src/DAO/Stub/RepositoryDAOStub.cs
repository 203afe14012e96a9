using System;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	public class RepositoryDAOStub : IRepositoryDAO
	{
		public DateTime GetCreationDateTime()
		{
			// Reports the current local time, so the value changes on each call.
			return DateTime.Now;
		}
	}
}
