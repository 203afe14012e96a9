using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IFilteredViewResource not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public IList<string> GetFilterNames(string supportedFor) { throw new NotImplementedException(); }
        public void AddUpdateFilterDetails(string filterName, string supportedFor, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public IList<FilterProperty> GetAllFilterDetails(string filterName, string supportedFor) { throw new NotImplementedException(); }
        public void DeleteFilter(string filterName, string supportedFor) { throw new NotImplementedException(); }
    }
}
