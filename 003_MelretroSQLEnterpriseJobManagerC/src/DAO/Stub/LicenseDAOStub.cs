using System;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	/// <summary>
	/// Every license and repository identity call throws NotImplementedException.
	/// </summary>
	public class LicenseDAOStub : ILicenseDAO
	{
		public void DeleteLicense(int license_id)
		{
			throw new NotImplementedException();
		}

		public License GetLicense()
		{
			throw new NotImplementedException();
		}

		public License AddLicense(string license_key)
		{
			throw new NotImplementedException();
		}

		public string GetRepositoryName()
		{
			throw new NotImplementedException();
		}

		public string GetInstanceName()
		{
			throw new NotImplementedException();
		}

		public string GetHostName()
		{
			throw new NotImplementedException();
		}
	}
}
