using System;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	/// <summary>
	/// Keeps the values in StubDataSource.Instance.ProductConfiguration; a name never set reads as an
	/// empty string.
	/// </summary>
	public class ProductConfigurationDAOStub : IProductConfigurationDAO
	{
		public string GetProductConfiguration(string name)
		{
			string value;
			return StubDataSource.Instance.ProductConfiguration.TryGetValue(name, out value) && value != null ? value : String.Empty;
		}

		public void SetProductConfiguration(string name, object value)
		{
			StubDataSource.Instance.ProductConfiguration[name] = value == null ? null : value.ToString();
		}
	}
}
