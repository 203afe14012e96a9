using System;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	/// <summary>
	/// The licence keys stored in StubDataSource; the in-memory repository's server is this machine.
	/// </summary>
	public class LicenseDAOStub : ILicenseDAO
	{
		public void DeleteLicense(int license_id)
		{
			foreach (License license in StubDataSource.Instance.Licenses.Where(l => l.ID == license_id).ToList())
				StubDataSource.Instance.Licenses.Remove(license);
		}

		/// <summary>
		/// The newest stored licence (the largest id), or null when there is none.
		/// </summary>
		public License GetLicense()
		{
			return StubDataSource.Instance.Licenses.OrderByDescending(l => l.ID).FirstOrDefault();
		}

		public License AddLicense(string license_key)
		{
			var licenses = StubDataSource.Instance.Licenses;
			var license = new License { ID = licenses.Select(l => l.ID).DefaultIfEmpty(0).Max() + 1, Key = license_key.Trim(), DateAddedUtc = DateTime.UtcNow };
			licenses.Add(license);
			return new License { ID = license.ID, Key = license.Key };
		}

		public string GetRepositoryName()
		{
			return ConfigurationFacade.Instance.RepositoryDataBase;
		}

		public string GetInstanceName()
		{
			return ConfigurationFacade.Instance.RepositoryHost;
		}

		public string GetHostName()
		{
			return Environment.MachineName;
		}
	}
}
