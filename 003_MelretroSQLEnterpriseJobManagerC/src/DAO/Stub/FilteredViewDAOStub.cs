using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	/// <summary>
	/// Has no stored filter data; every member throws NotImplementedException, so callers must not
	/// reach saved-filter operations through this class.
	/// </summary>
	internal class FilteredViewDAOStub : IFilteredViewDAO
	{
		public IList<String> GetFilterNames( String supportedFor )
		{
			throw new NotImplementedException();
		}

		public void AddUpdateFilterDetails( String filterName, String supportedFor, IList<FilterProperty> filterBy )
		{
			throw new NotImplementedException();
		}

		public IList<FilterProperty> GetAllFilterDetails( String filterName, String supportedFor )
		{
			throw new NotImplementedException();
		}

		public void DeleteFilter( String filterName, String supportedFor )
		{
			throw new NotImplementedException();
		}
	}
}
