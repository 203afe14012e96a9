/*
 * Passes saved view filters straight to FilteredViewService through ServiceFacade.Instance, with
 * nothing checked or kept here. A filter is addressed by its name together with supportedFor, the
 * view it belongs to, so every call but GetFilterNames passes both values on; GetFilterNames lists
 * the names for one view.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IFilteredViewResource: the saved filters of each view, addressed by name
    /// and view (FilteredViewService).
    /// </summary>
    public partial class SjmResources
    {
        public IList<string> GetFilterNames(string supportedFor)
        {
            return ServiceFacade.Instance.FilteredViewService.GetFilterNames(supportedFor);
        }

        public void AddUpdateFilterDetails(string filterName, string supportedFor, IList<FilterProperty> filterBy)
        {
            // One call serves both adding and updating a filter; which of the two happens is left
            // to the service.
            ServiceFacade.Instance.FilteredViewService.AddUpdateFilterDetails(filterName, supportedFor, filterBy);
        }

        public IList<FilterProperty> GetAllFilterDetails(string filterName, string supportedFor)
        {
            return ServiceFacade.Instance.FilteredViewService.GetAllFilterDetails(filterName, supportedFor);
        }

        public void DeleteFilter(string filterName, string supportedFor)
        {
            ServiceFacade.Instance.FilteredViewService.DeleteFilter(filterName, supportedFor);
        }
    }
}
