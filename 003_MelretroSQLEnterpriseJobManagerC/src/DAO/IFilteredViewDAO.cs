/*
 * Stores named filters, each a list of filter properties keyed by filter name and by what it
 * supports, with listing, save-or-update, read and delete.
 */
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface IFilteredViewDAO
    {
        IList<string> GetFilterNames(string supportedFor);
        void AddUpdateFilterDetails(string filterName, string supportedFor, IList<FilterProperty> filterBy);
        IList<FilterProperty> GetAllFilterDetails(string filterName, string supportedFor);
        void DeleteFilter(string filterName, string supportedFor);
    }
}
