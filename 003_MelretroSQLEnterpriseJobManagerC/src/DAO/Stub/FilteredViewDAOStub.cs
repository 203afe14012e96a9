using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	/// <summary>
	/// Saved filters kept in the shared StubDataSource, each under its view (supportedFor) and its
	/// name.
	/// </summary>
	internal class FilteredViewDAOStub : IFilteredViewDAO
	{
		public IList<String> GetFilterNames( String supportedFor )
		{
			return StubDataSource.Instance.FilteredViews.Keys.Where(k => k.Item1 == supportedFor).Select(k => k.Item2).ToList();
		}

		/// <summary>
		/// Adds the filter or replaces the one of the same name; a null filterBy saves nothing.
		/// </summary>
		public void AddUpdateFilterDetails( String filterName, String supportedFor, IList<FilterProperty> filterBy )
		{
			if (filterBy != null)
			{
				StubDataSource.Instance.FilteredViews[Tuple.Create(supportedFor, filterName)] = filterBy.ToList();
			}
		}

		/// <summary>
		/// An unknown filter gives an empty list.
		/// </summary>
		public IList<FilterProperty> GetAllFilterDetails( String filterName, String supportedFor )
		{
			IList<FilterProperty> filterBy;
			return StubDataSource.Instance.FilteredViews.TryGetValue(Tuple.Create(supportedFor, filterName), out filterBy) ? filterBy.ToList() : new List<FilterProperty>();
		}

		/// <summary>
		/// Deleting an unknown filter does nothing.
		/// </summary>
		public void DeleteFilter( String filterName, String supportedFor )
		{
			StubDataSource.Instance.FilteredViews.Remove(Tuple.Create(supportedFor, filterName));
		}
	}
}
