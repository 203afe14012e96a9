using System;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	/// <summary>
	/// Stores nothing; every lookup returns an empty string.
	/// </summary>
	public class ProductConfigurationDAOStub : IProductConfigurationDAO
	{
		public string GetProductConfiguration(string name)
		{
			return String.Empty;
		}

		public void SetProductConfiguration(string name, object value)
		{
			
		}
	}
}
